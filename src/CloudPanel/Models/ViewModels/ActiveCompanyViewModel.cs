/*
 * Carries one company's code and name with its reseller's code and name, a spam product number, a
 * Citrix flag, a language code and a verified flag. The properties only hold values and do no
 * checks.
 */
namespace CloudPanel.Models.ViewModels
{
    public class ActiveCompanyViewModel
    {
        public string CompanyCode
        {
            get; set;
        }

        public string CompanyName
        {
            get; set;
        }

        public string ResellerCode
        {
            get; set;
        }

        public string ResellerName
        {
            get; set;
        }

        /// <summary>
        /// SpamProduct is an int here, but DomainViewModel holds it as a string.
        /// </summary>
        public int SpamProduct
        {
            get; set;
        }

        public bool IsCitrixEnabled
        {
            get; set;
        }

        public string LanguageCode
        {
            get; set;
        }

        public bool IsVerified
        {
            get;set;
        }
    }
}
