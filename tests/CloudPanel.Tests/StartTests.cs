using System.Net;
using System.Net.Http;
using Xunit;

namespace CloudPanel.Tests
{
    public class StartTests
    {
        [Fact]
        public void FirstStartMigratesAndSeedsTheDefaultSettings()
        {
            Assert.Equal("true", Host.Sql("SELECT \"SettingValue\" FROM \"cp_Settings\" WHERE \"SettingKey\" = 'MIGRATED'"));
            Assert.Equal("SYSTEM", Host.Sql("SELECT \"LastUpdatedBy\" FROM \"cp_Settings\" WHERE \"SettingKey\" = 'AD_COMPANYNAME'"));
            Assert.Equal("/", Host.Sql("SELECT \"SettingValue\" FROM \"cp_Settings\" WHERE \"SettingKey\" = 'APP_BASEPATH'"));
        }

        [Fact]
        public void ApiKeySignsInAndClaimsDecide()
        {
            string company = Host.Company();
            Assert.Equal(HttpStatusCode.Unauthorized, Host.Get("/audit/5", null).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Host.Get("/audit/5", "no-such-key").StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Host.Get("/audit/5", Host.User(company, "CompanyAdmin", "ViewUser")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, Host.Get("/audit/5", Host.User(company, "SuperAdmin")).StatusCode);
        }

        [Fact]
        public void EveryRequestLeavesATrace()
        {
            string upn = Host.Unique("tracer") + "@test", company = Host.Company(), key = Host.User(company, "SuperAdmin", upn: upn);
            Host.Get("/audit/1", key).Text();
            Assert.Equal(1L, Host.Sql("SELECT count(*) FROM \"AuditTrace\" WHERE \"Route\" = '/audit/1' AND \"Parameters\" = 'NUMBER: 1' AND \"Username\" = @p0", upn));
            // A key signing in through the form is not kept.
            Host.Form(HttpMethod.Post, "/company/" + company + "/documentation/passwords", null, "application/json", "ApiKey", key, "name", "n");
            Assert.Equal("CompanyCode: " + company + "||name: n", Host.Sql("SELECT \"Parameters\" FROM \"AuditTrace\" WHERE \"Method\" = 'POST' AND \"Username\" = @p0", upn));
        }

        [Fact]
        public void BrowsingACompanyMakesItTheActiveCompany()
        {
            string company = Host.Company();
            string key = Host.User(company, "SuperAdmin");
            var page = Host.Get($"/company/{company}/integrations", key, "text/html");
            Assert.Contains(page.Headers.GetValues("Set-Cookie"), x => x.StartsWith("_cpsc="));
            var json = Host.Get($"/company/{company}/audits", key);
            Assert.DoesNotContain(json.Headers.TryGetValues("Set-Cookie", out var cookies) ? cookies : new string[0], x => x.StartsWith("_cpsc="));
        }

        [Fact]
        public void SettingsRedirectToSetup()
        {
            var response = Host.Get("/admin/settings", null);
            Assert.Equal(HttpStatusCode.SeeOther, response.StatusCode);
            Assert.EndsWith("/admin/setup", response.Headers.Location.ToString());
        }
    }
}
