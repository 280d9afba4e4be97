using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CloudPanel.Base.Models.Database
{
    public partial class exch_RetentionPolicies
    {
        [Key]
        public Guid RetentionId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string CompanyCode { get; set; }
        public List<exch_RetentionTagToPolicy> RetentionPolicyToTags { get; set; }

        [NotMapped]
        public string[] RetentionPolicyTagLinks { get; set; }
    }
}
