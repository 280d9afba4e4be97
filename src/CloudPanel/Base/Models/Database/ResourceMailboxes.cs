using System;

namespace CloudPanel.Base.Models.Database
{
    public class ResourceMailboxes
    {
        public int ID { get; set; }
        public Guid ResourceGuid { get; set; }
        public string CompanyCode { get; set; }
        public string DistinguishedName { get; set; }
        public string DisplayName { get; set; }
        public string PrimarySmtpAddress { get; set; }
    }
}
