using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CloudPanel.Base.Models.Database
{
    public partial class Companies
    {
        [Key]
        public int CompanyId { get; set; }
        public string CompanyCode { get; set; }
        public string CompanyName { get; set; }
        public string ResellerCode { get; set; }
        public ICollection<doc_password> Doc_Passwords { get; set; }
        public tp_CWCompanies CWCompany { get; set; }
    }
}
