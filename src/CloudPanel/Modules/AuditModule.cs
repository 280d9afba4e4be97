/*
 * Serves the audit log under /audit to callers holding the SuperAdmin role claim. A browser asking
 * for HTML gets the traces page, while other requests to the same path get one page of entries,
 * searched and sorted from query parameters in the shape DataTables sends, with the client's draw
 * counter echoed back. A third route returns the newest N entries through the static GetAuditLogs,
 * which other code can also call. Each handler opens its own CloudPanelContext from the SQLCONNSTR
 * setting and disposes it in a finally block, so no context is shared between requests.
 */
using CloudPanel.Base;
using CloudPanel.Database.EntityFramework;
using CloudPanel.Models.ViewModels;
using CloudPanel.Settings;
using log4net;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Text.RegularExpressions;
using CloudPanel.Base.Models.Database;
using System.Reflection;
using System.Security.Claims;

namespace CloudPanel.Modules
{
    public class AuditModule : NancyModule
    {
        
        /// <summary>
        /// Static so the static GetAuditLogs can log through it as well as the route handlers.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public AuditModule() : base("/audit")
        {

            //Claims Validation
            this.RequiresClaims(x => x.Type == ClaimTypes.Role && x.Value == "SuperAdmin");

            // This route and the next share the path and are told apart by their Accept
            // conditions, which are exact opposites, so a request matches exactly one of them.
            Get("/", (_) =>
            {
                return View["traces.cshtml"];

            }, x => x.Request.Accept("text/html"));

            Get("/", c =>
            {
                CloudPanelContext cpdc = null;
                try
                {
                    cpdc = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));
                    cpdc.Database.Connection.Open();
                    // A missing search value becomes empty, which skips filtering below and
                    // applies the default date order instead.
                    string searchValue = Request.Query["search[value]"].HasValue ? Request.Query["search[value]"] : string.Empty;

                    // Echoed unchanged in the response so the client can pair it with its request.
                    int draw = Request.Query.draw;
                    int startVal = Request.Query.start;
                    int lengthVal = Request.Query.length;
                    string sortVal = Request.Query["order[0][column]"];
                    string sortDir = Request.Query["order[0][dir]"].Value;
                    var take = lengthVal;
                    var skip = startVal;
                    int recordsTotal = 0;
                    List<AuditViewModel> data= new List<AuditViewModel>();
                   
                    // The whole audit table is materialised here, and searching, sorting and
                    // paging all run in memory on this list. Action is reduced to three flags, and
                    // an action matching none of them leaves all three false.
                    data = cpdc.AuditLog.Select(x => new AuditViewModel
                    {
                        ID = x.ID,
                        Username=x.Username,
                        TimeStamp = x.TimeStamp,
                        Message = x.Message,
                        IsPost = x.Action.Equals("POST") ? true: false,
                        IsPut= x.Action.Equals("PUT") ? true : false,
                        IsDelete = x.Action.Equals("DELETE") ? true : false
                    }
                    ).ToList();

                    if (!string.IsNullOrEmpty(searchValue))
                    {
                        List<AuditViewModel> restData = new List<AuditViewModel>();
                        foreach (AuditViewModel entry in data)
                        {
                            // Case-insensitive substring match, kept if any one field matches,
                            // with null or empty text fields skipped. For example, searching
                            // "ADMIN" keeps a row whose Username is "superadmin".
                            if (entry.TimeStamp.ToString().ToLower().Contains(searchValue.ToLower())
                                 || (!String.IsNullOrEmpty(entry.Username) && entry.Username.ToLower().Contains(searchValue.ToLower()))
                                 || (!String.IsNullOrEmpty(entry.Action) && entry.Action.ToLower().Contains(searchValue.ToLower()))
                                 || (!String.IsNullOrEmpty(entry.Message) && entry.Message.ToLower().Contains(searchValue.ToLower())))
                            {
                                restData.Add(entry);
                            }
                        }
                        // Search results keep table order rather than the newest-first order used
                        // in the else branch.
                        data = restData;
                    }
                    else
                    {
                        //provides date descending order by default
                        data = data.OrderByDescending(x => x.TimeStamp).ToList();
                    }

                    if (!string.IsNullOrEmpty(sortVal))
                    {
                        // Column indices other than 1 to 4, including 0, leave the current order,
                        // and so does any direction other than "asc" or "desc".
                        switch (sortVal)
                        {
                            case "0":
                                break;
                            case "1":
                                if (sortDir.Equals("asc"))
                                    data = data.OrderBy(x => x.TimeStamp).ToList();
                                if (sortDir.Equals("desc"))
                                    data = data.OrderByDescending(x => x.TimeStamp).ToList();
                                break;
                            case "2":
                                if (sortDir.Equals("asc"))
                                    data = data.OrderBy(x => PadNumbers(x.Username)).ToList();
                                if (sortDir.Equals("desc"))
                                    data = data.OrderByDescending(x => PadNumbers(x.Username)).ToList();
                                break;

                            case "3":
                                if (sortDir.Equals("asc"))
                                    data = data.OrderBy(x => PadNumbers(x.Action)).ToList();
                                if (sortDir.Equals("desc"))
                                    data = data.OrderByDescending(x => PadNumbers(x.Action)).ToList();
                                break;

                            case "4":
                              
                                if (sortDir.Equals("asc"))
                                    data = data.OrderBy(x => x.Message).ToList();
                                if (sortDir.Equals("desc"))
                                    data = data.OrderByDescending(x => x.Message).ToList();
                                break;
                        }
                    }


                    // Counted after searching, so recordsTotal and recordsFiltered both report the
                    // filtered count rather than the table size.
                    recordsTotal = data.Count();
                    // For example, start=20 and length=10 returns rows 21 to 30 of the filtered,
                    // sorted list.
                    var DisplayResult = data.Skip(skip).Take(take).ToList();
                    

                    return Negotiate.WithModel(new { draw = draw, recordsTotal = recordsTotal, recordsFiltered = recordsTotal, data = DisplayResult });
                }
                catch (Exception e)
                {
                    logger.ErrorFormat("Error retrieving audits: {0}", e.ToString());
                    // Clients asking for HTML get the 500 error view, and others get the exception
                    // message as the model.
                    return Negotiate.WithModel(new { error = e.Message }).WithStatusCode(HttpStatusCode.InternalServerError).WithView("Error/500.cshtml");
                }
                finally
                {
                    cpdc?.Dispose();
                }
            }, x => !x.Request.Accept("text/html"));

            Get("/{NUMBER:int}", a =>
            {
                // The int constraint on the route means a request such as /audit/50 arrives here
                // as the number 50.
                int LastXLogs = a.NUMBER;

                return Negotiate.WithModel(GetAuditLogs(LastXLogs));
            });
        }

        /// <summary>
        /// Used to order string columns alphabetically even if they have numbers in string
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        string PadNumbers(string input)
        {
            if (!string.IsNullOrEmpty(input))
            {
                // Each run of digits is left-padded to ten characters, so "user9" becomes
                // "user0000000009" and "user10" becomes "user0000000010", which then compare in
                // numeric order. Null or empty input maps to empty, so those rows sort first when
                // ascending.
                return Regex.Replace(input, "[0-9]+", match => match.Value.PadLeft(10, '0'));
            }
            else
                return string.Empty;
        }

        public static List<AuditLog> GetAuditLogs(int lastXLogs, AuthenticatedUser user=null)
        {
            CloudPanelContext cpdc = null;
            try
            {
                cpdc = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));

                // Ordering and Take run in the database query, so only the requested number of
                // newest rows is read. For example, lastXLogs of 0 yields an empty list.
                var logs = cpdc.AuditLog.OrderByDescending(x => x.TimeStamp).Take(lastXLogs).ToList();
                return logs;
            }
            catch (Exception e)
            {
                logger.ErrorFormat("Error getting audit logs: {0}", e.ToString());
                // The exception is rethrown after logging, so callers see the failure instead of
                // receiving an empty list.
                throw;
            }
            finally
            {
                cpdc?.Dispose();
            }
        }
    }
}
