using System;
using System.Linq;
using System.Net;
using Xunit;

namespace CloudPanel.Tests
{
    public class AuditTests
    {
        private static string Log(string message, string action, string user = "auditor@test")
        {
            Host.Sql("INSERT INTO \"AuditLog\" (\"TimeStamp\", \"Action\", \"Username\", \"IPAddress\", \"CompanyCode\", \"TargetObject\", \"Message\") VALUES (now(), @p0, @p1, '127.0.0.1', '', '', @p2)", action, user, message);
            return message;
        }

        [Fact]
        public void AuditListIsSearchedSortedAndPaged()
        {
            string tag = Host.Unique("audit");
            Log(tag + " b", "POST");
            Log(tag + " a", "DELETE");
            Log(tag + " c", "PUT");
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
            string newest = Log(Host.Unique("newest"), "PUT");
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
