using System;

namespace CloudPanel.Exchange.Models
{
    public class RetentionPolicy
    {
        public Guid Guid { get; set; }
        public Guid RetentionId { get; set; }
        public string Name { get; set; }
        public string[] RetentionPolicyTagLinks { get; set; }
    }
}
