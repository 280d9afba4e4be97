using System.ComponentModel.DataAnnotations;

namespace CloudPanel.Base.Models.Database
{
    public class UserRoles
    {
        [Key]
        public int RoleID { get; set; }
        public string DisplayName { get; set; }
        public string CompanyCode { get; set; }
        public string Permissions { get; set; }  // comma separated names of PermissionsViewModel, e.g. "ViewPassword,CreatePassword"
    }
}
