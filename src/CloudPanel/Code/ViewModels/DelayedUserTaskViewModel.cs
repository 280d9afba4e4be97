using System;

namespace CloudPanel.Code.ViewModels
{
    public class DelayedUserTaskViewModel
    {
        public int TaskID { get; set; }
        public int? UserID { get; set; }
        public string CompanyCode { get; set; }
        public string UserPrincipalName { get; set; }
        public string TaskType { get; set; }
        public int Status { get; set; }
        public DateTime Created { get; set; }
        public DateTime? DelayedUntil { get; set; }
        public DateTime? LastUpdated { get; set; }
        public string LastMessage { get; set; }
        public bool Acknowledged { get; set; }
        public string AcknowledgedBy { get; set; }
        public DateTime? AcknowledgedOn { get; set; }
    }
}
