using System.Collections.Generic;

namespace CloudPanel.Models.ViewModels.Company.User
{
    public class ObjectSearchViewModel
    {
        public string text { get; set; }
        public List<ObjectSearchViewModelChild> children { get; set; }
    }

    public class ObjectSearchViewModelChild
    {
        public string id { get; set; }
        public string text { get; set; }
        public string DistinguishedName { get; set; }
        public string sAMAccountName { get; set; }
        public string UserPrincipalName { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string Department { get; set; }
        public string fa_icon { get; set; }
    }
}
