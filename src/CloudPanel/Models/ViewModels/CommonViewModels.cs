/*
 * Defines view models shared across the panel: a merge routine that folds result messages into one
 * entry per identity, a byte-count formatter for database sizes, a password record that renders
 * its own action dropdown as HTML, a read-only holder of the principal, branding and active
 * company for the master layout, a spam filter enum, and a bag of lists for a user edit page.
 * Apart from AddResult and the computed HTML and size strings, these types only carry data that
 * callers set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Web;
using ByteSizeLib;
using CloudPanel.Base.Models.Database;

namespace CloudPanel.Models.ViewModels
{
    /// <summary>
    /// One entry per identity in a results list, holding every message reported for that identity
    /// and a single combined status.
    /// </summary>
    public class ResultsViewModel
    {
        public Guid ID { get; set; }
        public string Identity { get; set; }
        public string Section { get; set; }
        public List<string> Messages { get; set; }
        public int Status { get; set; } // 0 = Neutral, 1 = Good, 2 = Bad

        /// <summary>
        /// Merges a message into the first entry whose Identity matches exactly, or creates a new
        /// entry with a fresh ID when none matches. Section is never set here. Because matches are
        /// merged rather than added, a list filled only through this method keeps one entry per
        /// identity.
        /// </summary>
        public static void AddResult(ref List<ResultsViewModel> results, string identity, int status, string message)
        {
            var result = results.Where(x => x.Identity == identity).FirstOrDefault();
            if (result == null)
            {
                results.Add(new ResultsViewModel()
                {
                    ID = Guid.NewGuid(),
                    Identity = identity,
                    Status = status,
                    Messages = new List<string>() { message }
                });
            }
            else
            {
                // Status merge rules: a neutral (0) entry takes the first non-neutral status, and
                // Good (1) overrides anything. Traces: 0 then 2 gives 2; 2 then 1 gives 1; 1 then
                // 2 stays 1; 2 then 0 stays 2.
                if (result.Status == 0 && status > 0)
                {
                    result.Status = status;
                }
                if (status == 1) // Good Status
                {
                    result.Status = 1; // Force to be a Good Status
                }

                // Messages are appended in call order even when the status does not change, so
                // none are lost.
                result.Messages.Add(message);
            }
        }
    }

    public class DatabaseSizesViewModel
    {
        public string Name { get; set; }
        public long Size { get; set; }

        /// <summary>
        /// ByteSizeLib chooses a unit that fits the raw byte count held in Size.
        /// </summary>
        public string Readable
        {
            get
            {
                return ByteSize.FromBytes(Size).ToString();
            }
        }
    }

    public class GlobalPasswordViewModel
    {
        public string Category { get; set; }
        public int PasswordId { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public int CompanyId { get; set; }
        public string CompanyName { get; set; }
        public string CompanyCode { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Key { get; set; }
        public string Url { get; set; }
        public DateTime? LastPasswordChange { get; set; }
        public string Description { get; set; }
        public string Notes { get; set; }
        public List<doc_passwordaudit> Audits { get; set; }

        /// <summary>
        /// Builds the Modify dropdown and a standalone view button. The dropdown holds View, Edit,
        /// Delete, View Report and, when Url is set, Browse to Url. Each item calls a client-side
        /// function with PasswordId and CompanyCode.
        /// </summary>
        public string GetHtmlButton
        {
            get
            {
                string link = "";
                link += $"<li><a href=\"#\" onclick=\"javascript:CloudPanel.Passwords.viewPassword({PasswordId}, '{CompanyCode}'); return false;\"><i class=\"fa fa-eye\"></i> View</a></li>";
                link += $"<li class=\"claim-edit\"><a href=\"#\" onclick=\"javascript:CloudPanel.Passwords.getPassword({PasswordId}, '{CompanyCode}'); return false;\"><i class=\"fa fa-pencil\"></i> Edit</a></li>";
                link += "<li style=\"visibility: true\" class=\"divider\"></li>";
                // Username sits in a JavaScript string literal inside an HTML attribute. It is
                // therefore JavaScript-escaped first and then attribute-encoded, in that order.
                link += $"<li class=\"claim-delete\"><a href=\"#\" onclick=\"javascript:CloudPanel.Passwords.deletePassword({PasswordId}, '{HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(Username))}', '{CompanyCode}'); return false;\"><i class=\"glyphicon glyphicon-trash\"></i> Delete</a></li>";
                link += "<li class=\"divider\"></li>";
                link += $"<li><a href=\"javascript:ViewReport({PasswordId}, '{CompanyCode}');\"><i class=\"fa fa-file-text\"></i> View Report</a></li>";

                if (!string.IsNullOrEmpty(Url))
                {
                    link += "<li><a href=\"" + HttpUtility.HtmlAttributeEncode(Url.StartsWith("http") || Url.StartsWith("ftp") || Url.StartsWith("sftp") ? Url : "http://" + Url) + "\" target=\"_blank\"><i class=\"fa fa-globe\"></i> Browse to Url</a></li>";
                }
                // Wraps the items in a right-aligned dropdown, then adds an eye button that
                // repeats the View action outside the menu.
                return "<div class=\"text-nowrap\"><div class=\"btn-group\"><button type=\"button\" class=\"btn btn-primary btn-xs dropdown-toggle\" data-toggle=\"dropdown\"><i class=\"fa fa-pencil\"></i> Modify <span class=\"caret\"></span></button><ul class=\"dropdown-menu pull-right\" role=\"menu\">" + link + "</ul></div>&nbsp;<button class=\"btn btn-primary btn-xs\" onclick=\"javascript:CloudPanel.Passwords.viewPassword(" + PasswordId + ", '" + CompanyCode + "'); return false;\"><i class=\"fa fa-eye\"></i></button></div>";
            }
        }
    }

    /// <summary>
    /// Read-only bundle for the shared layout: the constructor fixes all three values, which are
    /// exposed only through getters.
    /// </summary>
    public class MasterViewModel
    {
        private ClaimsPrincipal _principal;
        private Branding _branding;
        private ActiveCompanyViewModel _cookiedata;
        public MasterViewModel(ClaimsPrincipal principal, Branding branding, ActiveCompanyViewModel activecompany)
        {
            _principal = principal;
            _branding = branding;
            _cookiedata = activecompany;
        }
        public ClaimsPrincipal principal
        {
            get
            {
                return _principal;
            }
        }
        public Branding branding
        {
            get
            {
                return _branding;
            }
        }
        public ActiveCompanyViewModel cookiedata
        {
            get
            {
                return _cookiedata;
            }
        }

    }

    public class SpamViewModel
    {
        /// <summary>
        /// Numbering starts at 1, so a default (zero) SpamFilter matches neither named value.
        /// </summary>
        public enum SpamFilter
        {
            Mailprotector = 1,
            MimeCast = 2,
        }
    }

    /// <summary>
    /// Carries the user and company being edited, along with the lists a user edit form draws its
    /// options from. hidePermissions is a flag the caller sets.
    /// </summary>
    public class UserEditViewModel
    {
        public Users user { get; set; }
        public Companies company { get; set; }
        public List<UserRoles> permissionRoles { get; set; }
        public List<Users> mailboxUsers { get; set; }
        public List<ResourceMailboxes> resourceMailboxes { get; set; }
        public List<DistributionGroups> distributionGroups { get; set; }
        public List<Contacts> mailContacts { get; set; }
        public List<Plans_ExchangeActiveSync> activeSyncPlans { get; set; }
        public List<Plans_ExchangeArchiving> archivePlans { get; set; }
        public List<Domains> acceptedDomains { get; set; }
        public List<Plans_ExchangeMailbox> mailboxPlans { get; set; }
        public List<exch_RetentionPolicies> retentionPolicies { get; set; }
        public bool hidePermissions { get; set; }
    }

}
