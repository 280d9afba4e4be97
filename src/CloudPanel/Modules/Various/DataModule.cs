/*
 * Serves a GET endpoint at /data/users that returns users scoped by the caller's role, optionally
 * narrowed by a search term. The caller must hold the SuperAdmin, ResellerAdmin or CompanyAdmin
 * role, and that role decides which users are loaded. Each request opens its own database context
 * from the SQLCONNSTR setting and disposes of it in finally. Any exception becomes a 500 response
 * that carries the exception message.
 */
using CloudPanel.Base;
using CloudPanel.Database.EntityFramework;
using CloudPanel.Modules;
using CloudPanel.Settings;
using Nancy;
using Nancy.Security;
using Nancy.Cookies;
using Nancy.ModelBinding;
using Nancy.Responses.Negotiation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CloudPanel.Modules.Various
{
    public class DataModule : NancyModule
    {
        private readonly log4net.ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public DataModule() : base("/data")
        {
            Get("/users", _ => {
                // This runs before any database work, so a caller without one of the three roles
                // never reaches the query.
                ModuleSecurity.RequiresClaims(this, x => 
                    x.Type == System.Security.Claims.ClaimTypes.Role && (x.Value == "SuperAdmin" || x.Value == "ResellerAdmin" || x.Value == "CompanyAdmin")
                );
                
                CloudPanelContext db = null;
                try
                { 
                    db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));
                    db.Database.Connection.Open();

                    List<Base.Models.Database.Users> users = null;
                    // Checks go from widest to narrowest scope, so a user with several roles gets
                    // the widest one; anyone reaching the else branch is treated as CompanyAdmin.
                    if (Context.CurrentUser.HasClaim(System.Security.Claims.ClaimTypes.Role, "SuperAdmin"))
                    {
                        users = db.Users.ToList();
                    }
                    else if (Context.CurrentUser.HasClaim(System.Security.Claims.ClaimTypes.Role, "ResellerAdmin"))
                    {
                        string resellerCode = Context.CurrentUser.FindFirst("ResellerCode").Value;
                        // This first fetches the reseller's company codes, then loads users whose
                        // CompanyCode is in that list.
                        var companies = db.Companies.Where(x => x.ResellerCode == resellerCode).Select(x => x.CompanyCode).ToList();
                        users = db.Users.Where(x => companies.Contains(x.CompanyCode)).ToList();
                    }
                    else
                    {
                        string companyCode = Context.CurrentUser.FindFirst("CompanyCode").Value;
                        users = db.Users.Where(x => x.CompanyCode == companyCode).ToList();
                    }

                    // Filtering runs in memory after the role query has loaded every user in
                    // scope. Matching is a case-insensitive substring test on display name,
                    // principal name or email, skipping null fields; for example, "Ann" becomes
                    // "ann" and matches "Joanna".
                    if (Request.Query.search.HasValue)
                    {
                        string search = Request.Query.search.Value;
                        search = search.ToLower();
                        logger.DebugFormat("Search request was for: {0}", search);
                        users = users.Where(x => (x.DisplayName != null && x.DisplayName.ToLower().Contains(search)) ||
                            (x.UserPrincipalName != null && x.UserPrincipalName.ToLower().Contains(search)) ||
                            (x.Email != null && x.Email.ToLower().Contains(search))).ToList();
                    }

                    // The projection is lazy, so Count() and serialization each enumerate the
                    // list.
                    var usersList = users.Select(x => new { Id = x.ID, Name = x.DisplayName, User = x.UserPrincipalName });
                    logger.DebugFormat("Returning a total of {0} users", usersList.Count());
                    return Negotiate.WithModel(new { users = usersList }).WithStatusCode(HttpStatusCode.OK);
                }
                catch (Exception e)
                {
                    logger.ErrorFormat("Error getting users: {0}", e.ToString());
                    return Negotiate.WithModel(new { error = e.Message }).WithStatusCode(HttpStatusCode.InternalServerError);
                }
                finally
                {
                    // db is still null if the constructor threw, hence the check before disposing.
                    if (db != null)
                        db.Dispose();
                }
            });
        }
    }
}
