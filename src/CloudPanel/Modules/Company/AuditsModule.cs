/*
 * Serves a company's audit log as a page and as a data feed on the same path, choosing the route
 * by whether the request accepts text/html. Both routes first check that the current user may act
 * as company admin for the company code in the URL with the "ViewUser" permission. The data route
 * loads all audit rows for the company from the database and then searches, sorts and pages them
 * in memory. It returns a draw counter, filtered and total counts and one page of rows. Its
 * database context lives for one request and is disposed in the finally block.
 */
using CloudPanel.Base.Models.Database;
using System.Data.Entity;
using CloudPanel.Database.EntityFramework;
using CloudPanel.Models.ViewModels;
using CloudPanel.Settings;
using log4net;
using Nancy;
using Nancy.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;

namespace CloudPanel.Modules.Company
{
    public class AuditsModule : NancyModule
    {
        /// <summary>
        /// The logger is keyed on the declaring type found through reflection, so entries are
        /// tagged with AuditsModule.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Every route sits under this prefix, so the captured CompanyCode both scopes the
        /// permission check and filters the audit rows.
        /// </summary>
        public AuditsModule() : base("/company/{CompanyCode}/audits")
        {
            // Browsers asking for HTML get only the view; the rows come from the second route,
            // whose condition excludes text/html requests.
            Get("/", _ => {
                // The claim check runs before any work, so a user lacking "ViewUser" rights for
                // this company never reaches the view or the data.
                this.RequiresClaims(x => Modules.ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "ViewUser"));

                return View["Company/audits.cshtml"];
            }, ctx => ctx.Request.Accept("text/html"));

            Get("/", _ => {
                this.RequiresClaims(x => Modules.ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "ViewUser"));

                CloudPanelContext context = null;

                try
                {
                    // A new context is made per request from the stored connection string and is
                    // released in the finally block whether or not the query fails.
                    context = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));

                    context.Database.Connection.Open();

                    string companyCode = _.CompanyCode;

                    // A missing search parameter becomes an empty string, which skips filtering
                    // below.
                    string search = Request.Query["search[value]"].HasValue ? Request.Query["search[value]"] : string.Empty;

                    int draw = Request.Query.draw;
                    int start = Request.Query.start;
                    int length = Request.Query.length;

                    string field = Request.Query["order[0][column]"];
                    string sort_direction = Request.Query["order[0][dir]"].Value;

                    int offset = start;
                    int limit = length;
                    int totalRecordsWithoutSearch = 0;

                    List<AuditViewModel> audits = new List<AuditViewModel>();

                    // Only the company filter runs in the database; ToList below pulls every
                    // matching row into memory.
                    IQueryable<AuditLog> auditLogsByCompany = context.AuditLog.Where(x => x.CompanyCode.Equals(companyCode));

                    List<AuditViewModel> auditLogs = auditLogsByCompany.Select(x => new AuditViewModel()
                    {
                        ID = x.ID,
                        Username = x.Username,
                        TimeStamp = x.TimeStamp,
                        Message = x.Message,
                        IsPost = (x.Action.Equals("POST") ? true : false),
                        IsPut = (x.Action.Equals("PUT") ? true : false),
                        IsDelete = (x.Action.Equals("DELETE") ? true : false)
                    }).ToList();

                    // Matching is a case-insensitive substring test against timestamp text,
                    // username, action and message; matches keep the order the query returned.
                    if (!string.IsNullOrEmpty(search))
                    {
                        foreach (AuditViewModel entry in auditLogs)
                        {
                            if ((entry.TimeStamp.ToString().ToLower().Contains(search.ToLower())) || 
                                ((!string.IsNullOrEmpty(entry.Username) && entry.Username.ToLower().Contains(search.ToLower()))) || 
                                ((!string.IsNullOrEmpty(entry.Action) && entry.Action.ToLower().Contains(search.ToLower()))) || 
                                (!string.IsNullOrEmpty(entry.Message.ToString()) && entry.Message.ToString().ToLower().Contains(search.ToLower())))
                            {
                                audits.Add(entry);
                            }
                        }
                    }
                    else
                    {
                        // With no search, rows start newest first.
                        audits = auditLogs.OrderByDescending(x => x.TimeStamp).ToList();
                    }

                    // The column index picks the sort. An index outside 0 to 4, or a direction
                    // other than "asc" or "desc", leaves the current order, and column 0 ignores
                    // the direction.
                    if (field != null)
                    {
                        switch (field)
                        {
                            //Sort auditLogs by date by default because no sortable role is specified in the view
                            case "0":
                                audits = audits.OrderByDescending(x => x.TimeStamp).ToList();
                                break;
                            case "1":
                                if (sort_direction.Equals("asc")) audits = audits.OrderBy(x => x.TimeStamp).ToList();
                                if (sort_direction.Equals("desc")) audits = audits.OrderByDescending(x => x.TimeStamp).ToList();
                                break;
                            case "2":
                                // Names are sorted through PadNumbers, so "user7" sorts before
                                // "user12".
                                if (sort_direction.Equals("asc")) audits = audits.OrderBy(x => PadNumbers(x.Username)).ToList();
                                if (sort_direction.Equals("desc")) audits = audits.OrderByDescending(x => PadNumbers(x.Username)).ToList();
                                break;
                            case "3":
                                if (sort_direction.Equals("asc")) audits = audits.OrderBy(x => PadNumbers(x.Action)).ToList();
                                if (sort_direction.Equals("desc")) audits = audits.OrderByDescending(x => PadNumbers(x.Action)).ToList();
                                break;
                            case "4":
                                if (sort_direction.Equals("asc")) audits = audits.OrderBy(x => x.Message).ToList();
                                if (sort_direction.Equals("desc")) audits = audits.OrderByDescending(x => x.Message).ToList();
                                break;
                        }
                    }

                    // The total counts every row for the company, while recordsFiltered counts
                    // only rows left after the search.
                    totalRecordsWithoutSearch = auditLogs.Count();

                    // With start 20 and length 10, rows 21 to 30 are returned; a length of zero or
                    // less returns every row from the offset.
                    List<AuditViewModel> pagedAuditLogs = audits.Skip(offset).Take(limit > 0 ? limit : totalRecordsWithoutSearch).ToList();

                    // Draw is echoed back unchanged so the caller can pair each reply with its
                    // request.
                    return Negotiate.WithModel(new
                    {
                        draw = draw,
                        recordsFiltered = audits.Count(),
                        recordsTotal = totalRecordsWithoutSearch,
                        data = pagedAuditLogs
                    });
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Error retrieving audits by company: {0}", ex.ToString());

                    // Failures are logged and answered with status 500, carrying the exception
                    // message as the model and the error view for HTML.
                    return Negotiate.WithModel(new { message = ex.Message }).WithStatusCode(HttpStatusCode.InternalServerError).WithView("Error/500.cshtml");
                }
                finally
                {
                    // The context stays null if its construction threw, so it is disposed only
                    // when it exists.
                    if (context != null)
                    {
                        context.Dispose();
                    }
                }
            }, ctx => !ctx.Request.Accept("text/html"));
        }

        /// <summary>
        /// Each run of digits is left-padded with zeros to ten characters, so "user7" becomes
        /// "user0000000007" and orders correctly against "user0000000012"; null or empty input
        /// gives an empty string.
        /// </summary>
        private string PadNumbers(string input)
        {
            if (!string.IsNullOrEmpty(input))
            {
                return Regex.Replace(input, "[0-9]+", match => match.Value.PadLeft(10, '0'));
            }
            else { return string.Empty; }
        }
    }
}
