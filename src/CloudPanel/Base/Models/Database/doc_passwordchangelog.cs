using System;

namespace CloudPanel.Base.Models.Database
{
    public class doc_passwordchangelog
    {
        public int ID { get; set; }
        public int PasswordId { get; set; }
        public DateTime TimeStamp { get; set; }
        public string User { get; set; }
        public string OldPassword { get; set; }
        public string Key { get; set; }
    }
}
