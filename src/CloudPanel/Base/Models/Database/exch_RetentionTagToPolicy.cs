using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CloudPanel.Base.Models.Database
{
    public partial class exch_RetentionTagToPolicy
    {
        [Key, Column(Order = 0)]
        public Guid RetentionId { get; set; }
        [Key, Column(Order = 1)]
        public Guid TagGuid { get; set; }
        public exch_RetentionPolicies RetentionPolicy { get; set; }
        public exch_RetentionTags RetentionTag { get; set; }
    }
}
