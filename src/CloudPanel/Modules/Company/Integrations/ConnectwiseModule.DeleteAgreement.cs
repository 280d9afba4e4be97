/*
 * Deletes one agreement record for a company and reports the outcome through content negotiation.
 * A fresh database context loads the company by code, eagerly including its CW company, that
 * company's agreements and each agreement's ProductToSecurityGroup link. The matching agreement
 * and any link are then removed in a single save. A successful OK response is returned even when
 * no agreement matches, while any exception becomes a 500 error response rendered with the
 * Error/500 view.
 */
using CloudPanel.Base;
using CloudPanel.Database;
using CloudPanel.Database.EntityFramework;
using log4net;
using Nancy.ModelBinding;
using Galbemex;
using CloudPanel.Base.Models;
using Nancy.Responses.Negotiation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using CloudPanel.Base.Models.Database;
using System.Data.Entity;
using System.Net.Sockets;
using System.Linq.Expressions;
using Nancy;
using System.Security.Policy;
using CloudPanel.Settings;
using CloudPanel.Models.Global;
using System.Data.SqlClient;
using System.Web;

namespace CloudPanel.Modules.Company.Integrations
{
    public partial class ConnectwiseModule : Nancy.NancyModule
    {
        #region Functions

        private Negotiator CW_DELETE_AGREEMENT(dynamic _)
        {
            // Declared outside the try so the finally block can dispose it; it stays null if
            // construction throws, which is why disposal uses the null-conditional operator.
            CloudPanelContext cpContext = null;

            // Single below throws when no company has the given code, so an unknown code ends in
            // the catch block as a 500 rather than a not-found result.
            try
            {
                // Obtain a database context
                cpContext = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));

                // parse company code
                string companyCode = _.CompanyCode;

                // obtain company
                Companies company = cpContext.Companies.Include(x => x.CWCompany).Include(x => x.CWCompany.Agreements).Include(x => x.CWCompany.Agreements.Select(a => a.ProductToSecurityGroup))   // Agreements
                               .Single(x => x.CompanyCode == companyCode);

                // An id that is not among this company's agreements skips the deletion entirely
                // but still falls through to the success response.
                int agreementId = _.AgreementID;

                // Check if the agreement exists for the company
                if (company.CWCompany != null && company.CWCompany.Agreements != null && company.CWCompany.Agreements.Any(x => x.ID == agreementId))
                {
                    // Retrieve the agreement
                    tp_CWAgreements agreement = company.CWCompany.Agreements.Single(x => x.ID == agreementId);

                    // Check if the agreement has a ProductToSecurityGroup
                    if (agreement.ProductToSecurityGroup != null)
                    {
                        // Delete the ProductToSecurityGroup
                        cpContext.tp_CWProductToSecurityGroup.Remove(agreement.ProductToSecurityGroup);
                    }

                    // Delete the agreement from the database
                    cpContext.tp_CWAgreements.Remove(agreement);
                    // The link row and the agreement are both staged before this one SaveChanges
                    // call, so they are written together.
                    cpContext.SaveChanges();
                }

                // Set the model
                return Negotiate.WithModel(new Success<string>("Successfully deleted connectwise agreement."))
                                .WithStatusCode(HttpStatusCode.OK);
            }
            catch (Exception e)
            {
                // The full exception text, including the stack trace, goes to the log, while the
                // client receives only the exception message.
                logger.ErrorFormat("Error deleting the connectwise agreement: {0}", e.ToString());

                // Whoops - something went wrong while deleting the agreement
                return Negotiate.WithModel(new Error<string>(e.Message))
                                .WithView("Error/500.cshtml")
                                .WithStatusCode(HttpStatusCode.InternalServerError);
            }
            finally
            {
                cpContext?.Dispose();
            }
        }

        #endregion
    }
}
