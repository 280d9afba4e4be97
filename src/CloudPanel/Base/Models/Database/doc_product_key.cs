using System;

namespace CloudPanel.Base.Models.Database
{
    public class doc_product_key
    {
        public int ID { get; set; }
        public string Product { get; set; }
        public string Key { get; set; }
        public DateTime Expiry { get; set; }
        public int? CategoryId { get; set; }
        public string Reference { get; set; }
    }
}
