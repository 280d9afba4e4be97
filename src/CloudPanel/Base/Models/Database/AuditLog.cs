using System;

namespace CloudPanel.Base.Models.Database
{
    public class AuditLog
    {
        public int ID { get; set; }
        public DateTime TimeStamp { get; set; }
        public string Action { get; set; }
        public string Username { get; set; }
        public string IPAddress { get; set; }
        public string CompanyCode { get; set; }
        public string TargetObject { get; set; }
        public string Message { get; set; }
    }
}
