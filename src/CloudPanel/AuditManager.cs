/*
 * Writes one audit row per call to the database for a Nancy request. Both logging methods build a
 * "key: value" string from route parameters and non-secret form fields, open their own database
 * context from the SQLCONNSTR setting, add a single AuditLog entry and save it. LogAudit takes the
 * user and company code from the request, while LogADSyncAudit uses a fixed service name and a
 * company code passed in. Exceptions raised inside either try block are written to the log4net
 * logger instead of reaching the caller, and the context is disposed in finally.
 */
using CloudPanel.Base.Models.Database;
using CloudPanel.Database.EntityFramework;
using log4net;
using Nancy;
using System;
using System.Text;
using CloudPanel.Settings;
using System.Security.Claims;

namespace CloudPanel
{
    public static class AuditManager
    {
        #region Private Fields

        /// <summary>
        /// Recorded as the Username of every row written by LogADSyncAudit.
        /// </summary>
        public const string ADSYNCSERVICE = "AD Sync Service";
        private static readonly ILog logger = LogManager.GetLogger(typeof(AuditManager));

        #endregion Private Fields

        #region Public Methods

        /// <summary>
        /// The user is the UPN claim of the signed-in user, or empty when no user is set. The
        /// company code is the CompanyCode route parameter when present, otherwise empty.
        /// </summary>
        public static void LogAudit(NancyContext ctx, string target, string message)
        {
            CloudPanelContext db = null;
            // The context is declared before the try so that finally can dispose it even if Add or
            // SaveChanges throws.
            try
            {
                var builder = new StringBuilder();

                // Route parameters go first, then form fields. For example, route CompanyCode=ABC
                // with form DisplayName=Ann and Password=x gives "CompanyCode: ABC||DisplayName:
                // Ann||".
                if (ctx.Parameters.Count > 0)
                {
                    foreach (string key in ctx.Parameters.Keys)
                    {
                        builder.AppendFormat("{0}: {1}||", key, ctx.Parameters[key].Value);
                    }
                }
                
                if (ctx.Request.Form.Count > 0)
                {
                    foreach (string key in ctx.Request.Form.Keys)
                    {
                        if (!IsSecret(key))
                        {
                            builder.AppendFormat("{0}: {1}||", key, ctx.Request.Form[key].Value);
                        }
                    }
                }
                
                string values = builder.ToString();

                // This drops the trailing separator, so the example becomes "CompanyCode:
                // ABC||DisplayName: Ann". With no parameters or fields the string stays empty.
                if (values.EndsWith("||"))
                {
                    values = values.Substring(0, values.Length - 2);
                }

                // Each call opens a new context, so rows are saved one at a time and no connection
                // is shared between calls.
                db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));
                db.AuditLog.Add(new AuditLog()
                {
                    TimeStamp = DateTime.Now,
                    Action = ctx.Request.Method,
                    Username = ctx.CurrentUser == null ? String.Empty : ctx.CurrentUser.FindFirst(ClaimTypes.Upn).Value,
                    IPAddress = ctx.Request.UserHostAddress,
                    CompanyCode = ctx.Parameters.CompanyCode.HasValue ? ctx.Parameters.CompanyCode : "",
                    TargetObject = (target == null ? String.Empty : target),
                    Message = (message == null ? String.Empty : message)
                });
                db.SaveChanges();
            }
            catch (Exception ex)
            {
                AuditManager.logger.ErrorFormat("Error logging audit: {0}", ex.ToString());
            }
            finally
            {
                if (db != null)
                    db.Dispose();
            }
        }

        /// <summary>
        /// The same steps as LogAudit, except the user is always ADSYNCSERVICE and the company code
        /// comes from the argument, so the request needs no signed-in user.
        /// </summary>
        public static void LogADSyncAudit(NancyContext ctx, string companyCode, string target, string message)
        {
            CloudPanelContext db = null;
            try
            {
                var builder = new StringBuilder();

                if (ctx.Parameters.Count > 0)
                {
                    foreach (string key in ctx.Parameters.Keys)
                    {
                        builder.AppendFormat("{0}: {1}||", key, ctx.Parameters[key].Value);
                    }
                }
                
                if (ctx.Request.Form.Count > 0)
                {
                    foreach (string key in ctx.Request.Form.Keys)
                    {
                        if (!IsSecret(key))
                        {
                            builder.AppendFormat("{0}: {1}||", key, ctx.Request.Form[key].Value);
                        }
                    }
                }
                
                string values = builder.ToString();

                if (values.EndsWith("||"))
                {
                    values = values.Substring(0, values.Length - 2);
                }

                // A null companyCode is stored as an empty string, and the same holds for target
                // and message.
                db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));
                db.AuditLog.Add(new AuditLog()
                {
                    TimeStamp = DateTime.Now,
                    Action = ctx.Request.Method,
                    Username = ADSYNCSERVICE,
                    IPAddress = ctx.Request.UserHostAddress,
                    CompanyCode = (companyCode == null ? String.Empty : companyCode),
                    TargetObject = (target == null ? String.Empty : target),
                    Message = (message == null ? String.Empty : message)
                });
                db.SaveChanges();
            }
            catch (Exception ex)
            {
                AuditManager.logger.ErrorFormat("Error logging audit: {0}", ex.ToString());
            }
            finally
            {
                if (db != null)
                    db.Dispose();
            }
        }

        // Form fields that traces and audits leave out: passwords of any name and the ApiKey that signs in.
        public static bool IsSecret(string key)
        {
            // The first two checks match substrings in any letter case, so "confirmPassword" and
            // "NewPWD" are both excluded. ApiKey must match exactly, so "ApiKeyId" is kept.
            return key.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0 || key.IndexOf("pwd", StringComparison.OrdinalIgnoreCase) >= 0 || key.Equals("ApiKey", StringComparison.OrdinalIgnoreCase);
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// The match is case-sensitive. "POST" gives "Create/Update", while "post", "GET" or any
        /// other value gives an empty string.
        /// </summary>
        private static string GetActionDescription(string action)
        {
            string description = String.Empty;
            switch (action)
            {
                case "POST":
                    description = "Create/Update";
                    break;

                case "PUT":
                    description = "Update";
                    break;

                case "DELETE":
                    description = "Delete";
                    break;
            }
            return description;
        }

        #endregion Private Methods
    }
}
