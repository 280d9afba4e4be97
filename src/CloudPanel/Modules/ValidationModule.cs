using CloudPanel.Base.Security;
using CloudPanel.Database.EntityFramework;
using CloudPanel.Settings;
using System.Linq;
using System.Security.Claims;

namespace CloudPanel.Modules
{
    public static class ValidationModule
    {
        public static bool AllowCompanyAdmin(ClaimsPrincipal user, string companyCode, string permission)
        {
            if (user == null)
            {
                return false;
            }

            if (user.IsInRole("SuperAdmin"))
            {
                return true;
            }

            using (var db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR")))
            {
                string resellerCode = user.ResellerCode();
                bool allowed = (user.IsInRole("CompanyAdmin") && user.FindFirst("CompanyCode")?.Value == companyCode)
                    || (user.IsInRole("ResellerAdmin") && db.Companies.Any(x => x.CompanyCode == companyCode && x.ResellerCode == resellerCode));

                return allowed && Grants(db, user, permission);
            }
        }

        public static bool AllowResellerAdmin(ClaimsPrincipal user, string resellerCode, string permission)
        {
            if (user == null)
            {
                return false;
            }

            if (user.IsInRole("SuperAdmin"))
            {
                return true;
            }

            if (!user.IsInRole("ResellerAdmin") || user.ResellerCode() != resellerCode)
            {
                return false;
            }

            using (var db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR")))
            {
                return Grants(db, user, permission);
            }
        }

        private static bool Grants(CloudPanelContext db, ClaimsPrincipal user, string permission)
        {
            if (permission == null)
            {
                return true;
            }

            string upn = user.FindFirst(ClaimTypes.Upn)?.Value;
            var role = (from u in db.Users join r in db.UserRoles on u.RoleID equals r.RoleID where u.UserPrincipalName == upn select r).FirstOrDefault();
            return UserMapper.Permissions(role).Contains(permission);
        }
    }
}
