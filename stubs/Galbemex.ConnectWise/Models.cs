// Stand-in for Galbemex.ConnectWise.Models: the ConnectWise catalog item, company and agreement the client returns.
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Galbemex.ConnectWise.Models
{
    public class CatalogItem
    {
        public int Id { get; set; }
        public string Identifier { get; set; }
        public string Description { get; set; }
    }

    public class Company
    {
        public int Id { get; set; }
        public string Identifier { get; set; }
        public string Name { get; set; }
    }

    public class Agreement
    {
        public int Id { get; set; }
        public string Name { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public Status AgreementStatus { get; set; }

        public enum Status
        {
            Active,
            Cancelled,
            Expired,
            Inactive
        }
    }
}
