/*
 * Exposes HTTP routes under a company's ConnectWise integration path, restricted to billing
 * administrators. The search routes build a new ConnectWiseApi client on each request from stored
 * settings (URL, company id, public key and decrypted private key) and return its results through
 * content negotiation. The sync-results and mapping-delete routes open their own CloudPanelContext
 * from the SQL connection setting and dispose it in a finally block. The remaining mapping routes
 * hand the request to named handler methods of this class. Every inline handler catches any
 * exception, logs it and answers with a FailedModelResponse and status 500.
 */
using CloudPanel.Base;
using CloudPanel.Database.EntityFramework;
using CloudPanel.Models.ViewModels.Company.Integrations;
using CloudPanel.Settings;
using Galbemex.ConnectWise;
using Galbemex.ConnectWise.Models;
using log4net;
using Nancy;
using Nancy.Authentication.Forms;
using Nancy.ModelBinding;
using Nancy.Security;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Security.Claims;

namespace CloudPanel.Modules.Company.Integrations
{
    public partial class ConnectwiseModule : NancyModule
    {
        /// <summary>
        /// Static so every module instance writes to one logger named after this type.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(typeof(ConnectwiseModule));

        /// <summary>
        /// The {CompanyCode} segment is captured for every route here, but among the inline
        /// handlers only the mapping delete reads it.
        /// </summary>
        public ConnectwiseModule()
        : base("/company/{CompanyCode}/integrations/connectwise")
        {
            // Registered before the routes, so every route below needs a Role claim whose value is
            // exactly "BillingAdmin".
            ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && x.Value == "BillingAdmin");

            Get("/", _ =>
            {
                return View["Company/Integrations/Connectwise/connectwise.cshtml"];
            });

            Get("/products", _ =>
            {
                try
                {
                    // The "q" query value is passed through to the catalog search as is, with no
                    // check for a missing or empty value.
                    string searchString = Request.Query["q"].Value;
                    var catalogItemSearchResult = new ConnectWiseApi(SettingsRetrieve.Read<string>("INT_CW_URL"), SettingsRetrieve.Read<string>("INT_CW_COMPANYID"), SettingsRetrieve.Read<string>("INT_CW_PUBLICKEY"), SettingsRetrieve.ReadDecrypt("INT_CW_PRIVATEKEY")).GetCatalogItems(searchString);
                    return Negotiate.WithModel(catalogItemSearchResult);
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Error retrieving connectwise companies: {0}", ex.ToString());
                    return Negotiate.WithModel(new FailedModelResponse<string>(ex.Message)).WithStatusCode(HttpStatusCode.InternalServerError).WithView("Error/500.cshtml");
                }
            }, c =>
            {
                // Route condition: this handler matches only when the request does not accept
                // text/html, so browser page requests for /products are not served by it.
                return !c.Request.Accept("text/html");
            });

            Get("/customers", _ =>
            {
                try
                {
                    string searchString = Request.Query["q"].Value;
                    var companiesSearchResult = new ConnectWiseApi(SettingsRetrieve.Read<string>("INT_CW_URL"), SettingsRetrieve.Read<string>("INT_CW_COMPANYID"), SettingsRetrieve.Read<string>("INT_CW_PUBLICKEY"), SettingsRetrieve.ReadDecrypt("INT_CW_PRIVATEKEY")).GetCompanies(searchString);
                    return Negotiate.WithModel(companiesSearchResult);
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Error retrieving connectwise companies: {0}", ex.ToString());
                    return Negotiate.WithModel(new FailedModelResponse<string>(ex.Message)).WithStatusCode(HttpStatusCode.InternalServerError).WithView("Error/500.cshtml");
                }
            });

            Get("/customers/{CustomerId:int}/agreements", a =>
            {
                try
                {
                    // The :int constraint means only numeric ids reach this handler, so converting
                    // the dynamic value to int is safe here.
                    int customerId = a.CustomerId;
                    var agreements = new ConnectWiseApi(SettingsRetrieve.Read<string>("INT_CW_URL"),
                    SettingsRetrieve.Read<string>("INT_CW_COMPANYID"),
                    SettingsRetrieve.Read<string>("INT_CW_PUBLICKEY"),
                    SettingsRetrieve.ReadDecrypt("INT_CW_PRIVATEKEY")).GetAgreementsByCompanyId(customerId);

                    // Only Active agreements are kept, sorted by name; for example Active "Beta"
                    // and "Alpha" plus an expired "Gamma" yield ["Alpha", "Beta"].
                    var agreementList = agreements.Where(x => x.AgreementStatus == Galbemex.ConnectWise.Models.Agreement.Status.Active).OrderBy(x => x.Name).ToList();

                    return Negotiate.WithModel(agreementList);
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Error retrieving connectwise agreements: {0}", ex.ToString());
                    return Negotiate.WithModel(new FailedModelResponse<string>(ex.Message)).WithStatusCode(HttpStatusCode.InternalServerError).WithView("Error/500.cshtml");
                }
            });

            Get("/agreements/syncresults", a =>
            {
                // Declared outside the try so the finally block can dispose it, and left null so a
                // failing constructor skips disposal.
                CloudPanelContext ctx = null;

                try
                {
                    ctx = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));

                    var results = new List<AgreementResultsViewModel>();

                    var agreements = ctx.tp_CWAgreements.ToList();

                    if (agreements == null)
                    {
                        return Negotiate.WithModel(results);
                    }

                    foreach (var agreement in agreements)
                    {
                        results.Add(new AgreementResultsViewModel()
                        {
                            Name = agreement.CWAgreementName,
                            LastAttempted = agreement.LastAttempted,
                            LastResultList = String.IsNullOrEmpty(agreement.LastResult) ? new string[1] { "" } : agreement.LastResult.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                        });
                    }

                    return Negotiate.WithModel(results);
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Error getting agreement {0}: {1}", a.ID, ex.ToString());
                    return Negotiate.WithModel(new FailedModelResponse<string>(ex.Message)).WithStatusCode(HttpStatusCode.InternalServerError);
                }
                finally
                {
                    ctx?.Dispose();
                }
            });

            Get("/mappings", CW_GET_MAPPINGS);

            Post("/mappings", CW_SET_MAPPINGS);

            Post("/mappings/securitygroup", CW_SET_MAPPINGS_SECURITYGROUP);

            Delete("/mappings", a =>
            {
                CloudPanelContext ctx = null;

                try
                {
                    ctx = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));

                    string companyCode = a.CompanyCode;

                    // Single throws when no company, or more than one, has this code; the catch
                    // turns that into a 500. The ConnectWise company and its agreements are loaded
                    // into the context along with the company.
                    var company = ctx.Companies.Include(x => x.CWCompany).Include(x => x.CWCompany.Agreements).Single(x => x.CompanyCode == companyCode);

                    // With no mapping present nothing is removed, yet the route still returns the
                    // success message, so repeated deletes all answer 200.
                    if (company.CWCompany != null)
                    {
                        ctx.tp_CWCompanies.Remove(company.CWCompany);
                        ctx.SaveChanges();
                    }

                    return Negotiate.WithModel(new ApiResponse<string>("Successfully deleted connectwise mappings.")).WithStatusCode(HttpStatusCode.OK);
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Error configuring connectwise mappings: {0}", ex.ToString());
                    return Negotiate.WithModel(new FailedModelResponse<string>(ex.Message)).WithStatusCode(HttpStatusCode.InternalServerError).WithView("Error/500.cshtml");
                }
                finally
                {
                    ctx?.Dispose();
                }
            });

            // The :int constraint keeps non-numeric agreement ids from reaching the handler.
            Delete("/mappings/agreement/{AgreementID:int}", CW_DELETE_AGREEMENT);

            Post("/mappings/update", CW_UPDATE_AGREEMENT);
        }
    }
}
