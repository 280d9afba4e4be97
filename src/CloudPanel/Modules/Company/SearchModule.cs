/*
 * Answers a search for one company by matching a query term against its directory objects and
 * returning the matches grouped into labeled categories. The caller needs a role claim that passes
 * the company-admin check for viewing users. Users are always searched. Groups, contacts and
 * resource mailboxes are added only when their query flag parses as true and a separate
 * per-category permission passes. Each category becomes a parent entry whose children carry an id,
 * display text, an icon class and address fields, sorted by display name; a database context is
 * opened per request, disposed in a finally block, and any exception becomes a 500 response
 * carrying its message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CloudPanel.Database.EntityFramework;
using CloudPanel.Settings;
using Nancy;
using CloudPanel.Models.ViewModels.Company.User;
using Nancy.ModelBinding;
using Nancy.Security;
using log4net;
using System.Security.Claims;

namespace CloudPanel.Modules.Company
{
    /// <summary>
    /// Nancy module whose routes, registered in the constructor, are relative to a base path that
    /// binds CompanyCode from the URL.
    /// </summary>
    public class SearchModule : NancyModule
    {
        private static readonly ILog logger = LogManager.GetLogger("SearchModule");

        /// <summary>
        /// With this base path the handler below answers, for example, GET
        /// /company/ACME/search?term=ann&amp;IncludeGroups=true, with _.CompanyCode read as "ACME".
        /// The condition at the end of the route limits it to requests for which the text/html
        /// Accept check fails, so a page request for HTML is not served by this handler.
        /// </summary>
        public SearchModule()
            : base("/company/{CompanyCode}/search")
        {
            // SEARCH USERS, GROUPS, CONTACTS AND RESOURCE MAILBOXES
            Get("/",  _ =>
                {
                    // only allow logged in users who have permissions to view users
                    this.RequiresClaims(x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "ViewUser"));

                    // get company code from route
                    string companyCode = _.CompanyCode;

                    // open the database context
                    CloudPanelContext db = null;

                    // db starts as null and is assigned inside the try, so if the context
                    // constructor throws, the null-conditional Dispose in the finally block skips
                    // the call instead of failing.
                    try
                    {
                        // The connection string is read from the SQLCONNSTR setting on every
                        // request, and the context lives only for this one request.
                        db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));

                        // make sure a search term is present
                        String searchTerm = Request.Query["term"].Value;
                        // Only a missing or empty term is rejected here. A one-character term
                        // passes and is then matched as a substring against each searched field.
                        if (String.IsNullOrEmpty(searchTerm))
                        {
                            // The catch block below turns this into a 500 response whose error is
                            // this message, not a separate client-error status.
                            throw new Exception("You must provide at least two characters for the search term");
                        }

                        // initialize parent view model
                        List<ObjectSearchViewModel> vms = new List<ObjectSearchViewModel>();

                        // create a view model for the users found
                        var users = db.Users.Where(x => x.CompanyCode == companyCode).Where(x => x.DisplayName.Contains(searchTerm) || x.UserPrincipalName.Contains(searchTerm) || x.Email.Contains(searchTerm) || x.Department.Contains(searchTerm)).Select(x => new ObjectSearchViewModelChild
                        {
                            id = x.UserGuid.ToString(),
                            text = x.DisplayName,
                            DistinguishedName = x.DistinguishedName,
                            sAMAccountName = x.sAMAccountName,
                            UserPrincipalName = x.UserPrincipalName,
                            DisplayName = x.DisplayName,
                            Email = x.Email,
                            Department = x.Department,
                            fa_icon = "fa fa-user"
                        }).OrderBy(x => x.DisplayName).ToList();

                        // get authUser
                        var authUser = Context.CurrentUser;

                        // if authUser has Department Lockdown role, filter list by auth departent
                        if (authUser.HasClaim(x => x.Type == ClaimTypes.Role && x.Value == "DepartmentLockdown"))
                        {
                            // This runs after ToList, so it filters the already sorted list in
                            // memory and keeps its order. Each user's Department is compared with
                            // the value returned for the signed-in user, so with "Sales" a
                            // matching user in "Marketing" is dropped. Only the user category is
                            // narrowed; groups, contacts and resource mailboxes are not filtered
                            // by department.
                            users = users.Where(x => x.Department == authUser.Department()).ToList();
                        }

                        // create the parent vm for user
                        vms.Add(new ObjectSearchViewModel { text = "Users", children = users });

                        // create view model for groups if parameter is present and user has permission
                        if (Request.Query["IncludeGroups"].HasValue && bool.Parse(Request.Query["IncludeGroups"].Value) && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, companyCode, "ViewGroup"))
                        {
                            // search distribution group list too
                            var groups = db.DistributionGroups.Where(x => x.CompanyCode == companyCode && x.IsCpProtected != true).Where(x => x.DisplayName.Contains(searchTerm) || x.Email.Contains(searchTerm)).Select(
                            x => new ObjectSearchViewModelChild
                            {
                                id = x.ObjectGuid.ToString(),
                                text = x.DisplayName,
                                DisplayName = x.DisplayName,
                                DistinguishedName = x.DistinguishedName,
                                Email = x.Email,
                                fa_icon = "fa fa-group"
                            }).OrderBy(x => x.DisplayName).ToList();

                            // create the parent vm for groups
                            vms.Add(new ObjectSearchViewModel { text = "Groups", children = groups });
                        }

                        // create view model for contacts if parameter is present and user has permission
                        if (Request.Query["IncludeContacts"].HasValue && bool.Parse(Request.Query["IncludeContacts"].Value) && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, companyCode, "ViewContact"))
                        {
                            // search contact list too
                            var contacts = db.Contacts.Where(x => x.CompanyCode == companyCode).Where(x => x.DisplayName.Contains(searchTerm) || x.Email.Contains(searchTerm)).Select(
                                x => new ObjectSearchViewModelChild
                                {
                                    id = x.ObjectGuid.ToString(),
                                    text = x.DisplayName,
                                    DisplayName = x.DisplayName,
                                    DistinguishedName = x.DistinguishedName,
                                    Email = x.Email,
                                    fa_icon = "fa fa-male"
                                }).OrderBy(x => x.DisplayName).ToList();

                            // create the parent vm for contacts
                            vms.Add(new ObjectSearchViewModel { text = "Contacts", children = contacts });
                        }

                        // create view model for resource mailboxes if parameter is present and user has permission
                        if (Request.Query["IncludeResourceMailboxes"].HasValue && bool.Parse(Request.Query["IncludeResourceMailboxes"].Value) && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, companyCode, "ViewResource"))
                        {
                            // search resource mailbox list too
                            var resourceMailboxes = db.ResourceMailboxes.Where(x => x.CompanyCode == companyCode).Where(x => x.DisplayName.Contains(searchTerm) || x.PrimarySmtpAddress.Contains(searchTerm)).Select(
                                x => new ObjectSearchViewModelChild
                                {
                                    id = x.ResourceGuid.ToString(),
                                    text = x.DisplayName,
                                    DisplayName = x.DisplayName,
                                    DistinguishedName = x.DistinguishedName,
                                    Email = x.PrimarySmtpAddress,
                                    fa_icon = "fa fa-envelope"
                                }).OrderBy(x => x.DisplayName).ToList();

                            // create the parent vm for resource mailboxes
                            vms.Add(new ObjectSearchViewModel { text = "Resource Mailbox", children = resourceMailboxes });
                        }

                        // return success
                        return Negotiate.WithModel(new { results = vms }).WithStatusCode(HttpStatusCode.OK);
                    }
                    catch (Exception ex)
                    {
                        // Every failure ends here, including bool.Parse on an Include flag. "true"
                        // or "False" parse, but "1" or "yes" throws a FormatException, so the
                        // whole search returns 500 rather than leaving out that category. The
                        // exception message is sent as the error model together with the 500 view.
                        return Negotiate.WithModel(new { error = ex.Message }).WithView("Error/500.cshtml").WithStatusCode(HttpStatusCode.InternalServerError);
                    }
                    finally
                    {
                        // ensure db context is properly disposed
                        db?.Dispose();
                    }
                }
            , condition: c => !c.Request.Accept("text/html"));

        }
    }
}
