using System;

namespace CloudPanel.Base.Models.Database
{
    public class Contacts
    {
        public int ID { get; set; }
        public Guid ObjectGuid { get; set; }
        public string CompanyCode { get; set; }
        public string DistinguishedName { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
    }
}
