using System;

namespace CloudPanel.Base.Models.Database
{
    public class doc_tutorial
    {
        public int ID { get; set; }
        public string Title { get; set; }
        public string FilePath { get; set; }
        public string HTMLPath { get; set; }
        public string Description { get; set; }
        public DateTime LastEdit { get; set; }
        public string LastEditBy { get; set; }
    }
}
