using CloudPanel.Database.EntityFramework;
using CloudPanel.Settings;
using System.Linq;

namespace CloudPanel.Modules.Reports
{
    public class Company
    {
        public string CompanyCode { get; set; }
        public string CompanyName { get; set; }

        public static Company Get(string companyCode)
        {
            using (var db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR")))
            {
                return db.Companies.Where(x => x.CompanyCode == companyCode).Select(x => new Company { CompanyCode = x.CompanyCode, CompanyName = x.CompanyName }).Single();
            }
        }
    }
}
