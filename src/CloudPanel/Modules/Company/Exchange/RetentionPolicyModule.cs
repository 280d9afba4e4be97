/*
 * Exposes per-company HTTP endpoints that create, update and delete Exchange retention policies
 * and retention tags, keeping Exchange and the CloudPanel database in step. Each write handler
 * checks the caller's company-admin permission, validates the bound form model, and restricts any
 * referenced tags to those stored for the same company. It then makes the change in Exchange
 * through a PowerShell wrapper before writing the matching rows, so a failing Exchange call leaves
 * the database untouched. The database context and the PowerShell object are created per request
 * and disposed in each handler's finally block. Errors are logged and returned as a 500 response
 * carrying the exception message.
 */
using CloudPanel.Base.Models.Database;
using CloudPanel.Database.EntityFramework;
using CloudPanel.Exchange;
using CloudPanel.Exchange.Models;
using CloudPanel.Rollback;
using CloudPanel.Settings;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses.Negotiation;
using Nancy.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Claims;

namespace CloudPanel.Modules.Company.Exchange {
    public partial class RetentionPolicyModule : NancyModule {
        /// <summary>
        /// Every route below is relative to this base, so each handler reads the company from the
        /// CompanyCode segment rather than from the request body.
        /// </summary>
        public RetentionPolicyModule() : base("/company/{CompanyCode}/exchange") {
            this.Get("/retentionpolicies", GetRetentionPolicies);

            this.Post("/retentionpolicies", _ => {
                // The handler body runs only when the user holds a role claim and
                // AllowCompanyAdmin grants "CreateRetention" for this company.
                this.RequiresClaims(x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "CreateRetention"));
                // Collects the reverse steps for Exchange objects created in this request, so the
                // catch block can undo them with RollbackNow.
                var actions = new ReverseActions();
                CloudPanelContext db = null;
                dynamic exchPowershell = null;
                try {
                    string companyCode = _.CompanyCode;
                    // The name passed to Bind is left out of binding, so a client cannot choose
                    // the RetentionId; it is set later from the Guid that Exchange returns.
                    var policy = this.Bind<exch_RetentionPolicies>("RetentionId");
                    policy.CompanyCode = companyCode;
                    if (string.IsNullOrEmpty(policy.Name)) throw new MissingFieldException("Missing field Name");
                    if (string.IsNullOrEmpty(policy.Description)) throw new MissingFieldException("Missing field Description");

                    db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));
                    // The connection is opened explicitly, so it stays open for the lookups and
                    // the save that follow in this request.
                    db.Database.Connection.Open();
                    var companyTags = new List<exch_RetentionTags>();
                    // With no tag links sent, the policy is created in Exchange without tags and
                    // no link rows are written.
                    if (policy.RetentionPolicyTagLinks != null && policy.RetentionPolicyTagLinks.Length > 0) {
                        foreach (string tag in policy.RetentionPolicyTagLinks) {
                            // A malformed Guid makes Parse throw, which is caught below and
                            // returned as a 500 with the parse error message.
                            Guid sentTagGuid = Guid.Parse(tag);
                            var foundTag = db.exch_RetentionTags.FirstOrDefault(x => x.CompanyCode == companyCode && x.TagGuid == sentTagGuid);
                            if (foundTag != null) companyTags.Add(foundTag);
                        }
                        // Replaces the requested list with only the tags found for this company;
                        // for example, three sent Guids of which one belongs to another company
                        // become two links.
                        policy.RetentionPolicyTagLinks = companyTags.Select(x => x.TagGuid.ToString()).ToArray();
                    }

                    // Opens the Exchange PowerShell wrapper with the stored AD credentials, the
                    // primary domain controller, the connection setting and the Exchange version
                    // read from settings.
                    exchPowershell = ExchPowershell.GetClass(SettingsGetters.ExchangeUri, SettingsRetrieve.Read<string>("AD_USERNAME"), SettingsRetrieve.ReadDecrypt("AD_PASSWORD"), SettingsRetrieve.Read<string>("AD_PRIMARYDC"), SettingsRetrieve.Read<string>("EX_CONNECTION"), SettingsRetrieve.Read<int>("EX_VERSION"));
                    // Only Name and the filtered tag links go to Exchange; Description is stored
                    // only in the database.
                    RetentionPolicy newPolicy = exchPowershell.New_RetentionPolicy(new RetentionPolicy() { Name = policy.Name, RetentionPolicyTagLinks = policy.RetentionPolicyTagLinks });
                    // Recorded right after creation, so a failure in the database save that
                    // follows lets RollbackNow reverse this new Exchange policy.
                    actions.AddAction(Rollback.Actions.Exch_New_RetentionPolicy, newPolicy.Guid.ToString());

                    // The Exchange Guid becomes the database key, which the GET, PUT and DELETE
                    // routes later take from the URL.
                    policy.RetentionId = newPolicy.Guid;

                    // One join row is built per filtered company tag, so the database links match
                    // the links just sent to Exchange.
                    policy.RetentionPolicyToTags = new List<exch_RetentionTagToPolicy>();
                    foreach (var foundTag in companyTags) {
                        policy.RetentionPolicyToTags.Add(new exch_RetentionTagToPolicy() { RetentionId = newPolicy.Guid, TagGuid = foundTag.TagGuid });
                    }
                    db.exch_RetentionPolicies.Add(policy);
                    db.SaveChanges();

                    return Negotiate.WithModel(new { success = "Successfully created retention policy" });
                } catch (Exception exc) {
                    // Runs before logging, so any Exchange object created before the failure is
                    // reversed even if the later steps in this block throw.
                    actions.RollbackNow();
                    logger.ErrorFormat("Error creating new retention policy: {0}", exc.ToString());
                    return Negotiate.WithModel(new { error = exc.Message }).WithView("Error/500.cshtml").WithStatusCode(HttpStatusCode.InternalServerError);
                } finally {
                    // Both objects may still be null if the failure came before they were created,
                    // hence the null checks before Dispose.
                    if (exchPowershell != null) exchPowershell.Dispose();
                    if (db != null) db.Dispose();
                }
            });

            this.Get("/retentionpolicies/{RetentionId:guid}", GetRetentionPolicy);

            this.Put("/retentionpolicies/{RetentionId:guid}", _ => {
                // Same permission gate as creation, but with the "UpdateRetention" permission
                // name.
                this.RequiresClaims(x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "UpdateRetention"));
                CloudPanelContext db = null;
                dynamic exchPowershell = null;
                try {
                    string companyCode = _.CompanyCode;
                    var policy = this.Bind<exch_RetentionPolicies>("RetentionId");
                    if (string.IsNullOrEmpty(policy.Name)) throw new MissingFieldException("Missing field Name");
                    if (string.IsNullOrEmpty(policy.Description)) throw new MissingFieldException("Missing field Description");

                    db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));
                    db.Database.Connection.Open();

                    // The policy id comes from the route, which the guid constraint has already
                    // checked for format.
                    Guid retentionId = _.RetentionId;
                    // Filtering on company code as well as id stops a caller from changing another
                    // company's policy by guessing its Guid.
                    var foundPolicy = db.exch_RetentionPolicies.FirstOrDefault(x => x.CompanyCode == companyCode && x.RetentionId == retentionId);
                    if (foundPolicy == null) throw new Exception("Unable to find retention policy in the database");

                    if (policy.RetentionPolicyTagLinks != null && policy.RetentionPolicyTagLinks.Length > 0) {
                        var requestedTags = policy.RetentionPolicyTagLinks.Select(x => Guid.Parse(x)).ToList();
                        // One query returns only those requested Guids that exist as tags of this
                        // company; unknown or foreign Guids are dropped quietly.
                        var companyTagGuids = db.exch_RetentionTags.Where(x => x.CompanyCode == companyCode && requestedTags.Contains(x.TagGuid)).Select(x => x.TagGuid).ToList();
                        policy.RetentionPolicyTagLinks = companyTagGuids.Select(x => x.ToString()).ToArray();
                    }

                    exchPowershell = ExchPowershell.GetClass(SettingsGetters.ExchangeUri, SettingsRetrieve.Read<string>("AD_USERNAME"), SettingsRetrieve.ReadDecrypt("AD_PASSWORD"), SettingsRetrieve.Read<string>("AD_PRIMARYDC"), SettingsRetrieve.Read<string>("EX_CONNECTION"), SettingsRetrieve.Read<int>("EX_VERSION"));
                    // Exchange is updated before any database change, so if this call throws, the
                    // rows are left as they were.
                    exchPowershell.Set_RetentionPolicy(retentionId.ToString(), new RetentionPolicy() { Name = policy.Name, RetentionPolicyTagLinks = policy.RetentionPolicyTagLinks });

                    // An empty or missing tag list after filtering means the policy should have no
                    // tags, so every link row for it is removed.
                    if (policy.RetentionPolicyTagLinks == null || policy.RetentionPolicyTagLinks.Length < 1) {
                        db.exch_RetentionTagToPolicy.RemoveRange(db.exch_RetentionTagToPolicy.Where(x => x.RetentionId == foundPolicy.RetentionId));
                    } else {
                        // Turns the filtered string list back into Guids so it can be used in the
                        // Contains queries below.
                        var linkedTags = policy.RetentionPolicyTagLinks.Select(x => Guid.Parse(x)).ToList();
                        // Removes the links the request no longer lists; for existing links {A, B}
                        // and a request of {B, C}, A is removed here.
                        var removeTags = db.exch_RetentionTagToPolicy.Where(x => x.RetentionId == retentionId && !linkedTags.Contains(x.TagGuid)).ToList();
                        if (removeTags != null) db.exch_RetentionTagToPolicy.RemoveRange(removeTags);

                        // Reloads the requested tags scoped to this company before adding links,
                        // so a link is only created for a tag row that exists.
                        var addTags = db.exch_RetentionTags.Where(x => x.CompanyCode == companyCode && linkedTags.Contains(x.TagGuid)).ToList();
                        foreach (var tag in addTags) {
                            // Skips tags that are already linked; in the {A, B} to {B, C} example
                            // only C gets a new row and B is left as it is.
                            var exists = db.exch_RetentionTagToPolicy.Any(x => x.RetentionId == retentionId && x.TagGuid == tag.TagGuid);
                            if (!exists) db.exch_RetentionTagToPolicy.Add(new exch_RetentionTagToPolicy() { TagGuid = tag.TagGuid, RetentionId = retentionId });
                        }
                    }

                    // Only Name and Description are copied onto the tracked entity; the join rows
                    // above carry the tag changes, and SaveChanges commits all of it together.
                    foundPolicy.Name = policy.Name;
                    foundPolicy.Description = policy.Description;
                    db.SaveChanges();

                    return Negotiate.WithModel(new { success = "Successfully updated retention policy" });
                } catch (Exception exc) {
                    logger.ErrorFormat("Error updating retention policy: {0}", exc.ToString());
                    return Negotiate.WithModel(new { error = exc.Message }).WithView("Error/500.cshtml").WithStatusCode(HttpStatusCode.InternalServerError);
                } finally {
                    if (exchPowershell != null) exchPowershell.Dispose();
                    if (db != null) db.Dispose();
                }
            });

            this.Delete("/retentionpolicies/{RetentionId:guid}", _ => {
                // Deletion needs the "DeleteRetention" permission for the company named in the
                // route.
                this.RequiresClaims(x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "DeleteRetention"));
                CloudPanelContext db = null;
                dynamic exchPowershell = null;
                try {
                    string companyCode = _.CompanyCode;

                    db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));
                    db.Database.Connection.Open();

                    Guid retentionId = _.RetentionId;
                    // The company-scoped lookup means a policy Guid that belongs to another
                    // company is reported as not found.
                    var foundPolicy = db.exch_RetentionPolicies.FirstOrDefault(x => x.CompanyCode == companyCode && x.RetentionId == retentionId);
                    if (foundPolicy == null) throw new Exception("Unable to find retention policy in the database");

                    exchPowershell = ExchPowershell.GetClass(SettingsGetters.ExchangeUri, SettingsRetrieve.Read<string>("AD_USERNAME"), SettingsRetrieve.ReadDecrypt("AD_PASSWORD"), SettingsRetrieve.Read<string>("AD_PRIMARYDC"), SettingsRetrieve.Read<string>("EX_CONNECTION"), SettingsRetrieve.Read<int>("EX_VERSION"));
                    // Exchange is asked to remove the policy first; if that fails, the database
                    // row remains and the error is returned.
                    exchPowershell.Remove_RetentionPolicy(retentionId.ToString());

                    // Only the policy entity is removed explicitly; nothing in this handler
                    // deletes its tag link rows itself.
                    db.exch_RetentionPolicies.Remove(foundPolicy);
                    db.SaveChanges();

                    return Negotiate.WithModel(new { success = "Successfully removed retention policy" });
                } catch (Exception exc) {
                    logger.ErrorFormat("Error deleting retention policy: {0}", exc.ToString());
                    return Negotiate.WithModel(new { error = exc.Message }).WithView("Error/500.cshtml").WithStatusCode(HttpStatusCode.InternalServerError);
                } finally {
                    if (exchPowershell != null) exchPowershell.Dispose();
                    if (db != null) db.Dispose();
                }
            });

            this.Get("/retentiontags", GetRetentionTags);

            // Tag creation uses the same "CreateRetention" permission name as policy creation.
            this.Post("/retentiontags", _ => {
                this.RequiresClaims(x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "CreateRetention"));
                var actions = new ReverseActions();
                CloudPanelContext db = null;
                dynamic exchPowershell = null;
                try {
                    string companyCode = _.CompanyCode;
                    // AgeLimitForRetention is left out of binding because the form sends it as a
                    // choice ("never" or a period), while the entity stores ticks computed below.
                    var tag = this.Bind<exch_RetentionTags>("AgeLimitForRetention");
                    tag.CompanyCode = companyCode;
                    if (string.IsNullOrEmpty(tag.Name)) throw new MissingFieldException("Missing field Name");
                    if (string.IsNullOrEmpty(tag.RetentionAction)) throw new MissingFieldException("Missing field RetentionAction");
                    // The raw form field is checked directly, since the binding above ignores it.
                    if (!Request.Form.AgeLimitForRetention.HasValue) throw new MissingFieldException("Missing field AgeLimitForRetention");

                    TimeSpan? ts = null;
                    // The comparison ignores case, so "Never" and "NEVER" both leave the age limit
                    // null, meaning no limit.
                    if (((string)Request.Form.AgeLimitForRetention.Value).ToLower() != "never") {
                        if (!Request.Form.AgeLimitForRetentionDays.HasValue) throw new MissingFieldException("Missing field AgeLimitForRetentionDays");
                        string tsString = (string)Request.Form.AgeLimitForRetentionDays.Value;
                        // Days become a TimeSpan; for example "30" gives 30 days, which is
                        // 25,920,000,000,000 ticks stored on the entity. A non-numeric value makes
                        // int.Parse throw, which ends in a 500.
                        ts = new TimeSpan(int.Parse(tsString), 0, 0, 0);
                        tag.AgeLimitForRetention = ts.Value.Ticks;
                    }

                    exchPowershell = ExchPowershell.GetClass(SettingsGetters.ExchangeUri, SettingsRetrieve.Read<string>("AD_USERNAME"), SettingsRetrieve.ReadDecrypt("AD_PASSWORD"), SettingsRetrieve.Read<string>("AD_PRIMARYDC"), SettingsRetrieve.Read<string>("EX_CONNECTION"), SettingsRetrieve.Read<int>("EX_VERSION"));
                    // RetentionAction and RetentionType strings must match enum member names
                    // exactly; Enum.Parse throws otherwise, and the request ends in a 500 before
                    // anything is created in Exchange.
                    RetentionPolicyTag newTag = exchPowershell.New_RetentionPolicyTag(new RetentionPolicyTag() { Name = tag.Name, RetentionAction = (RetentionPolicyTagAction)Enum.Parse(typeof(RetentionPolicyTagAction), tag.RetentionAction), RetentionType = (RetentionPolicyTagType)Enum.Parse(typeof(RetentionPolicyTagType), tag.RetentionType), AgeLimitForRetention = ts, Comment = tag.Comment });
                    // Recorded so that a failed database insert below lets RollbackNow reverse the
                    // tag just created in Exchange.
                    actions.AddAction(Rollback.Actions.Exch_New_RetentionPolicyTag, newTag.Guid.ToString());

                    // The Exchange Guid becomes the tag's key, which the policy endpoints use in
                    // RetentionPolicyTagLinks.
                    tag.TagGuid = newTag.Guid;

                    // The context is created only after the Exchange call succeeds, and the insert
                    // is its only use in this handler.
                    db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));
                    db.exch_RetentionTags.Add(tag);
                    db.SaveChanges();

                    return Negotiate.WithModel(new { success = "Successfully created retention tag" });
                } catch (Exception exc) {
                    actions.RollbackNow();
                    logger.ErrorFormat("Error creating new retention tag: {0}", exc.ToString());
                    return Negotiate.WithModel(new { error = exc.Message }).WithView("Error/500.cshtml").WithStatusCode(HttpStatusCode.InternalServerError);
                } finally {
                    if (exchPowershell != null) exchPowershell.Dispose();
                    if (db != null) db.Dispose();
                }
            });

            this.Get("/retentiontags/{TagGuid:guid}", GetRetentionTag);

            this.Put("/retentiontags/{TagGuid:guid}", _ => {
                this.RequiresClaims(x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "UpdateRetention"));
                CloudPanelContext db = null;
                dynamic exchPowershell = null;
                try {
                    string companyCode = _.CompanyCode;
                    // The tag id comes from the route and is used for both the database lookup and
                    // the Exchange identity.
                    Guid tagGuid = _.TagGuid;
                    var tag = this.Bind<exch_RetentionTags>("AgeLimitForRetention");
                    if (string.IsNullOrEmpty(tag.Name)) throw new MissingFieldException("Missing field Name");
                    if (string.IsNullOrEmpty(tag.RetentionAction)) throw new MissingFieldException("Missing field RetentionAction");
                    if (!Request.Form.AgeLimitForRetention.HasValue) throw new MissingFieldException("Missing field AgeLimitForRetention");

                    db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));
                    // Scoped by company code, so a tag belonging to another company is treated as
                    // missing.
                    var foundTag = db.exch_RetentionTags.FirstOrDefault(x => x.CompanyCode == companyCode && x.TagGuid == tagGuid);
                    if (foundTag == null) throw new Exception("Unable to find retention tag in the database");
                    foundTag.Name = tag.Name;
                    foundTag.RetentionAction = tag.RetentionAction;
                    foundTag.Comment = tag.Comment;
                    // The stored limit is cleared first, so the "never" choice leaves it null and
                    // any other choice overwrites it below.
                    foundTag.AgeLimitForRetention = null;

                    TimeSpan? ts = null;
                    // Same rule as creation: any value other than "never" requires
                    // AgeLimitForRetentionDays as a whole number of days.
                    if (((string)Request.Form.AgeLimitForRetention.Value).ToLower() != "never") {
                        if (!Request.Form.AgeLimitForRetentionDays.HasValue) throw new MissingFieldException("Missing field AgeLimitForRetentionDays");
                        string tsString = (string)Request.Form.AgeLimitForRetentionDays.Value;
                        ts = new TimeSpan(int.Parse(tsString), 0, 0, 0);
                        foundTag.AgeLimitForRetention = ts.Value.Ticks;
                    }

                    exchPowershell = ExchPowershell.GetClass(SettingsGetters.ExchangeUri, SettingsRetrieve.Read<string>("AD_USERNAME"), SettingsRetrieve.ReadDecrypt("AD_PASSWORD"), SettingsRetrieve.Read<string>("AD_PRIMARYDC"), SettingsRetrieve.Read<string>("EX_CONNECTION"), SettingsRetrieve.Read<int>("EX_VERSION"));
                    // The Exchange update sends Name, RetentionAction, the age limit and Comment;
                    // RetentionType is not part of this call.
                    exchPowershell.Set_RetentionPolicyTag(foundTag.TagGuid.ToString(), new RetentionPolicyTag() { Name = tag.Name, RetentionAction = (RetentionPolicyTagAction)Enum.Parse(typeof(RetentionPolicyTagAction), tag.RetentionAction), AgeLimitForRetention = ts, Comment = tag.Comment });

                    // Saved only after the Exchange call returns, so an Exchange failure leaves
                    // the tracked changes above unsaved when the context is disposed.
                    db.SaveChanges();
                    return Negotiate.WithModel(new { success = "Successfully updated retention tag" });
                } catch (Exception exc) {
                    logger.ErrorFormat("Error updating retention tag: {0}", exc.ToString());
                    return Negotiate.WithModel(new { error = exc.Message }).WithView("Error/500.cshtml").WithStatusCode(HttpStatusCode.InternalServerError);
                } finally {
                    if (exchPowershell != null) exchPowershell.Dispose();
                    if (db != null) db.Dispose();
                }
            });

            this.Delete("/retentiontags/{TagGuid:guid}", _ => {
                // Tag deletion needs the "DeleteRetention" permission for the route's company.
                this.RequiresClaims(x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "DeleteRetention"));
                CloudPanelContext db = null;
                dynamic exchPowershell = null;
                try {
                    string companyCode = _.CompanyCode;

                    db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));
                    db.Database.Connection.Open();

                    Guid tagGuid = _.TagGuid;
                    // Looks up the tag within this company, so only the company's own tags can be
                    // deleted through this route.
                    var foundTag = db.exch_RetentionTags.FirstOrDefault(x => x.CompanyCode == companyCode && x.TagGuid == tagGuid);
                    if (foundTag == null) throw new Exception("Unable to find retention tag in the database");

                    exchPowershell = ExchPowershell.GetClass(SettingsGetters.ExchangeUri, SettingsRetrieve.Read<string>("AD_USERNAME"), SettingsRetrieve.ReadDecrypt("AD_PASSWORD"), SettingsRetrieve.Read<string>("AD_PRIMARYDC"), SettingsRetrieve.Read<string>("EX_CONNECTION"), SettingsRetrieve.Read<int>("EX_VERSION"));
                    // Exchange removal comes first; if it throws, the tag row remains and the
                    // error message is returned with status 500.
                    exchPowershell.Remove_RetentionPolicyTag(tagGuid.ToString());

                    db.exch_RetentionTags.Remove(foundTag);
                    db.SaveChanges();
                    return Negotiate.WithModel(new { success = "Successfully removed retention tag" });
                } catch (Exception exc) {
                    logger.ErrorFormat("Error deleting retention tag: {0}", exc.ToString());
                    return Negotiate.WithModel(new { error = exc.Message }).WithView("Error/500.cshtml").WithStatusCode(HttpStatusCode.InternalServerError);
                } finally {
                    if (exchPowershell != null) exchPowershell.Dispose();
                    if (db != null) db.Dispose();
                }
            });
        }
    }
}
