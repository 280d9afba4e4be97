/*
 * Describes one mailbox's used space against its plan limit for a dashboard list. It derives a
 * rounded percentage, readable sizes and a colour class from that percentage. It also builds
 * relative links to the user's page and photo from CompanyCode and UserPrincipalName.
 */
using System;
using ByteSizeLib;

namespace CloudPanel.Models.ViewModels.Dashboard
{
    public class MailboxLimitsViewModel
    {
        public string CompanyCode { get; set; }
        public string CompanyName { get; set; }
        public string DisplayName { get; set; }
        public string UserPrincipalName { get; set; }
        public int MailboxPlanID { get; set; }
        public long UsedSizeInBytes { get; set; }
        public double MaxSizeInMB { get; set; }

        public string ImageUrl
        {
            get
            {
                return $"company/{CompanyCode}/users/{UserPrincipalName}/photo";
            }
        }

        /// <summary>
        /// Used bytes are converted to megabytes so they share MaxSizeInMB's unit; for example, 512
        /// MB used of a 1024 MB maximum gives 50. Math.Round defaults to banker's rounding, so 50.5
        /// becomes 50 and 51.5 becomes 52.
        /// </summary>
        public int PercentUsed
        {
            get
            {
                var usedSizeInMB = ByteSize.FromBytes(UsedSizeInBytes).MegaBytes;
                var percentUsed = 100 * usedSizeInMB / MaxSizeInMB;
                return (int)Math.Round(percentUsed);
            }
        }

        public string CurrentSizeReadable
        {
            get
            {
                return ByteSize.FromBytes(this.UsedSizeInBytes).ToString();
            }
        }

        public string MaxSizeReadable
        {
            get
            {
                return ByteSize.FromMegaBytes(this.MaxSizeInMB).ToString();
            }
        }

        /// <summary>
        /// Any value up to and including 95 percent after rounding is yellow; 96 and above is red.
        /// </summary>
        public string DotColor
        {
            get
            {
                if(PercentUsed <= 95)
                {
                    return "bg-yellow";
                }
                return "bg-red";
            }
        }

        public string UserUrl
        {
            get
            {
                return $"company/{CompanyCode}/users/{UserPrincipalName}";
            }
        }
    }
}
