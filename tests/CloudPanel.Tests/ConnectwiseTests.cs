using Newtonsoft.Json.Linq;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Xunit;

namespace CloudPanel.Tests
{
    public class ConnectwiseTests
    {
        // Gives a record to the ConnectWise stand-in at the INT_CW_URL setting; returns its id.
        private static int Give(string collection, object record)
        {
            string url = (string)Host.Sql("SELECT \"SettingValue\" FROM \"cp_Settings\" WHERE \"SettingKey\" = 'INT_CW_URL'");
            var response = Host.Http.PostAsync(url + collection, new StringContent(JObject.FromObject(record).ToString(), Encoding.UTF8, "application/json")).Result;
            return (int)JObject.Parse(response.Content.ReadAsStringAsync().Result)["id"];
        }

        private static string Path(string company, string path)
        {
            return $"/company/{company}/integrations/connectwise{path}";
        }

        private static HttpResponseMessage SetMappings(string company, string key, string json)
        {
            return Host.Send(HttpMethod.Post, Path(company, "/mappings"), key, "application/json", new StringContent(json, Encoding.UTF8, "application/json"));
        }

        // A company mapped to a ConnectWise customer with two agreements; returns the local agreement IDs by name.
        private static int[] Mapped(string company, string key)
        {
            SetMappings(company, key, "{\"CWCompanyId\": 7, \"CWCompanyName\": \"Cust\", \"Agreements\": [{\"CWAgreementId\": 1, \"CWAgreementName\": \"A\"}, {\"CWAgreementId\": 2, \"CWAgreementName\": \"B\"}]}").Json();
            var agreements = Host.Get(Path(company, "/mappings"), key).Json()["Agreements"];
            return new[] { "A", "B" }.Select(n => (int)agreements.Single(x => (string)x["CWAgreementName"] == n)["ID"]).ToArray();
        }

        [Fact]
        public void ProductsAndCustomersAreSearched()
        {
            string tag = Host.Unique("t");
            Give("/procurement/catalog", new { identifier = "P1", description = "Backup and Recovery " + tag + " 50GB" });
            Give("/procurement/catalog", new { identifier = "P2", description = "Archive " + tag });
            int customer = Give("/company/companies", new { identifier = "C1", name = tag + " and Sons" });
            string key = Host.User(Host.Company(), "BillingAdmin");

            var products = Host.Get(Path("X", "/products?q=Backup and Recovery " + tag), key).Json();
            Assert.Equal("Backup and Recovery " + tag + " 50GB", (string)products.Single()["Description"]);
            Assert.Equal(2, Host.Get(Path("X", "/products?q=" + tag), key).Json().Count());
            Assert.Equal(customer, (int)Host.Get(Path("X", "/customers?q=" + tag + " and Sons"), key).Json().Single()["Id"]);
        }

        [Fact]
        public void CustomerAgreementsAreTheActiveOnesByName()
        {
            int customer = Give("/company/companies", new { identifier = "C", name = Host.Unique("c") });
            int other = Give("/company/companies", new { identifier = "O", name = Host.Unique("o") });
            Give("/finance/agreements", new { name = "Zeta", company = new { id = customer }, agreementStatus = "Active" });
            Give("/finance/agreements", new { name = "Alpha", company = new { id = customer }, agreementStatus = "Active" });
            Give("/finance/agreements", new { name = "Beta", company = new { id = customer }, agreementStatus = "Cancelled" });
            Give("/finance/agreements", new { name = "Other", company = new { id = other }, agreementStatus = "Active" });

            var agreements = Host.Get(Path("X", $"/customers/{customer}/agreements"), Host.User(Host.Company(), "BillingAdmin")).Json();
            Assert.Equal(new[] { "Alpha", "Zeta" }, agreements.Select(x => (string)x["Name"]));
            Assert.All(agreements, x => Assert.Equal("Active", (string)x["AgreementStatus"]));
        }

        [Fact]
        public void MappingsAreSetReadAndDeleted()
        {
            string company = Host.Company();
            string key = Host.User(company, "BillingAdmin");
            Assert.Equal(JTokenType.Null, Host.Get(Path(company, "/mappings"), key).Json().Type);

            Mapped(company, key);
            SetMappings(company, key, "{\"CWCompanyId\": 8, \"CWCompanyName\": \"Renamed\", \"Agreements\": [{\"CWAgreementId\": 2, \"CWAgreementName\": \"B\"}, {\"CWAgreementId\": 3, \"CWAgreementName\": \"C\"}]}").Json();
            var mapping = Host.Get(Path(company, "/mappings"), key).Json();
            Assert.Equal("Renamed", (string)mapping["CWCompanyName"]);
            Assert.Equal(new[] { 1, 2, 3 }, mapping["Agreements"].Select(x => (int)x["CWAgreementId"]).OrderBy(x => x));
            Assert.Equal(2L, Host.Sql("SELECT count(*) FROM \"AuditLog\" WHERE \"CompanyCode\" = @p0 AND \"Message\" LIKE '%have been set%'", company));

            Host.Send(HttpMethod.Delete, Path(company, "/mappings"), key).Json();
            Assert.Equal(JTokenType.Null, Host.Get(Path(company, "/mappings"), key).Json().Type);
            Assert.Equal(0L, Host.Sql("SELECT count(*) FROM \"tp_CWAgreements\" a JOIN \"Companies\" c ON c.\"CompanyId\" = a.\"CompanyId\" WHERE c.\"CompanyCode\" = @p0", company));
        }

        [Fact]
        public void AgreementIsGivenASecurityGroupUpdatedAndDeleted()
        {
            string company = Host.Company(), other = Host.Company();
            string key = Host.User(company, "BillingAdmin");
            int[] ids = Mapped(company, key);
            int foreign = Mapped(other, key)[0];

            Host.Form(HttpMethod.Post, Path(company, "/mappings/securitygroup"), key, "application/json", "AgreementID", ids[0].ToString(), "CWProductId", "12", "CWDescription", "Mailbox", "SecurityGroup", "Mail Users").Json();
            Host.Form(HttpMethod.Post, Path(company, "/mappings/update"), key, "application/json", "ID", ids[0].ToString(), "CWAgreementId", "9", "CWAgreementName", "A2").Json();
            var agreement = Host.Get(Path(company, "/mappings"), key).Json()["Agreements"].Single(x => (int)x["ID"] == ids[0]);
            Assert.Equal(9, (int)agreement["CWAgreementId"]);
            Assert.Equal("A2", (string)agreement["CWAgreementName"]);
            Assert.Equal("Mail Users", (string)agreement["ProductToSecurityGroup"]["SecurityGroup"]);
            Assert.Equal(12, (int)agreement["ProductToSecurityGroup"]["CWProductId"]);
            Assert.Equal(2L, Host.Sql("SELECT count(*) FROM \"AuditLog\" WHERE \"CompanyCode\" = @p0 AND (\"Message\" LIKE '%security group Mail Users%' OR \"Message\" LIKE '%A2 has been updated%')", company));

            // Another company's agreement is not found through this company.
            Host.Form(HttpMethod.Post, Path(company, "/mappings/securitygroup"), key, "application/json", "AgreementID", foreign.ToString(), "CWProductId", "1").Json(HttpStatusCode.NotFound);
            Host.Form(HttpMethod.Post, Path(company, "/mappings/update"), key, "application/json", "ID", foreign.ToString(), "CWAgreementName", "X").Json(HttpStatusCode.NotFound);
            Host.Send(HttpMethod.Delete, Path(company, $"/mappings/agreement/{foreign}"), key).Json();
            Assert.Equal(2, Host.Get(Path(other, "/mappings"), key).Json()["Agreements"].Count());

            Host.Send(HttpMethod.Delete, Path(company, $"/mappings/agreement/{ids[0]}"), key).Json();
            Assert.Equal(new[] { ids[1] }, Host.Get(Path(company, "/mappings"), key).Json()["Agreements"].Select(x => (int)x["ID"]));
            Assert.Equal(0L, Host.Sql("SELECT count(*) FROM \"tp_CWProductToSecurityGroup\" WHERE \"AgreementID\" = @p0", ids[0]));
        }

        [Fact]
        public void SyncResultsListEachAgreementsLastResults()
        {
            string company = Host.Company();
            string key = Host.User(company, "BillingAdmin");
            int[] ids = Mapped(company, key);
            string name = Host.Unique("sync");
            Host.Sql("UPDATE \"tp_CWAgreements\" SET \"CWAgreementName\" = @p0, \"LastAttempted\" = now(), \"LastResult\" = 'Added 3|Removed 1|' WHERE \"ID\" = @p1", name, ids[0]);
            Host.Sql("UPDATE \"tp_CWAgreements\" SET \"CWAgreementName\" = @p0 WHERE \"ID\" = @p1", name + "-never", ids[1]);

            var results = Host.Get(Path(company, "/agreements/syncresults"), key).Json();
            var result = results.Single(x => (string)x["Name"] == name);
            Assert.Equal(new[] { "Added 3", "Removed 1" }, result["LastResultList"].Select(x => (string)x));
            Assert.NotEqual(JTokenType.Null, result["LastAttempted"].Type);
            Assert.Equal(new[] { "" }, results.Single(x => (string)x["Name"] == name + "-never")["LastResultList"].Select(x => (string)x));
        }

        [Fact]
        public void OnlyBillingAdminsGetIn()
        {
            string company = Host.Company();
            Assert.Contains("ConnectWise integration", Host.Get(Path(company, "/"), Host.User(company, "BillingAdmin"), "text/html").Text());
            Assert.Equal(HttpStatusCode.Forbidden, Host.Get(Path(company, "/mappings"), Host.User(company, "SuperAdmin")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Host.Get(Path(company, "/customers?q=a"), Host.User(company, "CompanyAdmin", "ViewUser")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Host.Get(Path(company, "/products?q=a"), null).StatusCode);
        }
    }
}
