/*
 * Reads Exchange retention policies, retention tags and mailbox databases from the CloudPanel
 * database and hands them to Nancy content negotiation. Each method builds its own
 * CloudPanelContext from the SQLCONNSTR setting and disposes it in a finally block, so no context
 * outlives a call. Policies and tags are linked many-to-many through RetentionPolicyToTags. Each
 * query projects that link into its view model, so a policy carries its tags and a tag carries its
 * policies. When a Negotiator handler fails, it logs the error and returns the Error/500 view with
 * an InternalServerError status; GetMailboxDatabases instead returns an empty list.
 */
using CloudPanel.Base.Models.Database;
using CloudPanel.Database.EntityFramework;
using CloudPanel.Models.ViewModels.Exchange;
using CloudPanel.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nancy.Responses.Negotiation;
using log4net;

namespace CloudPanel.Modules.Company.Exchange
{
    public partial class RetentionPolicyModule : NancyModule
    {
        /// <summary>
        /// One logger shared by every instance of the module, created once for the type because the
        /// field is static.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(typeof(RetentionPolicyModule));

        /// <summary>
        /// Returns all mailbox databases sorted by Identity. Callers cannot tell an empty table
        /// from a failed query, since both yield an empty list.
        /// </summary>
        public static List<exch_Databases> GetMailboxDatabases()
        {
            // Declared outside the try so the finally block can dispose it; the null-conditional
            // covers a settings read or constructor that throws before assignment.
            CloudPanelContext db = null;
            try
            {
                db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));
                return db.exch_Databases.OrderBy(x => x.Identity).ToList();
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Error retrieving mailbox databases: {0}", ex.ToString());
                return new List<exch_Databases>();
            }
            finally
            {
                db?.Dispose();
            }
        }

        private Negotiator GetRetentionPolicies(dynamic parameters)
        {
            CloudPanelContext db = null;
            try
            {
                db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));
                // Opening the connection explicitly keeps it open across both queries below,
                // instead of Entity Framework opening and closing it for each query.
                db.Database.Connection.Open();

                // The projection runs in the database. ToList inside the Select materialises each
                // policy's tags through the join table, so a policy with no links gets an empty
                // list.
                var model = db.exch_RetentionPolicies.OrderBy(x => x.Name).Select(x => new RetentionPoliciesViewModel()
                {
                    RetentionId = x.RetentionId,
                    Name = x.Name,
                    Description = x.Description,
                    CompanyCode = x.CompanyCode,
                    RetentionTags = x.RetentionPolicyToTags.Select(a => a.RetentionTag).ToList()
                }).ToList();

                // All tags are loaded separately from the ones attached to policies, giving the
                // view the full set of tags to pick from.
                var retentionTags = db.exch_RetentionTags.OrderBy(x => x.Name).ToList();

                // Anonymous model: the view reads RetentionPolicies and RetentionTags by these
                // property names.
                return this.Negotiate.WithModel(new { RetentionPolicies = model, RetentionTags = retentionTags }).WithView("Features/Exchange/retentionpolicies.cshtml");
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Error retrieving retention policies: {0}", ex.ToString());
                // Only ex.Message reaches the response; the full exception text goes to the log
                // above.
                return this.Negotiate.WithModel(new { Message = ex.Message }).WithView("Error/500.cshtml").WithStatusCode(HttpStatusCode.InternalServerError);
            }
            finally
            {
                db?.Dispose();
            }
        }

        private Negotiator GetRetentionPolicy(dynamic parameters)
        {
            CloudPanelContext db = null;
            try
            {
                db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));
                db.Database.Connection.Open();

                // Conversion from the dynamic route value to Guid happens at runtime. A value that
                // cannot convert throws and ends in the 500 response below.
                Guid retentionId = parameters.RetentionId;

                // FirstOrDefault yields null when no policy has this id. That null is returned as
                // the RetentionPolicy model rather than as a not-found status.
                var model = db.exch_RetentionPolicies.OrderBy(x => x.Name).Where(x => x.RetentionId == retentionId).Select(x => new RetentionPoliciesViewModel()
                {
                    RetentionId = x.RetentionId,
                    Name = x.Name,
                    Description = x.Description,
                    CompanyCode = x.CompanyCode,
                    RetentionTags = x.RetentionPolicyToTags.Select(a => a.RetentionTag).ToList()
                }).FirstOrDefault();

                // No view is named, so Nancy's negotiation decides the response format.
                return this.Negotiate.WithModel(new { RetentionPolicy = model });
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Error retrieving rentention policy: {0}", ex.ToString());
                return this.Negotiate.WithModel(new { Message = ex.Message }).WithView("Error/500.cshtml").WithStatusCode(HttpStatusCode.InternalServerError);
            }
            finally
            {
                db?.Dispose();
            }
        }

        private Negotiator GetRetentionTags(dynamic parameters)
        {
            CloudPanelContext db = null;
            try
            {
                db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));
                db.Database.Connection.Open();

                // Mirrors the policy projection from the other side of the link: each tag lists
                // the policies it belongs to.
                var model = db.exch_RetentionTags.OrderBy(x => x.Name).Select(x => new RetentionTagsViewModel()
                {
                    TagGuid = x.TagGuid,
                    Name = x.Name,
                    RetentionType = x.RetentionType,
                    RetentionAction = x.RetentionAction,
                    AgeLimitForRetention = x.AgeLimitForRetention,
                    Comment = x.Comment,
                    CompanyCode = x.CompanyCode,
                    RetentionPolicies = x.RetentionPolicyToTags.Select(a => a.RetentionPolicy).ToList()
                }).ToList();

                return this.Negotiate.WithModel(new { RetentionTags = model });
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Error retrieving retention tags: {0}", ex.ToString());
                return this.Negotiate.WithModel(new { Message = ex.Message }).WithView("Error/500.cshtml").WithStatusCode(HttpStatusCode.InternalServerError);
            }
            finally
            {
                db?.Dispose();
            }
        }

        private Negotiator GetRetentionTag(dynamic parameters)
        {
            CloudPanelContext db = null;
            try
            {
                db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));
                db.Database.Connection.Open();

                // Same runtime Guid conversion as in GetRetentionPolicy, with the same 500 outcome
                // on a bad value.
                Guid tagGuid = parameters.TagGuid;

                var model = db.exch_RetentionTags.Where(x => x.TagGuid == tagGuid).Select(x => new RetentionTagsViewModel()
                {
                    TagGuid = x.TagGuid,
                    Name = x.Name,
                    RetentionType = x.RetentionType,
                    RetentionAction = x.RetentionAction,
                    AgeLimitForRetention = x.AgeLimitForRetention,
                    Comment = x.Comment,
                    CompanyCode = x.CompanyCode,
                    RetentionPolicies = x.RetentionPolicyToTags.Select(a => a.RetentionPolicy).ToList()
                }).FirstOrDefault();

                // RetentionTag is null when no tag matches tagGuid.
                return this.Negotiate.WithModel(new { RetentionTag = model });
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Error retrieving retention tag: {0}", ex.ToString());
                return this.Negotiate.WithModel(new { Message = ex.Message }).WithView("Error/500.cshtml").WithStatusCode(HttpStatusCode.InternalServerError);
            }
            finally
            {
                db?.Dispose();
            }
        }
    }
}
