using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CloudPanel.Base.Models.Database
{
    public class doc_password
    {
        [Key]
        public int PasswordId { get; set; }
        public int CompanyId { get; set; }
        public int? CategoryId { get; set; }
        [ForeignKey("CategoryId")]
        public doc_category Category { get; set; }
        public string Description { get; set; }
        public string Username { get; set; }
        public string Url { get; set; }
        public string Notes { get; set; }
        public string Password { get; set; }
        public string Key { get; set; }
        public string Secrecy { get; set; }
        public DateTime? LastPasswordChange { get; set; }
    }
}
