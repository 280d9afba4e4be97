using System;

namespace CloudPanel.Base.Models.Database
{
    public class doc_passwordaudit
    {
        public int ID { get; set; }
        public int PasswordId { get; set; }
        public DateTime TimeStamp { get; set; }
        public string User { get; set; }
        public string Task { get; set; }
        public string Note { get; set; }
    }
}
