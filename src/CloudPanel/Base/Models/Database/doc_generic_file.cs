using System;

namespace CloudPanel.Base.Models.Database
{
    public class doc_generic_file
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Filename { get; set; }
        public int Version { get; set; }
        public DateTime Uploaded { get; set; }
        public string UploadedBy { get; set; }
    }
}
