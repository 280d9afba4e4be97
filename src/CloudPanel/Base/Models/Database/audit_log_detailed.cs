using System;

namespace CloudPanel.Base.Models.Database
{
    public class audit_log_detailed
    {
        public int ID { get; set; }
        public string Type { get; set; }
        public int ForeignKey { get; set; }
        public DateTime TimeStamp { get; set; }
        public string User { get; set; }
        public string Message { get; set; }
    }
}
