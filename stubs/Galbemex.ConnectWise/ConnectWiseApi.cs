// Stand-in for Galbemex.ConnectWise's ConnectWiseApi: a ConnectWise Manage REST client for the catalog, companies and agreements.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Galbemex.ConnectWise.Models;
using Newtonsoft.Json;

namespace Galbemex.ConnectWise
{
    public class ConnectWiseApi
    {
        private readonly string url;
        private readonly string authorization;

        public ConnectWiseApi(string url, string companyId, string publicKey, string privateKey)
        {
            this.url = url.TrimEnd('/');
            authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(companyId + "+" + publicKey + ":" + privateKey));
        }

        public List<CatalogItem> GetCatalogItems(string search)
        {
            return Get<List<CatalogItem>>("/procurement/catalog", string.IsNullOrEmpty(search) ? null : "description like \"%" + search.Replace("\"", "\\\"") + "%\"");
        }

        public List<Company> GetCompanies(string search)
        {
            return Get<List<Company>>("/company/companies", string.IsNullOrEmpty(search) ? null : "name like \"%" + search.Replace("\"", "\\\"") + "%\"");
        }

        public List<Agreement> GetAgreementsByCompanyId(int companyId)
        {
            return Get<List<Agreement>>("/finance/agreements", "company/id=" + companyId);
        }

        private T Get<T>(string path, string conditions)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.Authorization] = authorization;
                client.Headers[HttpRequestHeader.Accept] = "application/json";
                return JsonConvert.DeserializeObject<T>(client.DownloadString(url + path + (conditions == null ? "" : "?conditions=" + Uri.EscapeDataString(conditions))));
            }
        }
    }
}
