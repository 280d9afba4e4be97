/*
 * Registers Nancy HTTP routes that let a company administrator list and delete the company's
 * stored passwords, and view, download or create files under the company's storage path. Every
 * handler runs in the same order: require an authenticated user, check a role claim through
 * ValidationModule.AllowCompanyAdmin with a per-route action name, load the company by the URL's
 * code, and answer with a JSON failure modal when a step fails. The file routes also refuse a
 * company with no storage path and paths flagged by CompanyStorage.CheckForIllegalCharacters, then
 * open a NetworkConnection with credentials from ApiModule before touching storage. The password
 * routes read and persist through SettingsModule.
 */
using CloudPanel.Base;
using CloudPanel.Base.Models.Database;
using CloudPanel.Base.Models.Settings;
using Nancy;
using Nancy.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;

namespace CloudPanel.Modules.Company.Documentation
{
    public class DocumentationModule : Nancy.NancyModule
    {
        public DocumentationModule()
        {
            // Lists every password for the company under the "UpdatePassword" action, building the
            // list from company.Code as loaded rather than from the raw URL value.
            Get["/Company/Documentation/Passwords/All/{CompanyCode}/"] = x =>
            {
                // Authentication is checked first so an anonymous request is denied before the
                // claim predicate reads CurrentUser.
                this.RequiresAuthentication();
                // The predicate ignores the claim's value: any Role claim passes once
                // AllowCompanyAdmin approves this user for this company code and action, and a
                // user with no Role claim is denied without the predicate running.
                this.RequiresClaims(y => y.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(this.Context.CurrentUser, x.CompanyCode, "UpdatePassword"));
                // Assigning to a string converts the dynamic route value before it is passed on.
                string companyCode = x.CompanyCode;

                CloudPanel.Base.Models.Database.Companies company = CloudPanel.Modules.Company.Settings.SettingsModule.GetCompany(companyCode);
                // GetCompany returns null for an unknown code, which ends the request here with a
                // failure modal.
                if (company == null) return Response.AsJson<ConfirmationModal_v2>(new ConfirmationModal_v2(false, "Unable to retrieve company information."));

                return Response.AsJson<PasswordListModal>(new PasswordListModal(true, "Successfully deleted password.", PasswordListModal.GetAllPasswords(company.Code)));

            };

            Delete["/Company/Documentation/Passwords/Delete/{CompanyCode}/{PasswordId}"] = x =>
            {
                this.RequiresAuthentication();
                this.RequiresClaims(y => y.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(this.Context.CurrentUser, x.CompanyCode, "DeletePassword"));
                string companyCode = x.CompanyCode;
                // The PasswordId route segment is converted from the dynamic value to an int for
                // the id comparison below.
                int passwordId = x.PasswordId;

                CloudPanel.Base.Models.Database.Companies company = CloudPanel.Modules.Company.Settings.SettingsModule.GetCompany(companyCode);
                if (company == null) return Response.AsJson<ConfirmationModal_v2>(new ConfirmationModal_v2(false, "Unable to retrieve company information."));

                // The lookup searches only this company's own Passwords collection, so an id that
                // belongs to another company yields null and the not-found response instead of a
                // deletion.
                CloudPanel.Base.Models.Database.CompanyPasswords selectedPassword = company.Passwords.Where(y => y.Id == passwordId).FirstOrDefault();
                if (selectedPassword == null) return Response.AsJson<ConfirmationModal_v2>(new ConfirmationModal_v2(false, "Unable to retrieve password information."));

                // Removal only changes the in-memory collection; nothing is deleted until
                // UpdateCompanySilent saves the company.
                company.Passwords.Remove(selectedPassword);
                bool saveResult = CloudPanel.Modules.Company.Settings.SettingsModule.UpdateCompanySilent(company, this);

                // On a successful save the list is read again with GetAllPasswords so the client
                // receives the current set; a failed save returns no list.
                if (!saveResult) return Response.AsJson<PasswordListModal>(new PasswordListModal(false, "Failed to delete password."));
                else return Response.AsJson<PasswordListModal>(new PasswordListModal(true, "Successfully deleted password.", PasswordListModal.GetAllPasswords(company.Code)));
            };

            // The {Path*} segment captures the rest of the URL including slashes, so a request to
            // .../View/ACME/docs/a.pdf gives path "docs/a.pdf".
            Get["/Company/Documentation/Files/View/{CompanyCode}/{Path*}"] = x =>
            {
                this.RequiresAuthentication();
                this.RequiresClaims(y => y.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(this.Context.CurrentUser, x.CompanyCode, "ViewFile"));
                string companyCode = x.CompanyCode;
                string path = x.Path;

                CloudPanel.Base.Models.Database.Companies company = CloudPanel.Modules.Company.Settings.SettingsModule.GetCompany(companyCode);
                if (company == null) return Response.AsJson<ConfirmationModal_v2>(new ConfirmationModal_v2(false, "Unable to retrieve company information."));
                // Both checks run before any credentials are fetched or connections opened, so a
                // bad request never reaches storage.
                if (String.IsNullOrEmpty(company.StoragePath)) return Response.AsJson<ConfirmationModal_v2>(new ConfirmationModal_v2(false, "No local storage path specified."));
                if (CompanyStorage.CheckForIllegalCharacters(path)) return Response.AsJson<ConfirmationModal_v2>(new ConfirmationModal_v2(false, "Illegal characters detected in path."));

                try
                {
                    var networkCredential = CloudPanel.Modules.Company.Api.ApiModule.GetLocalStorageUserCredentials(Context, company);
                    // The connection lives only for the using block; the file is read fully into
                    // memory inside it, so the connection is disposed before Nancy writes the
                    // response.
                    using (new NetworkConnection(company.StoragePath, networkCredential))
                    {
                        OperationResult result = CompanyStorage.GetStorageFileContents(company.StoragePath, path);

                        if (result.Success)
                        {
                            // On success ResultObject is cast to the file's bytes; the whole file
                            // is held in memory.
                            byte[] bytes = (byte[])result.ResultObject;
                            // The MIME type is derived from the path so a browser can render the
                            // file inline.
                            return Response.FromByteArray(bytes, CompanyStorage.GetMimeType(path));
                        }
                        else
                        {
                            return Response.AsJson<ConfirmationModal_v2>(new ConfirmationModal_v2(false, result.Message));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including one from fetching credentials or opening the
                    // connection, becomes a JSON failure carrying the exception message rather
                    // than a server error.
                    return Response.AsJson<ConfirmationModal_v2>(new ConfirmationModal_v2(false, ex.Message));
                }
            };

            // Differs from View only in its action name and its response, which forces a save
            // dialog.
            Get["/Company/Documentation/Files/Download/{CompanyCode}/{Path*}"] = x =>
            {
                this.RequiresAuthentication();
                this.RequiresClaims(y => y.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(this.Context.CurrentUser, x.CompanyCode, "DownloadFile"));
                string companyCode = x.CompanyCode;
                string path = x.Path;

                CloudPanel.Base.Models.Database.Companies company = CloudPanel.Modules.Company.Settings.SettingsModule.GetCompany(companyCode);
                if (company == null) return Response.AsJson<ConfirmationModal_v2>(new ConfirmationModal_v2(false, "Unable to retrieve company information."));
                if (String.IsNullOrEmpty(company.StoragePath)) return Response.AsJson<ConfirmationModal_v2>(new ConfirmationModal_v2(false, "No local storage path specified."));
                if (CompanyStorage.CheckForIllegalCharacters(path)) return Response.AsJson<ConfirmationModal_v2>(new ConfirmationModal_v2(false, "Illegal characters detected in path."));

                try
                {
                    var networkCredential = CloudPanel.Modules.Company.Api.ApiModule.GetLocalStorageUserCredentials(Context, company);
                    using (new NetworkConnection(company.StoragePath, networkCredential))
                    {
                        OperationResult result = CompanyStorage.GetStorageFileContents(company.StoragePath, path);

                        if (result.Success)
                        {
                            byte[] bytes = (byte[])result.ResultObject;
                            // The download name is the last path segment, so "docs/a.pdf" is
                            // offered as "a.pdf".
                            return Response.FromByteArray(bytes, "application/force-download", Path.GetFileName(path));
                        }
                        else
                        {
                            return Response.AsJson<ConfirmationModal_v2>(new ConfirmationModal_v2(false, result.Message));
                        }
                    }
                }
                catch (Exception ex)
                {
                    return Response.AsJson<ConfirmationModal_v2>(new ConfirmationModal_v2(false, ex.Message));
                }
            };

            Post["/Company/Documentation/Files/Create/{CompanyCode}/{Path*}"] = x =>
            {
                this.RequiresAuthentication();
                this.RequiresClaims(y => y.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(this.Context.CurrentUser, x.CompanyCode, "CreateFile"));
                string companyCode = x.CompanyCode;
                string path = x.Path;

                CloudPanel.Base.Models.Database.Companies company = CloudPanel.Modules.Company.Settings.SettingsModule.GetCompany(companyCode);
                if (company == null) return Response.AsJson<ConfirmationModal_v2>(new ConfirmationModal_v2(false, "Unable to retrieve company information."));
                if (String.IsNullOrEmpty(company.StoragePath)) return Response.AsJson<ConfirmationModal_v2>(new ConfirmationModal_v2(false, "No local storage path specified."));
                if (CompanyStorage.CheckForIllegalCharacters(path)) return Response.AsJson<ConfirmationModal_v2>(new ConfirmationModal_v2(false, "Illegal characters detected in path."));

                // Preset failure so an empty path skips storage entirely and reports "Path not
                // specified."
                OperationResult result = new OperationResult(false, "Path not specified.");
                if (!String.IsNullOrEmpty(path))
                {
                    try
                    {
                        var networkCredential = CloudPanel.Modules.Company.Api.ApiModule.GetLocalStorageUserCredentials(Context, company);
                        using (new NetworkConnection(company.StoragePath, networkCredential))
                        {
                            result = CompanyStorage.CreateStorageFile(company.StoragePath, path);
                        }
                    }
                    catch (Exception ex)
                    {
                        // If an exception is thrown before CreateStorageFile returns, this
                        // overwrites the fields of the preset result object, so the message sent
                        // is the exception's.
                        result.Success = false;
                        result.Message = ex.Message;
                    }
                }

                // Both outcomes are answered as ConfirmationModal_v2; on failure the client sees
                // the message from CreateStorageFile, the exception, or the empty-path preset.
                if (result.Success)
                {
                    return Response.AsJson<ConfirmationModal_v2>(new ConfirmationModal_v2(true, "Successfully created folder."));
                }
                else
                {
                    return Response.AsJson<ConfirmationModal_v2>(new ConfirmationModal_v2(false, result.Message));
                }
            };
        }
    }
}
