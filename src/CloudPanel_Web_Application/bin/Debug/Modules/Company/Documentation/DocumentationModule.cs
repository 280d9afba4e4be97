/*
 * Serves two read-only tutorial pages for one company: a list of all its tutorials and a single
 * tutorial with its change history. Each route runs a role-claim check that asks
 * ValidationModule.AllowCompanyAdmin about the "ViewTutorial" permission for the company code in
 * the URL, then opens its own database context from the "SQLCONNSTR" setting. Both routes load the
 * company with its tutorials' categories and change logs eagerly and sort change entries newest
 * first. Any exception during loading becomes the 500 error view, and the context is disposed in
 * every case.
 */
using CloudPanel.Base;
using CloudPanel.Database.EntityFramework;
using CloudPanel.Models.ViewModels.Company.Documentation.Tutorials;
using CloudPanel.Models.ViewModels.Distributor.DynamicFields;
using CloudPanel.Settings;
using Nancy;
using Nancy.Responses.Negotiation;
using Nancy.Security;
using System;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Claims;

namespace CloudPanel.Modules.Company.Documentation
{
    public class DocumentationModule : NancyModule
    {
        public DocumentationModule()
        {
            Get("/Company/{CompanyCode}/Documentation/Tutorials", _ =>
            {
                // The claim test needs a role-type claim and the company-admin check for this
                // company code and the "ViewTutorial" permission.
                this.RequiresClaims(x =>
                {
                    return (x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "ViewTutorial"));
                });

                string companyCode = _.CompanyCode;

                // Starts as null so the finally block disposes a context only if one was created.
                CloudPanelContext context = null;

                try
                {
                    context = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));
                    context.Database.Connection.Open();

                    // The Include paths load categories and change logs with the company. Single
                    // throws when no company, or more than one, has this code, which ends in the
                    // 500 view. Everything after Single works on the loaded entities in memory.
                    var query = context.Companies.Include(x => x.Doc_Tutorials.Select(a => a.Category))
                                                 .Include(x => x.Doc_Tutorials.Select(a => a.ChangeLog))
                                                 .Where(x => x.CompanyCode == companyCode)
                                                 .Single()
                                                 .Doc_Tutorials.Select(x => new TutorialViewModel()
                                                 {
                                                     TutorialId = x.TutorialId,
                                                     Category = x.Category == null ? null : x.Category,
                                                     Header = x.Header,
                                                     SubHeader = x.SubHeader,
                                                     ChangeLog = x.ChangeLog.OrderByDescending(a => a.TimeStamp).Select(a => new TutorialChangeLogViewModel()
                                                     {
                                                         ChangeId = a.ChangeId,
                                                         TimeStamp = a.TimeStamp,
                                                         User = a.User
                                                     }).ToList()
                                                 })
                                                 .OrderBy(x => x.Header)
                                                 .ToList();

                    // The view receives an anonymous model whose Tutorials property holds the list
                    // sorted by Header.
                    return Negotiate.WithModel(new { Tutorials = query }).WithView("Company/Documentation/Tutorials/list.cshtml");
                }
                catch (Exception ex)
                {
                    // Shows the exception's message on the error view with status 500.
                    return Negotiate.WithModel(new { ErrorMessage = ex.Message }).WithView("error/500.cshtml").WithStatusCode(HttpStatusCode.InternalServerError);

                }
                finally
                {
                    // The null-conditional call covers a failure in the constructor, when context
                    // is still null.
                    context?.Dispose();
                }
            });

            Get("/Company/{CompanyCode}/Documentation/Tutorials/Tutorial/{TutorialId}", _ =>
            {
                this.RequiresClaims(x =>
                {
                    return (x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "ViewTutorial"));
                });

                string companyCode = _.CompanyCode;
                // The dynamic route value is converted to int here, outside the try block, so a
                // failed conversion is not handled by the catch below.
                int tutorialId = _.TutorialId;

                CloudPanelContext context = null;

                try
                {

                    context = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));
                    context.Database.Connection.Open();

                    // The tutorial is looked up only among this company's tutorials. An id that
                    // belongs to another company, or to none, makes the second Single throw and
                    // yields the 500 view.
                    var query = context.Companies.Include(x => x.Doc_Tutorials)
                                                 .Include(x => x.Doc_Tutorials.Select(a => a.Category))
                                                 .Include(x => x.Doc_Tutorials.Select(a => a.ChangeLog))
                                                 .Where(x => x.CompanyCode == companyCode)
                                                 .Single()
                                                 .Doc_Tutorials.Where(x => x.TutorialId == tutorialId)
                                                 .Single();

                    if (query.ChangeLog != null)
                    {
                        // Reorders the loaded change log newest first. Nothing is saved because
                        // SaveChanges is never called.
                        query.ChangeLog = (from x in query.ChangeLog orderby x.TimeStamp descending select x).ToList();
                    }

                    // Unlike the list route, this route passes the entity itself to the view, not
                    // a view model.
                    return Negotiate.WithModel(new { Tutorial = query }).WithView("Company/Documentation/Tutorials/view.cshtml");

                }
                catch (Exception ex)
                {
                    return Negotiate.WithModel(new { ErrorMessage = ex.Message }).WithView("error/500.cshtml").WithStatusCode(HttpStatusCode.InternalServerError);

                }
                finally
                {
                    context?.Dispose();
                }
            });
        }
    }
}
