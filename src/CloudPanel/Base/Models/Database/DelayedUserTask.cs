using System;
using System.ComponentModel.DataAnnotations;

namespace CloudPanel.Base.Models.Database
{
    public class DelayedUserTask
    {
        [Key]
        public int TaskID { get; set; }
        public int? UserID { get; set; }
        public virtual Users User { get; set; }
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
