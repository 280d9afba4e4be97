using System;

namespace CloudPanel.Base.Models.Database
{
    public class AuditTrace
    {
        public int ID { get; set; }
        public DateTime TimeStamp { get; set; }
        public string IPAddress { get; set; }
        public string Method { get; set; }
        public string Route { get; set; }
        public string Username { get; set; }
        public string Parameters { get; set; }
        public string CompanyCode { get; set; }
    }
}
