/*
 * Shapes Exchange retention policies and tags for display. Each policy lists its tags and each tag
 * lists its policies. The tag model reads its age limit as a tick count and turns it into text two
 * ways: a full TimeSpan and a whole-day count.
 */
using System;
using System.Collections.Generic;
using CloudPanel.Base.Models.Database;

namespace CloudPanel.Models.ViewModels.Exchange
{
    public class RetentionPoliciesViewModel
    {
        public Guid RetentionId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string CompanyCode { get; set; }
        public List<exch_RetentionTags> RetentionTags { get; set; }
    }

    public class RetentionTagsViewModel
    {
        public Guid TagGuid { get; set; }
        public string Name { get; set; }
        public string RetentionType { get; set; }
        public string RetentionAction { get; set; }
        public long? AgeLimitForRetention { get; set; }
        public string Comment { get; set; }
        public string CompanyCode { get; set; }
        public List<exch_RetentionPolicies> RetentionPolicies { get; set; }

        /// <summary>
        /// Null or 0 means Unlimited. Any other value is formatted as a TimeSpan in the constant c
        /// format, so 864000000000 ticks gives 1.00:00:00.
        /// </summary>
        public string AgeLimitForRetentionString
        {
            get
            {
                if(AgeLimitForRetention == null || AgeLimitForRetention == 0)
                {
                    return "Unlimited";
                }
                else
                {
                    return string.Format("{0:c}", new TimeSpan(AgeLimitForRetention.Value));
                }
            }
        }

        /// <summary>
        /// Keeps whole days only and drops the remainder, so 1.5 days of ticks gives 1. Null or 0
        /// gives an empty string here instead of Unlimited.
        /// </summary>
        public string AgeLimitForRetentionDays
        {
            get
            {
                if (AgeLimitForRetention == null || AgeLimitForRetention == 0)
                {
                    return string.Empty;
                }
                else
                {
                    return TimeSpan.FromTicks(AgeLimitForRetention.Value).Days.ToString();
                }
            }
        }
    }
}
