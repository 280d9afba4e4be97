using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Xunit;

namespace CloudPanel.Tests
{
    // Company documentation under /company/{CompanyCode}/documentation.
    public class DocumentationTests
    {
        private readonly string company = Host.Company();
        private readonly string key;
        private readonly string docs;

        public DocumentationTests()
        {
            key = Host.User(company, "CompanyAdmin", "ViewPassword,CreatePassword");
            docs = "/company/" + company + "/documentation";
        }

        private HttpResponseMessage Upload(HttpMethod method, string path, string fileName, string content, params string[] pairs)
        {
            var form = new MultipartFormDataContent();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                form.Add(new StringContent(pairs[i + 1]), pairs[i]);
            }
            if (fileName != null)
            {
                form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(content)), "file", fileName);
            }
            return Host.Send(method, docs + path, key, "*/*", form);
        }

        // Made on this company's page by a super admin of another company.
        private int CreatePassword(string name, string password, int category)
        {
            Assert.Contains("Saved", Host.Form(HttpMethod.Post, docs + "/passwords", Host.User(Host.Company(), "SuperAdmin"), "text/html", "name", name, "password", password, "secrecy", "1", "category_id", category.ToString(), "reference", "rack 4").Text());
            return (int)Host.Sql("SELECT max(\"PasswordId\") FROM \"doc_password\" WHERE \"Description\" = @p0", name);
        }

        [Fact]
        public void DocumentationPageAndCategoriesAreShown()
        {
            string category = Host.Unique("Servers");
            Host.Category(category);
            Assert.Contains("documentation/passwords", Host.Get(docs, key, "text/html").Text());
            Assert.Contains(category, Host.Get(docs + "/passwords", key).Json().Select(x => (string)x["Name"]));
            Assert.Contains(category, Host.Get(docs + "/passwords", key, "text/html").Text());
        }

        [Fact]
        public void PasswordIsStoredEncryptedReadChangedLoggedAndDeleted()
        {
            int category = Host.Category(Host.Unique("Cat"));
            string name = Host.Unique("Router");
            int id = CreatePassword(name, "s3cret!", category);
            Assert.Equal(category, (int)Host.Sql("SELECT \"CategoryId\" FROM \"doc_password\" WHERE \"PasswordId\" = @p0", id));
            Assert.Equal(company, Host.Sql("SELECT c.\"CompanyCode\" FROM \"doc_password\" p JOIN \"Companies\" c ON c.\"CompanyId\" = p.\"CompanyId\" WHERE p.\"PasswordId\" = @p0", id));
            Assert.NotEqual("s3cret!", Host.Sql("SELECT \"Password\" FROM \"doc_password\" WHERE \"PasswordId\" = @p0", id));

            var read = Host.Get(docs + "/passwords/" + id, key).Json()["Data"];
            Assert.Equal("s3cret!", (string)read["Password"]);
            Assert.Equal("Private", (string)read["Secrecy"]);
            Assert.Contains("s3cret!", Host.Get(docs + "/passwords/" + id, key, "text/html").Text());

            Assert.Contains("Saved", Host.Form(HttpMethod.Put, docs + "/passwords/" + id, key, "text/html", "name", name, "password", "n3w", "secrecy", "0", "category_id", category.ToString(), "reference", "rack 4").Text());
            Assert.Equal("n3w", (string)Host.Get(docs + "/passwords/" + id, key).Json()["Data"]["Password"]);
            var log = Host.Get(docs + "/passwords/" + id + "/changelog", key).Json()["Data"];
            Assert.Equal(new[] { "Created password " + name, "Updated password " + name + ": password, secrecy" }, log.Select(x => (string)x["Message"]));
            Assert.Contains("Created password", Host.Get(docs + "/passwords/" + id + "/changelog", key, "text/html").Text());

            Assert.Contains("Saved", Host.Form(HttpMethod.Delete, docs + "/passwords/" + id, key, "text/html").Text());
            Host.Get(docs + "/passwords/" + id, key).Json(HttpStatusCode.NotFound);
        }

        [Fact]
        public void PasswordUpdateLogsTheOldPasswordAuditsAndRefusesPwnedPasswords()
        {
            int category = Host.Category(Host.Unique("Cat"));
            int id = CreatePassword(Host.Unique("Db"), "old-one", category);
            var update = "/password/update/" + id;

            var json = Host.Send(HttpMethod.Put, docs + update, key, "application/json", new FormUrlEncodedContent(new Dictionary<string, string>
                { ["Username"] = "sa", ["Description"] = "Database", ["CategoryId"] = category.ToString(), ["Password"] = "brand-new-9" })).Json();
            Assert.Equal("Successfully updated password", (string)json["data"]);
            Assert.Equal("brand-new-9", (string)Host.Get(docs + "/passwords/" + id, key).Json()["Data"]["Password"]);
            Assert.Equal("sa", Host.Sql("SELECT \"Username\" FROM \"doc_password\" WHERE \"PasswordId\" = @p0", id));
            Assert.Equal(1L, Host.Sql("SELECT count(*) FROM \"doc_passwordchangelog\" WHERE \"PasswordId\" = @p0 AND \"OldPassword\" <> 'old-one' AND \"Key\" <> ''", id));
            Assert.Equal("Save", Host.Sql("SELECT \"Task\" FROM \"doc_passwordaudit\" WHERE \"PasswordId\" = @p0", id));

            var pwned = Host.Send(HttpMethod.Put, docs + update, key, "application/json", new FormUrlEncodedContent(new Dictionary<string, string> { ["Description"] = "Database", ["Password"] = "password" }));
            Assert.Contains("compromised 9545824 time(s)", (string)pwned.Json(HttpStatusCode.InternalServerError)["error"]);
            Assert.Equal("brand-new-9", (string)Host.Get(docs + "/passwords/" + id, key).Json()["Data"]["Password"]);

            string other = Host.Company();
            Host.Send(HttpMethod.Put, "/company/" + other + "/documentation" + update, Host.User(other, "CompanyAdmin", "ViewPassword"), "application/json",
                new FormUrlEncodedContent(new Dictionary<string, string> { ["Password"] = "x" })).Json(HttpStatusCode.InternalServerError);
        }

        [Fact]
        public void PasswordFieldsAndPermissionsAreChecked()
        {
            Assert.Equal("Password cannot be empty", (string)Host.Form(HttpMethod.Post, docs + "/passwords", key, "application/json", "name", "n", "password", "", "secrecy", "0").Json(HttpStatusCode.BadRequest)["Message"]);
            Assert.Equal("Password Name cannot be empty", (string)Host.Form(HttpMethod.Post, docs + "/passwords", key, "application/json", "password", "p", "secrecy", "0").Json(HttpStatusCode.BadRequest)["Message"]);
            Assert.Equal("Secrecy cannot be empty", (string)Host.Form(HttpMethod.Put, docs + "/passwords/1", key, "application/json", "name", "n", "password", "p").Json(HttpStatusCode.BadRequest)["Message"]);

            string viewer = Host.User(company, "CompanyAdmin", "ViewPassword");
            Assert.Equal(HttpStatusCode.OK, Host.Get(docs + "/passwords", viewer).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Host.Form(HttpMethod.Post, docs + "/passwords", viewer, "application/json", "name", "n", "password", "p", "secrecy", "0").StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Host.Form(HttpMethod.Post, docs + "/productkeys", viewer, "application/json", "product", "p", "key", "k", "expiry", "2030-01-01").StatusCode);
            string plain = Host.User(company, "CompanyAdmin");
            foreach (var path in new[] { "/passwords", "/productkeys", "/sslcertificates" })
            {
                Assert.Equal(HttpStatusCode.Forbidden, Host.Get(docs + path, plain).StatusCode);
            }
            Assert.Equal(HttpStatusCode.Forbidden, Host.Get("/company/" + Host.Company() + "/documentation/files", key).StatusCode);
        }

        [Fact]
        public void FileIsUploadedListedFetchedReplacedAndDeleted()
        {
            string name = Host.Unique("Handbook");
            Assert.Contains("Saved", Upload(HttpMethod.Post, "/files", "guide.txt", "version one", "name", name).Text());
            var file = Host.Get(docs + "/files", key).Json()["Data"].Single(x => (string)x["Name"] == name);
            string url = docs + "/files/" + file["ID"];
            Assert.Contains(name, Host.Get(docs + "/files", key, "text/html").Text());

            var inline = Host.Get(url, key, "*/*");
            Assert.Equal("version one", inline.Text());
            Assert.Equal("inline", inline.Content.Headers.ContentDisposition.DispositionType);
            Assert.Equal("text/plain", inline.Content.Headers.ContentType.MediaType);
            var download = Host.Get(url + "?mode=download", key, "*/*");
            Assert.Equal("attachment", download.Content.Headers.ContentDisposition.DispositionType);

            Assert.Equal(HttpStatusCode.OK, Upload(HttpMethod.Put, "/files/" + file["ID"], "drafts/guide2.txt", "version two", "name", name + "-2").StatusCode);
            Assert.Equal("version two", Host.Get(url, key, "*/*").Text());
            var replaced = Host.Get(docs + "/files", key).Json()["Data"].Single(x => (int)x["ID"] == (int)file["ID"]);
            Assert.Equal(2, (int)replaced["Version"]);
            Assert.Equal(name + "-2", (string)replaced["Name"]);

            Assert.Equal("Document Name can not be blank", (string)Upload(HttpMethod.Post, "/files", "a.txt", "x", "name", "").Json(HttpStatusCode.BadRequest)["Message"]);
            Assert.Equal("No file supplied", (string)Upload(HttpMethod.Post, "/files", null, null, "name", "n").Json(HttpStatusCode.BadRequest)["Message"]);

            Assert.Contains("Saved", Host.Form(HttpMethod.Delete, docs + "/files/" + file["ID"], key, "text/html").Text());
            Assert.DoesNotContain(Host.Get(docs + "/files", key).Json()["Data"], x => (int)x["ID"] == (int)file["ID"]);
        }

        [Fact]
        public void TutorialIsWrittenViewedEditedIllustratedAndDeleted()
        {
            string title = Host.Unique("Setup ");
            Assert.Contains("name=\"markdown\"", Host.Get(docs + "/tutorials/new", key, "text/html").Text());
            Assert.Contains("Saved", Host.Form(HttpMethod.Post, docs + "/tutorials/new", key, "text/html", "name", title, "description", "How: to start", "markdown", "# Start\n\nRun **this**.").Text());
            var tutorial = Host.Get(docs + "/tutorials", key).Json()["Data"].Single(x => (string)x["Title"] == title);
            string path = docs + "/tutorials/" + tutorial["ID"];
            Assert.StartsWith("---\nAuthor: ", File.ReadAllText((string)tutorial["FilePath"]));
            Assert.Contains("<strong>this</strong>", File.ReadAllText((string)tutorial["HTMLPath"]));
            Assert.Contains(title, Host.Get(docs + "/tutorials", key, "text/html").Text());

            string page = Host.Get(path, key, "text/html").Text();
            Assert.Contains("<h1 id=\"start\">Start</h1>", page);
            Assert.Contains("How: to start", page);
            var view = Host.Get(path, key).Json()["Data"];
            Assert.Equal("# Start\n\nRun **this**.", (string)view["Item3"]["Markdown"]);
            int change = (int)view["Item2"].Single()["ID"];
            Assert.Contains("Run **this**.", Host.Get(path + "/changes/" + change, key, "text/html").Text());
            Host.Get(path + "/changes/0", key).Json(HttpStatusCode.NotFound);

            Assert.Contains("Run **this**.", Host.Get(path + "/edit", key, "text/html").Text());
            Assert.Contains("Saved", Host.Form(HttpMethod.Post, docs + "/tutorials/" + tutorial["ID"] + "/edit", key, "text/html", "description", "Changed", "markdown", "# Again").Text());
            Assert.Contains("<h1 id=\"again\">Again</h1>", Host.Get(path, key, "text/html").Text());
            Assert.Equal(2, Host.Get(path, key).Json()["Data"]["Item2"].Count());
            Assert.Equal("Please enter a description", (string)Host.Form(HttpMethod.Post, path + "/edit", key, "application/json", "markdown", "x").Json(HttpStatusCode.BadRequest)["Message"]);

            string url = (string)Upload(HttpMethod.Post, "/tutorials/" + tutorial["ID"] + "/edit/image", "shots/shot.png", "PNGDATA").Json()["url"];
            Assert.EndsWith(path + "/image/shot.png", url);
            var image = Host.Get(url.Substring(Host.Url.Length), key, "*/*");
            Assert.Equal("PNGDATA", image.Text());
            Assert.Equal("image/png", image.Content.Headers.ContentType.MediaType);

            Assert.Contains("Saved", Host.Form(HttpMethod.Delete, docs + "/tutorials/" + tutorial["ID"], key, "text/html").Text());
            Host.Get(path, key).Json(HttpStatusCode.NotFound);
        }

        [Fact]
        public void TutorialNamesAndFieldsAreChecked()
        {
            string title = Host.Unique("T");
            Host.Form(HttpMethod.Post, docs + "/tutorials/new", key, "text/html", "name", title, "description", "d", "markdown", "m").Text();
            Func<string, string, string, string> refused = (name, description, markdown) =>
                (string)Host.Form(HttpMethod.Post, docs + "/tutorials/new", key, "application/json", "name", name, "description", description, "markdown", markdown).Json(HttpStatusCode.BadRequest)["Message"];
            Assert.Equal("Tutorial name already exists", refused(title, "d", "m"));
            Assert.Equal("Tutorial names cannot contain special characters", refused("a/b", "d", "m"));
            Assert.Equal("Please enter a name for this tutorial", refused("", "d", "m"));
            Assert.Equal("Please enter a description", refused("x", "", "m"));
            Assert.Equal("Please enter Markdown in the Content box", refused("x", "d", ""));
        }

        [Fact]
        public void ProductKeyIsStoredEncryptedReadUpdatedAndDeleted()
        {
            int category = Host.Category(Host.Unique("Cat"));
            string product = Host.Unique("Windows");
            Assert.Contains(Host.Get(docs + "/productkeys", key).Json(), x => (int)x["CategoryId"] == category);
            Assert.Contains("name=\"key\"", Host.Get(docs + "/productkeys", key, "text/html").Text());
            Assert.Contains("Saved", Host.Form(HttpMethod.Post, docs + "/productkeys", key, "text/html", "product", product, "key", "AAAA-BBBB", "expiry", "2030-01-31", "category_id", category.ToString(), "reference", "po-1").Text());
            int id = (int)Host.Sql("SELECT \"ID\" FROM \"doc_product_key\" WHERE \"Product\" = @p0", product);
            Assert.NotEqual("AAAA-BBBB", Host.Sql("SELECT \"Key\" FROM \"doc_product_key\" WHERE \"ID\" = @p0", id));

            var read = Host.Get(docs + "/productkeys/" + id, key).Json()["Data"];
            Assert.Equal("AAAA-BBBB", (string)read["Key"]);
            Assert.Equal(new DateTime(2030, 1, 31), (DateTime)read["Expiry"]);
            Assert.Contains("AAAA-BBBB", Host.Get(docs + "/productkeys/" + id, key, "text/html").Text());

            Assert.Contains("Saved", Host.Form(HttpMethod.Put, docs + "/productkeys/" + id, key, "text/html", "product", product, "key", "CCCC-DDDD", "expiry", "2031-02-28", "category_id", category.ToString()).Text());
            Assert.Equal("CCCC-DDDD", (string)Host.Get(docs + "/productkeys/" + id, key).Json()["Data"]["Key"]);

            Assert.Equal("Product Key cannot be empty", (string)Host.Form(HttpMethod.Post, docs + "/productkeys", key, "application/json", "product", "p", "expiry", "2030-01-01").Json(HttpStatusCode.BadRequest)["Message"]);
            Assert.Equal("Product cannot be empty", (string)Host.Form(HttpMethod.Put, docs + "/productkeys/" + id, key, "application/json", "key", "k", "expiry", "2030-01-01").Json(HttpStatusCode.BadRequest)["Message"]);
            Assert.Equal("Expiry cannot be empty", (string)Host.Form(HttpMethod.Post, docs + "/productkeys", key, "application/json", "product", "p", "key", "k").Json(HttpStatusCode.BadRequest)["Message"]);

            Assert.Contains("Saved", Host.Form(HttpMethod.Delete, docs + "/productkeys/" + id, key, "text/html").Text());
            Host.Get(docs + "/productkeys/" + id, key).Json(HttpStatusCode.NotFound);
        }

        [Fact]
        public void SslCertificateIsSplitStoredEncryptedReadUpdatedAndDeleted()
        {
            const string leaf = "-----BEGIN CERTIFICATE-----\nTEVBRg==\n-----END CERTIFICATE-----";
            const string ca = "-----BEGIN CERTIFICATE-----\nQ0E=\n-----END CERTIFICATE-----";
            const string privateKey = "-----BEGIN PRIVATE KEY-----\nS0VZ\n-----END PRIVATE KEY-----";
            int category = Host.Category(Host.Unique("Cat"));
            string product = Host.Unique("Web");
            Assert.Contains(Host.Get(docs + "/sslcertificates", key).Json(), x => (int)x["CategoryId"] == category);
            Assert.Contains("type=\"file\"", Host.Get(docs + "/sslcertificates", key, "text/html").Text());

            Assert.Contains("Saved", Upload(HttpMethod.Post, "/sslcertificates", "bundle.pem", leaf + "\n" + ca + "\n" + privateKey + "\n", "product", product, "expiry", "2030-03-01", "category_id", category.ToString()).Text());
            int id = (int)Host.Sql("SELECT \"ID\" FROM \"doc_ssl_certificate\" WHERE \"Product\" = @p0", product);
            Assert.Equal(0L, Host.Sql("SELECT count(*) FROM \"doc_ssl_certificate\" WHERE \"ID\" = @p0 AND (\"CertificateBinary\" LIKE '%BEGIN%' OR \"KeyBinary\" LIKE '%BEGIN%')", id));

            var read = Host.Get(docs + "/sslcertificates/" + id, key).Json()["Data"];
            Assert.Equal(leaf, (string)read["CertificateBinary"]);
            Assert.Equal(leaf + "\n" + ca, (string)read["CertificateFullBinary"]);
            Assert.Equal(privateKey, (string)read["KeyBinary"]);
            Assert.Equal("PEM", (string)read["CertificateType"]);
            Assert.Equal("bundle.pem", (string)read["KeyFileName"]);
            Assert.Contains("PRIVATE KEY", Host.Get(docs + "/sslcertificates/" + id, key, "text/html").Text());

            Assert.Contains("Saved", Upload(HttpMethod.Put, "/sslcertificates/" + id, null, null, "product", product + "-2", "expiry", "2031-03-01", "category_id", category.ToString()).Text());
            read = Host.Get(docs + "/sslcertificates/" + id, key).Json()["Data"];
            Assert.Equal(product + "-2", (string)read["Product"]);
            Assert.Equal(privateKey, (string)read["KeyBinary"]);
            Assert.Contains("Saved", Upload(HttpMethod.Put, "/sslcertificates/" + id, "certs/renewed.pem", leaf + "\n" + privateKey, "product", product, "expiry", "2031-03-01", "category_id", category.ToString()).Text());

            Assert.Equal("A certificate file must be provided", (string)Upload(HttpMethod.Post, "/sslcertificates", null, null, "product", "p", "expiry", "2030-01-01").Json(HttpStatusCode.BadRequest)["Message"]);
            Assert.Equal("Expiry cannot be empty", (string)Upload(HttpMethod.Put, "/sslcertificates/" + id, null, null, "product", "p").Json(HttpStatusCode.BadRequest)["Message"]);

            Assert.Contains("Saved", Host.Form(HttpMethod.Delete, docs + "/sslcertificates/" + id, key, "text/html").Text());
            Host.Get(docs + "/sslcertificates/" + id, key).Json(HttpStatusCode.NotFound);
        }
    }
}
