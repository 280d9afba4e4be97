using System.ComponentModel.DataAnnotations;

namespace CloudPanel.Base.Models.Database
{
    public class tp_CWProductToMailboxPlan
    {
        [Key]
        public int MailboxPlanID { get; set; }
        public int CWProductId { get; set; }
        public string CWDescription { get; set; }
    }
}
