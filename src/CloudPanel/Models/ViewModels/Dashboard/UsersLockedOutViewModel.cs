/*
 * Describes a locked-out user and their company, and builds relative links to the user and the
 * user's photo.
 */
namespace CloudPanel.Models.ViewModels.Dashboard
{
    public class UsersLockedOutViewModel
    {
        public string UserPrincipalName { get; set; }
        public string DisplayName { get; set; }
        public string CompanyCode { get; set; }
        public string CompanyName { get; set; }

        public string ImageUrl
        {
            get
            {
                return $"company/{CompanyCode}/users/{UserPrincipalName}/photo";
            }
        }

        public string UserUrl
        {
            get
            {
                return $"company/{CompanyCode}/users/{UserPrincipalName}";
            }
        }
    }
}
