using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace CloudPanel.Tests
{
    public class AccountingTests
    {
        private static int Plan(string company, string name)
        {
            return (int)Host.Sql("INSERT INTO \"Plans_ExchangeMailbox\" (\"MailboxPlanName\", \"CompanyCode\") VALUES (@p0, @p1) RETURNING \"MailboxPlanID\"", name, company);
        }

        [Fact]
        public void MailboxPlanIsMappedRemappedAndUnmapped()
        {
            string company = Host.Company();
            string key = Host.User(company, "SuperAdmin");
            string name = Host.Unique("plan");
            int plan = Plan(company, name);
            string path = $"/company/{company}/accounting/map/mailboxplans";

            Host.Form(HttpMethod.Post, path, key, "application/json", "ProductId", "5", "ProductName", " Mailbox 50GB ", "MailboxPlanId", plan.ToString()).Json();
            Assert.Equal(2, Host.Audits("CompanyCode", company));
            Host.Form(HttpMethod.Post, path, key, "application/json", "ProductId", "5", "ProductName", "Mailbox 50GB", "MailboxPlanId", plan.ToString()).Json();
            Assert.Equal(2, Host.Audits("CompanyCode", company));
            var mapping = Host.Get($"/company/{company}/accounting/connectwise/map/mailboxplans", key).Json()["data"].Single(x => (int)x["MailboxPlanID"] == plan)["ThirdParty_Connectwise"];
            Assert.Equal("Mailbox 50GB", (string)mapping["CWDescription"]);

            Host.Form(HttpMethod.Post, path, key, "application/json", "ProductId", "6", "ProductName", "Mailbox 100GB", "MailboxPlanId", plan.ToString()).Json();
            Assert.Equal(3, Host.Audits("CompanyCode", company));
            string html = Host.Get($"/company/{company}/accounting/connectwise/map/mailboxplans", key, "text/html").Text();
            Assert.Contains(name, html);
            Assert.Contains("Mailbox 100GB", html);

            Host.Send(HttpMethod.Delete, path + "/" + plan, key).Json();
            Assert.Equal(0L, Host.Sql("SELECT count(*) FROM \"tp_CWProductToMailboxPlan\" WHERE \"MailboxPlanID\" = @p0", plan));
            Assert.Equal(1L, Host.Sql("SELECT count(*) FROM \"AuditLog\" WHERE \"TargetObject\" = 'Mailbox 100GB' AND \"Message\" LIKE '%has been removed%' AND \"CompanyCode\" = @p0", company));
        }

        [Fact]
        public void MissingFieldsAndOtherRolesAreRefused()
        {
            string company = Host.Company();
            string key = Host.User(company, "SuperAdmin");
            string path = $"/company/{company}/accounting/map/mailboxplans";
            Assert.Equal("ProductId is required", (string)Host.Form(HttpMethod.Post, path, key, "application/json", "ProductName", "P", "MailboxPlanId", "1").Json(HttpStatusCode.BadRequest)["Error"]);
            Assert.Equal("ProductName is required", (string)Host.Form(HttpMethod.Post, path, key, "application/json", "ProductId", "1", "MailboxPlanId", "1").Json(HttpStatusCode.BadRequest)["Error"]);
            Assert.Equal("MailboxPlanId is required", (string)Host.Form(HttpMethod.Post, path, key, "application/json", "ProductId", "1", "ProductName", "P").Json(HttpStatusCode.BadRequest)["Error"]);
            Assert.Equal(0, Host.Audits("CompanyCode", company));

            string billing = Host.User(company, "BillingAdmin");
            Assert.Equal(HttpStatusCode.Forbidden, Host.Get($"/company/{company}/accounting/connectwise/map/mailboxplans", billing).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Host.Form(HttpMethod.Post, path, billing, "application/json", "ProductId", "1", "ProductName", "P", "MailboxPlanId", "1").StatusCode);
        }
    }
}
