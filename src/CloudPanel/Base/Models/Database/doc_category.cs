using System.ComponentModel.DataAnnotations;

namespace CloudPanel.Base.Models.Database
{
    public class doc_category
    {
        [Key]
        public int CategoryId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
