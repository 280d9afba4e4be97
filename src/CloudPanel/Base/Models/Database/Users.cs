using System;

namespace CloudPanel.Base.Models.Database
{
    public partial class Users
    {
        public int ID { get; set; }
        public Guid UserGuid { get; set; }
        public string CompanyCode { get; set; }
        public string sAMAccountName { get; set; }
        public string UserPrincipalName { get; set; }
        public string DistinguishedName { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string Department { get; set; }
        public bool IsSuperAdmin { get; set; }
        public bool IsResellerAdmin { get; set; }
        public bool IsCompanyAdmin { get; set; }
        public bool IsBillingAdmin { get; set; }
        public int? RoleID { get; set; }
    }
}
