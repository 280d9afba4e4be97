using CloudPanel.Base.Security;
using CloudPanel.Database.EntityFramework;
using CloudPanel.Models.ViewModels;
using CloudPanel.Settings;
using Nancy;
using Nancy.Cookies;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Security.Claims;

namespace CloudPanel.Modules
{
    public static class Extensions
    {
        public static bool Accept(this Request request, string mediaType)
        {
            return request.Headers.Accept.Any(x => string.Equals(x.Item1, mediaType, StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsLocalOrSuperAdmin(this NancyContext ctx)
        {
            IPAddress address;
            return (IPAddress.TryParse(ctx.Request.UserHostAddress, out address) && IPAddress.IsLoopback(address))
                || (ctx.CurrentUser != null && ctx.CurrentUser.IsInRole("SuperAdmin"));
        }

        public static string ResellerCode(this ClaimsPrincipal user)
        {
            return user.FindFirst("ResellerCode")?.Value;
        }

        public static string Department(this ClaimsPrincipal user)
        {
            return user.FindFirst("Department")?.Value;
        }

        public static ActiveCompanyViewModel DecryptCPSCCookie(this string cookie)
        {
            try
            {
                return JsonConvert.DeserializeObject<ActiveCompanyViewModel>(DataProtection.Decrypt(Uri.UnescapeDataString(cookie), SettingsRetrieve.Read<string>("AD_SALTKEY")));
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void ChangeCompany(this NancyContext ctx, string companyCode)
        {
            using (var db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR")))
            {
                var company = db.Companies.FirstOrDefault(x => x.CompanyCode == companyCode);
                if (company != null)
                {
                    var reseller = db.Companies.FirstOrDefault(x => x.CompanyCode == company.ResellerCode);
                    SetActive(ctx, x => { x.CompanyCode = company.CompanyCode; x.CompanyName = company.CompanyName; x.ResellerCode = company.ResellerCode; x.ResellerName = reseller?.CompanyName; });
                }
            }
        }

        public static void ChangeReseller(this NancyContext ctx, string resellerCode)
        {
            using (var db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR")))
            {
                var reseller = db.Companies.FirstOrDefault(x => x.CompanyCode == resellerCode);
                SetActive(ctx, x => { x.CompanyCode = null; x.CompanyName = null; x.ResellerCode = resellerCode; x.ResellerName = reseller?.CompanyName; });
            }
        }

        private static void SetActive(NancyContext ctx, Action<ActiveCompanyViewModel> change)
        {
            string cookie;
            ctx.Request.Cookies.TryGetValue("_cpsc", out cookie);
            var active = (string.IsNullOrEmpty(cookie) ? null : cookie.DecryptCPSCCookie()) ?? new ActiveCompanyViewModel();
            change(active);

            string value = DataProtection.Encrypt(JsonConvert.SerializeObject(active), SettingsRetrieve.Read<string>("AD_SALTKEY"));
            ctx.Response.WithCookie(new NancyCookie("_cpsc", Uri.EscapeDataString(value)) { HttpOnly = true });
        }
    }
}
