using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace CloudPanel.Tests
{
    public class RetentionTests
    {
        private readonly string company = Host.Company();
        private readonly string key;

        public RetentionTests()
        {
            key = Host.User(company, "CompanyAdmin", "CreateRetention,UpdateRetention,DeleteRetention");
        }

        private string Path(string rest, string companyCode = null)
        {
            return "/company/" + (companyCode ?? company) + "/exchange/" + rest;
        }

        private Guid Tag(string name, string days = null, string companyCode = null)
        {
            Host.Form(HttpMethod.Post, Path("retentiontags", companyCode), companyCode == null ? key : Host.User(companyCode, "SuperAdmin"), "application/json", "Name", name, "RetentionType", "All",
                "RetentionAction", "DeleteAndAllowRecovery", "AgeLimitForRetention", days == null ? "never" : "days", "AgeLimitForRetentionDays", days ?? "", "Comment", "c").Json();
            return (Guid)Host.Sql("SELECT \"TagGuid\" FROM \"exch_RetentionTags\" WHERE \"Name\" = @p0", name);
        }

        private Guid Policy(string name, params Guid[] tags)
        {
            var pairs = new[] { "Name", name, "Description", "d" }.Concat(tags.SelectMany(x => new[] { "RetentionPolicyTagLinks", x.ToString() })).ToArray();
            Host.Form(HttpMethod.Post, Path("retentionpolicies"), key, "application/json", pairs).Json();
            return (Guid)Host.Sql("SELECT \"RetentionId\" FROM \"exch_RetentionPolicies\" WHERE \"Name\" = @p0", name);
        }

        // What the Exchange stand-in holds: { "RetentionPolicy": [...], "RetentionPolicyTag": [...] }
        private static JToken Exchange()
        {
            string server = (string)Host.Sql("SELECT \"SettingValue\" FROM \"cp_Settings\" WHERE \"SettingKey\" = 'EX_SERVER'");
            return JToken.Parse(Host.Http.GetStringAsync("http://" + server + "/").Result);
        }

        private static JToken Exchange(string noun, Guid guid)
        {
            return Exchange()[noun].FirstOrDefault(x => (Guid)x["Guid"] == guid);
        }

        [Fact]
        public void TagsAreCreatedWithAnAgeLimitInDaysOrNever()
        {
            Guid days = Tag(Host.Unique("t"), "30"), never = Tag(Host.Unique("t"));
            Assert.Equal(TimeSpan.FromDays(30).Ticks, Host.Sql("SELECT \"AgeLimitForRetention\" FROM \"exch_RetentionTags\" WHERE \"TagGuid\" = @p0", days));
            Assert.Equal("30.00:00:00", (string)Exchange("RetentionPolicyTag", days)["AgeLimitForRetention"]);
            Assert.Equal(DBNull.Value, Host.Sql("SELECT \"AgeLimitForRetention\" FROM \"exch_RetentionTags\" WHERE \"TagGuid\" = @p0", never));
            Assert.Equal(company, Host.Sql("SELECT \"CompanyCode\" FROM \"exch_RetentionTags\" WHERE \"TagGuid\" = @p0", never));
        }

        [Fact]
        public void TagsAreListedWithThePoliciesLinkingThem()
        {
            Guid tag = Tag(Host.Unique("t"));
            string policy = Host.Unique("p");
            Policy(policy, tag);
            var listed = Host.Get(Path("retentiontags"), key).Json()["RetentionTags"].Single(x => (Guid)x["TagGuid"] == tag);
            Assert.Equal(policy, (string)listed["RetentionPolicies"].Single()["Name"]);
        }

        [Fact]
        public void TagIsRead()
        {
            string name = Host.Unique("t");
            var tag = Host.Get(Path("retentiontags/" + Tag(name, "7")), key).Json()["RetentionTag"];
            Assert.Equal(name, (string)tag["Name"]);
            Assert.Equal("7", (string)tag["AgeLimitForRetentionDays"]);
        }

        [Fact]
        public void TagIsUpdatedHereAndInExchange()
        {
            Guid tag = Tag(Host.Unique("t"), "30");
            string name = Host.Unique("t");
            Host.Form(HttpMethod.Put, Path("retentiontags/" + tag), key, "application/json", "Name", name, "RetentionAction", "PermanentlyDelete", "AgeLimitForRetention", "never").Json();
            var read = Host.Get(Path("retentiontags/" + tag), key).Json()["RetentionTag"];
            Assert.Equal(name, (string)read["Name"]);
            Assert.Equal("PermanentlyDelete", (string)read["RetentionAction"]);
            Assert.Equal(JTokenType.Null, read["AgeLimitForRetention"].Type);
            Assert.Equal("PermanentlyDelete", (string)Exchange("RetentionPolicyTag", tag)["RetentionAction"]);
        }

        [Fact]
        public void TagIsDeletedHereAndInExchange()
        {
            Guid tag = Tag(Host.Unique("t"));
            Host.Send(HttpMethod.Delete, Path("retentiontags/" + tag), key).Json();
            Assert.Equal(0L, Host.Sql("SELECT count(*) FROM \"exch_RetentionTags\" WHERE \"TagGuid\" = @p0", tag));
            Assert.Null(Exchange("RetentionPolicyTag", tag));
        }

        [Fact]
        public void PolicyIsCreatedLinkingOnlyTheCompanysTags()
        {
            Guid own = Tag(Host.Unique("t")), foreign = Tag(Host.Unique("t"), null, Host.Company());
            Guid policy = Policy(Host.Unique("p"), own, foreign);
            Assert.Equal(1L, Host.Sql("SELECT count(*) FROM \"exch_RetentionTagToPolicy\" WHERE \"RetentionId\" = @p0", policy));
            Assert.Equal(own, Host.Sql("SELECT \"TagGuid\" FROM \"exch_RetentionTagToPolicy\" WHERE \"RetentionId\" = @p0", policy));
            Assert.Equal(new[] { own.ToString() }, Exchange("RetentionPolicy", policy)["RetentionPolicyTagLinks"].Select(x => (string)x));
        }

        [Fact]
        public void PoliciesAreListedAsJsonAndView()
        {
            string name = Host.Unique("p"), tag = Host.Unique("t");
            Policy(name, Tag(tag));
            var listed = Host.Get(Path("retentionpolicies"), key).Json()["RetentionPolicies"].Single(x => (string)x["Name"] == name);
            Assert.Equal(tag, (string)listed["RetentionTags"].Single()["Name"]);
            string html = Host.Get(Path("retentionpolicies"), key, "text/html").Text();
            Assert.Contains("<td>" + name + "</td>", html);
            Assert.Contains("<span>" + tag + "</span>", html);
        }

        [Fact]
        public void PolicyIsRead()
        {
            string name = Host.Unique("p");
            var policy = Host.Get(Path("retentionpolicies/" + Policy(name)), key).Json()["RetentionPolicy"];
            Assert.Equal(name, (string)policy["Name"]);
            Assert.Equal(company, (string)policy["CompanyCode"]);
        }

        [Fact]
        public void PolicyIsUpdatedWithItsLinks()
        {
            Guid first = Tag(Host.Unique("t")), second = Tag(Host.Unique("t")), foreign = Tag(Host.Unique("t"), null, Host.Company());
            Guid policy = Policy(Host.Unique("p"), first);
            string name = Host.Unique("p");
            Host.Form(HttpMethod.Put, Path("retentionpolicies/" + policy), key, "application/json", "Name", name, "Description", "new",
                "RetentionPolicyTagLinks", second.ToString(), "RetentionPolicyTagLinks", foreign.ToString()).Json();
            var read = Host.Get(Path("retentionpolicies/" + policy), key).Json()["RetentionPolicy"];
            Assert.Equal(new[] { name, "new" }, new[] { (string)read["Name"], (string)read["Description"] });
            Assert.Equal(second, (Guid)read["RetentionTags"].Single()["TagGuid"]);
            Assert.Equal(name, (string)Exchange("RetentionPolicy", policy)["Name"]);

            Host.Form(HttpMethod.Put, Path("retentionpolicies/" + policy), key, "application/json", "Name", name, "Description", "new").Json();
            Assert.Empty(Host.Get(Path("retentionpolicies/" + policy), key).Json()["RetentionPolicy"]["RetentionTags"]);
        }

        [Fact]
        public void PolicyIsDeletedHereAndInExchange()
        {
            Guid tag = Tag(Host.Unique("t"));
            Guid policy = Policy(Host.Unique("p"), tag);
            Host.Send(HttpMethod.Delete, Path("retentionpolicies/" + policy), key).Json();
            Assert.Equal(0L, Host.Sql("SELECT count(*) FROM \"exch_RetentionTagToPolicy\" WHERE \"RetentionId\" = @p0", policy));
            Assert.Null(Exchange("RetentionPolicy", policy));
            Assert.Equal(1L, Host.Sql("SELECT count(*) FROM \"exch_RetentionTags\" WHERE \"TagGuid\" = @p0", tag));
        }

        [Fact]
        public void MissingFieldsAnswerTheirMessage()
        {
            var error = HttpStatusCode.InternalServerError;
            Assert.Equal("Missing field Name", (string)Host.Form(HttpMethod.Post, Path("retentiontags"), key, "application/json", "RetentionAction", "MoveToArchive").Json(error)["error"]);
            Assert.Equal("Missing field RetentionAction", (string)Host.Form(HttpMethod.Post, Path("retentiontags"), key, "application/json", "Name", "x").Json(error)["error"]);
            Assert.Equal("Missing field AgeLimitForRetentionDays", (string)Host.Form(HttpMethod.Post, Path("retentiontags"), key, "application/json", "Name", "x", "RetentionType", "All", "RetentionAction", "MoveToArchive", "AgeLimitForRetention", "days").Json(error)["error"]);
            Assert.Equal("Missing field Description", (string)Host.Form(HttpMethod.Post, Path("retentionpolicies"), key, "application/json", "Name", "x").Json(error)["error"]);
            Guid policy = Policy(Host.Unique("p"));
            Assert.Equal("Missing field Name", (string)Host.Form(HttpMethod.Put, Path("retentionpolicies/" + policy), key, "application/json", "Description", "x").Json(error)["error"]);
        }

        [Fact]
        public void OnlyAllowedAdminsOfTheCompanyChangeRetention()
        {
            Guid tag = Tag(Host.Unique("t"));
            string other = Host.Company();
            string viewer = Host.User(company, "CompanyAdmin", "ViewUser"), outsider = Host.User(other, "CompanyAdmin", "CreateRetention,UpdateRetention,DeleteRetention");
            Assert.Equal(HttpStatusCode.Unauthorized, Host.Form(HttpMethod.Post, Path("retentiontags"), null, "application/json", "Name", "x").StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Host.Form(HttpMethod.Post, Path("retentionpolicies"), viewer, "application/json", "Name", "x").StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Host.Send(HttpMethod.Delete, Path("retentiontags/" + tag), outsider).StatusCode);
            // Through its own company's path, an admin doesn't reach another company's tag.
            Assert.Equal("Unable to find retention tag in the database", (string)Host.Send(HttpMethod.Delete, Path("retentiontags/" + tag, other), outsider).Json(HttpStatusCode.InternalServerError)["error"]);
            Assert.NotNull(Exchange("RetentionPolicyTag", tag));
        }

        [Fact]
        public void WhenSavingFailsExchangeIsRolledBack()
        {
            string policy = Host.Unique("failp"), tag = Host.Unique("failt");
            Host.Sql("ALTER TABLE \"exch_RetentionPolicies\" ADD CONSTRAINT test_fail CHECK (\"Name\" <> '" + policy + "'); " +
                "ALTER TABLE \"exch_RetentionTags\" ADD CONSTRAINT test_fail CHECK (\"Name\" <> '" + tag + "')");
            try
            {
                Host.Form(HttpMethod.Post, Path("retentionpolicies"), key, "application/json", "Name", policy, "Description", "d").Json(HttpStatusCode.InternalServerError);
                Host.Form(HttpMethod.Post, Path("retentiontags"), key, "application/json", "Name", tag, "RetentionType", "All", "RetentionAction", "MoveToArchive", "AgeLimitForRetention", "never").Json(HttpStatusCode.InternalServerError);
            }
            finally
            {
                Host.Sql("ALTER TABLE \"exch_RetentionPolicies\" DROP CONSTRAINT test_fail; ALTER TABLE \"exch_RetentionTags\" DROP CONSTRAINT test_fail");
            }
            string exchange = Exchange().ToString();
            Assert.DoesNotContain(policy, exchange);
            Assert.DoesNotContain(tag, exchange);
        }
    }
}
