/*
 * Holds a domain's SPF and MX records and renders each list as HTML-encoded lines separated by
 * <br/> for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using TravelRepublic.DnsClient.Records;

namespace CloudPanel.Models.ViewModels.Company
{
    public class DomainRecordViewModel
    {
        public string DomainName { get; set; }
        public List<string> SPFRecords { get; set; }
        public List<MxRecord> MXRecords { get; set; }

        /// <summary>
        /// A null list gives an empty string. Separators go only between entries, so a single
        /// record produces no &lt;br/&gt;.
        /// </summary>
        public string SPFRecordsAsHtml
        {
            get
            {
                string html = string.Empty;
                if (SPFRecords == null)
                {
                    return html;
                }
                for (int i = 0; i < SPFRecords.Count; i++)
                {
                    html += WebUtility.HtmlEncode(SPFRecords[i]);
                    if (i + 1 != SPFRecords.Count)
                    {
                        html += "<br/>";
                    }
                }
                return html;
            }
        }

        public string MXRecordsAsHtml
        {
            get
            {
                string html = string.Empty;
                if (MXRecords == null)
                {
                    return html;
                }
                // Each MX line is the preference, a colon, then the encoded exchange host. For
                // example, preferences 10 and 20 give "10:mx1<br/>20:mx2". The numeric preference
                // needs no encoding.
                for (int i = 0; i < MXRecords.Count; i++)
                {
                    html += $"{MXRecords[i].Preference}:{WebUtility.HtmlEncode(MXRecords[i].MailExchange)}";
                    if (i + 1 != MXRecords.Count)
                    {
                        html += "<br/>";
                    }
                }
                return html;
            }
        }
    }
}
