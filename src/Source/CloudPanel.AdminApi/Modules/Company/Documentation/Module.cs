/*
 * Exposes two read endpoints under /api for a company's stored passwords: one returns a single
 * password in decrypted form and one returns that password's change history. Each handler checks
 * the caller's claims, opens its own database context, resolves the company from the route's
 * company code, and scopes every query to that company's id. Stored passwords are decrypted with
 * their per-row key, and the key is blanked before the data goes into the response. Any exception,
 * including a missing company or password, becomes a 500 response, and the context is disposed in
 * every case.
 */
using System;
using System.Linq;
using Nancy;
using CloudPanel.Code.ViewModels;
using CloudPanel.Base;
using CloudPanel.Settings;
using CloudPanel.Database.EntityFramework;
using CloudPanel.Base.Models.Database;
using System.Web;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO.Compression;
using System.Threading.Tasks;
using CloudPanel.Base.Security;

namespace CloudPanel.Modules.Company.Documentation
{
    /// <summary>
    /// Company Api Module
    /// </summary>
    public class DocumentationModule : NancyModule
    {
    
        /// <summary>
        /// Nancy registers the routes when the module is constructed, so both handlers are defined
        /// here, and the base path prefixes each route with /api.
        /// </summary>
        public DocumentationModule()
            : base("/api")
        {
            #region Password

            #region View
            /// <summary>
            /// View stored password
            /// </summary>
            Get("/company/{CompanyCode}/password/{passwordId}", async _ =>
            {
                // The caller must hold a role claim and pass the company-admin check for this
                // company code with the ViewPassword permission.
                ModuleSecurity.RequiresClaims(this, x => x.Type == "http://schemas.microsoft.com/ws/2008/06/identity/claims/role" && ValidationModule.AllowCompanyAdmin(this.Context.CurrentUser, _.CompanyCode, "ViewPassword"));

                CloudPanelContext db = null;

                try
                {
                    // Open Brand Database Connection
                    db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));
                    // The connection is opened explicitly before any query runs, and the finally
                    // block disposes it.
                    db.Database.Connection.Open();

                    string companyCode = _.CompanyCode;
                    // Single throws when no company, or more than one, has this code, so the 500
                    // handler answers those requests.
                    Companies company = db.Companies.Where(x => x.CompanyCode == companyCode).Single();

                    int passwordId = _.PasswordId;
                    // Filtering on both CompanyId and PasswordId means an id that belongs to
                    // another company matches nothing, and Single then throws, which yields a 500
                    // response.
                    PasswordViewModel password = db.Doc_Password.Include(x => x.Category).Include(x => x.Audit).Where(x => x.CompanyId == company.CompanyId && x.PasswordId == passwordId).Select(x => new PasswordViewModel()
                    {
                        PasswordId = x.PasswordId,
                        Category = x.Category.Name,
                        CategoryId = x.CategoryId,
                        CompanyName = x.Company.CompanyName,
                        CompanyCode = db.Companies.FirstOrDefault(c => c.CompanyId == company.CompanyId).CompanyCode,
                        Username = x.Username,
                        Password = x.Password,
                        Key = x.Key,
                        Url = x.Url,
                        Description = x.Description,
                        Notes = x.Notes
                    }).Single();

                    // Each row is decrypted with its own stored key, and the key is cleared so
                    // that it is never serialized to the client.
                    password.Password = DataProtection.Decrypt(password.Password, password.Key);
                    password.Key = string.Empty;

                    // Save Audit Log
                    db.Doc_PasswordAudit.Add(new doc_passwordaudit
                    {
                        PasswordId = passwordId,
                        TimeStamp = DateTime.Now,
                        User = (Context.CurrentUser != null) ? Context.CurrentUser.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn").Value : Request.UserHostAddress,
                        Task = "View",
                        Note = string.Empty
                    });
                    // The view is audited before the response is built, so if the save fails the
                    // catch returns a 500 response and the password is not sent.
                    await db.SaveChangesAsync();

                    return Negotiate.WithModel(new { data = password }).WithStatusCode(HttpStatusCode.OK);
                }
                catch (Exception ex)
                {
                    // Return 500 (Internal Server Error) Status
                    return Negotiate.WithModel(new { error = ex.Message }).WithView("error/500.cshtml").WithStatusCode(HttpStatusCode.InternalServerError);
                }
                finally
                {
                    // Destroy Database Connection
                    if (db != null)
                    {
                        // This runs on success and on error alike, so the context never outlives
                        // the request.
                        db.Dispose();
                    }
                }
            });
            #endregion

            #region History
            // This handler has the same permission check as the view route but does not write an
            // audit entry.
            Get("/company/{CompanyCode}/password/{passwordId}/history", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == "http://schemas.microsoft.com/ws/2008/06/identity/claims/role" && ValidationModule.AllowCompanyAdmin(this.Context.CurrentUser, _.CompanyCode, "ViewPassword"));

                CloudPanelContext db = null;

                try
                {
                    // Open Brand Database Connection
                    db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));
                    db.Database.Connection.Open();

                    string companyCode = _.CompanyCode;
                    Companies company = db.Companies.Where(x => x.CompanyCode == companyCode).Single();

                    int passwordId = _.PasswordId;

                    int companyId = company.CompanyId;

                    // The Any subquery keeps only entries whose password belongs to the resolved
                    // company. Entries are ordered newest first. A password with no changes gives
                    // an empty list and still returns 200.
                    List<doc_passwordchangelog> log = db.Doc_PasswordChangeLog.Where(x => x.PasswordId == passwordId && db.Doc_Password.Any(p => p.PasswordId == x.PasswordId && p.CompanyId == companyId)).OrderByDescending(x => x.TimeStamp).ToList();

                    // Decrypt Old Password & Remove Encryption Key From Response
                    log.ForEach(x =>
                    {
                        // These edits change only the loaded entities in memory, because this
                        // handler never calls SaveChanges.
                        x.OldPassword = DataProtection.Decrypt(x.OldPassword, x.Key);
                        x.Key = string.Empty;
                    });

                    return Negotiate.WithModel(new { data = log}).WithStatusCode(HttpStatusCode.OK);
                }
                catch (Exception ex)
                {
                    // Return 500 (Internal Server Error) Response
                    return Negotiate.WithModel(new { error = ex.Message }).WithView("error/500.cshtml").WithStatusCode(HttpStatusCode.InternalServerError);
                }
                finally
                {
                    // Destroy Database Connection
                    if(db != null)
                    {
                        db.Dispose();
                    }
                }
            });
            #endregion

            #endregion
        }
    }
}
