// Stand-in for CloudPanel's ExchPowershell (Exchange over remote PowerShell): sends each cmdlet and its parameters to the Exchange stand-in server at the Exchange URI.
using CloudPanel.Exchange.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Net;

namespace CloudPanel.Exchange
{
    public class ExchPowershell : IDisposable
    {
        private readonly string uri;
        private readonly WebClient client = new WebClient();

        private ExchPowershell(string uri)
        {
            this.uri = uri;
        }

        public static ExchPowershell GetClass(string uri, string username, string password, string domainController, string connection, int version)
        {
            return new ExchPowershell(uri);
        }

        public RetentionPolicy New_RetentionPolicy(RetentionPolicy policy)
        {
            return Run<RetentionPolicy>("New-RetentionPolicy", null, policy);
        }

        public void Set_RetentionPolicy(string identity, RetentionPolicy policy)
        {
            Run<object>("Set-RetentionPolicy", identity, policy);
        }

        public void Remove_RetentionPolicy(string identity)
        {
            Run<object>("Remove-RetentionPolicy", identity, null);
        }

        public RetentionPolicyTag New_RetentionPolicyTag(RetentionPolicyTag tag)
        {
            return Run<RetentionPolicyTag>("New-RetentionPolicyTag", null, tag);
        }

        public void Set_RetentionPolicyTag(string identity, RetentionPolicyTag tag)
        {
            Run<object>("Set-RetentionPolicyTag", identity, tag);
        }

        public void Remove_RetentionPolicyTag(string identity)
        {
            Run<object>("Remove-RetentionPolicyTag", identity, null);
        }

        private T Run<T>(string command, string identity, object parameters)
        {
            client.Headers[HttpRequestHeader.ContentType] = "application/json";
            var body = JsonConvert.SerializeObject(new { Command = command, Identity = identity, Parameters = parameters }, new StringEnumConverter());
            return JsonConvert.DeserializeObject<T>(client.UploadString(uri, body));
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}
