using System.ComponentModel.DataAnnotations;

namespace CloudPanel.Base.Models.Database
{
    public class Plans_ExchangeMailbox
    {
        [Key]
        public int MailboxPlanID { get; set; }
        public string MailboxPlanName { get; set; }
        public string CompanyCode { get; set; }
        public tp_CWProductToMailboxPlan ThirdParty_Connectwise { get; set; }
    }
}
