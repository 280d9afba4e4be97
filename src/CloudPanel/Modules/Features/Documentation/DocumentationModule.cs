/*
 * Serves the super-admin documentation area under /features/documentation, with HTML views, a
 * company name lookup, create/read/update/delete for documentation categories, and a listing of
 * stored password entries. Most data handlers open their own CloudPanelContext from the SQLCONNSTR
 * setting, dispose it before returning, and turn exceptions into a 500 response that carries the
 * exception message. The /categories and /passwords GET routes are each registered twice on the
 * same path and split on whether the request accepts text/html: HTML requests get the page, other
 * requests get JSON. The JSON list endpoints read the paging query parameters draw, start, length,
 * order[0][column], order[0][dir] and search[value], then filter, sort and page in memory.
 */
#region

using System.Collections.Generic;
using System.Data.Entity;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using CloudPanel.Base.Models.Database;
using CloudPanel.Database.EntityFramework;
using CloudPanel.Models.ViewModels;
using CloudPanel.Settings;
using log4net;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses.Negotiation;
using Nancy.Security;
using System.Security.Claims;

#endregion

namespace CloudPanel.Modules.Features.Documentation
{
    /// <summary>
    /// Nancy module whose routes are all registered in its constructor; it keeps no per-request
    /// state outside the route lambdas.
    /// </summary>
    public class DocumentationModule : NancyModule
    {
        #region Constructors

        /// <summary>
        /// Registers every route relative to the base path, so "/categories" here answers
        /// /features/documentation/categories.
        /// </summary>
        public DocumentationModule() : base("/features/documentation")
        {
            // A module-level claims requirement runs before every route in this module, so only
            // users holding a Role claim with the value SuperAdmin reach any handler below.
            this.RequiresClaims(x => x.Type == ClaimTypes.Role && x.Value == "SuperAdmin");

            // Plain view route; it touches no database and has no error handling of its own.
            Get("/", _ => { return View["Features/Documentation/documentation.cshtml"]; });
            // Company search for a query-string term "q", returned through content negotiation.
            Get("/companies", _ =>
            {
                CloudPanelContext db = null;
                try
                {
                    logger.DebugFormat("Retrieving companies from database");
                    // The using block disposes the context on both the return path and the
                    // exception path, so this handler needs no finally block.
                    using (db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR")))
                    {
                        // Opening the connection explicitly keeps a single connection open for the
                        // life of the context instead of one per query.
                        db.Database.Connection.Open();
                        string query = Request.Query["q"].Value;
                        // Both sides are lowercased, so the substring match ignores case: q=AcMe
                        // matches "Acme Holdings". The Where is translated into the SQL query, so
                        // only matching companies are loaded.
                        var companies = db.Companies.Where(x => x.CompanyName.ToLower().Contains(query.ToLower()))
                            .ToList();
                        return Negotiate.WithModel(companies);
                    }
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Error retrieving companies: {0}", ex.ToString());
                    // For HTML clients the negotiated response renders the 500 error view; other
                    // clients receive the error object as data.
                    return Negotiate.WithModel(new {error = ex.Message})
                        .WithStatusCode(HttpStatusCode.InternalServerError).WithView("Error/500.cshtml");
                }
            });

            #region Categories

            // The condition sends browser requests that accept text/html to the page. The next
            // registration on the same path takes every other request and returns JSON.
            Get("/categories", _ => { return View["Features/Documentation/categories.cshtml"]; },
                c => c.Request.Accept("text/html"));
            // JSON source for the categories table. It filters by search text, sorts by column 0
            // (name) or 1 (description), and pages with start/length.
            Get("/categories", _ =>
                {
                    CloudPanelContext db = null;
                    try
                    {
                        db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));
                        var searchValue = "";
                        int start;
                        int pageSize;
                        int draw;

                        // The paging values come from the query string as integers. A value that
                        // fails to convert throws, and the catch turns that into a 500.
                        draw = Convert.ToInt32(Request.Query["draw"]);
                        start = Convert.ToInt32(Request.Query["start"]);
                        pageSize = Convert.ToInt32(Request.Query["length"]);
                        string sortColumn = Request.Query["order[0][column]"];
                        string sortColumnDir = Request.Query["order[0][dir]"].Value;
                        searchValue = Request.Query["search[value]"].HasValue
                            ? Request.Query["search[value]"].Value
                            : String.Empty;
                        int totalRecords;

                        // Loads the whole category table ordered by name. All filtering, sorting
                        // and paging below happen in memory on this list.
                        var categories = db.Doc_Category.OrderBy(x => x.Name).ToList();
                        List<doc_category> filteredCategories = new List<doc_category>();
                        if (searchValue != null)
                        {
                            foreach (var c in categories)
                            {
                                // A category matches when its name or its description contains the
                                // search text, ignoring case. Empty or null descriptions are
                                // skipped so ToLower is never called on null. An empty search
                                // value matches every category, because every string contains "".
                                if (c.Name.ToLower().Contains(searchValue.ToLower()) || (!string.IsNullOrEmpty(c.Description) && c.Description.ToLower().Contains(searchValue.ToLower())))
                                {
                                    filteredCategories.Add(c);
                                }
                            }
                        }
                        else
                        {
                            filteredCategories = categories;
                        }

                        // Only column "0" (Name) and "1" (Description) change the order. Any other
                        // column, or a direction other than "asc"/"desc", keeps the name order
                        // from the initial load.
                        if (sortColumn != null){
                            switch (sortColumn)
                            {
                                case "0":
                                    if (sortColumnDir.Equals("asc"))
                                    {
                                        // Sorting on the padded form orders embedded numbers by
                                        // value: "Server 9" becomes "Server 0000000009", so it
                                        // sorts before "Server 10" (padded to "Server
                                        // 0000000010").
                                        filteredCategories =
                                         filteredCategories.OrderBy(x => PadNumbers(x.Name)).ToList();
                                    }

                                    if (sortColumnDir.Equals("desc"))
                                    {
                                        filteredCategories =
                                            filteredCategories.OrderByDescending(x => PadNumbers(x.Name)).ToList();
                                    }

                                    break;
                                case "1":
                                    if (sortColumnDir.Equals("asc"))
                                    {
                                        filteredCategories =
                                        filteredCategories.OrderBy(x => PadNumbers(x.Description)).ToList();
                                    }

                                    if (sortColumnDir.Equals("desc"))
                                    {
                                        filteredCategories =
                                            filteredCategories.OrderByDescending(x => PadNumbers(x.Description)).ToList();
                                    }

                                    break;
                            }            
                        }

                        // The count is taken before paging, so recordsTotal and recordsFiltered
                        // both report the filtered count. For example, 25 matches with start=10
                        // and length=10 report 25 and return items 11 to 20.
                        totalRecords = filteredCategories.Count();
                        filteredCategories = filteredCategories.Skip(start).Take(pageSize).ToList();

                        return Negotiate.WithModel(new
                            {
                                draw = draw,
                                recordsTotal = totalRecords,
                                recordsFiltered = totalRecords,
                                data = filteredCategories
                            })
                            .WithStatusCode(HttpStatusCode.OK);
                    }
                    catch (Exception ex)
                    {
                        logger.ErrorFormat("Failed to retrieve all categories: {0}", ex.ToString());
                        return Negotiate.WithModel(new {error = ex.Message})
                            .WithStatusCode(HttpStatusCode.InternalServerError);
                    }
                    finally
                    {
                        // The null-conditional call covers the case where the context constructor
                        // itself threw, which leaves db null.
                        db?.Dispose();
                    }
                },
                c => !c.Request.Accept("text/html"));
            // The :int route constraint means only numeric ids reach this handler, and _.id can be
            // assigned to an int directly.
            Get("/categories/{id:int}", _ =>
            {
                CloudPanelContext db = null;
                try
                {
                    db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));
                    int categoryId = _.id;
                    // FirstOrDefault yields null for an unknown id, and the response is still 200
                    // with category set to null.
                    var category = db.Doc_Category.FirstOrDefault(x => x.CategoryId == categoryId);
                    return Negotiate.WithModel(new
                        {
                            category = category
                        })
                        .WithStatusCode(HttpStatusCode.OK);
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Failed to retrieve product key: {0}", ex.ToString());
                    return Negotiate.WithModel(new {error = ex.Message})
                        .WithStatusCode(HttpStatusCode.InternalServerError);
                }
                finally
                {
                    db?.Dispose();
                }
            });
            // Creates a category from the bound request body and rejects a name that already
            // exists.
            Post("/categories", _ =>
            {
                CloudPanelContext db = null;
                try
                {
                    db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));
                    db.Database.Connection.Open();

                    // Because the set is held as IEnumerable, Any and ToList below run as LINQ to
                    // Objects. Each call enumerates the table again, and the name comparison is an
                    // ordinal, case-sensitive C# string comparison.
                    IEnumerable<doc_category> categories = db.Doc_Category;
                    var category = this.Bind<doc_category>();
                    if (categories.Any(x => x.Name == category.Name))
                    {
                        // Duplicate names surface to the client as a 500 whose error text is this
                        // message.
                        throw new Exception("The category already exists");
                    }

                    db.Doc_Category.Add(category);
                    db.SaveChanges();

                    // The audit entry is written only after SaveChanges succeeds, so failed
                    // inserts leave no audit record.
                    AuditManager.LogAudit(Context, category.Name, string.Format("Category: {0} has been created.", category.Name));

                    // Enumerating categories here queries the table again, so the returned list
                    // already contains the new category.
                    return Negotiate.WithModel(new
                        {
                            categories = categories.ToList(),
                            success = "Successfully added category."
                        })
                        .WithView("Features/Documentation/categories.cshtml");
                }
                catch (Exception ex)
                {
                    return Negotiate.WithModel(new {error = ex.Message})
                        .WithView("error/500.cshtml")
                        .WithStatusCode(HttpStatusCode.InternalServerError);
                }
                finally
                {
                    db?.Dispose();
                }
            });
            Put("/categories", _ =>
            {
                CloudPanelContext db = null;
                try
                {
                    db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));
                    db.Database.Connection.Open();
                    IEnumerable<doc_category> categories = db.Doc_Category;
                    var updatedCategory = this.Bind<doc_category>();
                    // Single throws when no category has the posted CategoryId, and the caller
                    // receives a 500.
                    var oldCategory = db.Doc_Category.Where(x => x.CategoryId == updatedCategory.CategoryId).Single();
                    // The uniqueness check runs only when the name actually changes. Otherwise
                    // re-saving a category with a new description would collide with its own
                    // existing row.
                    if (oldCategory.Name != updatedCategory.Name)
                    {
                        if (categories.Any(x => x.Name == updatedCategory.Name))
                        {
                            throw new Exception("The new category entered already exists.");
                        }
                    }

                    // Copying fields onto the tracked entity lets SaveChanges issue an update to
                    // just that row.
                    oldCategory.Name = updatedCategory.Name;
                    oldCategory.Description = updatedCategory.Description;
                    db.SaveChanges();

                    AuditManager.LogAudit(Context, oldCategory.Name, string.Format("{0} has been updated.", oldCategory.Name));

                    return Negotiate.WithModel(new
                        {
                            categories = categories.ToList(),
                            success = "Successfully updated category"
                        })
                        .WithView("Features/Documentation/categories.cshtml");
                }
                catch (Exception ex)
                {
                    return Negotiate.WithModel(new {error = ex.Message})
                        .WithView("error/500.cshtml")
                        .WithStatusCode(HttpStatusCode.InternalServerError);
                }
                finally
                {
                    db?.Dispose();
                }
            });
            // Deletes a category by a CategoryId sent in the form body rather than in the route.
            Delete("/categories", _ =>
            {
                CloudPanelContext db = null;
                try
                {
                    db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));
                    db.Database.Connection.Open();
                    // A missing form field becomes a MissingFieldException, which the catch
                    // returns as a 500 carrying this message.
                    if (!this.Request.Form.CategoryId.HasValue)
                    {
                        throw new MissingFieldException("Missing value CategoryId");
                    }
                    IEnumerable<doc_category> categories = db.Doc_Category;
                    var categoryId = (int) Request.Form.CategoryId;
                    var category = categories.Where(x => x.CategoryId == categoryId).Single();
                    // A category stays undeletable while any password entry still references it.
                    if (db.Doc_Password.Any(x => x.CategoryId == categoryId))
                    {
                        throw new Exception("This category is already in use. You cannot delete a category that is being used.");
                    }

                    db.Doc_Category.Remove(category);
                    db.SaveChanges();

                    AuditManager.LogAudit(Context, category.Name, string.Format("{0} has been deleted.", category.Name));

                    // Enumerated after SaveChanges, so the returned list no longer contains the
                    // deleted category.
                    return Negotiate.WithModel(new
                        {
                            categories = categories.ToList(),
                            success = "Successfully deleted category"
                        })
                        .WithView("Features/Documentation/categories.cshtml");
                }
                catch (Exception ex)
                {
                    return Negotiate.WithModel(new {error = ex.Message})
                        .WithView("error/500.cshtml")
                        .WithStatusCode(HttpStatusCode.InternalServerError);
                }
                finally
                {
                    db?.Dispose();
                }
            });

            #endregion Categories

            #region Passwords

            // HTML page for the password list, gated by an extra per-route claim check on top of
            // the module-level one.
            Get("/passwords", _ =>
            {
                // The check needs a Role claim and a pass from ValidationModule.AllowResellerAdmin
                // for the current user, their reseller code and the "ViewPassword" permission
                // name.
                this.RequiresClaims(
                    x =>
                        x.Type == ClaimTypes.Role &&
                        ValidationModule.AllowResellerAdmin(this.Context.CurrentUser, this.Context.CurrentUser.ResellerCode(), "ViewPassword"));
                return Negotiate.WithView("Features/Documentation/passwords.cshtml");
            }, c => c.Request.Accept("text/html"));
            // JSON source for the password list. It uses the same paging parameters as categories,
            // and it selects the sort column by property name.
            Get("/passwords", _ =>
                {
                    var resellerCode = Context.CurrentUser.ResellerCode();
                    this.RequiresClaims(
                        x =>
                            x.Type == ClaimTypes.Role &&
                            ValidationModule.AllowResellerAdmin(Context.CurrentUser, resellerCode, "ViewPassword"));
                    CloudPanelContext db = null;
                    try
                    {
                        db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));
                        db.Database.Connection.Open();
                        List<GlobalPasswordViewModel> passwords = null;
                        // A SuperAdmin gets password entries across all companies. Any other user
                        // gets only entries of companies whose ResellerCode equals their own.
                        if (Context.CurrentUser.HasClaim(x => x.Type == ClaimTypes.Role && x.Value == "SuperAdmin"))
                        {
                            // Flattens each company's Doc_Passwords into view models ordered by
                            // company name. A missing category becomes "" so the later search can
                            // call IndexOf on CategoryName without a null check.
                            passwords = db.Companies.Include(x => x.Doc_Passwords).Include(x => x.Doc_Passwords.Select(a => a.Category)).OrderBy(x => x.CompanyName).SelectMany(x => x.Doc_Passwords).Select(x => new GlobalPasswordViewModel
                                {
                                    PasswordId = x.PasswordId,
                                    CompanyId = x.CompanyId,
                                    CompanyCode = db.Companies.FirstOrDefault(a => a.CompanyId == x.CompanyId).CompanyCode,
                                    CompanyName = db.Companies.FirstOrDefault(a => a.CompanyId == x.CompanyId).CompanyName,
                                    CategoryName = x.Category == null ? "" : x.Category.Name,
                                    Username = x.Username,
                                    Description = x.Description,
                                    LastPasswordChange = x.LastPasswordChange,
                                    Url = x.Url
                                }).ToList();
                       } else 
                       {
                            // The company ids are materialised first. The following Contains is
                            // then translated into a SQL IN list over these ids.
                            var companyIds = db.Companies.Where(x => x.ResellerCode == resellerCode).Select(x => x.CompanyId).ToList();
                            passwords = db.Companies.Include(x => x.Doc_Passwords).Include(x => x.Doc_Passwords.Select(a => a.Category)).Where(x => companyIds.Contains(x.CompanyId)).OrderBy(x => x.CompanyName).SelectMany(x => x.Doc_Passwords).Select(x => new GlobalPasswordViewModel
                                {
                                    PasswordId = x.PasswordId,
                                    CompanyId = x.CompanyId,
                                    CompanyCode = db.Companies.FirstOrDefault(a => a.CompanyId == x.CompanyId).CompanyCode,
                                    CompanyName = db.Companies.FirstOrDefault(a => a.CompanyId == x.CompanyId).CompanyName,
                                    CategoryName = x.Category == null ? "" : x.Category.Name,
                                    Username = x.Username,
                                    Description = x.Description,
                                    LastPasswordChange = x.LastPasswordChange,
                                    Url = x.Url
                                }).ToList();
                       }
                       logger.DebugFormat("Found a total of {0} passwords in the database", passwords.Count);
                       var searchValue = "";
                       var orderColumnName = "";
                       var orderAsc = true;
                       int start = 0;
                       int pageSize = 0;
                       int draw = 0;
                       int sortColumn = 0;
                       // total stays the unfiltered count (recordsTotal), while totalRecords is
                       // lowered by the search (recordsFiltered).
                       int total = passwords.Count;
                       int totalRecords = passwords.Count;
                       // Without a draw parameter the whole list is returned unfiltered, unsorted
                       // beyond company name, unpaged and with draw 0.
                       if (Request.Query["draw"].HasValue) 
                       {
                            draw = Convert.ToInt32(Request.Query["draw"]);
                            start = Convert.ToInt32(Request.Query["start"]);
                            pageSize = Convert.ToInt32(Request.Query["length"]);
                            sortColumn = Convert.ToInt32(Request.Query["order[0][column]"]);
                            searchValue = Request.Query["search[value]"].HasValue
                                ? Request.Query["search[value]"].Value
                                : String.Empty;
                            
                            // Any direction other than exactly "asc", including a missing one,
                            // sorts descending.
                            orderAsc = Request.Query["order[0][dir]"] == "asc";

                            // The numeric sort index is mapped to the column's data name. For
                            // example, order[0][column]=2 with columns[2][data]=companyName
                            // selects the CompanyName property, since the reflection lookup below
                            // ignores case.
                            orderColumnName = Request.Query[string.Format("columns[{0}][data]", sortColumn)];
                            if (!string.IsNullOrEmpty(searchValue))
                            {
                              logger.DebugFormat("Search value of '{0}' has been provided", searchValue);
                              // Case-insensitive substring search over category, username, company
                              // name, URL and description. Username, URL and description are
                              // null-checked before IndexOf.
                              passwords =
                                  passwords.Where(
                                      d =>
                                          d.CategoryName.IndexOf(searchValue, StringComparison.InvariantCultureIgnoreCase) != -1 ||
                                          (d.Username != null && d.Username.IndexOf(searchValue, StringComparison.InvariantCultureIgnoreCase) != -1) ||
                                          d.CompanyName.IndexOf(searchValue, StringComparison.InvariantCultureIgnoreCase) != -1 ||
                                          (d.Url != null && d.Url.IndexOf(searchValue, StringComparison.InvariantCultureIgnoreCase) != -1) ||
                                          (d.Description != null && d.Description.IndexOf(searchValue, StringComparison.InvariantCultureIgnoreCase) != -1)).ToList();
                              totalRecords = passwords.Count;
                            } 
                            logger.DebugFormat("Total passwords returned after filtering is {0}. Sorting acsending? {1}", totalRecords, orderAsc);
                            if (orderAsc)
                            {
                                // The sort key is read by reflection for each row. If the column
                                // name matches no public property, GetProperty returns null, the
                                // access throws, and the request ends in a 500. A pageSize of 0 or
                                // below takes every remaining row.
                                passwords =
                                    passwords.OrderBy(
                                        x => x.GetType().GetProperty(orderColumnName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase).GetValue(x, null))
                                        .Skip(start).Take(pageSize > 0 ? pageSize : passwords.Count).ToList();
                            }
                            else
                            {
                                passwords =
                                    passwords.OrderByDescending(
                                        x => x.GetType().GetProperty(orderColumnName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase).GetValue(x, null)).Skip(start).Take(pageSize > 0 ? pageSize : passwords.Count).ToList();
                            }
                        }
                        return Negotiate.WithModel(new
                            {
                                draw = draw,
                                recordsTotal = total,
                                recordsFiltered = totalRecords,
                                data = passwords
                            })
                            .WithStatusCode(HttpStatusCode.OK);
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Failed to retrieve all passwords: {0}", ex.ToString());
                    return Negotiate.WithModel(new {error = ex.Message})
                        .WithStatusCode(HttpStatusCode.InternalServerError);
                }
                finally
                {
                    db?.Dispose();
                }
            }, c => !c.Request.Accept("text/html"));

            #endregion Passwords
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Static helper that returns all categories ordered by name for use outside this module's
        /// routes. Any failure is logged and yields null instead of a list, so callers must check
        /// for null.
        /// </summary>
        public static List<doc_category> GetCategories()
        {
            try
            {
                using (var db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR")))
                {
                    return db.Doc_Category.OrderBy(x => x.Name).ToList();
                }
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Error retrieving categories: {0}", ex.ToString());
                return null;
            }
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Builds a sort key by left-padding every run of digits to ten characters with zeros:
        /// "Item 7" becomes "Item 0000000007". Runs already ten or more digits long are left
        /// unchanged. Null or empty input becomes "", so such values sort first in ascending order.
        /// </summary>
        private string PadNumbers(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }
            else
            {
                return
                Regex.Replace(input, @"[0-9]+", match => match.Value.PadLeft(10, '0'));
            }
        }

        #endregion Private Methods

        #region Private Fields

        /// <summary>
        /// One static logger shared by all instances and by the static GetCategories helper.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(typeof(DocumentationModule));

        #endregion Private Fields
    }
}
