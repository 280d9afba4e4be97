// Stand-in for TravelRepublic.DnsClient (not served by NuGet): the MX record that DomainRecordViewModel reads.
namespace TravelRepublic.DnsClient.Records
{
    public class MxRecord
    {
        public ushort Preference { get; set; }
        public string MailExchange { get; set; }
    }
}
