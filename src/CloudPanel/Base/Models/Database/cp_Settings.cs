using System;
using System.ComponentModel.DataAnnotations;

namespace CloudPanel.Base.Models.Database
{
    public class cp_Settings
    {
        [Key]
        public string SettingKey { get; set; }
        public string SettingValue { get; set; }
        public DateTime? LastUpdated { get; set; }
        public string LastUpdatedBy { get; set; }
    }
}
