/*
 * Registers a PUT route that updates a stored company credential. It checks the caller's
 * company-admin claim, loads the credential scoped to that company, and copies the bound
 * descriptive fields onto it. When the submitted password differs from the decrypted stored one,
 * it can reject passwords found in breach data, re-encrypts under a fresh key, and logs the old
 * password under its own key. Every save adds an audit row, commits once and writes a company
 * audit entry, while any exception becomes a 500 error view.
 */
using System;
using System.Linq;
using System.Security.Claims;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;
using Nancy.Responses.Negotiation;
using CloudPanel.Base;
using CloudPanel.Base.Models.Database;
using CloudPanel.Base.Security;
using CloudPanel.Database.EntityFramework;
using CloudPanel.Settings;
using CloudPanel.Util.Password;

namespace CloudPanel.Modules.Company.Documentation
{
    public partial class DocumentationModule : NancyModule
    {
        private void PasswordUpdateRoute()
        {
            Put("/password/update/{passwordId}", async (_, cancellationToken) =>
            {
                // Access needs a role claim for which the company-admin check with "ViewPassword"
                // passes for the requested company code.
                ModuleSecurity.RequiresClaims(this, c => c.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "ViewPassword"));

                try
                {
                    using (var db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR")))
                    {
                        db.Database.Connection.Open();

                        string companyCode = _.CompanyCode;
                        int passwordId = _.PasswordId;

                        var company = db.Companies.Single(x => x.CompanyCode == companyCode);
                        // Filtering by both id and company ties the record to the caller's
                        // company; Single throws on no match or duplicates, which the catch turns
                        // into a 500.
                        var serverCredOriginal = db.Doc_Password.Where(x => x.PasswordId == passwordId).Single(x => x.CompanyId == company.CompanyId);
                        var decryptedPassword = DataProtection.Decrypt(serverCredOriginal.Password, serverCredOriginal.Key);
                        var serverCredNew = this.Bind<doc_password>();

                        serverCredOriginal.Username = serverCredNew.Username;
                        serverCredOriginal.Url = serverCredNew.Url;
                        serverCredOriginal.Description = serverCredNew.Description;
                        serverCredOriginal.CategoryId = serverCredNew.CategoryId;
                        serverCredOriginal.Notes = serverCredNew.Notes;

                        // Resubmitting the same password skips re-encryption, the change log and
                        // the change timestamp, so only the descriptive fields change.
                        if (decryptedPassword != serverCredNew.Password)
                        {
                            if (SettingsRetrieve.Read<bool>("ADV_HAVEIBEENPWNED_ENABLED"))
                            {
                                var hibpResult = await HaveIBeenPwned.CheckPassword(serverCredNew.Password);

                                // A count above zero means the password appeared in breach data;
                                // returning here skips SaveChanges, so the field edits above are
                                // not persisted.
                                if (hibpResult > 0)
                                    return Negotiate.WithModel(new Models.Global.Error<string>($"This password has been compromised {hibpResult} time(s) according to haveibeenpwned.com")).WithView("Error/500.cshtml").WithStatusCode(HttpStatusCode.InternalServerError);
                            }

                            var oldPassword = decryptedPassword;

                            // Each password change gets a new random 128-character key instead of
                            // reusing the record's old one.
                            var newKey = CPStaticHelpers.RandomCharacters(128, false);

                            serverCredOriginal.Password = DataProtection.Encrypt(serverCredNew.Password, newKey);
                            serverCredOriginal.Key = newKey;

                            var changeLog = new doc_passwordchangelog();
                            changeLog.PasswordId = passwordId;
                            changeLog.TimeStamp = DateTime.Now;
                            // With no current user, the client's address is recorded instead of a
                            // UPN.
                            changeLog.User = Context.CurrentUser != null ? Context.CurrentUser.FindFirst(ClaimTypes.Upn).Value : Request.UserHostAddress;
                            // The log entry has its own key, so the old password stays decryptable
                            // after the record's key is replaced.
                            changeLog.Key = CPStaticHelpers.RandomCharacters(128, false);
                            changeLog.OldPassword = DataProtection.Encrypt(oldPassword, changeLog.Key);

                            db.Doc_PasswordChangeLog.Add(changeLog);

                            serverCredOriginal.LastPasswordChange = DateTime.Now;
                        }

                        var passwordAudit = new doc_passwordaudit
                        {
                            PasswordId = passwordId,
                            TimeStamp = DateTime.Now,
                            User = Context.CurrentUser != null ? Context.CurrentUser.FindFirst(ClaimTypes.Upn).Value : Request.UserHostAddress,
                            Task = "Save",
                            Note = String.Empty
                        };

                        db.Doc_PasswordAudit.Add(passwordAudit);

                        // One SaveChanges commits the credential edits, any change log and the
                        // audit row together.
                        db.SaveChanges();

                        AuditManager.LogAudit(Context, company.CompanyCode, $"Password [{serverCredOriginal.Description}] for {company.CompanyName} has been updated.");

                        return Negotiate.WithModel(new Models.Global.Success<string>("Successfully updated password")).WithStatusCode(HttpStatusCode.OK);
                    }
                }
                catch (Exception ex)
                {
                    // The exception message is passed straight back in the error model.
                    return Negotiate.WithModel(new Models.Global.Error<string>(ex.Message)).WithView("error/500.cshtml").WithStatusCode(HttpStatusCode.InternalServerError);
                }
            });
        }
    }
}
