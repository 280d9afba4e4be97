using CloudPanel.Settings;
using log4net;

namespace CloudPanel.Code
{
    public static class Licensing
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(Licensing));

        public static void ReadLicenses()
        {
            if (string.IsNullOrEmpty(SettingsRetrieve.Read<string>("LICENSE_KEY")))
            {
                logger.Warn("No licence key is installed");
            }
        }
    }
}
