/*
 * Serves the company documentation area as Nancy routes under
 * /company/{CompanyCode}/documentation, covering stored passwords, product keys, SSL certificates,
 * uploaded files and Markdown tutorials. Every handler first calls ModuleSecurity.RequiresClaims
 * with a role-claim predicate that asks ValidationModule.AllowCompanyAdmin about the route's
 * company code: "ViewPassword" on secret reads, "CreatePassword" on secret writes, and null on
 * every other route. Each request opens its own CloudPanelContext from the SQLCONNSTR setting and
 * then renders a view, returns the negotiated model, or returns the ModuleReloader partial after a
 * change. Storing and reading secrets and files goes through DocumentationModelService and
 * FileSaver. Tutorials are handled inline: each save writes a Markdown file with YAML front
 * matter, writes a rendered HTML file, and records a doc_tutorial_changes row linked to the
 * tutorial by Title.
 */
using CloudPanel.Base.Models.API;
using CloudPanel.Base.Models.Database;
using CloudPanel.Database.EntityFramework;
using CloudPanel.Modules.Company.Services;
using log4net;
using Nancy;
using Nancy.Responses;
using Nancy.Security;
using Nancy.Responses.Negotiation;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Data.Entity;
using Spyc;

namespace CloudPanel.Modules.Company.Documentation
{
    public partial class DocumentationModule : NancyModule
    {
        /// <summary>
        /// Shared by all handlers. The full exception text from ToString goes to this log, while
        /// most error replies carry only ex.Message.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(typeof(DocumentationModule));

        /// <summary>
        /// Every route is registered relative to this base path, so {CompanyCode} is captured on
        /// each route and read in the handlers as _.CompanyCode for the permission check.
        /// </summary>
        public DocumentationModule(IRootPathProvider rootPath) : base("/company/{CompanyCode}/documentation")
        {
            PasswordUpdateRoute();


            // The landing page only checks the company-admin claim with no named permission, then
            // renders the documentation view without a model.
            Get("/", _ =>
            {
                    ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, null));
                    return View["Company/Documentation/documentation.cshtml"];
                
            });

            // This is the HTML variant of GET /passwords, chosen when Extensions.Accept reports
            // text/html for the request; the twin route below takes the same path otherwise. Both
            // return doc_category rows sorted by Name, not the passwords themselves, and both
            // require the "ViewPassword" permission.
            Get("/passwords", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "ViewPassword"));
                // The context is declared outside the try so the finally block can dispose it. The
                // null-conditional call covers the case where reading the setting or constructing
                // the context threw before ctx was assigned.
                CloudPanelContext ctx = null;
                try
                {
                    ctx = new CloudPanelContext(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR"));
                    // Opening the connection explicitly keeps one connection open for the whole
                    // context instead of Entity Framework opening and closing it around each
                    // query. It is released when the context is disposed.
                    ctx.Database.Connection.Open();
                    // ToList runs the query now, while the context is still open. The view
                    // therefore enumerates an in-memory list after the finally block has disposed
                    // the context.
                    List<doc_category> doc = ctx.Doc_Category.OrderBy(x => x.Name).ToList();
                    return Negotiate.WithModel(new BasePayload<List<doc_category>>(doc)).WithView("Company/Documentation/passwords.cshtml");
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Failed to load category view: {0}", ex.ToString());
                    // Any failure, including in the setting read or the connection open, becomes a
                    // 500 reply whose ErrorPayload carries only the exception message.
                    return Negotiate.WithModel(new ErrorPayload(ex.Message)).WithStatusCode(HttpStatusCode.InternalServerError);
                }
                finally
                {
                    ctx?.Dispose();
                }
            }, c => Extensions.Accept(c.Request, "text/html"));

            // This is the non-HTML twin of the route above. It has no try block, so an exception
            // here is not turned into an ErrorPayload by this handler.
            Get("/passwords", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "ViewPassword"));
                IEnumerable<doc_category> doc;
                using (CloudPanelContext ctx = new CloudPanelContext(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR")))
                {
                    ctx.Database.Connection.Open();
                    doc = ctx.Doc_Category.OrderBy(x => x.Name).ToList();
                }

                // The bare category list is negotiated, not a BasePayload wrapper, so non-HTML
                // clients receive the collection itself.
                return Negotiate.WithModel(doc);
            }, c => !Extensions.Accept(c.Request, "text/html"));

            // Creates a password entry. The handler is async because PasswordInsert is awaited,
            // and it needs the "CreatePassword" permission rather than "ViewPassword".
            Post("/passwords", async _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "CreatePassword"));
                try
                {
                    // A form field that is absent reads as a null string. category_id and
                    // reference are not validated here; a missing or non-numeric category_id makes
                    // int.Parse throw later, and the catch below reports it as a 500.
                    string pass = Request.Form["password"];
                    string name = Request.Form["name"];
                    string secrecy = Request.Form["secrecy"];

                    string cid = Request.Form["category_id"];

                    

                    string reference = Request.Form["reference"];

                    // The checks run in order password, name, secrecy, and the first failure
                    // returns 400. None of the failure paths has touched the database yet.
                    if (string.IsNullOrEmpty(pass))
                    {
                        return Negotiate.WithModel(new ErrorPayload("Password cannot be empty")).WithStatusCode(HttpStatusCode.BadRequest);
                    }
                    if (string.IsNullOrEmpty(name))
                    {
                        return Negotiate.WithModel(new ErrorPayload("Password Name cannot be empty")).WithStatusCode(HttpStatusCode.BadRequest);
                    }
                    if (string.IsNullOrEmpty(secrecy))
                    {
                        return Negotiate.WithModel(new ErrorPayload("Secrecy cannot be empty")).WithStatusCode(HttpStatusCode.BadRequest);
                    }
                    else
                    {
                        // Secrecy arrives as the numeric value of a PasswordVisibility member and
                        // is passed on as that member's name. For example, "1" becomes the name of
                        // the member whose value is 1. A non-number throws FormatException, which
                        // becomes a 500. A number with no matching member makes Enum.GetName
                        // return null, and that null is passed to the service.
                        secrecy = Enum.GetName(typeof(PasswordVisibility), int.Parse(secrecy));
                    }

                    DocumentationModelService service = new DocumentationModelService();

                    // The arguments, in order, are: connection string, company code, display name,
                    // the submitted password, the secrecy name, the creating user's identity name,
                    // the category id and the reference. The single-password GET route reads the
                    // stored value back through Decrypt and then decodes it from Base64 as UTF-8.
                    await service.PasswordInsert(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR"), _.CompanyCode, name, pass, secrecy, Context.CurrentUser.Identity.Name, int.Parse(cid), reference);

                    // Every write route in this module gives this same reply on success: the
                    // ModuleReloader partial, allowed only as text/html.
                    return Negotiate.WithAllowedMediaRange("text/html")
                        .WithView("Partials/ModuleReloader.cshtml")
                        .WithModel(new ModuleReloaderViewModel());
                }
                catch(Exception ex)
                {
                    logger.ErrorFormat("Failed to submit new password - caused by: {0}", ex.ToString());
                    return Negotiate.WithModel(new ErrorPayload(ex.Message)).WithStatusCode(HttpStatusCode.InternalServerError);
                }
            });

            // The :int constraint means a non-integer id does not match this route at all, so the
            // handler only ever sees numeric ids.
            Get("/passwords/{PasswordId:int}", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "ViewPassword"));
                try
                {
                    using (CloudPanelContext ctx = new CloudPanelContext(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR")))
                    {
                        ctx.Database.Connection.Open();
                        // The dynamic route value is cast to a typed int before the lambda. A
                        // dynamic operation cannot appear inside the expression tree that Entity
                        // Framework translates, so this cast is required for the query to compile.
                        int passwordId = (int)_.PasswordId;
                        doc_password pw = ctx.Doc_Password.FirstOrDefault(x => x.PasswordId == passwordId);

                        // An unknown id returns 404 before any decryption is attempted.
                        if (pw == null)
                        {
                            return Negotiate.WithModel(new ErrorPayload("Password could not be found!")).WithStatusCode(HttpStatusCode.NotFound);
                        }

                        DocumentationModelService service = new DocumentationModelService();
                        // Decrypt is given the stored value and the current identity name and
                        // returns a Base64 string. That string is decoded to bytes and then read
                        // as UTF-8 text. If the decrypted text is not valid Base64,
                        // FormatException is thrown and the catch returns a 500.
                        string password = Encoding.UTF8.GetString(Convert.FromBase64String(service.Decrypt(pw.Password, Context.CurrentUser.Identity.Name)));
                        // A fresh doc_password carrying only Password and Secrecy is sent, so the
                        // partial view receives no id, name or other columns of the stored row.
                        return Negotiate.WithModel(new BasePayload<doc_password>(
                            new doc_password()
                            {
                                Password = password,
                                Secrecy = pw.Secrecy
                            })).WithView("Partials/Documentation/password.cshtml");
                    }
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Failed to retrieve password - caused by: {0}", ex.ToString());
                    return Negotiate.WithModel(new ErrorPayload(ex.Message)).WithStatusCode(HttpStatusCode.InternalServerError);
                }


            });

            // The password row is looked up first, so an unknown id gives 404 rather than an empty
            // change log.
            Get("/passwords/{PasswordId:int}/changelog", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "ViewPassword"));
                try
                {
                    using (CloudPanelContext ctx = new CloudPanelContext(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR")))
                    {
                        ctx.Database.Connection.Open();
                        int passwordId = (int)_.PasswordId;
                        doc_password pw = ctx.Doc_Password.FirstOrDefault(x => x.PasswordId == passwordId);

                        if (pw == null)
                        {
                            return Negotiate.WithModel(new ErrorPayload("Password could not be found!")).WithStatusCode(HttpStatusCode.NotFound);
                        }

                        // Audit rows match on ForeignKey equal to the password id and on the fixed
                        // Type "Documentation-Passwords". ToList runs the query while the context
                        // is open, and AsQueryable only wraps the in-memory list to fit the
                        // payload's IQueryable type.
                        IQueryable < audit_log_detailed > changes = ctx.Audit_Log_Detailed.Where(x => x.ForeignKey == pw.PasswordId && x.Type == "Documentation-Passwords").ToList().AsQueryable();

                        return Negotiate.WithModel(new BasePayload<IQueryable<audit_log_detailed>>(changes)).WithView("Partials/Documentation/password_log.cshtml");
                    }
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Failed to retrieve password - caused by: {0}", ex.ToString());
                    return Negotiate.WithModel(new ErrorPayload(ex.Message)).WithStatusCode(HttpStatusCode.InternalServerError);
                }


            });

            // Updates a password with the same field validation and secrecy conversion as the POST
            // route. It identifies the entry by the route's PasswordId instead of passing the
            // company code.
            Put("/passwords/{PasswordId:int}", async _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "CreatePassword"));
                try
                {
                    string pass = Request.Form["password"];
                    string name = Request.Form["name"];
                    string secrecy = Request.Form["secrecy"];
                    string cid = Request.Form["category_id"];
                    
                    string reference = Request.Form["reference"];


                    // The validation order matches the POST route: password, name, secrecy.
                    // category_id is parsed only when the service call is built.
                    if (string.IsNullOrEmpty(pass))
                    {
                        return Negotiate.WithModel(new ErrorPayload("Password cannot be empty")).WithStatusCode(HttpStatusCode.BadRequest);
                    }
                    if (string.IsNullOrEmpty(name))
                    {
                        return Negotiate.WithModel(new ErrorPayload("Password Name cannot be empty")).WithStatusCode(HttpStatusCode.BadRequest);
                    }
                    if (string.IsNullOrEmpty(secrecy))
                    {
                        return Negotiate.WithModel(new ErrorPayload("Secrecy cannot be empty")).WithStatusCode(HttpStatusCode.BadRequest);
                    }
                    else
                    {
                        // This conversion behaves the same way as in the POST route: a numeric
                        // PasswordVisibility value becomes the member name, and an undefined value
                        // becomes null.
                        secrecy = Enum.GetName(typeof(PasswordVisibility), int.Parse(secrecy));
                    }

                    DocumentationModelService service = new DocumentationModelService();

                    // _.PasswordId is dynamic, so this call is bound at run time. An argument that
                    // does not fit the method surfaces as an exception caught below, not as a
                    // compile error.
                    await service.PasswordUpdate(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR"), _.PasswordId, name, pass, secrecy, Context.CurrentUser.Identity.Name, int.Parse(cid), reference);

                    return Negotiate.WithAllowedMediaRange("text/html")
                        .WithView("Partials/ModuleReloader.cshtml")
                        .WithModel(new ModuleReloaderViewModel());
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Failed to submit new password - caused by: {0}", ex.ToString());
                    return Negotiate.WithModel(new ErrorPayload(ex.Message)).WithStatusCode(HttpStatusCode.InternalServerError);
                }
                
            });

            // Only the service call sits inside the try. The reloader reply is built after the
            // catch, so it is sent only when PasswordDelete returned without throwing.
            Delete("/passwords/{PasswordId:int}", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "CreatePassword"));
                try
                {
                    new DocumentationModelService().PasswordDelete(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR"), _.PasswordId);
                }
                catch(Exception ex)
                {
                    logger.ErrorFormat("Exception caught during file delete: {0}", ex.ToString());
                    return Negotiate.WithModel(new ErrorPayload(ex.Message)).WithStatusCode(HttpStatusCode.InternalServerError);
                }
                return Negotiate.WithAllowedMediaRange("text/html")
                      .WithView("Partials/ModuleReloader.cshtml")
                      .WithModel(new ModuleReloaderViewModel());
            });

            // The query has no filter, so every doc_generic_file row is listed, sorted by
            // Filename. There is no try block, so a database failure here is not converted into an
            // ErrorPayload by this handler.
            Get("/files", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, null));
                IEnumerable<doc_generic_file> doc;
                using (CloudPanelContext ctx = new CloudPanelContext(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR")))
                {
                    ctx.Database.Connection.Open();
                    doc = ctx.Doc_Generic_File.OrderBy(x => x.Filename).ToList();
                }
                
                return Negotiate.WithModel(new BasePayload<IEnumerable<doc_generic_file>>(doc)).WithView("Company/Documentation/files.cshtml");
            });

            // Streams one stored document. The database row gives the file name, and FileSaver
            // turns it into a path on disk.
            Get("/files/{FileId:int}", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, null));
                // filePath is declared outside the try so the catch can include it in the error
                // reply. It is still null if the failure happened before the path was built.
                string filePath = null;
                try
                {
                    string connectionString = CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR");
                    using (CloudPanelContext ctx = new CloudPanelContext(connectionString))
                    {
                        ctx.Database.Connection.Open();
                        int fileId = (int)_.FileId;
                        // A missing row is reported as a 500 with its own message, separate from
                        // the missing-on-disk case below.
                        doc_generic_file dgf = ctx.Doc_Generic_File.Where(x => x.ID == fileId).FirstOrDefault();

                        if (dgf == null)
                        {
                            return Negotiate.WithModel(new ErrorPayload("File not found in database")).WithStatusCode(HttpStatusCode.InternalServerError);
                        }

                        // FileSaver is given the connection string and the files root from the
                        // VAR_DIR setting. The full path is then built from the
                        // "CloudPanel-Documents" folder name, the current user's identity name and
                        // the stored Filename.
                        var fileSaver = new CloudPanel.Rollback.FileSaver.FileSaver(connectionString, CloudPanel.Settings.SettingsRetrieve.Read<string>(CloudPanel.Base.Settings.ApplicationSettings.FilesDirectory.VAR_DIR));
                        filePath = fileSaver.GetFullFilepath("CloudPanel-Documents", Context.CurrentUser.Identity.Name, dgf.Filename);

                        // The row and the physical file are checked separately, so a deleted or
                        // moved file returns a message showing the path that was expected.
                        if (!File.Exists(filePath))
                        {
                            return Negotiate.WithModel(new ErrorPayload($"Expected file not found on disk. Path: {filePath}")).WithStatusCode(HttpStatusCode.InternalServerError);
                        }

                        // With ?mode=download the file is sent as application/octet-stream with
                        // the flag set to true. Any other value, or no mode at all, sends it with
                        // the MIME type FileSaver derives from the path and the flag set to false.
                        if (Request.Query["mode"] != null && Request.Query["mode"] == "download")
                        {
                            return Response.AsFile(filePath, "application/octet-stream", true);
                        }
                        else
                        {
                            return Response.AsFile(filePath, fileSaver.GetMimeType(filePath), false);
                        }
                    }
                   
                }
                catch(Exception ex)
                {
                    logger.ErrorFormat("Failed to load file: ID: {0}, Error: {1}", _.FileId, ex.ToString());
                    // Unlike most handlers here, this error reply includes the path and the full
                    // ex.ToString() text, not only the message.
                    return Negotiate.WithModel(new ErrorPayload($"Failed to load file; {filePath}, Error: {ex.ToString()}")).WithStatusCode(HttpStatusCode.InternalServerError);
                }
            });

            // Uploads a new document. A name is required and at least one file must be posted;
            // only the first file in the request is used.
            Post("/files", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, null));
                try
                {
                    string name = Request.Form["name"];
                    HttpFile file = Request.Files.FirstOrDefault();

                    if (string.IsNullOrEmpty(name))
                    {
                        return Negotiate.WithModel(new ErrorPayload("Document Name can not be blank")).WithStatusCode(HttpStatusCode.BadRequest);
                    }

                    if (file == null)
                    {
                        return Negotiate.WithModel(new ErrorPayload("No file supplied")).WithStatusCode(HttpStatusCode.BadRequest);
                    }

                    // The arguments, in order, are: files root, connection string, current user
                    // name, document name, the uploaded file, and a null id. The null id
                    // distinguishes a new upload from the PUT route, which passes the existing
                    // FileId here.
                    new DocumentationModelService().SaveFile(CloudPanel.Settings.SettingsRetrieve.Read<string>(CloudPanel.Base.Settings.ApplicationSettings.FilesDirectory.VAR_DIR), CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR"), Context.CurrentUser.Identity.Name, name, file, null);

                    return Negotiate.WithAllowedMediaRange("text/html")
                      .WithView("Partials/ModuleReloader.cshtml")
                      .WithModel(new ModuleReloaderViewModel());
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Exception caught during file save: {0}", ex.ToString());
                    return Negotiate.WithModel(new ErrorPayload(ex.Message)).WithStatusCode(HttpStatusCode.InternalServerError);
                }
            });

            // Replaces a document. Only the name is validated, so a request without a file reaches
            // SaveFile with a null file together with the route's FileId.
            Put("/files/{FileId:int}", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, null));
                try
                {
                    string name = Request.Form["name"];
                    HttpFile file = Request.Files.FirstOrDefault();

                    if (string.IsNullOrEmpty(name))
                    {
                        return Negotiate.WithModel(new ErrorPayload("Document Name can not be blank")).WithStatusCode(HttpStatusCode.BadRequest);
                    }

                    // _.FileId is dynamic, so the call is bound at run time; an incompatible value
                    // throws and is reported by the catch as a 500.
                    new DocumentationModelService().SaveFile(CloudPanel.Settings.SettingsRetrieve.Read<string>(CloudPanel.Base.Settings.ApplicationSettings.FilesDirectory.VAR_DIR), CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR"), Context.CurrentUser.Identity.Name, name, file, _.FileId);

                    return Negotiate.WithAllowedMediaRange("text/html")
                      .WithView("Partials/ModuleReloader.cshtml")
                      .WithModel(new ModuleReloaderViewModel());
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Exception caught during file save: {0}", ex.ToString());
                    return Negotiate.WithModel(new ErrorPayload(ex.Message)).WithStatusCode(HttpStatusCode.InternalServerError);
                }
            });

            // Deletes a document by passing the route id to FileSaver.DeleteFile, which is
            // constructed with the same connection string and files root as the download route.
            Delete("/files/{FileId:int}", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, null));
                try
                {
                    var fileSaver = new CloudPanel.Rollback.FileSaver.FileSaver(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR"), CloudPanel.Settings.SettingsRetrieve.Read<string>(CloudPanel.Base.Settings.ApplicationSettings.FilesDirectory.VAR_DIR));
                    fileSaver.DeleteFile(_.FileId);

                    return Negotiate.WithAllowedMediaRange("text/html")
                      .WithView("Partials/ModuleReloader.cshtml")
                      .WithModel(new ModuleReloaderViewModel());
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Exception caught during file delete: {0}", ex.ToString());
                    return Negotiate.WithModel(new ErrorPayload(ex.Message)).WithStatusCode(HttpStatusCode.InternalServerError);
                }
            });

            // Lists tutorials sorted by Title. ToList runs inside the using block, so the model is
            // in memory before the context is disposed. There is no try block on this or any other
            // tutorial route.
            Get("/tutorials", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, null));
                using (CloudPanelContext ctx = new CloudPanelContext(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR")))
                {
                    ctx.Database.Connection.Open();
                    IEnumerable<doc_tutorial> doc = ctx.Doc_Tutorial.OrderBy(x => x.Title).ToList();

                    return Negotiate.WithModel(new BasePayload<IEnumerable<doc_tutorial>>(doc)).WithView("Company/Documentation/tutorials.cshtml");
                }
            });

            // Shows one tutorial. The row found by id is used only for its Title; both service
            // calls and the change query work from that Title.
            Get("/tutorials/{TutorialId:int}", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, null));
                using (CloudPanelContext ctx = new CloudPanelContext(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR")))
                {
                    ctx.Database.Connection.Open();
                    int tutorialId = (int)_.TutorialId;
                    doc_tutorial dt = ctx.Doc_Tutorial.Where(x => x.ID == tutorialId).FirstOrDefault();
                    if (dt == null)
                    {
                        return Negotiate.WithModel(new ErrorPayload("Failed to look up Tutorial with ID")).WithStatusCode(HttpStatusCode.NotFound);
                    }

                    // The tuple holds: the tutorial as loaded by
                    // DocumentationModelService.GetTutorial for the title, every
                    // doc_tutorial_changes row with the same Title sorted newest first, and the
                    // Markdown from GetTutorialMarkdown. Changes are linked by Title, so renaming
                    // a row's Title would detach its history.
                    Tuple<doc_tutorial, IEnumerable<doc_tutorial_changes>, GenericMarkdown> t = new Tuple<doc_tutorial, IEnumerable<doc_tutorial_changes>, GenericMarkdown>(new DocumentationModelService().GetTutorial(dt.Title), ctx.Doc_Tutorial_Changes.Where(x => x.Title == dt.Title).OrderByDescending(x => x.ChangeDate).ToList(), new DocumentationModelService().GetTutorialMarkdown(dt.Title));


                    return Negotiate.WithModel(new BasePayload<Tuple<doc_tutorial, IEnumerable<doc_tutorial_changes>, GenericMarkdown>>(t)).WithView("Company/Documentation/tutorial.cshtml");
                }
            });

            // Shows one historic change. Both the tutorial's Title and the ChangeId must match, so
            // a change id that belongs to another tutorial returns 404.
            Get("/tutorials/{TutorialId:int}/changes/{ChangeId:int}", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, null));
                using (CloudPanelContext ctx = new CloudPanelContext(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR")))
                {
                    ctx.Database.Connection.Open();
                    int tutorialId = (int)_.TutorialId;
                    doc_tutorial dt = ctx.Doc_Tutorial.Where(x => x.ID == tutorialId).FirstOrDefault();
                    if (dt == null)
                    {
                        return Negotiate.WithModel(new ErrorPayload("Failed to look up Tutorial with ID")).WithStatusCode(HttpStatusCode.NotFound);
                    }
                    int changeId = (int)_.ChangeId;
                    doc_tutorial_changes ch = ctx.Doc_Tutorial_Changes.Where(x => x.Title == dt.Title && x.ID == changeId).OrderByDescending(x => x.ChangeDate).FirstOrDefault();
                    if (ch == null)
                    {
                        return Negotiate.WithModel(new ErrorPayload("Failed find any changes with given ID")).WithStatusCode(HttpStatusCode.NotFound);
                    }
                    return Negotiate.WithModel(new BasePayload<doc_tutorial_changes>(ch)).WithView("Company/Documentation/tutorial_change.cshtml");
                }
            });

            // Loads the edit form with the tutorial and its current Markdown, taken from the same
            // service calls as the detail route.
            Get("/tutorials/{TutorialId:int}/edit", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, null));
                using (CloudPanelContext ctx = new CloudPanelContext(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR")))
                {
                    ctx.Database.Connection.Open();
                    int tutorialId = (int)_.TutorialId;
                    doc_tutorial dt = ctx.Doc_Tutorial.Where(x => x.ID == tutorialId).FirstOrDefault();
                    if (dt == null)
                    {
                        return Negotiate.WithModel(new ErrorPayload("Failed to look up Tutorial with ID")).WithStatusCode(HttpStatusCode.NotFound);
                    }

                    Tuple<doc_tutorial, GenericMarkdown> t = new Tuple<doc_tutorial, GenericMarkdown>(new DocumentationModelService().GetTutorial(dt.Title), new DocumentationModelService().GetTutorialMarkdown(dt.Title));

                    return Negotiate.WithModel(new BasePayload<Tuple<doc_tutorial, GenericMarkdown>>(t)).WithView("Company/Documentation/tutorial_edit.cshtml");
                }
            });
            
            // Saves an edit. The order is: validate the form, prepend front matter, write the .md
            // file, write the .html file, queue a change row, update the tutorial row, then
            // SaveChanges. Because the files are written first, a failure in SaveChanges leaves
            // the new content on disk without a matching change row.
            Post("/tutorials/{TutorialId:int}/edit", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, null));
                using (CloudPanelContext ctx = new CloudPanelContext(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR")))
                {
                    ctx.Database.Connection.Open();
                    int tutorialId = (int)_.TutorialId;
                    doc_tutorial dt = ctx.Doc_Tutorial.Where(x => x.ID == tutorialId).FirstOrDefault();
                    if (dt == null)
                    {
                        return Negotiate.WithModel(new ErrorPayload("Failed to look up Tutorial with ID")).WithStatusCode(HttpStatusCode.NotFound);
                    }

                    string description = Request.Form["description"];
                    string md = Request.Form["markdown"];

                    // The description is checked before the Markdown body; either one missing
                    // returns 400 before anything is written.
                    if (string.IsNullOrEmpty(description))
                    {
                        return Negotiate.WithModel(new ErrorPayload("Please enter a description")).WithStatusCode(HttpStatusCode.BadRequest);
                    }

                    if (string.IsNullOrEmpty(md))
                    {
                        return Negotiate.WithModel(new ErrorPayload("Please enter Markdown in the Content box")).WithStatusCode(HttpStatusCode.BadRequest);
                    }

                    // These three keys become the YAML front matter. Date is today's date
                    // formatted by ToShortDateString, so its text follows the server's current
                    // culture.
                    Dictionary<string, object> yaml = new Dictionary<string, object>()
                    {
                        { "Author", Context.CurrentUser.Identity.Name },
                        { "Date", DateTime.Now.Date.ToShortDateString() },
                        { "Description", description  }
                    };

                    // For example, with description "Intro" the file text starts with "---\n",
                    // then the Spyc dump of Author, Date and Description, then "---\n\n", then the
                    // submitted Markdown. A new block is prepended on every save, whatever the
                    // submitted text already holds.
                    md = "---\n" + Spyc.Spyc.Dump(yaml) + "---\n\n" + md;

                    // This header block is placed in front of the rendered HTML file and stored in
                    // the change row, but it is not written to the .md file.
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("/**");
                    sb.AppendLine("* AUTO GENERATED - DO NOT TOUCH - UNDER PENALTY OF DEATH");
                    sb.AppendLine($"* Title: {dt.Title}");
                    sb.AppendLine($"* Markdown File: {dt.FilePath}");
                    sb.AppendLine($"* HTML File: {dt.HTMLPath}");
                    sb.AppendLine($"* Description: {description}");
                    sb.AppendLine($"* Last Edit: {DateTime.Now.ToShortDateString()}");
                    sb.AppendLine($"* Last Edited By: {Context.CurrentUser.Identity.Name}");
                    sb.AppendLine("*/");

                    // The paths come from the stored row, so an edit overwrites the files created
                    // for this tutorial and never moves them, regardless of which user edits.
                    File.WriteAllText(dt.FilePath, md);
                    // RenderHtml receives the Markdown including its new front matter, and the
                    // header block is concatenated in front of the rendered result.
                    File.WriteAllText(dt.HTMLPath, sb.ToString() + new DocumentationService().RenderHtml(md));

                    // Each save records a full snapshot, header block plus Markdown, keyed by
                    // Title. The change pages read these snapshots back as history.
                    ctx.Doc_Tutorial_Changes.Add(new doc_tutorial_changes()
                    {
                        ID = 0,
                        Title = dt.Title,
                        ChangeDate = DateTime.Now,
                        ChangeUser = Context.CurrentUser.Identity.Name,
                        Changes = sb.ToString() + md
                    });

                    // DateTime.Now is local server time, matching the ChangeDate just recorded.
                    dt.LastEdit = DateTime.Now;
                    dt.LastEditBy = Context.CurrentUser.Identity.Name;
                    dt.Description = description;

                    // A single SaveChanges commits both the new change row and the updated
                    // tutorial fields.
                    ctx.SaveChanges();



                    return Negotiate.WithAllowedMediaRange("text/html")
                      .WithView("Partials/ModuleReloader.cshtml")
                      .WithModel(new ModuleReloaderViewModel());
                }
            });

            // Serves an image stored beside a tutorial's Markdown. The folder is the directory of
            // FilePath, which for created tutorials is the original/ folder.
            Get("/tutorials/{TutorialId:int}/image/{FileName}", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, null));
                using (CloudPanelContext ctx = new CloudPanelContext(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR")))
                {
                    ctx.Database.Connection.Open();
                    int tutorialId = (int)_.TutorialId;
                    doc_tutorial dt = ctx.Doc_Tutorial.Where(x => x.ID == tutorialId).FirstOrDefault();
                    if (dt == null)
                    {
                        return Negotiate.WithModel(new ErrorPayload("Failed to look up Tutorial with ID")).WithStatusCode(HttpStatusCode.NotFound);
                    }

                    string dir = Path.GetDirectoryName(dt.FilePath);
                    // Path.GetFileName drops any directory part of the {FileName} segment, so
                    // lookup stays in that folder. For example, FilePath
                    // ".../Tutorials/Setup/original/Setup.md" with FileName "a.png" resolves to
                    // ".../Tutorials/Setup/original/a.png".
                    string imagePath = Path.Combine(dir, Path.GetFileName((string)_.FileName));
                    if (!File.Exists(imagePath))
                    {
                        return Negotiate.WithModel(new ErrorPayload("Failed to find expected file")).WithStatusCode(HttpStatusCode.NotFound);
                    }

                    // This FileSaver is built with only the connection string and is used solely
                    // to pick the MIME type for the image path.
                    string mime = new CloudPanel.Rollback.FileSaver.FileSaver(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR")).GetMimeType(imagePath);

                    return Response.AsFile(imagePath, mime);
                }
            });

            // Uploads an image for a tutorial into the same folder the GET image route reads from,
            // and replies with the URL of that route.
            Post("/tutorials/{TutorialId:int}/edit/image", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, null));
                using (CloudPanelContext ctx = new CloudPanelContext(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR")))
                {
                    ctx.Database.Connection.Open();
                    int tutorialId = (int)_.TutorialId;
                    doc_tutorial dt = ctx.Doc_Tutorial.Where(x => x.ID == tutorialId).FirstOrDefault();
                    if (dt == null)
                    {
                        return Negotiate.WithModel(new ErrorPayload("Failed to look up Tutorial with ID")).WithStatusCode(HttpStatusCode.NotFound);
                    }

                    // Only the first posted file is used, and it is saved under its own file name.
                    HttpFile file = Request.Files.FirstOrDefault();
                    if (file == null)
                    {
                        return Negotiate.WithModel(new ErrorPayload("Failed to locate a file")).WithStatusCode(HttpStatusCode.BadRequest);
                    }

                    string dir = Path.GetDirectoryName(dt.FilePath);
                    // Path.GetFileName keeps only the last segment of the client-supplied name, so
                    // the image lands directly in the tutorial's folder. An upload with the same
                    // name replaces the earlier image.
                    string imagePath = Path.Combine(dir, Path.GetFileName(file.Name));

                    // The old file is removed first because File.OpenWrite opens an existing file
                    // without truncating it. Without the delete, a shorter new image would keep
                    // the tail bytes of the old one.
                    if (File.Exists(imagePath))
                    {
                        File.Delete(imagePath);
                    }

                    using (Stream stream = File.OpenWrite(imagePath))
                    {
                        file.Value.CopyTo(stream);
                    }

                    // The URL mirrors the GET image route. For company "ABC", tutorial 5 and
                    // "a.png", it is SiteBase plus BasePath followed by
                    // "/company/ABC/documentation/tutorials/5/image/a.png".
                    Dictionary<string, string> imageUrl = new Dictionary<string, string>()
                    {
                        { "url", $"{Request.Url.SiteBase}{Request.Url.BasePath}/company/{_.CompanyCode}/documentation/tutorials/{dt.ID}/image/{Path.GetFileName(imagePath)}" }
                    };

                    // The dictionary is negotiated as the response model, so the client receives a
                    // single "url" entry.
                    return Negotiate.WithModel(imageUrl);
                }
            });

            // Deletes a tutorial. The tutorial row and every change row sharing its Title go in
            // one SaveChanges, and only then is the folder removed, so a database failure leaves
            // the files in place.
            Delete("/tutorials/{TutorialId:int}", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, null));
                using (CloudPanelContext ctx = new CloudPanelContext(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR")))
                {
                    ctx.Database.Connection.Open();
                    int tutorialId = (int)_.TutorialId;
                    doc_tutorial dt = ctx.Doc_Tutorial.Where(x => x.ID == tutorialId).FirstOrDefault();
                    if (dt == null)
                    {
                        return Negotiate.WithModel(new ErrorPayload("Failed to look up Tutorial with ID")).WithStatusCode(HttpStatusCode.NotFound);
                    }

                    ctx.Doc_Tutorial.Remove(dt);
                    ctx.Doc_Tutorial_Changes.RemoveRange(ctx.Doc_Tutorial_Changes.Where(x => x.Title == dt.Title));

                    ctx.SaveChanges();

                    // Two GetDirectoryName calls climb from
                    // ".../Tutorials/Setup/original/Setup.md" to ".../Tutorials/Setup". The
                    // recursive Delete then removes original/, html/ and any uploaded images
                    // together.
                    string dir = Path.GetDirectoryName(Path.GetDirectoryName(dt.FilePath));
                    if (Directory.Exists(dir))
                    {
                        Directory.Delete(dir, true);
                    }

                    return Negotiate.WithAllowedMediaRange("text/html")
                      .WithView("Partials/ModuleReloader.cshtml")
                      .WithModel(new ModuleReloaderViewModel());
                }
            });

            // Only renders the empty creation form; there is no model and no database access.
            Get("/tutorials/new", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, null));
                return Negotiate.WithView("Company/Documentation/tutorial_new.cshtml");
            });

            // Creates a tutorial. The name becomes both the Title and the folder and file names,
            // which is why it must be unique and free of characters that are invalid in file
            // names.
            Post("/tutorials/new", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, null));
                using (CloudPanelContext ctx = new CloudPanelContext(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR")))
                {
                    ctx.Database.Connection.Open();
                    string description = Request.Form["description"];
                    string md = Request.Form["markdown"];
                    string name = Request.Form["name"];

                    // The checks run in order: description, Markdown, name, then uniqueness and
                    // characters. Each one fails with 400 before any directory is created.
                    if (string.IsNullOrEmpty(description))
                    {
                        return Negotiate.WithModel(new ErrorPayload("Please enter a description")).WithStatusCode(HttpStatusCode.BadRequest);
                    }

                    if (string.IsNullOrEmpty(md))
                    {
                        return Negotiate.WithModel(new ErrorPayload("Please enter Markdown in the Content box")).WithStatusCode(HttpStatusCode.BadRequest);
                    }

                    if (string.IsNullOrEmpty(name))
                    {
                        return Negotiate.WithModel(new ErrorPayload("Please enter a name for this tutorial")).WithStatusCode(HttpStatusCode.BadRequest);
                    }

                    // Titles must be unique because the detail, change and delete routes find
                    // change rows by Title alone.
                    bool dbFlag = ctx.Doc_Tutorial.Where(x => x.Title == name).Any();
                    if(dbFlag)
                    {
                        return Negotiate.WithModel(new ErrorPayload("Tutorial name already exists")).WithStatusCode(HttpStatusCode.BadRequest);
                    }

                    char[] invalidChars = Path.GetInvalidFileNameChars();
                    // Path.GetInvalidFileNameChars includes the directory separator, so a name
                    // such as "a/b" is rejected and cannot nest or climb folders when used as a
                    // path segment below.
                    if(name.IndexOfAny(invalidChars) >= 0)
                    {
                        return Negotiate.WithModel(new ErrorPayload("Tutorial names cannot contain special characters")).WithStatusCode(HttpStatusCode.BadRequest);
                    }

                    Dictionary<string, object> yaml = new Dictionary<string, object>()
                    {
                        { "Author", Context.CurrentUser.Identity.Name },
                        { "Date", DateTime.Now.Date.ToShortDateString() },
                        { "Description", description  }
                    };

                    // The front matter is built the same way as in the edit route and is prepended
                    // to the submitted Markdown before both files are written.
                    md = "---\n" + Spyc.Spyc.Dump(yaml) + "---\n\n" + md;

                    // The folder is: files root, then "CloudPanel-Documents", then the SHA256Hash
                    // of the creator's identity name, then "Tutorials", then the tutorial name.
                    // The resulting paths are stored in the row, so later routes use them no
                    // matter who is signed in.
                    var tutorialDir = Path.Combine(CloudPanel.Settings.SettingsRetrieve.Read<string>(CloudPanel.Base.Settings.ApplicationSettings.FilesDirectory.VAR_DIR), "CloudPanel-Documents", CloudPanel.Rollback.FileSaver.FileSaver.SHA256Hash(Context.CurrentUser.Identity.Name), "Tutorials", name);
                    if(!Directory.Exists(tutorialDir))
                    {
                        Directory.CreateDirectory(tutorialDir);
                    }

                    // original/ holds the Markdown and any uploaded images, and html/ holds the
                    // rendered page. The delete route depends on this two-level layout.
                    var mddir = Path.Combine(tutorialDir, "original");
                    var htmldir = Path.Combine(tutorialDir, "html");

                    if(!Directory.Exists(mddir))
                    {
                        Directory.CreateDirectory(mddir);
                    }

                    if(!Directory.Exists(htmldir))
                    {
                        Directory.CreateDirectory(htmldir);
                    }

                    // For the name "Setup", the files are original/Setup.md and html/Setup.html
                    // under the tutorial folder.
                    var fileName = $"{name}.md";
                    var htmlName = $"{name}.html";

                    var absMD = Path.Combine(mddir, fileName);
                    var absHTML = Path.Combine(htmldir, htmlName);

                    // The header lists the absolute file paths just computed, followed by the
                    // description and the editor. It precedes both the HTML file and the change
                    // snapshot.
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("/**");
                    sb.AppendLine("* AUTO GENERATED - DO NOT TOUCH - UNDER PENALTY OF DEATH");
                    sb.AppendLine($"* Title: {name}");
                    sb.AppendLine($"* Markdown File: {absMD}");
                    sb.AppendLine($"* HTML File: {absHTML}");
                    sb.AppendLine($"* Description: {description}");
                    sb.AppendLine($"* Last Edit: {DateTime.Now.ToShortDateString()}");
                    sb.AppendLine($"* Last Edited By: {Context.CurrentUser.Identity.Name}");
                    sb.AppendLine("*/");

                    // Files are written before the rows are saved. If SaveChanges fails, the files
                    // remain but no row exists, so a retry with the same name passes the
                    // uniqueness check and overwrites them.
                    File.WriteAllText(absMD, md);
                    File.WriteAllText(absHTML, sb.ToString() + new DocumentationService().RenderHtml(md));

                    // Absolute paths are stored. The edit, image and delete routes read FilePath
                    // and HTMLPath from this row rather than rebuilding them.
                    ctx.Doc_Tutorial.Add(new doc_tutorial()
                    {
                        ID = 0,
                        Title = name,
                        FilePath = absMD,
                        HTMLPath = absHTML,
                        Description = description,
                        LastEdit = DateTime.Now,
                        LastEditBy = Context.CurrentUser.Identity.Name
                    });

                    // The first change row holds the initial snapshot, so a new tutorial's history
                    // starts with one entry.
                    ctx.Doc_Tutorial_Changes.Add(new doc_tutorial_changes()
                    {
                        ID = 0,
                        ChangeDate = DateTime.Now,
                        ChangeUser = Context.CurrentUser.Identity.Name,
                        Changes = sb.ToString() + md,
                        Title = name
                    });

                    // A single SaveChanges inserts the tutorial and its first change row together.
                    ctx.SaveChanges();



                    return Negotiate.WithAllowedMediaRange("text/html")
                      .WithView("Partials/ModuleReloader.cshtml")
                      .WithModel(new ModuleReloaderViewModel());
                }
            });

            // This is the HTML variant for product keys. Like the password page, it loads
            // doc_category rows sorted by Name for the view and requires "ViewPassword".
            Get("/productkeys", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "ViewPassword"));
                CloudPanelContext ctx = null;
                try
                {
                    ctx = new CloudPanelContext(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR"));
                    ctx.Database.Connection.Open();
                    List<doc_category> doc = ctx.Doc_Category.OrderBy(x => x.Name).ToList();
                    return Negotiate.WithModel(new BasePayload<List<doc_category>>(doc)).WithView("Company/Documentation/productkeys.cshtml");
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Failed to load product key view: {0}", ex.ToString());
                    return Negotiate.WithModel(new ErrorPayload(ex.Message)).WithStatusCode(HttpStatusCode.InternalServerError);
                }
                finally
                {
                    ctx?.Dispose();
                }
            }, c => Extensions.Accept(c.Request, "text/html"));

            // This is the non-HTML twin for product keys. It returns the bare category list and
            // has no try block.
            Get("/productkeys", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "ViewPassword"));
                IEnumerable<doc_category> doc;
                using (CloudPanelContext ctx = new CloudPanelContext(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR")))
                {
                    ctx.Database.Connection.Open();
                    doc = ctx.Doc_Category.OrderBy(x => x.Name).ToList();
                }

                return Negotiate.WithModel(doc);
            }, c => !Extensions.Accept(c.Request, "text/html"));

            // Creates a product key synchronously. The expiry is passed through as the raw form
            // string, and unlike the password insert, no company code is passed.
            Post("/productkeys", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "CreatePassword"));
                try
                {
                    string product = Request.Form["product"];
                    string key = Request.Form["key"];
                    string expiry = Request.Form["expiry"];


                    string cid = Request.Form["category_id"];
                    string reference = Request.Form["reference"];

                    // The checks run in order: key, product, expiry. category_id is parsed only at
                    // the service call, so a missing value there is reported as a 500.
                    if (string.IsNullOrEmpty(key))
                    {
                        return Negotiate.WithModel(new ErrorPayload("Product Key cannot be empty")).WithStatusCode(HttpStatusCode.BadRequest);
                    }
                    if (string.IsNullOrEmpty(product))
                    {
                        return Negotiate.WithModel(new ErrorPayload("Product cannot be empty")).WithStatusCode(HttpStatusCode.BadRequest);
                    }
                    if (string.IsNullOrEmpty(expiry))
                    {
                        return Negotiate.WithModel(new ErrorPayload("Expiry cannot be empty")).WithStatusCode(HttpStatusCode.BadRequest);
                    }

                    DocumentationModelService service = new DocumentationModelService();

                    service.ProductKeyInsert(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR"), product, key, expiry, Context.CurrentUser.Identity.Name, int.Parse(cid), reference);

                    return Negotiate.WithAllowedMediaRange("text/html")
                        .WithView("Partials/ModuleReloader.cshtml")
                        .WithModel(new ModuleReloaderViewModel());
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Failed to submit new product key - caused by: {0}", ex.ToString());
                    return Negotiate.WithModel(new ErrorPayload(ex.Message)).WithStatusCode(HttpStatusCode.InternalServerError);
                }
            });

            // Returns one product key in readable form; an unknown id returns 404 before any
            // decryption.
            Get("/productkeys/{KeyId:int}", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "ViewPassword"));
                try
                {
                    using (CloudPanelContext ctx = new CloudPanelContext(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR")))
                    {
                        ctx.Database.Connection.Open();
                        int keyId = (int)_.KeyId;
                        doc_product_key key = ctx.Doc_Product_Key.FirstOrDefault(x => x.ID == keyId);

                        if (key == null)
                        {
                            return Negotiate.WithModel(new ErrorPayload("Key could not be found!")).WithStatusCode(HttpStatusCode.NotFound);
                        }

                        DocumentationModelService service = new DocumentationModelService();
                        // The key goes through the same decoding chain as passwords: Decrypt with
                        // the current identity name, then Base64, then UTF-8. Invalid Base64 after
                        // decryption throws and is reported as a 500.
                        string decryptedKey = Encoding.UTF8.GetString(Convert.FromBase64String(service.Decrypt(key.Key, Context.CurrentUser.Identity.Name)));
                        // Only ID, Product, the decrypted Key and Expiry are copied into the model
                        // the partial view receives.
                        return Negotiate.WithModel(new BasePayload<doc_product_key>(
                            new doc_product_key()
                            {
                                ID = key.ID,
                                Product = key.Product,
                                Key = decryptedKey,
                                Expiry = key.Expiry
                            })).WithView("Partials/Documentation/productkey.cshtml");
                    }
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Failed to retrieve product key - caused by: {0}", ex.ToString());
                    return Negotiate.WithModel(new ErrorPayload(ex.Message)).WithStatusCode(HttpStatusCode.InternalServerError);
                }

            });

            // Updates a product key with the same validation order as the POST route. _.KeyId is
            // dynamic, so the service call is bound at run time.
            Put("/productkeys/{KeyId:int}", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "CreatePassword"));
                try
                {
                    string product = Request.Form["product"];
                    string key = Request.Form["key"];
                    string expiry = Request.Form["expiry"];
                    string cid = Request.Form["category_id"];
                    string reference = Request.Form["reference"];

                    if (string.IsNullOrEmpty(key))
                    {
                        return Negotiate.WithModel(new ErrorPayload("Product Key cannot be empty")).WithStatusCode(HttpStatusCode.BadRequest);
                    }
                    if (string.IsNullOrEmpty(product))
                    {
                        return Negotiate.WithModel(new ErrorPayload("Product cannot be empty")).WithStatusCode(HttpStatusCode.BadRequest);
                    }
                    if (string.IsNullOrEmpty(expiry))
                    {
                        return Negotiate.WithModel(new ErrorPayload("Expiry cannot be empty")).WithStatusCode(HttpStatusCode.BadRequest);
                    }

                    DocumentationModelService service = new DocumentationModelService();

                    service.ProductKeyUpdate(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR"), _.KeyId, product, key, expiry, Context.CurrentUser.Identity.Name, int.Parse(cid), reference);

                    return Negotiate.WithAllowedMediaRange("text/html")
                        .WithView("Partials/ModuleReloader.cshtml")
                        .WithModel(new ModuleReloaderViewModel());
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Failed to submit new product key - caused by: {0}", ex.ToString());
                    return Negotiate.WithModel(new ErrorPayload(ex.Message)).WithStatusCode(HttpStatusCode.InternalServerError);
                }

            });

            // Deletes a product key. The reloader reply is returned from inside the try, so it is
            // sent only when ProductKeyDelete returned without throwing.
            Delete("/productkeys/{KeyId:int}", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "CreatePassword"));
                try
                {
                    new DocumentationModelService().ProductKeyDelete(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR"), _.KeyId);
                    return Negotiate.WithAllowedMediaRange("text/html")
                      .WithView("Partials/ModuleReloader.cshtml")
                      .WithModel(new ModuleReloaderViewModel());
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Exception caught during file delete: {0}", ex.ToString());
                    return Negotiate.WithModel(new ErrorPayload(ex.Message)).WithStatusCode(HttpStatusCode.InternalServerError);
                }

            });

            // This is the HTML variant for SSL certificates. It loads categories sorted by Name
            // and requires "ViewPassword".
            Get("/sslcertificates", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "ViewPassword"));
                CloudPanelContext ctx = null;
                try
                {
                    ctx = new CloudPanelContext(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR"));
                    ctx.Database.Connection.Open();
                    List<doc_category> doc = ctx.Doc_Category.OrderBy(x => x.Name).ToList();
                    return Negotiate.WithModel(new BasePayload<List<doc_category>>(doc)).WithView("Company/Documentation/sslcertificates.cshtml");
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Failed to load category view: {0}", ex.ToString());
                    return Negotiate.WithModel(new ErrorPayload(ex.Message)).WithStatusCode(HttpStatusCode.InternalServerError);
                }
                finally
                {
                    ctx?.Dispose();
                }
            }, c => Extensions.Accept(c.Request, "text/html"));

            // This is the non-HTML twin for SSL certificates. It returns the bare category list
            // and has no try block.
            Get("/sslcertificates", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "ViewPassword"));
                IEnumerable<doc_category> doc;
                using (CloudPanelContext ctx = new CloudPanelContext(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR")))
                {
                    ctx.Database.Connection.Open();
                    doc = ctx.Doc_Category.OrderBy(x => x.Name).ToList();
                }

                return Negotiate.WithModel(doc);
            }, c => !Extensions.Accept(c.Request, "text/html"));

            // Stores a new certificate. A posted file is checked first, then product and expiry.
            // The first file, together with the files root from VAR_DIR, is handed to
            // SSLCertificateInsert.
            Post("/sslcertificates", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "CreatePassword"));
                try
                {
                    string product = Request.Form["product"];
                    string expiry = Request.Form["expiry"];
                    HttpFile file = Request.Files.FirstOrDefault();

                    string cid = Request.Form["category_id"];

                    string reference = Request.Form["reference"];

                    if (file == null)
                    {
                        return Negotiate.WithModel(new ErrorPayload("A certificate file must be provided")).WithStatusCode(HttpStatusCode.BadRequest);
                    }

                    if (string.IsNullOrEmpty(product))
                    {
                        return Negotiate.WithModel(new ErrorPayload("Product cannot be empty")).WithStatusCode(HttpStatusCode.BadRequest);
                    }
                    if (string.IsNullOrEmpty(expiry))
                    {
                        return Negotiate.WithModel(new ErrorPayload("Expiry cannot be empty")).WithStatusCode(HttpStatusCode.BadRequest);
                    }

                    DocumentationModelService service = new DocumentationModelService();

                    service.SSLCertificateInsert(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR"), CloudPanel.Settings.SettingsRetrieve.Read<string>(CloudPanel.Base.Settings.ApplicationSettings.FilesDirectory.VAR_DIR), product, file, expiry, Context.CurrentUser.Identity.Name, int.Parse(cid), reference);

                    return Negotiate.WithAllowedMediaRange("text/html")
                        .WithView("Partials/ModuleReloader.cshtml")
                        .WithModel(new ModuleReloaderViewModel());
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Failed to submit new product key - caused by: {0}", ex.ToString());
                    return Negotiate.WithModel(new ErrorPayload(ex.Message)).WithStatusCode(HttpStatusCode.InternalServerError);
                }
            });

            // Returns one certificate with all four stored secrets turned back into text. An
            // unknown id returns 404 before anything is decrypted.
            Get("/sslcertificates/{CertificateId:int}", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "ViewPassword"));
                try
                {
                    using (CloudPanelContext ctx = new CloudPanelContext(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR")))
                    {
                        ctx.Database.Connection.Open();
                        int certificateId = (int)_.CertificateId;
                        doc_ssl_certificate cert = ctx.Doc_SSL_Certificate.FirstOrDefault(x => x.ID == certificateId);

                        if (cert == null)
                        {
                            return Negotiate.WithModel(new ErrorPayload("Certificate could not be found!")).WithStatusCode(HttpStatusCode.NotFound);
                        }

                        
                        // Decryption here goes through FileSaver.Decrypt rather than
                        // DocumentationModelService, and is given the same current identity name
                        // as the other read routes.
                        var fSaver = new CloudPanel.Rollback.FileSaver.FileSaver(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR"), CloudPanel.Settings.SettingsRetrieve.Read<string>(CloudPanel.Base.Settings.ApplicationSettings.FilesDirectory.VAR_DIR));
                        var dir = fSaver.GetDirectory("CloudPanel-Documents", Context.CurrentUser.Identity.Name)+  "/SSL/";

                        // The copy starts with the stored values, except CertificateFullBinary and
                        // KeyBinary, which start empty. All four secret fields are overwritten by
                        // the decoding steps below.
                        var certSsl = new doc_ssl_certificate()
                        {
                            ID = cert.ID,
                            Product = cert.Product,
                            Expiry = cert.Expiry,
                            CertificateBinary = cert.CertificateBinary,
                            CertificateFullBinary = string.Empty,
                            KeyBinary = string.Empty,
                            CertificatePassword = cert.CertificatePassword,
                            CertificateType = cert.CertificateType,
                            KeyFileName = cert.KeyFileName
                        };
                        
                            // Each of the four fields goes through Decrypt, then Base64 decoding,
                            // then UTF-8. If any one of them fails, the whole request becomes a
                            // 500 and none of the decoded values are returned.
                            var bin = Encoding.UTF8.GetString(Convert.FromBase64String(fSaver.Decrypt(cert.CertificateBinary, Context.CurrentUser.Identity.Name)));
                            certSsl.CertificateBinary = bin;
                            
                           
                            var full = Encoding.UTF8.GetString(Convert.FromBase64String(fSaver.Decrypt(cert.CertificateFullBinary, Context.CurrentUser.Identity.Name)));
                            certSsl.CertificateFullBinary = full;
                            
                          

                            var key = Encoding.UTF8.GetString(Convert.FromBase64String(fSaver.Decrypt(cert.KeyBinary, Context.CurrentUser.Identity.Name)));
                            certSsl.KeyBinary = key;
                           
                        // The certificate password is decoded by the same chain, so the partial
                        // view receives it as plain text alongside the certificate and key.
                        var pass = Encoding.UTF8.GetString(Convert.FromBase64String(fSaver.Decrypt(cert.CertificatePassword, Context.CurrentUser.Identity.Name)));
                        certSsl.CertificatePassword = pass;
                         
                            

                        return Negotiate.WithModel(new BasePayload<doc_ssl_certificate>(certSsl)).WithView("Partials/Documentation/sslcertificate.cshtml");
                    }
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Failed to retrieve certificate - caused by: {0}", ex.ToString());
                    return Negotiate.WithModel(new ErrorPayload(ex.Message)).WithStatusCode(HttpStatusCode.InternalServerError);
                }

            });

            // Updates a certificate. Unlike the POST route, a file is not required, so the update
            // can run with a null file together with the route's CertificateId.
            Put("/sslcertificates/{CertificateId:int}", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "CreatePassword"));
                try
                {
                    string product = Request.Form["product"];
                    string expiry = Request.Form["expiry"];
                    HttpFile file = Request.Files.FirstOrDefault();
                    string cid = Request.Form["category_id"];
                    string reference = Request.Form["reference"];

                
                    if (string.IsNullOrEmpty(product))
                    {
                        return Negotiate.WithModel(new ErrorPayload("Product cannot be empty")).WithStatusCode(HttpStatusCode.BadRequest);
                    }
                    if (string.IsNullOrEmpty(expiry))
                    {
                        return Negotiate.WithModel(new ErrorPayload("Expiry cannot be empty")).WithStatusCode(HttpStatusCode.BadRequest);
                    }

                    DocumentationModelService service = new DocumentationModelService();

                    // _.CertificateId is dynamic, so SSLCertificateUpdate is bound at run time;
                    // the arguments mirror the insert call, with the id added after the files
                    // root.
                    service.SSLCertificateUpdate(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR"), CloudPanel.Settings.SettingsRetrieve.Read<string>(CloudPanel.Base.Settings.ApplicationSettings.FilesDirectory.VAR_DIR), _.CertificateId, product, file, expiry, Context.CurrentUser.Identity.Name, int.Parse(cid), reference);

                    return Negotiate.WithAllowedMediaRange("text/html")
                        .WithView("Partials/ModuleReloader.cshtml")
                        .WithModel(new ModuleReloaderViewModel());
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Failed to submit new product key - caused by: {0}", ex.ToString());
                    return Negotiate.WithModel(new ErrorPayload(ex.Message)).WithStatusCode(HttpStatusCode.InternalServerError);
                }

            });

            // Deletes a certificate by id. The reloader reply is returned only when
            // SSLCertificateDelete completes without throwing.
            Delete("/sslcertificates/{CertificateId:int}", _ =>
            {
                ModuleSecurity.RequiresClaims(this, x => x.Type == ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, _.CompanyCode, "CreatePassword"));
                try
                {
                    new DocumentationModelService().SSLCertificateDelete(CloudPanel.Settings.SettingsRetrieve.Read<string>("SQLCONNSTR"), _.CertificateId);
                    return Negotiate.WithAllowedMediaRange("text/html")
                      .WithView("Partials/ModuleReloader.cshtml")
                      .WithModel(new ModuleReloaderViewModel());
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Exception caught during file delete: {0}", ex.ToString());
                    return Negotiate.WithModel(new ErrorPayload(ex.Message)).WithStatusCode(HttpStatusCode.InternalServerError);
                }

            });
        }


        
    }
}
