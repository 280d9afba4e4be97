/*
 * Serves a company's integrations view on GET to the base route, after a role-claim check tied to
 * the CompanyCode route segment.
 */
using CloudPanel.Base;
using Nancy;
using Nancy.Responses.Negotiation;
using Nancy.Security;
using System;
using System.Security.Claims;
using log4net;

namespace CloudPanel.Modules.Company.Integrations
{
    public class IntegrationsModule : NancyModule
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(IntegrationsModule));

        public IntegrationsModule() : base("/company/{CompanyCode}/integrations")
        {
            Get("/", _ =>
            {
                // The predicate needs a role claim, and the AllowCompanyAdmin result for the
                // current user and this CompanyCode, which ignores which claim is being tested.
                this.RequiresClaims(x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, null));


                return View["Company/Integrations/integrations.cshtml"];
            });
        }
    }
}
