using Newtonsoft.Json.Linq;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CloudPanel.Tests
{
    // The program as ./run.sh start runs it: HTTP to 127.0.0.1, data made with SQL, an ApiKey to sign in.
    public static class Host
    {
        public static readonly string Url = "http://127.0.0.1:8090";
        public static readonly string Db = "Host=127.0.0.1;Port=5432;Username=cloudpanel;Password=cloudpanel;Database=cloudpanel";
        public static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });

        public static object Sql(string sql, params object[] args)
        {
            using (var conn = new NpgsqlConnection(Db))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand(sql, conn))
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        cmd.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
                    }
                    return cmd.ExecuteScalar();
                }
            }
        }

        public static string Unique(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        public static string Company(string resellerCode = null)
        {
            string code = Unique("C");
            Sql("INSERT INTO \"Companies\" (\"CompanyCode\", \"CompanyName\", \"ResellerCode\") VALUES (@p0, @p1, @p2)", code, "Company " + code, resellerCode);
            return code;
        }

        // Creates a user with the given flags ("SuperAdmin", "ResellerAdmin", "CompanyAdmin", "BillingAdmin") and role permissions; returns its ApiKey.
        public static string User(string companyCode, string roles, string permissions = null, string upn = null, string department = null)
        {
            object roleId = null;
            if (permissions != null)
            {
                roleId = Sql("INSERT INTO \"UserRoles\" (\"DisplayName\", \"CompanyCode\", \"Permissions\") VALUES ('Role', @p0, @p1) RETURNING \"RoleID\"", companyCode, permissions);
            }
            upn = upn ?? Unique("u") + "@" + companyCode + ".test";
            var userId = Sql("INSERT INTO \"Users\" (\"UserGuid\", \"CompanyCode\", \"UserPrincipalName\", \"DisplayName\", \"Email\", \"Department\", \"IsSuperAdmin\", \"IsResellerAdmin\", \"IsCompanyAdmin\", \"IsBillingAdmin\", \"RoleID\") " +
                "VALUES (@p0, @p1, @p2, @p3, @p2, @p4, @p5, @p6, @p7, @p8, @p9) RETURNING \"ID\"",
                Guid.NewGuid(), companyCode, upn, "User " + upn, department, roles.Contains("SuperAdmin"), roles.Contains("ResellerAdmin"), roles.Contains("CompanyAdmin"), roles.Contains("BillingAdmin"), roleId);
            string key = Unique("key");
            Sql("INSERT INTO \"ApiKeys\" (\"Key\", \"UserID\") VALUES (@p0, @p1)", key, userId);
            return key;
        }

        public static int Category(string name, string description = "")
        {
            return (int)Sql("INSERT INTO doc_category (\"Name\", \"Description\") VALUES (@p0, @p1) RETURNING \"CategoryId\"", name, description);
        }

        public static void Audit(string company, string action, string user, string message)
        {
            Sql("INSERT INTO \"AuditLog\" (\"TimeStamp\", \"Action\", \"Username\", \"IPAddress\", \"CompanyCode\", \"TargetObject\", \"Message\") VALUES (now(), @p0, @p1, '127.0.0.1', @p2, '', @p3)", action, user, company, message);
        }

        // The audit logs whose column holds the value.
        public static long Audits(string column, string value)
        {
            return (long)Sql($"SELECT count(*) FROM \"AuditLog\" WHERE \"{column}\" = @p0", value);
        }

        public static HttpResponseMessage Send(HttpMethod method, string path, string apiKey, string accept = "application/json", HttpContent content = null)
        {
            string url = Url + path + (apiKey == null ? "" : (path.Contains("?") ? "&" : "?") + "ApiKey=" + apiKey);
            var request = new HttpRequestMessage(method, url) { Content = content };
            request.Headers.Add("Accept", accept);
            return Http.SendAsync(request).Result;
        }

        public static HttpResponseMessage Get(string path, string apiKey, string accept = "application/json")
        {
            return Send(HttpMethod.Get, path, apiKey, accept);
        }

        public static HttpResponseMessage Form(HttpMethod method, string path, string apiKey, string accept, params string[] pairs)
        {
            var values = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                values.Add(new KeyValuePair<string, string>(pairs[i], pairs[i + 1]));
            }
            return Send(method, path, apiKey, accept, new FormUrlEncodedContent(values));
        }

        public static JToken Json(this HttpResponseMessage response, HttpStatusCode expected = HttpStatusCode.OK)
        {
            string body = response.Content.ReadAsStringAsync().Result;
            Xunit.Assert.True(expected == response.StatusCode, $"Expected {expected}, got {(int)response.StatusCode}: {body}");
            return JToken.Parse(body);
        }

        public static string Text(this HttpResponseMessage response, HttpStatusCode expected = HttpStatusCode.OK)
        {
            string body = response.Content.ReadAsStringAsync().Result;
            Xunit.Assert.True(expected == response.StatusCode, $"Expected {expected}, got {(int)response.StatusCode}: {body}");
            return body;
        }
    }
}
