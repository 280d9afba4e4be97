/*
 * Nancy route handlers for delayed user tasks: one lists the newest acknowledged tasks as view
 * models, the other marks a single task acknowledged and audits it. Each checks role claims before
 * its try block, opens its own CloudPanelContext from the SQLCONNSTR setting, and turns any later
 * exception into a logged 500 response carrying the message.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Security.Claims;
using System.Web;
using CloudPanel.Base.Models.Database;
using CloudPanel.Database.EntityFramework;
using CloudPanel.Settings;
using log4net;
using Nancy;
using Nancy.Security;
using CloudPanel.Code.ViewModels;

namespace CloudPanel.Modules.Widgets
{
    public partial class DashboardWidgetModule : NancyModule
    {
        // GET ACKNOWLEDGMENTS
        private dynamic GetAcknowledgedTasks(dynamic parameters)
        {
            
            ModuleSecurity.RequiresClaims(this, x => (x.Type == ClaimTypes.Role) && ((x.Value == "SuperAdmin") || (x.Value == "BillingAdmin")));

            // The dynamic TOP value is converted outside the try, so a missing or non-numeric
            // value is not turned into the 500 response below; TOP=5 yields at most five rows, and
            // 0 yields an empty list.
            int top = parameters.TOP;

            try
            {
                using (var context = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR")))
                {

                    // Sorting before Take keeps the newest tasks by creation time, and a task with
                    // no linked user gets "Unknown" for company code and principal name.
                    var toReturn = context.DelayedUserTask.Include(x => x.User).Where(x => x.Acknowledged == true)
                        .OrderByDescending(x => x.Created)
                        .Take(top)
                        .Select(x => new DelayedUserTaskViewModel
                        {
                            TaskID = x.TaskID,
                            UserID = x.UserID,
                            CompanyCode = x.User == null ? "Unknown" : x.User.CompanyCode,
                            UserPrincipalName = x.User == null ? "Unknown" : x.User.UserPrincipalName,
                            Created = x.Created,
                            DelayedUntil = x.DelayedUntil,
                            TaskType = x.TaskType,
                            LastUpdated = x.LastUpdated,
                            LastMessage = x.LastMessage,
                            Status = x.Status,
                            Acknowledged = x.Acknowledged,
                            AcknowledgedBy = x.AcknowledgedBy,
                            AcknowledgedOn = x.AcknowledgedOn
                        }).ToList();

                    return Negotiate.WithModel(new { data = toReturn }).WithStatusCode(HttpStatusCode.OK);
                }
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Error retrieving acknowledged tasks: {0}", ex.ToString());
                return Negotiate.WithModel(new { error = ex.Message }).WithStatusCode(HttpStatusCode.InternalServerError);
            }
        }


        // ACKNOWLEDGE USER TASK
        private dynamic AcknowledgeTask(dynamic parameters)
        {
            
            // Acknowledging needs SuperAdmin only, a narrower role set than listing.
            ModuleSecurity.RequiresClaims(this, x => (x.Type == ClaimTypes.Role) && (x.Value == "SuperAdmin"));

            int taskId = parameters.TaskID;

            try
            {
                using (var context = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR")))
                {
                    // Single throws when no task has this ID, which surfaces as a 500 with the
                    // exception message.
                    var task = context.DelayedUserTask.Single(x => x.TaskID == taskId);
                    task.Acknowledged = true;
                    task.AcknowledgedOn = DateTime.Now;
                    // Acknowledging a task twice overwrites the earlier acknowledger and time; if
                    // the user has no NameIdentifier claim, FindFirst yields null and nothing is
                    // saved.
                    task.AcknowledgedBy = Context.CurrentUser.FindFirst(ClaimTypes.NameIdentifier).Value;
                    context.SaveChanges();

                    // The audit entry is written only after the save succeeds; if auditing throws,
                    // the acknowledgement stays saved but the caller still gets a 500.
                    AuditManager.LogAudit(Context, task.TaskType.ToString(), $"Task {task.TaskID} has been acknowledged");

                    return Negotiate.WithModel(new { success = "Successfully acknowledged task." }).WithStatusCode(HttpStatusCode.OK);
                }
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Error acknowledging task: {0}", ex.ToString());
                return Negotiate.WithModel(new { error = ex.Message }).WithStatusCode(HttpStatusCode.InternalServerError);
            }
        }
    }
}
