using System.Linq;
using System.Net;
using Xunit;

namespace CloudPanel.Tests
{
    public class CompanyTests
    {
        private static void Insert(string table, string guidColumn, string company, string name, string email, string emailColumn = "Email")
        {
            Host.Sql($"INSERT INTO \"{table}\" (\"{guidColumn}\", \"CompanyCode\", \"DistinguishedName\", \"DisplayName\", \"{emailColumn}\") VALUES (gen_random_uuid(), @p0, 'CN=x', @p1, @p2)", company, name, email);
        }

        [Fact]
        public void CompanyAuditsAreSearchedSortedAndPaged()
        {
            string company = Host.Company(), other = Host.Company();
            Host.Audit(company, "POST", "user10@test", "created mailbox");
            Host.Audit(company, "DELETE", "user9@test", "deleted mailbox");
            Host.Audit(company, "PUT", "user2@test", "renamed group");
            Host.Audit(other, "PUT", "user1@test", "other mailbox");
            string key = Host.User(company, "CompanyAdmin", "ViewUser");

            var json = Host.Get($"/company/{company}/audits?draw=4&start=0&length=1&search[value]=MAILBOX&order[0][column]=2&order[0][dir]=asc", key).Json();
            Assert.Equal(4, (int)json["draw"]);
            Assert.Equal(new[] { 3, 2 }, new[] { (int)json["recordsTotal"], (int)json["recordsFiltered"] });
            Assert.Equal("user9@test", (string)json["data"].Single()["Username"]);

            json = Host.Get($"/company/{company}/audits?order[0][column]=2&order[0][dir]=desc", key).Json();
            Assert.Equal(new[] { "user10@test", "user9@test", "user2@test" }, json["data"].Select(x => (string)x["Username"]));
            Assert.Contains("Company audits", Host.Get($"/company/{company}/audits", key, "text/html").Text());
        }

        [Fact]
        public void CompanyAuditsNeedViewUserForThatCompany()
        {
            string company = Host.Company();
            Assert.Equal(HttpStatusCode.Forbidden, Host.Get($"/company/{company}/audits", Host.User(company, "CompanyAdmin", "ViewGroup")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Host.Get($"/company/{company}/audits", Host.User(Host.Company(), "CompanyAdmin", "ViewUser")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Host.Get($"/company/{company}/audits", Host.User(company, "")).StatusCode);
        }

        [Fact]
        public void SearchFindsUsersAndWhatIsAskedFor()
        {
            string company = Host.Company(), tag = Host.Unique("s");
            Host.User(company, "", null, tag + "a@x.test", "IT");
            Host.User(company, "", null, "b@" + company + ".test", tag);
            Host.User(Host.Company(), "", null, tag + "c@x.test");
            Insert("DistributionGroups", "ObjectGuid", company, tag + " group", "g@x.test");
            Host.Sql("INSERT INTO \"DistributionGroups\" (\"ObjectGuid\", \"CompanyCode\", \"DisplayName\", \"IsCpProtected\") VALUES (gen_random_uuid(), @p0, @p1, true)", company, tag + " protected");
            Insert("Contacts", "ObjectGuid", company, "Contact", tag + "@ext.test");
            Insert("ResourceMailboxes", "ResourceGuid", company, tag + " room", "room@x.test", "PrimarySmtpAddress");
            string admin = Host.User(company, "CompanyAdmin", "ViewUser,ViewGroup,ViewContact,ViewResource");

            var results = Host.Get($"/company/{company}/search?term={tag}&IncludeGroups=true&IncludeContacts=true&IncludeResourceMailboxes=true", admin).Json()["results"];
            Assert.Equal(new[] { "Users", "Groups", "Contacts", "Resource Mailbox" }, results.Select(x => (string)x["text"]));
            Assert.Equal(new[] { tag + "a@x.test", "b@" + company + ".test" }, results[0]["children"].Select(x => (string)x["UserPrincipalName"]).OrderByDescending(x => x));
            Assert.Equal(tag + " group", (string)results[1]["children"].Single()["DisplayName"]);
            Assert.Equal(tag + "@ext.test", (string)results[2]["children"].Single()["Email"]);
            Assert.Equal("room@x.test", (string)results[3]["children"].Single()["Email"]);

            results = Host.Get($"/company/{company}/search?term={tag}&IncludeGroups=false&IncludeContacts=true", admin).Json()["results"];
            Assert.Equal(new[] { "Users", "Contacts" }, results.Select(x => (string)x["text"]));
        }

        [Fact]
        public void SearchKeepsToTheRoleAndTheLockdownDepartment()
        {
            string company = Host.Company(), tag = Host.Unique("s");
            Host.User(company, "", null, tag + "it@x.test", "IT");
            Host.User(company, "", null, tag + "sales@x.test", "Sales");
            Host.Sql("INSERT INTO \"DistributionGroups\" (\"ObjectGuid\", \"CompanyCode\", \"DisplayName\") VALUES (gen_random_uuid(), @p0, @p1)", company, tag);

            string usersOnly = Host.User(company, "CompanyAdmin", "ViewUser");
            var results = Host.Get($"/company/{company}/search?term={tag}&IncludeGroups=true&IncludeContacts=true&IncludeResourceMailboxes=true", usersOnly).Json()["results"];
            Assert.Equal("Users", (string)results.Single()["text"]);
            Assert.Equal(2, results[0]["children"].Count());

            string lockdown = Host.User(company, "CompanyAdmin", "ViewUser,DepartmentLockdown", null, "Sales");
            var users = Host.Get($"/company/{company}/search?term={tag}", lockdown).Json()["results"][0]["children"];
            Assert.Equal(tag + "sales@x.test", (string)users.Single()["UserPrincipalName"]);

            Assert.Equal(HttpStatusCode.Forbidden, Host.Get($"/company/{company}/search?term={tag}", Host.User(company, "")).StatusCode);
            Assert.Equal("You must provide at least two characters for the search term", (string)Host.Get($"/company/{company}/search", usersOnly).Json(HttpStatusCode.InternalServerError)["error"]);
        }

        [Fact]
        public void IntegrationsPageOpensForTheCompanyAdmin()
        {
            string company = Host.Company();
            Assert.Contains("Integrations", Host.Get($"/company/{company}/integrations", Host.User(company, "CompanyAdmin"), "text/html").Text());
            Assert.Equal(HttpStatusCode.Forbidden, Host.Get($"/company/{company}/integrations", Host.User(Host.Company(), "CompanyAdmin"), "text/html").StatusCode);
        }
    }
}
