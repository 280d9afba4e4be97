using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CloudPanel.Base.Models.Database
{
    public partial class exch_RetentionTags
    {
        [Key]
        public Guid TagGuid { get; set; }
        public string Name { get; set; }
        public string RetentionType { get; set; }
        public string RetentionAction { get; set; }
        public long? AgeLimitForRetention { get; set; }
        public string Comment { get; set; }
        public string CompanyCode { get; set; }
        public List<exch_RetentionTagToPolicy> RetentionPolicyToTags { get; set; }
    }
}
