using CloudPanel.Base.Models.Database;
using CloudPanel.Database.EntityFramework;
using CloudPanel.Settings;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CloudPanel.Modules
{
    public static class BrandingModule
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(BrandingModule));

        public static List<Branding> Brandings { get; private set; } = new List<Branding>();

        public static void LoadAllBrandings()
        {
            try
            {
                using (var db = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR")))
                {
                    Brandings = db.Branding.ToList();
                }

                logger.DebugFormat("Loaded {0} brandings", Brandings.Count);
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Error loading brandings: {0}", ex.ToString());
            }
        }
    }
}
