using System.Net;
using System.Text;
using Xunit;

namespace CloudPanel.Tests
{
    public class PasswordAuditReportTests
    {
        private const string Base = "/reports/documentation/pdf/password";

        private static void Audit(int passwordId, string user, string note)
        {
            Host.Sql("INSERT INTO doc_passwordaudit (\"PasswordId\", \"TimeStamp\", \"User\", \"Task\", \"Note\") VALUES (@p0, now(), @p1, 'View', @p2)", passwordId, user, note);
        }

        private static string Pdf(string path, string key)
        {
            var response = Host.Get(path, key, "application/pdf");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("application/pdf", response.Content.Headers.ContentType.MediaType);
            string pdf = Encoding.GetEncoding("ISO-8859-1").GetString(response.Content.ReadAsByteArrayAsync().Result);
            Assert.StartsWith("%PDF-", pdf);
            return pdf;
        }

        [Fact]
        public void AuditByUserHasThatUsersRowsOfTheCompany()
        {
            string company = Host.Company(), other = Host.Company();
            int category = Host.Category(Host.Unique("cat"));
            int mine = GlobalDocumentationTests.Password(company, category, "root", "server");
            int theirs = GlobalDocumentationTests.Password(other, category, "root", "server");
            string user = Host.Unique("u") + "@test";
            Audit(mine, user, "n-mine");
            Audit(theirs, user, "n-theirs");
            Audit(mine, "someone@test", "n-someone");

            string pdf = Pdf($"{Base}/auditbyuser/{user}.pdf", Host.User(company, "SuperAdmin"));
            Assert.Contains("PASSWORD AUDIT BY USER \\(" + user + "\\)", pdf);
            Assert.Contains("Company " + company, pdf);
            Assert.Contains("n-mine", pdf);
            Assert.DoesNotContain("n-theirs", pdf);
            Assert.DoesNotContain("n-someone", pdf);
        }

        [Fact]
        public void AuditByPasswordHasThatPasswordsRows()
        {
            string company = Host.Company();
            int category = Host.Category(Host.Unique("cat"));
            int password = GlobalDocumentationTests.Password(company, category, "root", "server");
            int another = GlobalDocumentationTests.Password(company, category, "admin", "router");
            Audit(password, "a@test", "n-first");
            Audit(password, "b@test", "n-second");
            Audit(another, "a@test", "n-another");

            string pdf = Pdf($"{Base}/auditbypassword/{company}/{password}.pdf", Host.User(company, "CompanyAdmin", "ViewPassword"));
            Assert.Contains("PASSWORD AUDIT BY PASSWORD", pdf);
            Assert.Contains("Company " + company, pdf);
            Assert.Contains("n-first", pdf);
            Assert.Contains("n-second", pdf);
            Assert.DoesNotContain("n-another", pdf);
        }

        [Fact]
        public void UsersWhoMayNotViewPasswordsAreRedirected()
        {
            string company = Host.Company(), other = Host.Company();
            string noPermission = Host.User(company, "CompanyAdmin", "ViewUser");
            string viewer = Host.User(company, "CompanyAdmin", "ViewPassword");
            foreach (var attempt in new[] { new[] { $"{Base}/auditbyuser/x@test.pdf", noPermission }, new[] { $"{Base}/auditbypassword/{company}/1.pdf", noPermission }, new[] { $"{Base}/auditbypassword/{other}/1.pdf", viewer } })
            {
                var response = Host.Get(attempt[0], attempt[1], "application/pdf");
                Assert.Equal(HttpStatusCode.TemporaryRedirect, response.StatusCode);
                Assert.Equal("/users", response.Headers.Location.OriginalString);
            }
        }
    }
}
