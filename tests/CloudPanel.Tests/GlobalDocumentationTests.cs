using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace CloudPanel.Tests
{
    public class GlobalDocumentationTests
    {
        private const string Base = "/features/documentation";

        public static int Password(string companyCode, int categoryId, string username, string description, string url = null)
        {
            return (int)Host.Sql("INSERT INTO doc_password (\"CompanyId\", \"CategoryId\", \"Username\", \"Description\", \"Url\") " +
                "VALUES ((SELECT \"CompanyId\" FROM \"Companies\" WHERE \"CompanyCode\" = @p0), @p1, @p2, @p3, @p4) RETURNING \"PasswordId\"", companyCode, categoryId, username, description, url);
        }

        [Fact]
        public void CategoriesAreSearchedSortedAndPagedAfterTheSearch()
        {
            string tag = Host.Unique("cat");
            Host.Category(tag + " 10", "b");
            Host.Category(tag + " 9", "c");
            Host.Category(tag + " 2", "a");
            string key = Host.User(Host.Company(), "SuperAdmin");

            var byName = Host.Get($"{Base}/categories?draw=5&start=1&length=1&search[value]={tag.ToUpper()}&order[0][column]=0&order[0][dir]=asc", key).Json();
            Assert.Equal(5, (int)byName["draw"]);
            Assert.Equal(3, (int)byName["recordsFiltered"]);
            Assert.Equal(new[] { tag + " 9" }, byName["data"].Select(x => (string)x["Name"]));

            var byDescription = Host.Get($"{Base}/categories?draw=1&start=0&length=10&search[value]={tag}&order[0][column]=1&order[0][dir]=desc", key).Json();
            Assert.Equal(new[] { "c", "b", "a" }, byDescription["data"].Select(x => (string)x["Description"]));

            var narrowed = Host.Get($"{Base}/categories?draw=1&start=0&length=10&search[value]={tag} 1", key).Json();
            Assert.Equal(new[] { tag + " 10" }, narrowed["data"].Select(x => (string)x["Name"]));
        }

        [Fact]
        public void CategoryIsAddedRenamedAndDeletedWithAuditRows()
        {
            string name = Host.Unique("cat"), renamed = name + "-renamed";
            string key = Host.User(Host.Company(), "SuperAdmin");

            var added = Host.Form(HttpMethod.Post, Base + "/categories", key, "application/json", "Name", name, "Description", "first").Json();
            Assert.Equal("Successfully added category.", (string)added["success"]);
            int id = (int)Host.Sql("SELECT \"CategoryId\" FROM doc_category WHERE \"Name\" = @p0", name);
            Assert.Equal("first", (string)Host.Get($"{Base}/categories/{id}", key).Json()["category"]["Description"]);
            Assert.Equal(1, Host.Audits("TargetObject", name));

            var duplicate = Host.Form(HttpMethod.Post, Base + "/categories", key, "application/json", "Name", name).Json(HttpStatusCode.InternalServerError);
            Assert.Equal("The category already exists", (string)duplicate["error"]);
            Assert.Equal(1L, Host.Sql("SELECT count(*) FROM doc_category WHERE \"Name\" = @p0", name));

            Host.Form(HttpMethod.Put, Base + "/categories", key, "application/json", "CategoryId", id.ToString(), "Name", renamed, "Description", "second").Json();
            Assert.Equal("second", Host.Sql("SELECT \"Description\" FROM doc_category WHERE \"Name\" = @p0", renamed));
            Assert.Equal(1, Host.Audits("TargetObject", renamed));
            string otherName = Host.Unique("cat");
            int other = Host.Category(otherName);
            Host.Form(HttpMethod.Put, Base + "/categories", key, "application/json", "CategoryId", other.ToString(), "Name", renamed).Json(HttpStatusCode.InternalServerError);

            Password(Host.Company(), id, "root", "in use");
            var inUse = Host.Form(HttpMethod.Delete, Base + "/categories", key, "application/json", "CategoryId", id.ToString()).Json(HttpStatusCode.InternalServerError);
            Assert.Contains("already in use", (string)inUse["error"]);
            Host.Form(HttpMethod.Delete, Base + "/categories", key, "application/json").Json(HttpStatusCode.InternalServerError);

            var deleted = Host.Form(HttpMethod.Delete, Base + "/categories", key, "application/json", "CategoryId", other.ToString()).Json();
            Assert.DoesNotContain(deleted["categories"], x => (int)x["CategoryId"] == other);
            Assert.Null(Host.Sql("SELECT 1 FROM doc_category WHERE \"CategoryId\" = @p0", other));
            Assert.Equal(1, Host.Audits("TargetObject", otherName));
        }

        [Fact]
        public void PasswordsOfEveryCompanyAreSearchedAndSorted()
        {
            string tag = Host.Unique("pw");
            int category = Host.Category(Host.Unique("cat"));
            string a = Host.Company(), b = Host.Company(Host.Company());
            Password(a, category, "alice", tag + " mail", "https://mail.test");
            Password(b, category, "bob", tag + " router");
            Password(b, category, "carol", "other");
            string key = Host.User(Host.Company(), "SuperAdmin");
            Host.Form(HttpMethod.Post, "/company/" + b + "/documentation/passwords", key, "text/html", "name", "no user name", "password", "p", "secrecy", "0", "category_id", category.ToString()).Text();

            var all = Host.Get(Base + "/passwords", key).Json();
            Assert.Equal(1, all["data"].Count(x => (string)x["CompanyCode"] == a));
            Assert.Equal(3, all["data"].Count(x => (string)x["CompanyCode"] == b));

            var json = Host.Get($"{Base}/passwords?draw=2&start=0&length=10&search[value]={tag}&order[0][column]=1&order[0][dir]=desc&columns[1][data]=username", key).Json();
            Assert.Equal(2, (int)json["recordsFiltered"]);
            Assert.Equal(new[] { "bob", "alice" }, json["data"].Select(x => (string)x["Username"]));
            Assert.Equal("Company " + a, (string)json["data"][1]["CompanyName"]);

            var paged = Host.Get($"{Base}/passwords?draw=2&start=1&length=1&search[value]={tag}&order[0][column]=0&order[0][dir]=asc&columns[0][data]=Description", key).Json();
            Assert.Equal(new[] { tag + " router" }, paged["data"].Select(x => (string)x["Description"]));
        }

        [Fact]
        public void CompaniesAreFoundByName()
        {
            string code = Host.Company();
            var json = Host.Get($"{Base}/companies?q={code.ToLower()}", Host.User(Host.Company(), "SuperAdmin")).Json();
            Assert.Equal(new[] { code }, json.Select(x => (string)x["CompanyCode"]));
        }

        [Fact]
        public void OnlySuperAdminsGetTheModuleAndItsViews()
        {
            string company = Host.Company();
            string admin = Host.User(company, "CompanyAdmin,ResellerAdmin", "ViewPassword");
            Assert.Equal(HttpStatusCode.Forbidden, Host.Get(Base + "/categories", admin).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Host.Get(Base + "/passwords", admin).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Host.Get(Base + "/companies?q=a", null).StatusCode);

            string name = Host.Unique("cat");
            Host.Category(name);
            string key = Host.User(company, "SuperAdmin");
            Assert.Contains("<h1>Documentation</h1>", Host.Get(Base, key, "text/html").Text());
            Assert.Contains(name, Host.Get(Base + "/categories", key, "text/html").Text());
            Assert.Contains("<h1>Passwords</h1>", Host.Get(Base + "/passwords", key, "text/html").Text());
        }
    }
}
