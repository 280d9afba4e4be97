using System;

namespace CloudPanel.Exchange.Models
{
    public class RetentionPolicyTag
    {
        public Guid Guid { get; set; }
        public string Name { get; set; }
        public RetentionPolicyTagType RetentionType { get; set; }
        public RetentionPolicyTagAction RetentionAction { get; set; }
        public TimeSpan? AgeLimitForRetention { get; set; }
        public string Comment { get; set; }
    }
}
