/*
 * Serves a SuperAdmin-only page and two endpoints that link Exchange mailbox plans to ConnectWise
 * products. The GET route loads every mailbox plan with its ConnectWise mapping, sorted by plan
 * name, and renders the mapping view. The POST route creates a plan's mapping row if it has none
 * and then sets the product id and description. The DELETE route clears a plan's mapping. Each
 * handler builds its own database context from the SQLCONNSTR setting and disposes it in finally,
 * so requests share no state. Successful changes are audited after SaveChanges, and failures are
 * logged and returned as HTTP 500.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Reflection;
using CloudPanel.Base;
using CloudPanel.Base.Models.Database;
using CloudPanel.Database.EntityFramework;
using CloudPanel.Settings;
using log4net;
using Nancy;
using Nancy.Security;
using System.Security.Claims;

namespace CloudPanel.Modules.Company
{
    public class AccountingModule : NancyModule
    {
        /// <summary>
        /// One log4net logger for the whole module, named after the declaring type.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public AccountingModule()
            : base("/company/{CompanyCode}/accounting")

        {
            // This runs in the constructor before any route is registered, so every route below
            // requires a Role claim with the value SuperAdmin.
            this.RequiresClaims(claim =>

            claim.Type == ClaimTypes.Role && claim.Value == "SuperAdmin");


            #region GET Routes

            Get("/connectwise/map/mailboxplans", _ =>
            {

                CloudPanelContext cloudPanelContext = null;

                try
                {
                    cloudPanelContext = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));

                    // Include loads each plan's ConnectWise mapping in the same query, so the view
                    // can read it without another query.
                    List<Plans_ExchangeMailbox> mailboxPlanMapping = cloudPanelContext.Plans_ExchangeMailbox.Include(x => x.ThirdParty_Connectwise).OrderBy(x => x.MailboxPlanName).ToList();

                    return Negotiate
                        .WithModel(
                            new
                            {
                                data = mailboxPlanMapping
                            })
                        .WithStatusCode(HttpStatusCode.OK)
                        .WithView("Integrations/Accounting/Connectwise/MailboxPlansMapping.cshtml");
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Error displaying connectwise mailbox plan mapping page: {0}", ex.ToString());

                    return Negotiate.WithModel(new {Error = ex.Message}).WithStatusCode(HttpStatusCode.InternalServerError)
                        .WithView("Error/500.cshtml");
                }
                finally
                {
                    // The null-conditional call covers the case where building the context threw
                    // before the variable was assigned.
                    cloudPanelContext?.Dispose();
                }
            });
            #endregion

            #region POST Routes

            Post("/map/mailboxplans", _ =>
            {

                CloudPanelContext cloudPanelContext = null;

                try
                {
                    // The three form fields are checked in order, and the first missing one
                    // returns 400. A value that is present but not numeric makes int.Parse throw,
                    // and the catch block turns that into a 500.
                    if (!Request.Form.ProductId.HasValue)
                    {
                        return Negotiate.WithModel(new {Error = "ProductId is required"}).WithStatusCode(HttpStatusCode.BadRequest);
                    }

                    int productId = int.Parse(Request.Form.ProductId.Value);

                    if (!Request.Form.ProductName.HasValue)
                    {
                        return Negotiate.WithModel(new {Error = "ProductName is required"}).WithStatusCode(HttpStatusCode.BadRequest);
                    }

                    string productName = Request.Form.ProductName.Value;

                    if (!Request.Form.MailboxPlanId.HasValue)
                    {
                        return Negotiate.WithModel(new {Error = "MailboxPlanId is required"}).WithStatusCode(HttpStatusCode.BadRequest);
                    }

                    int mailboxPlanId = int.Parse(Request.Form.MailboxPlanId.Value);


                    cloudPanelContext = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));
                    // Opening the connection explicitly keeps it open across the query and both
                    // possible SaveChanges calls until Dispose.
                    cloudPanelContext.Database.Connection.Open();

                    // Single throws when no plan, or more than one plan, has this id, and the
                    // request ends as a 500.
                    Plans_ExchangeMailbox mailboxPlanMapping = cloudPanelContext.Plans_ExchangeMailbox.Include(x => x.ThirdParty_Connectwise).Where(x => x.MailboxPlanID == mailboxPlanId).Single();
                    // A plan with no mapping first gets an empty row keyed by its MailboxPlanID,
                    // which is saved and audited. The check below then fills in the product when
                    // it differs from the new row's initial value.
                    if (mailboxPlanMapping.ThirdParty_Connectwise == null)
                    {
                        mailboxPlanMapping.ThirdParty_Connectwise = new tp_CWProductToMailboxPlan()
                        {
                            MailboxPlanID = mailboxPlanMapping.MailboxPlanID
                        };
                        cloudPanelContext.SaveChanges();
                        AuditManager.LogAudit(Context, mailboxPlanMapping.CompanyCode, $"Connectwise mapping for {mailboxPlanMapping.CompanyCode} has been created.");
                    }

                    // Only the product id is compared. If the stored id is 5 and id 5 is posted
                    // with a new name, nothing is saved and the description stays as it was.
                    if (mailboxPlanMapping.ThirdParty_Connectwise.CWProductId != productId)
                    {
                        mailboxPlanMapping.ThirdParty_Connectwise.CWProductId = productId;
                        mailboxPlanMapping.ThirdParty_Connectwise.CWDescription = productName.Trim();
                        cloudPanelContext.SaveChanges();
                        AuditManager.LogAudit(Context, mailboxPlanMapping.CompanyCode, $"Connectwise mapping for {mailboxPlanMapping.CompanyCode} has been updated.");
                    }

                    // The same success message is returned whether or not anything changed.
                    return Negotiate.WithModel(new {Content = "Successfully updated connectwise mappings."}).WithStatusCode(HttpStatusCode.OK);

                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Error displaying connectwise mailbox plan mapping page: {0}", ex.ToString());

                    return Negotiate.WithModel(new {Error = ex.Message}).WithStatusCode(HttpStatusCode.InternalServerError);
                }
                finally
                {
                    cloudPanelContext?.Dispose();
                }

            });



            #endregion

            #region DELETE Routes

            // The :int constraint means a non-numeric segment does not match this route, so the
            // handler never sees it.
            Delete("/map/mailboxplans/{MailboxPlanId:int}", a =>
            {

                CloudPanelContext cloudPanelContext = null;

                try
                {
                    cloudPanelContext = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));

                    int mailboxPlanId = a.MailboxPlanId;

                    // Single throws if the plan id is unknown, which produces the 500 error view.
                    Plans_ExchangeMailbox mailboxPlanMapping = cloudPanelContext.Plans_ExchangeMailbox.Include(x => x.ThirdParty_Connectwise).Single(x => x.MailboxPlanID == mailboxPlanId);
                    if (mailboxPlanMapping.ThirdParty_Connectwise != null)
                    {
                        // The description is read before the reference is cleared, because the
                        // audit entry after SaveChanges can no longer reach it through the plan.
                        string description = mailboxPlanMapping.ThirdParty_Connectwise.CWDescription;
                        mailboxPlanMapping.ThirdParty_Connectwise = null;
                        cloudPanelContext.SaveChanges();
                        AuditManager.LogAudit(Context, description, $"ConnectWise mapping for {description} has been removed.");
                    }


                    // This also returns success when the plan had no mapping to remove.
                    return Negotiate.WithModel(new {Content = "Successfully removed mapping from mailbox plan"}).WithStatusCode(HttpStatusCode.OK);
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Error removing mapping from mailbox plan: {0}", ex.ToString());

                    return Negotiate.WithModel(new {Error = ex.Message}).WithStatusCode(HttpStatusCode.InternalServerError)
                        .WithView("Error/500.cshtml");
                }
                finally
                {
                    cloudPanelContext?.Dispose();
                }

            });


            #endregion
        }

    }
}
