/*
 * Serves a company's shared password store over HTTP under the /documentation base path: a list
 * page, a paged JSON feed for that list, single-password view, create, edit and delete, and adding
 * and deleting password categories. Every handler is a lambda registered in this constructor, and
 * each first tests the caller's role claims together with ValidationModule.AllowCompanyAdmin for a
 * company code and a permission name, answering 401 when that fails. Data spans three linked
 * tables: CompanyPassword rows, their CompanyPasswordCategory, and CompanyPasswordInheritance
 * records that give a user group view or copy access to a password, with flags held as the string
 * "TRUE". Read handlers use Repository instances or a new CloudPanelContext, and write handlers
 * commit through SaveChanges before answering.
 */
namespace CloudPanel.Modules.Company.Documentation
{
    #region Imports

    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Dynamic;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Reflection;
    using System.Web;

    using CloudPanel.Base.Code;
    using CloudPanel.Base.Code.Exceptions;
    using CloudPanel.Base.Enumerations;
    using CloudPanel.Base.Models.Company;
    using CloudPanel.Base.Models.Database;
    using CloudPanel.Code;
    using CloudPanel.Code.ReportFilters;
    using CloudPanel.Code.ViewModels;
    using CloudPanel.Database.EntityFramework;
    using CloudPanel.Exchange.Code.Exchange;
    using CloudPanel.Modules.Company.OrganizationalUnits;
    using CloudPanel.Notifications;
    using CloudPanel.Rollback;

    using log4net;

    using Microsoft.Reporting.WebForms;

    using Nancy;
    using Nancy.Extensions;
    using Nancy.ModelBinding;
    using Nancy.Responses;
    using Nancy.Security;
    using Nancy.Validation;
    using Nancy.ViewEngines.Razor;

    using Resources;
    #endregion

    /// <summary>
    /// Documentation Module
    /// </summary>
    public class DocumentationModule : NancyModule
    {
        #region Constructors and Destructors

        /// <summary>
        /// Constructor
        /// </summary>
        public DocumentationModule() : base("/documentation")
        {
            // Renders the "passwords" list page. The guard passes when the user holds at least one
            // role claim and AllowCompanyAdmin grants "ViewPassword" for the companyCode query
            // value. The AllowCompanyAdmin call does not depend on the claim being tested, so it
            // is evaluated for each role claim in turn until one passes. The same pattern guards
            // every route below, with different permission names.
            this.Get["/passwords"] = parameters =>
                {
                    // Check For Module Access
                    if (Context.CurrentUser.Claims.FirstOrDefault(x => x.Type == System.Security.Claims.ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, (string)Request.Query["companyCode"], "ViewPassword")) != null)
                    {
                        // The company code comes from the query string here, so a missing value
                        // reaches the repository filter below as null.
                        string companyCode = Request.Query["companyCode"];
                        ViewBag.CompanyCode = Request.Query["companyCode"];
                        ViewBag.Company = new CompaniesFactory().GetItem(Request.Query["companyCode"]);
                        // An empty list is set before loading so the view always receives a
                        // UserGroups list, even for a company with no groups.
                        ViewBag.UserGroups = new List<CloudPanel.Base.Models.Database.UserGroups>();

                        CloudPanel.Database.EntityFramework.Repository<UserGroups> userGroup = new Repository<UserGroups>();
                        List<UserGroups> userGroups = userGroup.FindAll(x => x.CompanyCode == companyCode).ToList();

                        // AddRange runs only when groups exist, leaving the empty list from above
                        // otherwise.
                        if (userGroups.Any())
                        {
                            ViewBag.UserGroups.AddRange(userGroups);
                        }
                        return View["passwords", ViewBag];
                    }

                    // Reached when no role claim passes the company check.
                    return HttpStatusCode.Unauthorized;
                };

            // Feeds the password table as paged JSON. It reads paging, search and sort fields in
            // the DataTables server-side request format from the posted form, builds every row for
            // the company, filters, sorts and returns one page. Unlike the other password routes,
            // the company code comes from the route, not the query string.
            this.Post["/passwordsAjax/{companyCode}"] = parameters =>
                {
                    // Check For Module Access
                    if (Context.CurrentUser.Claims.FirstOrDefault(x => x.Type == System.Security.Claims.ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, parameters.CompanyCode, "ViewPassword")) != null)
                    {
                        NameValueCollection requestCollection = base.Context.Request.Form;
                        string companyCode = parameters.companyCode;
                        // draw is echoed back unchanged so the client can match this response to
                        // its request; it is not checked.
                        string draw = requestCollection["draw"];
                        // Overwritten below with the row count taken before the search filter.
                        int recordsTotal = 0;

                        int start;
                        int length;
                        string searchValue;
                        int orderColumnIndex;
                        string orderColumnDirection;
                        string orderColumnName;

                        // Each required form field is checked for presence and then parsed. On any
                        // failure an error code naming the field is logged for the company, and
                        // the handler returns false instead of a JSON body. search[value] may be
                        // missing, and order[0][dir] is only checked for presence, not for its
                        // value.
                        if (string.IsNullOrEmpty(requestCollection["start"]))
                        {
                            ErrorLogHandler.Handle(companyCode, "GET_COMPANY_PASSWORDS_FATAL_ERROR_START_EMPTY");
                            return false;
                        }

                        if (!int.TryParse(requestCollection["start"], out start))
                        {
                            ErrorLogHandler.Handle(companyCode, "GET_COMPANY_PASSWORDS_FATAL_ERROR_START_BAD");
                            return false;
                        }

                        if (string.IsNullOrEmpty(requestCollection["length"]))
                        {
                            ErrorLogHandler.Handle(companyCode, "GET_COMPANY_PASSWORDS_FATAL_ERROR_LENGTH_EMPTY");
                            return false;
                        }

                        if (!int.TryParse(requestCollection["length"], out length))
                        {
                            ErrorLogHandler.Handle(companyCode, "GET_COMPANY_PASSWORDS_FATAL_ERROR_LENGTH_BAD");
                            return false;
                        }

                        // May be null or empty; either case skips the search filter below.
                        searchValue = requestCollection["search[value]"];

                        if (string.IsNullOrEmpty(requestCollection["order[0][column]"]))
                        {
                            ErrorLogHandler.Handle(companyCode, "GET_COMPANY_PASSWORDS_FATAL_ERROR_COLUMNINDEX_EMPTY");
                            return false;
                        }

                        if (!int.TryParse(requestCollection["order[0][column]"], out orderColumnIndex))
                        {
                            ErrorLogHandler.Handle(companyCode, "GET_COMPANY_PASSWORDS_FATAL_ERROR_COLUMNINDEX_BAD");
                            return false;
                        }

                        if (string.IsNullOrEmpty(requestCollection["order[0][dir]"]))
                        {
                            ErrorLogHandler.Handle(companyCode, "GET_COMPANY_PASSWORDS_FATAL_ERROR_COLUMNDIR_EMPTY");
                            return false;
                        }

                        // Any value other than exactly "asc", such as "ASC" or "desc", sorts
                        // descending.
                        orderColumnDirection = requestCollection["order[0][dir]"];
                        // Maps the sort column index to the name the client gave that column. For
                        // example, order[0][column]=2 reads columns[2][name]. That name must match
                        // a PasswordViewModel property, ignoring case, for the sort below to find
                        // a key.
                        orderColumnName = requestCollection[string.Format("columns[{0}][name]", orderColumnIndex)];

                        // The category and inheritance repositories are also queried inside the
                        // projections below, once or more per row.
                        CloudPanel.Database.EntityFramework.Repository<CompanyPassword> companyPasswordRepository = new Repository<CompanyPassword>();
                        CloudPanel.Database.EntityFramework.Repository<CompanyPasswordCategory> companyPasswordCategoryRepository = new Repository<CompanyPasswordCategory>();
                        CloudPanel.Database.EntityFramework.Repository<CompanyPasswordInheritance> companyPasswordInheritanceRepository = new Repository<CompanyPasswordInheritance>();
                        CloudPanel.Database.EntityFramework.Repository<UserGroups> userGroupRepository = new Repository<UserGroups>();

                        // Rows come from two sources joined with Union. The first makes one row
                        // per inheritance record of the company, showing the real password only
                        // when that record's view flag is "TRUE" or the user has an
                        // "AllowCompanyAdminAll" claim, otherwise five asterisks; these rows leave
                        // View and CopyPassword false. The second makes one row per password of
                        // the company. Its View and CopyPassword are true when some inheritance
                        // record for that password in this company has a non-empty matching flag
                        // and either that flag or the password's own flag is "TRUE". For example,
                        // a password flagged "TRUE" with one record whose view flag is "FALSE"
                        // gets View true, but with no records it gets View false. The sequence is
                        // lazy, so each enumeration reruns these lookups.
                        IEnumerable<PasswordViewModel> model =
                            companyPasswordInheritanceRepository.FindAll(x => x.CompanyCode == companyCode)
                                .ToList()
                                .Select(
                                    x =>
                                    new PasswordViewModel
                                    {
                                        CategoryName = companyPasswordCategoryRepository.FindById(x.CompanyPassword.CompanyPasswordCategoryId).Category,
                                        CopyPassword = false,
                                        Description = x.CompanyPassword.Description,
                                        Id = x.CompanyPasswordId,
                                        Notes = x.CompanyPassword.Notes,
                                        Password = x.PasswordViewAccess == "TRUE" || Context.CurrentUser.Claims.Any(u => u.Type.Equals("AllowCompanyAdminAll")) ? x.CompanyPassword.Password : "*****",
                                        Url = x.CompanyPassword.Url,
                                        Username = x.CompanyPassword.Username,
                                        View = false
                                    })
                                .Union(
                                    companyPasswordRepository.FindAll(x => x.CompanyCode == companyCode)
                                        .ToList()
                                        .Select(
                                            x =>
                                            new PasswordViewModel
                                            {
                                                CategoryName = x.CompanyPasswordCategory.Category,
                                                CopyPassword = companyPasswordInheritanceRepository.FindAll(i => i.CompanyPasswordId == x.Id && i.CompanyCode == companyCode && !string.IsNullOrEmpty(i.PasswordCopyPasteAccess) && (i.PasswordCopyPasteAccess == "TRUE" || x.PasswordCopyPasteAccess == "TRUE")).ToList().Any(),
                                                Description = x.Description,
                                                Id = x.Id,
                                                Notes = x.Notes,
                                                Password = (bool)companyPasswordInheritanceRepository.FindAll(i => i.CompanyPasswordId == x.Id && i.CompanyCode == companyCode && !string.IsNullOrEmpty(i.PasswordViewAccess) && (i.PasswordViewAccess == "TRUE" || x.PasswordViewAccess == "TRUE")).ToList().Any() || Context.CurrentUser.Claims.Any(u => u.Type.Equals("AllowCompanyAdminAll")) ? x.Password : "*****",
                                                Url = x.Url,
                                                Username = x.Username,
                                                View = companyPasswordInheritanceRepository.FindAll(i => i.CompanyPasswordId == x.Id && i.CompanyCode == companyCode && !string.IsNullOrEmpty(i.PasswordViewAccess) && (i.PasswordViewAccess == "TRUE" || x.PasswordViewAccess == "TRUE")).ToList().Any()
                                            }));

                        // Counted before the search filter so recordsTotal reports every row for
                        // the company. This Count enumerates the whole sequence and runs every
                        // per-row lookup.
                        recordsTotal = model.Count();

                        if (!string.IsNullOrEmpty(searchValue))
                        {
                            // Case-insensitive substring match on category, username, URL, notes
                            // or description. Only Url and Notes are null-checked before IndexOf.
                            // For example, searching "mail" keeps a row whose Url contains
                            // "Webmail".
                            model = model.Where(
                                d =>
                                d.CategoryName.IndexOf(searchValue, StringComparison.InvariantCultureIgnoreCase) != -1
                                || d.Username.IndexOf(searchValue, StringComparison.InvariantCultureIgnoreCase) != -1
                                || (d.Url != null && d.Url.IndexOf(searchValue, StringComparison.InvariantCultureIgnoreCase) != -1)
                                || (d.Notes != null && d.Notes.IndexOf(searchValue, StringComparison.InvariantCultureIgnoreCase) != -1)
                                || d.Description.IndexOf(searchValue, StringComparison.InvariantCultureIgnoreCase) != -1);
                        }

                        // The direction chooses between OrderBy and OrderByDescending; both use
                        // the same reflected key.
                        if (orderColumnDirection == "asc")
                        {
                            // The sort key is read by reflection from the property named by
                            // orderColumnName on each row, so any public PasswordViewModel
                            // property can serve as a sort column with no change here.
                            model = model.OrderBy(x => x.GetType().GetProperty(orderColumnName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase).GetValue(x, null));
                        }
                        else
                        {
                            model = model.OrderByDescending(x => x.GetType().GetProperty(orderColumnName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase).GetValue(x, null));
                        }

                        // recordsFiltered counts the rows left after the search, and data is one
                        // page of them. With start 20 and length 10, it holds rows 21 to 30 of the
                        // sorted, filtered list. Skip and Take run when the serializer enumerates
                        // the page, so the lookups run again at that point.
                        return new JsonResponse(
                            new
                            {
                                draw,
                                recordsTotal,
                                recordsFiltered = model.Count(),
                                data = model.Skip(start).Take(length),
                            },
                            new DefaultJsonSerializer());
                    }

                    // Unlike the other routes, this denial goes through Negotiate, though the
                    // status is also 401.
                    return Negotiate.WithStatusCode(HttpStatusCode.Unauthorized);
                };

            // Shows one password in the "passview" view. The id comes from the route and the
            // company code from the query, and the record must match both. ViewBag.Password stays
            // unset when nothing matches.
            this.Get["/passwords/view/{passwordId}"] = parameters =>
                {
                    // Check For Module Access
                    if (Context.CurrentUser.Claims.FirstOrDefault(x => x.Type == System.Security.Claims.ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, (string)Request.Query["companyCode"], "ViewPassword")) != null)
                    {
                        string companyCode = Request.Query["companyCode"];
                        int passwordId = parameters.passwordId;
                        ViewBag.CompanyCode = Request.Query["companyCode"];

                        // DB Initialization
                        CloudPanelContext db = new CloudPanelContext();

                        // Users with an "AllowCompanyAdminAll" claim read the password row
                        // directly and always see the clear value.
                        if (Context.CurrentUser.Claims.Any(x => x.Type.Equals("AllowCompanyAdminAll")))
                        {
                            CompanyPassword cp = db.CompanyPasswords.FirstOrDefault(x => x.Id == passwordId && x.CompanyCode == companyCode);

                            if (cp != null)
                            {
                                ViewBag.Password = cp.Password;
                                // For these users the copy permission comes from the password's
                                // own PasswordCopyPasteAccess flag.
                                ViewBag.CopyPassword = !string.IsNullOrEmpty(cp.PasswordCopyPasteAccess) && cp.PasswordCopyPasteAccess == "TRUE";
                            }
                        }
                        else
                        {
                            // Other users go through one inheritance record for this password in
                            // the company, the first one returned, whichever group it belongs to.
                            CompanyPasswordInheritance cpi = db.CompanyPasswordInheritances.FirstOrDefault(x => x.CompanyPasswordId == passwordId && x.CompanyCode == companyCode);

                            if (cpi != null )
                            {
                                // The clear password is shown only when that record's view flag is
                                // exactly "TRUE" and its password row is loaded.
                                if (!string.IsNullOrEmpty(cpi.PasswordViewAccess) && cpi.PasswordViewAccess == "TRUE" && cpi.CompanyPassword != null)
                                {
                                    ViewBag.Password = cpi.CompanyPassword.Password;
                                }
                                else
                                {
                                    // The mask is set only when the related password row is
                                    // loaded, so a record without one leaves ViewBag.Password
                                    // unset.
                                    if (cpi.CompanyPassword != null)
                                    {
                                        ViewBag.Password = "*****";
                                    }
                                }

                                // Copy permission comes from the inheritance record alone here,
                                // not from the password row.
                                ViewBag.CopyPassword = !string.IsNullOrEmpty(cpi.PasswordCopyPasteAccess) && cpi.PasswordCopyPasteAccess == "TRUE";
                            }
                        }

                        return View["passview", ViewBag];
                    }

                    return HttpStatusCode.Unauthorized;
                };

            // Loads the edit form and requires "CreatePassword". It passes the password and the
            // company's categories to "passedit".
            this.Get["/passwords/edit/{passwordId}"] = parameters =>
                {
                    // Check For Module Access
                    if (Context.CurrentUser.Claims.FirstOrDefault(x => x.Type == System.Security.Claims.ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, (string)Request.Query["companyCode"], "CreatePassword")) != null)
                    {
                        string companyCode = Request.Query["companyCode"];
                        // int.Parse throws on a non-numeric route segment.
                        int passwordId = int.Parse(parameters.passwordId);
                        ViewBag.CompanyCode = Request.Query["companyCode"];

                        // DB Initialization
                        CloudPanelContext db = new CloudPanelContext();

                        ViewBag.CompanyPassword = db.CompanyPasswords.FirstOrDefault(x => x.CompanyCode == companyCode && x.Id == passwordId);

                        // Answers 400 when no password with that id belongs to the company.
                        if (ViewBag.CompanyPassword == null)
                        {
                            return Negotiate.WithStatusCode(HttpStatusCode.BadRequest);
                        }

                        ViewBag.Categories = db.CompanyPasswordCategories.Where(x => x.CompanyCode == companyCode).ToList();

                        return View["passedit", ViewBag];
                    }

                    return HttpStatusCode.Unauthorized;
                };

            // Saves an edit to one password and its group grants. The bound CompanyPassword also
            // carries the AllUserGroups choice and the submitted group rows.
            this.Post["/passwords/edit/{passwordId}"] = parameters =>
                {
                    // Check For Module Access
                    if (Context.CurrentUser.Claims.FirstOrDefault(x => x.Type == System.Security.Claims.ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, (string)Request.Query["companyCode"], "CreatePassword")) != null)
                    {
                        string companyCode = Request.Query["companyCode"];
                        // The route value is converted to int implicitly here, while the GET
                        // handler above uses int.Parse.
                        int passwordId = parameters.passwordId;
                        // Bind fills a new CompanyPassword from the request; it is used only as a
                        // source of values and is never attached to the context.
                        var passwordData = this.Bind<CompanyPassword>();

                        // Description is the only field tested here. When it is empty, the model
                        // is run through validation and the result is returned with 400.
                        if (string.IsNullOrEmpty(passwordData.Description))
                        {
                            ModelValidationResult modelValidationResult = this.Validate(passwordData);
                            return Negotiate.WithModel(modelValidationResult).WithStatusCode(HttpStatusCode.BadRequest);
                        }

                        // DB Initialization
                        CloudPanelContext db = new CloudPanelContext();

                        // Get old password entity
                        CompanyPassword oldPassword = db.CompanyPasswords.FirstOrDefault(x => x.Id == passwordId && x.CompanyCode == companyCode);
                        // Answers 404 when the id does not belong to the company.
                        if (oldPassword == null) return Negotiate.WithStatusCode(HttpStatusCode.NotFound);

                        // Save new password entity if something changed
                        if (oldPassword != null)
                        {
                            // The row is written only when one of these eight fields differs, so
                            // an unchanged submission keeps its earlier UpdatedAt and
                            // UpdatedByUserId.
                            if (oldPassword.CompanyPasswordCategoryId != passwordData.CompanyPasswordCategoryId
                                || oldPassword.Username != passwordData.Username
                                || oldPassword.Password != passwordData.Password
                                || oldPassword.Url != passwordData.Url
                                || oldPassword.Description != passwordData.Description
                                || oldPassword.Notes != passwordData.Notes
                                || oldPassword.PasswordViewAccess != passwordData.PasswordViewAccess
                                || oldPassword.PasswordCopyPasteAccess != passwordData.PasswordCopyPasteAccess)
                            {
                                oldPassword.CompanyPasswordCategoryId = passwordData.CompanyPasswordCategoryId;
                                oldPassword.Username = passwordData.Username;
                                oldPassword.Password = passwordData.Password;
                                oldPassword.Url = passwordData.Url;
                                oldPassword.Description = passwordData.Description;
                                oldPassword.Notes = passwordData.Notes;
                                oldPassword.PasswordViewAccess = passwordData.PasswordViewAccess;
                                oldPassword.PasswordCopyPasteAccess = passwordData.PasswordCopyPasteAccess;
                                oldPassword.UpdatedAt = DateTime.Now;
                                oldPassword.UpdatedByUserId = Context.CurrentUser.UserId;

                                // Save Entity
                                db.Entry(oldPassword).State = System.Data.Entity.EntityState.Modified;
                                // Saved now, apart from the inheritance changes saved at the end,
                                // so a failure in the group handling below still leaves these
                                // password fields stored.
                                db.SaveChanges();
                            }
                        }

                        // If not specific - save changes to All groups
                        CompanyPasswordInheritance companyPasswordInheritance;
                        // With AllUserGroups, existing inheritance records of every company group
                        // are given the password's flags. Groups without a record get none, since
                        // this branch only updates. oldPassword's flags equal the submitted ones
                        // here whether or not the row changed.
                        if (passwordData.AllUserGroups)
                        {
                            // Editing of records
                            foreach (UserGroups ug in db.UserGroups.Where(x => x.CompanyCode == companyCode).ToList())
                            {
                                // Looked up by company, password and group, so at most the first
                                // matching record per group is updated.
                                companyPasswordInheritance = db.CompanyPasswordInheritances.FirstOrDefault(x => x.CompanyCode == companyCode && x.CompanyPasswordId == oldPassword.Id && x.CompanyUserGroupId == ug.Id);
                                if (companyPasswordInheritance != null)
                                {
                                    companyPasswordInheritance.PasswordViewAccess = oldPassword.PasswordViewAccess;
                                    companyPasswordInheritance.PasswordCopyPasteAccess = oldPassword.PasswordCopyPasteAccess;
                                    companyPasswordInheritance.UpdatedAt = DateTime.Now;
                                    companyPasswordInheritance.UpdatedByUserId = Context.CurrentUser.UserId;

                                    db.Entry(companyPasswordInheritance).State = System.Data.Entity.EntityState.Modified;
                                }
                            }
                        }
                        else
                        {
                            // Editing of records
                            foreach (var ug in passwordData.CompanyPasswordInheritances.Select(x => x.CompanyUserGroupId).ToList())
                            {
                                // Otherwise only the submitted groups are touched: their existing
                                // records get the submitted flags. Records of groups left out of
                                // the submission stay unchanged and are not removed.
                                companyPasswordInheritance = db.CompanyPasswordInheritances.FirstOrDefault(x => x.CompanyCode == companyCode && x.CompanyPasswordId == oldPassword.Id && x.CompanyUserGroupId == ug);
                                if (companyPasswordInheritance != null)
                                {
                                    companyPasswordInheritance.PasswordViewAccess = passwordData.PasswordViewAccess;
                                    companyPasswordInheritance.PasswordCopyPasteAccess = passwordData.PasswordCopyPasteAccess;
                                    companyPasswordInheritance.UpdatedAt = DateTime.Now;
                                    companyPasswordInheritance.UpdatedByUserId = Context.CurrentUser.UserId;

                                    db.Entry(companyPasswordInheritance).State = System.Data.Entity.EntityState.Modified;
                                }
                            }
                            // Insertion off new records
                            foreach (var ug in passwordData.CompanyPasswordInheritances.Select(x => x.CompanyUserGroupId).ToArray())
                            {
                                // The existence check queries the database, so records updated in
                                // the loop above count as existing and are not added again, while
                                // a group id with no record gets a new one.
                                if (!db.CompanyPasswordInheritances.Any(x => x.CompanyCode == companyCode && x.CompanyPasswordId == oldPassword.Id && x.CompanyUserGroupId == ug))
                                {
                                    db.CompanyPasswordInheritances.Add(
                                        new CompanyPasswordInheritance
                                            {
                                                CompanyCode = companyCode,
                                                CompanyPasswordId = oldPassword.Id,
                                                CreatedAt = DateTime.Now,
                                                CreatedByUserId = Context.CurrentUser.UserId,
                                                CompanyUserGroupId = ug,
                                                PasswordViewAccess = passwordData.PasswordViewAccess,
                                                PasswordCopyPasteAccess = passwordData.PasswordCopyPasteAccess
                                            });
                                }
                            }
                        }

                        // Commits both the updated and the newly added inheritance records in one
                        // call.
                        db.SaveChanges();

                        return Negotiate.WithStatusCode(HttpStatusCode.OK);
                    }

                    return HttpStatusCode.Unauthorized;
                };

            // Deletes a password through a GET request and requires "CreatePassword". Inheritance
            // records for the id and company are removed first, then the password if found, all in
            // one SaveChanges. It answers 200 even when nothing matched.
            this.Get["/passwords/delete/{passwordId}"] = parameters =>
                {
                    // Check For Module Access
                    if (Context.CurrentUser.Claims.FirstOrDefault(x => x.Type == System.Security.Claims.ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, (string)Request.Query["companyCode"], "CreatePassword")) != null)
                    {
                        string companyCode = Request.Query["companyCode"];
                        int passwordId = int.Parse(parameters.passwordId);

                        // DB Initialization
                        CloudPanelContext db = new CloudPanelContext();

                        CompanyPassword oldPassword = db.CompanyPasswords.FirstOrDefault(x => x.Id == passwordId && x.CompanyCode == companyCode);

                        // Delete records
                        foreach (CompanyPasswordInheritance cpi in db.CompanyPasswordInheritances.Where(x => x.CompanyCode == companyCode && x.CompanyPasswordId == passwordId).ToList())
                        {
                            // Records are collected with ToList before the loop so removing them
                            // does not disturb the query being enumerated.
                            db.CompanyPasswordInheritances.Remove(cpi);
                        }

                        if (oldPassword != null) db.CompanyPasswords.Remove(oldPassword);

                        db.SaveChanges();

                        return Negotiate.WithStatusCode(HttpStatusCode.OK);
                    }

                    return HttpStatusCode.Unauthorized;
                };

            // The create form receives only the company code and its categories.
            this.Get["/passwords/create"] = parameters =>
                {
                    // Check For Module Access
                    if (Context.CurrentUser.Claims.FirstOrDefault(x => x.Type == System.Security.Claims.ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, (string)Request.Query["companyCode"], "CreatePassword")) != null)
                    {
                        string companyCode = Request.Query["companyCode"];
                        ViewBag.CompanyCode = Request.Query["companyCode"];

                        // DB Initialization
                        CloudPanelContext db = new CloudPanelContext();
                        ViewBag.Categories = db.CompanyPasswordCategories.Where(x => x.CompanyCode == companyCode).ToList();

                        return View["passadd", ViewBag];
                    }

                    return HttpStatusCode.Unauthorized;
                };

            // Creates a password together with its group grants in a single save.
            this.Post["/passwords/create"] = parameters =>
                {
                    // Check For Module Access
                    if (Context.CurrentUser.Claims.FirstOrDefault(x => x.Type == System.Security.Claims.ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, (string)Request.Query["companyCode"], "CreatePassword")) != null)
                    {
                        string companyCode = Request.Query["companyCode"];
                        var passwordData = this.Bind<CompanyPassword>();

                        // Description is the only required field, as in the edit handler.
                        if (string.IsNullOrEmpty(passwordData.Description))
                        {
                            ModelValidationResult modelValidationResult = this.Validate(passwordData);
                            return Negotiate.WithModel(modelValidationResult).WithStatusCode(HttpStatusCode.BadRequest);
                        }

                        // DB Initialization
                        CloudPanelContext db = new CloudPanelContext();

                        // Company, creation time and creator always come from the request context,
                        // overriding any posted values.
                        passwordData.CompanyCode = companyCode;
                        passwordData.CreatedAt = DateTime.Now;
                        passwordData.CreatedByUserId = Context.CurrentUser.UserId;

                        // A fresh list replaces any submitted rows when AllUserGroups is set, and
                        // replaces null so the code below can always add to it.
                        if (passwordData.AllUserGroups || passwordData.CompanyPasswordInheritances == null)
                        {
                            passwordData.CompanyPasswordInheritances = new List<CompanyPasswordInheritance>();
                        }

                        // AllUserGroups and an empty selection lead to the same result: every
                        // company group gets a record carrying the password's view and copy flags.
                        // For example, a company with groups 3 and 5 gets two records.
                        if (passwordData.AllUserGroups)
                        {
                            // All User Groups of Company
                            foreach (UserGroups ug in db.UserGroups.Where(x => x.CompanyCode == companyCode).ToList())
                            {
                                passwordData.CompanyPasswordInheritances.Add(
                                    new CompanyPasswordInheritance
                                        {
                                            CompanyCode = companyCode,
                                            CreatedAt = DateTime.Now,
                                            CreatedByUserId = Context.CurrentUser.UserId,
                                            CompanyUserGroupId = ug.Id,
                                            PasswordViewAccess = passwordData.PasswordViewAccess,
                                            PasswordCopyPasteAccess = passwordData.PasswordCopyPasteAccess
                                        });
                            }
                        }
                        else
                        {
                            // Selected User Groups of Company
                            if (passwordData.CompanyPasswordInheritances.Count == 0)
                            {
                                foreach (UserGroups ug in db.UserGroups.Where(x => x.CompanyCode == companyCode).ToList())
                                {
                                    passwordData.CompanyPasswordInheritances.Add(
                                        new CompanyPasswordInheritance
                                            {
                                                CompanyCode = companyCode,
                                                CreatedAt = DateTime.Now,
                                                CreatedByUserId = Context.CurrentUser.UserId,
                                                CompanyUserGroupId = ug.Id,
                                                PasswordViewAccess = passwordData.PasswordViewAccess,
                                                PasswordCopyPasteAccess = passwordData.PasswordCopyPasteAccess
                                            });
                                }

                            }
                            else
                            {
                                List<int> osbolutelyDeletedIndexes = new List<int>();
                                // Submitted rows keep only their CompanyUserGroupId. Company,
                                // creation stamp and both flags are overwritten from the password.
                                foreach (CompanyPasswordInheritance cpi in passwordData.CompanyPasswordInheritances)
                                {
                                    // This test reads the password's flags, not the row's, so
                                    // either every submitted group is marked or none is. For
                                    // example, groups 3 and 5 with both flags empty leave the
                                    // password with no inheritance records.
                                    if (string.IsNullOrEmpty(passwordData.PasswordViewAccess) && string.IsNullOrEmpty(passwordData.PasswordCopyPasteAccess))
                                    {
                                        osbolutelyDeletedIndexes.Add(cpi.CompanyUserGroupId);
                                    }
                                    cpi.CompanyCode = companyCode;
                                    cpi.CreatedAt = DateTime.Now;
                                    cpi.CreatedByUserId = Context.CurrentUser.UserId;
                                    cpi.PasswordViewAccess = passwordData.PasswordViewAccess;
                                    cpi.PasswordCopyPasteAccess = passwordData.PasswordCopyPasteAccess;
                                }
                                // Removal runs after the loop because changing the list while the
                                // foreach enumerates it would throw.
                                foreach (int ugi in osbolutelyDeletedIndexes)
                                {
                                    passwordData.CompanyPasswordInheritances.RemoveAll(x => x.CompanyUserGroupId == ugi);
                                }
                            }
                        }

                        // Save Entity
                        db.CompanyPasswords.Add(passwordData);
                        // Adding the password also adds the records in its
                        // CompanyPasswordInheritances collection, so Entity Framework inserts them
                        // in the same save.
                        db.SaveChanges();

                        return Negotiate.WithStatusCode(HttpStatusCode.OK);
                    }

                    return HttpStatusCode.Unauthorized;
                };

            // Adds a password category for the route's company. Nancy scores literal segments
            // above captures, so POST /passwords/create reaches the create route, not this one.
            this.Post["/passwords/{companyCode}"] = parameters =>
                {
                    // Check For Module Access
                    if (Context.CurrentUser.Claims.FirstOrDefault(x => x.Type == System.Security.Claims.ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, parameters.CompanyCode, "CreatePassword")) != null)
                    {
                        string companyCode = parameters.CompanyCode;
                        var categoryAdd = this.Bind<CompanyPasswordCategory>();

                        // The category name is the only required field; an empty one returns the
                        // validation result with 400.
                        if (string.IsNullOrEmpty(categoryAdd.Category))
                        {
                            ModelValidationResult modelValidationResult = this.Validate(categoryAdd);
                            return Negotiate.WithModel(modelValidationResult).WithStatusCode(HttpStatusCode.BadRequest);
                        }

                        // DB Initialization
                        CloudPanelContext db = new CloudPanelContext();

                        // Initialize values
                        categoryAdd.CompanyCode = companyCode;
                        // Creation time and creator come from the server, whatever the form
                        // posted.
                        categoryAdd.CreatedAt = DateTime.Now;
                        categoryAdd.CreatedByUserId = Context.CurrentUser.UserId;

                        // Save Entity
                        db.CompanyPasswordCategories.Add(categoryAdd);
                        db.SaveChanges();

                        return Negotiate.WithStatusCode(HttpStatusCode.OK);
                    }

                    return HttpStatusCode.Unauthorized;
                };

            // Deletes a category with its passwords and grants. removeGroup is split on spaces.
            // The first token is the category id that must exist for the company, or the handler
            // answers 404. Every token is matched against category ids when removing passwords and
            // grants.
            this.Post["/passwords/delete/{companyCode}/{removeGroup}"] = parameters =>
            {
                // Check For Module Access
                if (Context.CurrentUser.Claims.FirstOrDefault(x => x.Type == System.Security.Claims.ClaimTypes.Role && ValidationModule.AllowCompanyAdmin(Context.CurrentUser, parameters.CompanyCode, "CreatePassword")) != null)
                {
                    string companyCode = parameters.CompanyCode;

                    // DB Initialization
                    CloudPanelContext db = new CloudPanelContext();

                    // For example, "4 7" looks up category 4, removes passwords and grant records
                    // in categories 4 and 7, and deletes only category 4's own row.
                    string[] removeGroup = parameters.removeGroup.Split(' ');
                    // int.Parse throws when the first token is not a number.
                    int categoryId = int.Parse(removeGroup[0]);

                    CompanyPasswordCategory cpc = db.CompanyPasswordCategories.FirstOrDefault(x => x.Id == categoryId && x.CompanyCode == companyCode);

                    if (cpc == null)
                    {
                        return Negotiate.WithStatusCode(HttpStatusCode.NotFound);
                    }

                    // All grant records of the company are loaded, then filtered in memory by
                    // their password's category id, compared as a string against the tokens.
                    List<CompanyPasswordInheritance> cpi = db.CompanyPasswordInheritances.Where(x => x.CompanyCode == companyCode).ToList();

                    // Remove items from ineitence
                    foreach (CompanyPasswordInheritance companyPasswordInheritance in cpi)
                    {
                        if (removeGroup.Contains(companyPasswordInheritance.CompanyPassword.CompanyPasswordCategoryId.ToString()))
                        {
                            // Single reads the record again by company, password and group, and
                            // throws if that key matches no row or several rows.
                            db.CompanyPasswordInheritances.Remove(
                                        db.CompanyPasswordInheritances.Single(
                                            x => x.CompanyCode == companyCode
                                                && x.CompanyPasswordId == companyPasswordInheritance.CompanyPasswordId
                                                && x.CompanyUserGroupId == companyPasswordInheritance.CompanyUserGroupId));
                        }
                    }

                    // Remove Passwords
                    List<CompanyPassword> cp = db.CompanyPasswords.Where(x => x.CompanyCode == companyCode).ToList();
                    if (cp.Count > 0)
                    {
                        foreach (CompanyPassword password in cp)
                        {
                            // The same string comparison applies: a password in category 7 matches
                            // token "7" but not "07".
                            if (removeGroup.Contains(password.CompanyPasswordCategoryId.ToString()))
                            {
                                db.CompanyPasswords.Remove(password);
                            }
                        }
                    }

                    // Remove Category
                    db.CompanyPasswordCategories.Remove(cpc);

                    // Save Entity
                    db.SaveChanges();
                    // One SaveChanges above removes the grants, passwords and category together;
                    // the answer is 200 after it.
                    return Negotiate.WithStatusCode(HttpStatusCode.OK);
                }

                return HttpStatusCode.Unauthorized;
            };
        }
        #endregion
    }
}
