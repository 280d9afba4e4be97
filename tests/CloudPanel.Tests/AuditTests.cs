using System;
using System.Linq;
using System.Net;
using Xunit;

namespace CloudPanel.Tests
{
    public class AuditTests
    {
        [Fact]
        public void AuditListIsSearchedSortedAndPaged()
        {
            string tag = Host.Unique("audit");
            Host.Audit("", "POST", "auditor@test", tag + " b");
            Host.Audit("", "DELETE", "auditor@test", tag + " a");
            Host.Audit("", "PUT", "auditor@test", tag + " c");
            string key = Host.User(Host.Company(), "SuperAdmin");

            var json = Host.Get($"/audit?draw=3&start=0&length=2&search[value]={tag}&order[0][column]=4&order[0][dir]=asc", key).Json();
            Assert.Equal(3, (int)json["draw"]);
            Assert.Equal(3, (int)json["recordsTotal"]);
            Assert.Equal(new[] { tag + " a", tag + " b" }, json["data"].Select(x => (string)x["Message"]));
            Assert.Contains("Delete", (string)json["data"][0]["Action"]);
        }

        [Fact]
        public void LastAuditLogsAreNewestFirst()
        {
            string newest = Host.Unique("newest");
            Host.Audit("", "PUT", "auditor@test", newest);
            var json = Host.Get("/audit/1", Host.User(Host.Company(), "SuperAdmin")).Json();
            Assert.Equal(newest, (string)json.Single()["Message"]);
        }

        [Fact]
        public void BrowserGetsTheTracesView()
        {
            string html = Host.Get("/audit", Host.User(Host.Company(), "SuperAdmin"), "text/html").Text();
            Assert.Contains("Audit traces", html);
        }
    }
}
