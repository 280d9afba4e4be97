using System;

namespace CloudPanel.Base.Models.Database
{
    public class tp_CWAgreements
    {
        public int ID { get; set; }
        public int CompanyId { get; set; }
        public int CWAgreementId { get; set; }
        public string CWAgreementName { get; set; }
        public DateTime? LastAttempted { get; set; }
        public string LastResult { get; set; }
        public tp_CWProductToSecurityGroup ProductToSecurityGroup { get; set; }
    }
}
