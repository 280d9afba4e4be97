using System.Linq;
using System.Net;
using Xunit;

namespace CloudPanel.Tests
{
    public class DataTests
    {
        [Fact]
        public void DataUsersAnswersEachRoleWithItsScope()
        {
            string reseller = Host.Unique("R"), tag = Host.Unique("d");
            string mine = Host.Company(reseller), sibling = Host.Company(reseller), foreign = Host.Company(Host.Unique("R"));
            string companyAdmin = Host.User(mine, "CompanyAdmin", null, tag + "1@x.test");
            string resellerAdmin = Host.User(sibling, "ResellerAdmin", null, tag + "2@x.test");
            string superAdmin = Host.User(foreign, "SuperAdmin", null, tag + "3@x.test");
            Host.User(mine, "", null, "other@" + mine + ".test");

            string[] Users(string key) => Host.Get($"/data/users?search={tag.ToUpper()}", key).Json()["users"].Select(x => (string)x["User"]).OrderBy(x => x).ToArray();
            Assert.Equal(new[] { tag + "1@x.test", tag + "2@x.test", tag + "3@x.test" }, Users(superAdmin));
            Assert.Equal(new[] { tag + "1@x.test", tag + "2@x.test" }, Users(resellerAdmin));
            Assert.Equal(new[] { tag + "1@x.test" }, Users(companyAdmin));
            Assert.Equal(2, Host.Get("/data/users", companyAdmin).Json()["users"].Count());
            Assert.Equal(HttpStatusCode.Forbidden, Host.Get("/data/users", Host.User(mine, "BillingAdmin")).StatusCode);
        }
    }
}
