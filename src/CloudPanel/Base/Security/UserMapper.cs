using CloudPanel.Base.Models.Database;
using CloudPanel.Database.EntityFramework;
using CloudPanel.Settings;
using Nancy;
using Nancy.Authentication.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

namespace CloudPanel.Base.Security
{
    public class UserMapper : IUserMapper
    {
        public ClaimsPrincipal GetUserFromIdentifier(Guid identifier, NancyContext context)
        {
            using (var db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR")))
            {
                return ToPrincipal(db, db.Users.FirstOrDefault(x => x.UserGuid == identifier), "Forms");
            }
        }

        public static ClaimsPrincipal GetUserFromApiKey(string apiKey, NancyContext context)
        {
            using (var db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR")))
            {
                var user = (from k in db.ApiKeys join u in db.Users on k.UserID equals u.ID where k.Key == apiKey select u).FirstOrDefault();
                return ToPrincipal(db, user, "ApiKey");
            }
        }

        private static ClaimsPrincipal ToPrincipal(CloudPanelContext db, Users user, string authenticationType)
        {
            if (user == null)
            {
                return null;
            }

            var company = db.Companies.FirstOrDefault(x => x.CompanyCode == user.CompanyCode);
            var claims = new List<Claim>
            {
                new Claim(ClaimTypes.Name, user.UserPrincipalName),
                new Claim(ClaimTypes.NameIdentifier, user.UserPrincipalName),
                new Claim(ClaimTypes.Upn, user.UserPrincipalName),
                new Claim("CompanyCode", user.CompanyCode ?? string.Empty),
                new Claim("ResellerCode", company?.ResellerCode ?? string.Empty),
                new Claim("Department", user.Department ?? string.Empty)
            };

            if (user.IsSuperAdmin) claims.Add(new Claim(ClaimTypes.Role, "SuperAdmin"));
            if (user.IsResellerAdmin) claims.Add(new Claim(ClaimTypes.Role, "ResellerAdmin"));
            if (user.IsCompanyAdmin) claims.Add(new Claim(ClaimTypes.Role, "CompanyAdmin"));
            if (user.IsBillingAdmin) claims.Add(new Claim(ClaimTypes.Role, "BillingAdmin"));

            var role = db.UserRoles.FirstOrDefault(x => x.RoleID == user.RoleID);
            if (role != null && Permissions(role).Contains("DepartmentLockdown"))
            {
                claims.Add(new Claim(ClaimTypes.Role, "DepartmentLockdown"));
            }

            return new ClaimsPrincipal(new ClaimsIdentity(claims, authenticationType));
        }

        internal static string[] Permissions(UserRoles role)
        {
            return (role?.Permissions ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
        }
    }
}
