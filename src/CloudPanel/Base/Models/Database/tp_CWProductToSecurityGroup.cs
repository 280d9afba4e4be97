using System.ComponentModel.DataAnnotations;

namespace CloudPanel.Base.Models.Database
{
    public class tp_CWProductToSecurityGroup
    {
        [Key]
        public int AgreementID { get; set; }
        public int CWProductId { get; set; }
        public string CWDescription { get; set; }
        public string SecurityGroup { get; set; }
    }
}
