using System.ComponentModel.DataAnnotations;

namespace CloudPanel.Base.Models.Database
{
    public partial class exch_Databases
    {
        [Key]
        public string Identity { get; set; }
    }
}
