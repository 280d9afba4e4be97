using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace CloudPanel.Tests
{
    public class DashboardWidgetTests
    {
        private static int Task(string type, int status, bool acknowledged, string upn = null)
        {
            return (int)Host.Sql("INSERT INTO \"DelayedUserTask\" (\"UserID\", \"TaskType\", \"Status\", \"Created\", \"Acknowledged\") VALUES ((SELECT \"ID\" FROM \"Users\" WHERE \"UserPrincipalName\" = @p0), @p1, @p2, now(), @p3) RETURNING \"TaskID\"", upn, type, status, acknowledged);
        }

        private static int[] Tasks(string path, string key, string type)
        {
            return Host.Get("/dashboard/widgets/tasks/" + path, key).Json()["data"].Where(x => (string)x["TaskType"] == type).Select(x => (int)x["TaskID"]).ToArray();
        }

        [Fact]
        public void WidgetsListTasksByTheirState()
        {
            string company = Host.Company(), type = Host.Unique("t"), upn = Host.Unique("w") + "@x.test";
            Host.User(company, "", null, upn);
            int installing = Task(type, 1, false, upn), orphan = Task(type, 1, false), manual = Task(type, 3, false), done = Task(type, 1, true);
            string billing = Host.User(company, "BillingAdmin");

            Assert.Equal(new[] { orphan, installing }, Tasks("installing/10", billing, type));
            Assert.Equal(new[] { manual }, Tasks("manualinstall/10", billing, type));
            Assert.Equal(new[] { done }, Tasks("acknowledged/10", Host.User(company, "SuperAdmin"), type));
            var task = Host.Get("/dashboard/widgets/tasks/installing/10", billing).Json()["data"].Where(x => (string)x["TaskType"] == type).ToArray();
            Assert.Equal(new[] { "Unknown", company }, task.Select(x => (string)x["CompanyCode"]));
            Assert.Equal(upn, (string)task[1]["UserPrincipalName"]);
            Assert.Equal(HttpStatusCode.Forbidden, Host.Get("/dashboard/widgets/tasks/installing/10", Host.User(company, "CompanyAdmin")).StatusCode);
        }

        [Fact]
        public void AcknowledgingMarksTheTaskAndWritesAnAudit()
        {
            string company = Host.Company(), type = Host.Unique("t"), upn = Host.Unique("a") + "@x.test";
            int id = Task(type, 3, false);
            string path = $"/dashboard/widgets/tasks/{id}/acknowledge";
            Assert.Equal(HttpStatusCode.Forbidden, Host.Send(HttpMethod.Put, path, Host.User(company, "BillingAdmin")).StatusCode);

            Host.Send(HttpMethod.Put, path, Host.User(company, "SuperAdmin", null, upn)).Json();
            Assert.Equal(upn, Host.Sql("SELECT \"AcknowledgedBy\" FROM \"DelayedUserTask\" WHERE \"TaskID\" = @p0 AND \"Acknowledged\" AND \"AcknowledgedOn\" IS NOT NULL", id));
            Assert.Equal($"Task {id} has been acknowledged", Host.Sql("SELECT \"Message\" FROM \"AuditLog\" WHERE \"TargetObject\" = @p0 AND \"Username\" = @p1 AND \"Action\" = 'PUT'", type, upn));
            Assert.Equal(new[] { id }, Tasks("acknowledged/10", Host.User(company, "SuperAdmin"), type));
            Assert.Equal(HttpStatusCode.InternalServerError, Host.Send(HttpMethod.Put, "/dashboard/widgets/tasks/0/acknowledge", Host.User(company, "SuperAdmin")).StatusCode);
        }
    }
}
