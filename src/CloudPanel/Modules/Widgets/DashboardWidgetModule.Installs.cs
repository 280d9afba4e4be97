/*
 * Serves two dashboard widget lists of delayed user tasks. Each handler checks the caller's
 * claims, reads a row count from the route's TOP value and opens a context on the SQLCONNSTR
 * connection string. It then projects the newest matching DelayedUserTask rows into
 * DelayedUserTaskViewModel objects. It returns them as { data } with 200, or { error } with 500 on
 * failure. The two handlers differ only in their row filter.
 */
using CloudPanel.Database.EntityFramework;
using CloudPanel.Settings;
using log4net;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses.Negotiation;
using Nancy.Security;
using System;
using System.Linq;
using System.Security.Claims;
using System.Data.Entity;
using CloudPanel.Code.ViewModels;

namespace CloudPanel.Modules.Widgets
{
    public partial class DashboardWidgetModule : NancyModule
    {
        private Negotiator GetActivelyInstalling(dynamic _)
        {
            // The claim test passes for a Role claim whose value is SuperAdmin, or for a claim of
            // any type whose value is BillingAdmin.
            this.RequiresClaims(x => (x.Type.Equals(ClaimTypes.Role) && x.Value.Equals("SuperAdmin")) || (x.Value.Equals("BillingAdmin")));
            // The conversion runs before the try block, so a TOP value that can't convert to int
            // is not caught by this handler's catch.
            var top = (int)_.TOP;
            try
            {
                using (var db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR")))
                {
                    // Keeps status 1 rows not yet acknowledged, sorts them newest Created first
                    // and caps them at top; for example, a TOP of 5 with 8 matches returns the 5
                    // latest. ToList runs the query while the context is still open. Tasks with no
                    // linked user get "Unknown" for both company code and principal name.
                    var data = db.DelayedUserTask.Include(x => x.User).Where(x => x.Status == 1).Where(x => x.Acknowledged == false).OrderByDescending(x => x.Created).Take(top).Select(x => new DelayedUserTaskViewModel()
                    {
                        TaskID = x.TaskID,
                        UserID = x.UserID,
                        CompanyCode = x.User != null ? x.User.CompanyCode : "Unknown",
                        UserPrincipalName = x.User != null ? x.User.UserPrincipalName : "Unknown",
                        Created = x.Created,
                        DelayedUntil = x.DelayedUntil,
                        TaskType = x.TaskType,
                        LastUpdated = x.LastUpdated,
                        LastMessage = x.LastMessage,
                        Status = x.Status
                    }).ToList();
                    return Negotiate.WithModel(new { data = data }).WithStatusCode(HttpStatusCode.OK);
                }
            }
            catch (Exception e)
            {
                // The full exception text goes to the log, while the client receives only the
                // message.
                logger.ErrorFormat("Error retrieving unacknowledged tasks: {0}", e.ToString());
                return Negotiate.WithModel(new { error = e.Message }).WithStatusCode(HttpStatusCode.InternalServerError);
            }
        }

        private Negotiator GetManualInstallRequired(dynamic _)
        {
            this.RequiresClaims(x => (x.Type.Equals(ClaimTypes.Role) && x.Value.Equals("SuperAdmin")) || (x.Value.Equals("BillingAdmin")));
            var top = (int)_.TOP;
            try
            {
                using (var db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR")))
                {
                    // Same projection as the status 1 query, but it takes status 3 rows whether or
                    // not they are acknowledged.
                    var data = db.DelayedUserTask.Include(x => x.User).Where(x => x.Status == 3).OrderByDescending(x => x.Created).Take(top).Select(x => new DelayedUserTaskViewModel()
                    {
                        TaskID = x.TaskID,
                        UserID = x.UserID,
                        CompanyCode = x.User != null ? x.User.CompanyCode : "Unknown",
                        UserPrincipalName = x.User != null ? x.User.UserPrincipalName : "Unknown",
                        Created = x.Created,
                        DelayedUntil = x.DelayedUntil,
                        TaskType = x.TaskType,
                        LastUpdated = x.LastUpdated,
                        LastMessage = x.LastMessage,
                        Status = x.Status
                    }).ToList();
                    return Negotiate.WithModel(new { data = data }).WithStatusCode(HttpStatusCode.OK);
                }
            }
            catch (Exception e)
            {
                logger.ErrorFormat("Error retrieving unacknowledged tasks: {0}", e.ToString());
                return Negotiate.WithModel(new { error = e.Message }).WithStatusCode(HttpStatusCode.InternalServerError);
            }
        }
    }
}
