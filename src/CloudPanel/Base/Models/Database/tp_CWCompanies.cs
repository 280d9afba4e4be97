using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CloudPanel.Base.Models.Database
{
    public class tp_CWCompanies
    {
        [Key]
        public int CompanyId { get; set; }
        public int CWCompanyId { get; set; }
        public string CWCompanyName { get; set; }
        public List<tp_CWAgreements> Agreements { get; set; }
    }
}
