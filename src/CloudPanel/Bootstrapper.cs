using CloudPanel.Database.EntityFramework;
using CloudPanel.Base.Security;
using CloudPanel.Modules;
using Nancy;
using Nancy.Authentication.Forms;
using Nancy.Authentication.Stateless;
using Nancy.Bootstrapper;
using Nancy.Configuration;
using Nancy.Cryptography;
using Nancy.Security;
using Nancy.Session;
using Nancy.TinyIoc;
using Nancy.Extensions;
using System;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;
using CloudPanel.Base;
using CloudPanel.Base.Models.Database;
using CloudPanel.Code;
using System.Data.Entity;
using CloudPanel.Models.ViewModels;
using CloudPanel.Settings;
using System.Security.Claims;
using System.Diagnostics;

namespace CloudPanel
{
    public class Bootstrapper : DefaultNancyBootstrapper
    {
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(Bootstrapper));

        public override void Configure(INancyEnvironment environment)
        {
            //set true/false based on whether or not you required tracing
            environment.Tracing(true, false);
            base.Configure(environment);
        }

        protected override void ConfigureApplicationContainer(TinyIoCContainer container)
        {
            container.Register<IUserMapper, UserMapper>();
            container.Register<IRootPathProvider, ApplicationRootPathProvider>();
            base.ConfigureApplicationContainer(container);
        }

        protected override IRootPathProvider RootPathProvider
        {
            get { return ApplicationContainer.Resolve<IRootPathProvider>(); }
        }

        protected override void ConfigureRequestContainer(TinyIoCContainer container, NancyContext context)
        {
            container.Register<IUserMapper, UserMapper>();
        }

        protected override void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
            CloudPanelContext db = null;

            try
            {
                log4net.Config.XmlConfigurator.Configure();

                //Load config settings
                string connectionString = ReadConnectionStringFromXml();

                if (string.IsNullOrEmpty(connectionString))
                {
                    throw new Exception("Stopped loading CloudPanel due to not being able to read the connection string");
                }

                //Run any pending migrations
                UpdateDb();

                //Create new instance of Database
                db = new CloudPanelContext(connectionString);
                db.Database.Connection.Open();

                //Load the database settings
                db.cp_Settings.ToList().ForEach(x =>
                {
                    SettingsModify.Add(x.SettingKey, x.SettingValue);
                    logger.DebugFormat("Key {0} loaded", x.SettingKey);
                });

                if (string.IsNullOrEmpty(SettingsRetrieve.Read<string>("MIGRATED")))
                {
                    //Load default settings
                    LoadDefaults();

                    db.cp_Settings.ToList().ForEach(x =>
                    {
                        SettingsModify.Update(x.SettingKey, x.SettingValue);
                        logger.DebugFormat("Key {0} loaded", x.SettingKey);
                    });
                }

                //Setup support services
                Csrf.Enable(pipelines);

                CryptographyConfiguration configuration = new CryptographyConfiguration(new AesEncryptionProvider(new PassphraseKeyGenerator(SettingsRetrieve.Read<string>("AD_PASSWORD"), Encoding.ASCII.GetBytes(SettingsRetrieve.Read<string>("AD_SALTKEY")), 10000)), new DefaultHmacProvider(new PassphraseKeyGenerator(SettingsRetrieve.Read<string>("AD_PASSWORD"), Encoding.ASCII.GetBytes(SettingsRetrieve.Read<string>("AD_SALTKEY")), 10000)));

                FormsAuthenticationConfiguration formsAuthConfiguration = new FormsAuthenticationConfiguration()
                {
                    CryptographyConfiguration = configuration,
                    RedirectUrl = "~/",
                    UserMapper = container.Resolve<IUserMapper>()
                };
                FormsAuthentication.Enable(pipelines, formsAuthConfiguration);
                CookieBasedSessions.Enable(pipelines, configuration);

                pipelines.BeforeRequest += (ctx) =>
                {
                    if (!SettingsRetrieve.Read<bool>("MIGRATED") && !ctx.Request.Url.Path.Contains("/admin/setup") && ctx.IsLocalOrSuperAdmin())
                    {
                        return new Response().WithHeader("Location", ctx.ToFullPath("~/admin/setup")).WithStatusCode(HttpStatusCode.TemporaryRedirect);
                    }

                    string configPath = HttpRuntime.AppDomainAppVirtualPath;
                    string settingsPath = SettingsRetrieve.Read<string>("APP_BASEPATH");

                    if(configPath != settingsPath)
                    {
                        CloudPanelContext basePathDb = null;

                        try
                        {
                            basePathDb = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));

                            cp_Settings setting = basePathDb.cp_Settings.FirstOrDefault(x => x.SettingKey == "APP_BASEPATH");

                            if (setting != null)
                            {
                                setting.SettingValue = configPath;
                                setting.LastUpdated = DateTime.Now;
                                setting.LastUpdatedBy = "SYSTEM";
                            }
                            else
                            {
                                basePathDb.cp_Settings.Add(new cp_Settings() { SettingKey = "APP_BASEPATH", SettingValue = configPath, LastUpdated = DateTime.Now, LastUpdatedBy = "SYSTEM" });
                            }

                            basePathDb.SaveChanges();

                            SettingsModify.Update("APP_BASEPATH", configPath);
                        }
                        catch (Exception ex)
                        {
                            logger.ErrorFormat("Error updating the application base path to {0}: {1}", configPath, ex.ToString());
                        }
                        finally
                        {
                            basePathDb?.Dispose();
                        }
                    }

                    string authCookie = string.Empty;
                    ctx.Request.Cookies.TryGetValue("_cpsc", out authCookie);

                    //First check if we don't have a company or reseller then we will ignore it because
                    //this could be a logon attempt
                    if (string.IsNullOrEmpty(authCookie))
                    {
                        return null;
                    }

                    var instance = authCookie.DecryptCPSCCookie();

                    if (SettingsRetrieve.Read<bool>("ADV_LOCALIZATIONENABLED"))
                    {
                        //Set the users current culture based on the request object
                        //First check to see if the request is for an HTML page
                        if (ctx.Request.Accept("text/html"))
                        {
                            var requestCultures = ctx.Request.Headers.AcceptLanguage;

                            var bestCulture = requestCultures.Count() > 0 ? requestCultures.FirstOrDefault().Item1 : "";

                            if (instance != null && !string.IsNullOrEmpty(instance.LanguageCode))
                            {
                                bestCulture = instance.LanguageCode;
                            }

                            if (!string.IsNullOrEmpty(bestCulture) && LocalizationModule.ValidLanguages.Contains(bestCulture))
                            {
                                ctx.Culture = new System.Globalization.CultureInfo(bestCulture);
                            }
                        }
                    }
                    else
                    {
                        ctx.Culture = new System.Globalization.CultureInfo("en-US");
                    }

                    return null;
                };
                pipelines.AfterRequest += (ctx) =>
                {
                    if (ctx.Request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase) && ctx.Parameters != null && ctx.Request.Accept("text/html"))
                    {
                        if (ctx.Parameters.CompanyCode.HasValue)
                        {
                            ctx.ChangeCompany((string)ctx.Parameters.CompanyCode.Value);
                            return;
                        }
                        
                        if (ctx.Parameters.ResellerCode.HasValue)
                        {
                            ctx.ChangeReseller((string)ctx.Parameters.ResellerCode.Value);
                            return;
                        }
                    }
                };
                pipelines.AfterRequest += Trace;

                Task.Run(() =>
                {
                    Licensing.ReadLicenses();

                    PhoneHome.Call();

                    //Load all of the brandings
                    BrandingModule.LoadAllBrandings();
                });

                logger.DebugFormat("Done loading application");
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Error: " + ex.ToString());
                throw; //You need to throw it so that Nancy exits
            }
            finally
            {
                db?.Dispose();
            }
        }

        protected override void RequestStartup(TinyIoCContainer container, IPipelines pipelines, NancyContext context)
        {
            try
            {
                //Enable support for stateless authentication
                StatelessAuthenticationConfiguration configuration = new StatelessAuthenticationConfiguration(
                    ctx =>
                    {
                        //Validate the users API key, if they have one
                        string apiKey = string.Empty;

                        if (ctx.Request.Query.ApiKey.HasValue)
                        {
                            apiKey = ctx.Request.Query.ApiKey.Value;

                            logger.DebugFormat("ApiKey found in the query strings");
                        }
                        else if (ctx.Request.Form.ApiKey.HasValue)
                        {
                            apiKey = ctx.Request.Form.ApiKey.Value;

                            logger.DebugFormat("ApiKey found in the form values");
                        }

                        if (!string.IsNullOrEmpty(apiKey))
                        {
                            return UserMapper.GetUserFromApiKey(apiKey, ctx);
                        }

                        return null;
                    });

                StatelessAuthentication.Enable(pipelines, configuration);

                base.RequestStartup(container, pipelines, context);
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Error during request startup: {0}", ex.ToString());
            }
        }

        private void Trace(NancyContext ctx)
        {
            CloudPanelContext db = null;

            try
            {
                StringBuilder queryString = new StringBuilder();

                if (ctx.Parameters.Count > 0)
                {
                    foreach (string key in ctx.Parameters.Keys)
                    {
                        queryString.AppendFormat("{0}: {1}||", key, ctx.Parameters[key].Value);
                    }
                }

                if (ctx.Request.Form.Count > 0)
                {
                    foreach (string key in ctx.Request.Form.Keys)
                    {
                        if (!AuditManager.IsSecret(key))
                        {
                            queryString.AppendFormat("{0}: {1}||", key, ctx.Request.Form[key].Value);
                        }
                    }
                }

                var str = queryString.ToString();

                if (str.EndsWith("||"))
                {
                    str = str.Substring(0, str.Length - 2);
                }

                db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));

                db.AuditTrace.Add(new AuditTrace()
                {
                    TimeStamp = DateTime.Now,
                    IPAddress = ctx.Request.UserHostAddress,
                    Method = ctx.Request.Method,
                    Route = ctx.Request.Path,
                    Username = ctx.CurrentUser == null ? string.Empty : ctx.CurrentUser.FindFirst(ClaimTypes.NameIdentifier).Value,
                    Parameters = str,
                    CompanyCode = !ctx.Parameters.CompanyCode.HasValue ? "" : ctx.Parameters.CompanyCode
                });

                db.SaveChanges();
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Error after pipeline: {0}", ex.ToString());
            }
            finally
            {
                db?.Dispose();
            }
        }

        private void UpdateDb()
        {
            try
            {
                var cfg = new CloudPanel.Database.EntityFramework.Migrations.Configuration();
                System.Data.Entity.Database.SetInitializer(new MigrateDatabaseToLatestVersion<CloudPanelContext, CloudPanel.Database.EntityFramework.Migrations.Configuration>());
                var migrator = new System.Data.Entity.Migrations.DbMigrator(cfg);

                var pendingMigrations = migrator.GetPendingMigrations();

                if (pendingMigrations.Any())
                {
                    var pm = string.Join(", ", pendingMigrations.ToList());

                    logger.InfoFormat("The following migrations were pending: {0}", pm);

                    migrator.Update();
                }
                else
                {
                    logger.InfoFormat("No pending database migrations are required");
                }
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Failed to update the database. Please contact support: {0}", ex.ToString());

                throw;
            }
        }

        private string ReadConnectionStringFromXml()
        {
            try
            {
                //Find the configuration file
                XDocument doc = XDocument.Load(HttpContext.Current.Server.MapPath("~/Config/settings.xml"));

                logger.Debug("Populating settings from config file");

                //Read it in
                var root = from s in doc.Elements("cloudpanel") select s;

                logger.DebugFormat("Loading settings node");
                SettingsModify.Update("SQLCONNSTR", root.Descendants("Settings").Elements("Database").FirstOrDefault().Value);

                return SettingsRetrieve.Read<string>("SQLCONNSTR");
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Error loading connection string: {0}", ex.ToString());
            }

            return null;
        }

        /* Allows us to create a custom resource provider */
        protected override Func<ITypeCatalog, NancyInternalConfiguration> InternalConfiguration
        {
            get
            {
                return NancyInternalConfiguration.WithOverrides(x => x.ResourceAssemblyProvider = typeof(CustomResourceAssemblyProvider));
            }
        }

        private static void LoadDefaults()
        {
            CloudPanelContext db = null;

            try
            {
                logger.DebugFormat("Loading settings node");

                db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR"));
                db.Database.Connection.Open();

                db.cp_Settings.Add(new cp_Settings() { SettingKey = "MIGRATED", SettingValue = "true" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "AD_COMPANYNAME", SettingValue = "Example Hosting" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "AD_HOSTINGOU", SettingValue = @"OU=Hosting,DC=lab,DC=local" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "AD_PRIMARYDC", SettingValue = @"DC01" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "AD_USERNAME", SettingValue = @"LAB\CloudPanelAdmin" });

                string saltKey = CPStaticHelpers.RandomCharacters(64);   //We need a random salt key to use between then database
                string randomPassword = "Password1";
                string encryptedPassword = DataProtection.Encrypt(randomPassword, saltKey);  //The password that matches the username for Active Directory

                db.cp_Settings.Add(new cp_Settings() { SettingKey = "AD_SALTKEY", SettingValue = saltKey });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "AD_PASSWORD", SettingValue = encryptedPassword });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "AD_SUPERADMINS", SettingValue = "Domain Admins" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "AD_BILLINGADMINS", SettingValue = "Domain Admins" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "FEATURES_ISRESELLERSENABLED", SettingValue = "true" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "FEATURES_ISEXCHANGEENABLED", SettingValue = "true" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "FEATURES_ISDOCUMENTATIONENABLED", SettingValue = "true" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "EX_ROLEASSIGNMENT", SettingValue = @"Default Role Assignment Policy" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "EX_ISPFENABLED", SettingValue = @"false" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "EX_VERSION", SettingValue = @"2019" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "EX_WARNINGSIZEPERCENTAGE", SettingValue = @"90" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "EX_CONNECTION", SettingValue = @"Basic" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "EX_SERVER", SettingValue = "127.0.0.1:9781" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "EX_OUNAME", SettingValue = "Exchange" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "EX_GROUPSOU", SettingValue = "Exchange" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "EX_CONTACTSOU", SettingValue = "Exchange" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "EX_ROOMSOU", SettingValue = "Exchange" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "EX_RESOURCEOU", SettingValue = "Exchange" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "EX_GALNAME", SettingValue = "{0} GAL" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "EX_ABPNAME", SettingValue = "{0} ABP" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "EX_OABNAME", SettingValue = "{0} OAL" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "EX_USERSNAME", SettingValue = "{0} - All Users" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "EX_USERSDISPLAYNAME", SettingValue = "All Users" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "EX_CONTACTSNAME", SettingValue = "{0} - All Contacts" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "EX_CONTACTSDISPLAYNAME", SettingValue = "All Contacts" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "EX_ROOMSNAME", SettingValue = "{0} - All Rooms" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "EX_ROOMSDISPLAYNAME", SettingValue = "All Rooms" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "EX_GROUPSNAME", SettingValue = "{0} - All Groups" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "EX_GROUPSDISPLAYNAME", SettingValue = "All Groups" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "CITRIX_APPSOUNAME", SettingValue = "Applications" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "ADV_SAMACCOUNTNAMEFORMAT", SettingValue = "1" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "ADV_ADCNFORMAT", SettingValue = "1" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "ADV_CSRFPREVENTIONENABLED", SettingValue = "true" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "ADV_ALLOWABLEFAILEDLOGINATTEMPTS", SettingValue = "25" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "ADV_FAILEDATTEMPTSTIMEFRAME", SettingValue = "5" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "ADV_IPADDRESSBLOCKDURATION", SettingValue = "720" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "SCHED_AD_GETDISABLEDUSERS", SettingValue = "10" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "SCHED_AD_GETLOCKEDUSERS", SettingValue = "10" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "SCHED_EX_GETMESSAGETRACKINGLOGS", SettingValue = "720" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "SCHED_EX_PROCESSDELAYEDTASKS", SettingValue = "10" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "SCHED_DB_FINDMISSINGDATA", SettingValue = "720" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "SCHED_CW_UPDATECOMPANYADDITIONS", SettingValue = "720" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "SCHED_DB_UPDATEDATABASEHISTORY", SettingValue = "720" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "SCHED_CITRIX_UPDATEDESKTOPGROUPS", SettingValue = "120" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "SCHED_EX_GETMAILBOXSIZES", SettingValue = "720" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "SCHED_EX_GETMAILBOXDATABASESIZES", SettingValue = "720" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "RET_EXMAILBOXARCHIVESIZES", SettingValue = "365" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "RET_EXMAILBOXSIZES", SettingValue = "365" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "RET_EXMAILBOXDATABASESIZES", SettingValue = "360" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "RET_EXMESSAGETRACKINGCOUNTS", SettingValue = "365" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "RET_HISTORYSTATISTICS", SettingValue = "365" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "ADV_SESSIONTIMEOUT", SettingValue = "12" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "SN_MAILPORT", SettingValue = "25" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "SN_PASSWORDEXPIRATION_DAYS", SettingValue = "14" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "PHONEHOME_URL", SettingValue = "http://127.0.0.1:9081/phonehome" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = CloudPanel.Base.Settings.ApplicationSettings.FilesDirectory.VAR_DIR, SettingValue = Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", "Files") });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "ADV_HAVEIBEENPWNED_ENABLED", SettingValue = "true" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "ADV_HAVEIBEENPWNED_URL", SettingValue = "http://127.0.0.1:9381" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "INT_CW_URL", SettingValue = "http://127.0.0.1:9681/v4_6_release/apis/3.0" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "INT_CW_COMPANYID", SettingValue = "cloudpanel" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "INT_CW_PUBLICKEY", SettingValue = "cloudpanel-public" });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "INT_CW_PRIVATEKEY", SettingValue = DataProtection.Encrypt("cloudpanel-private", saltKey) });
                db.cp_Settings.Add(new cp_Settings() { SettingKey = "VERSION", SettingValue = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() });

                db.SaveChanges("SYSTEM");
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Error loading settings: {0}", ex.ToString());
                throw;
            }
            finally
            {
                db?.Dispose();
            }
        }
    }
}
