using System;

namespace CloudPanel.Base.Models.Database
{
    public class doc_tutorial_changes
    {
        public int ID { get; set; }
        public string Title { get; set; }
        public DateTime ChangeDate { get; set; }
        public string ChangeUser { get; set; }
        public string Changes { get; set; }
    }
}
