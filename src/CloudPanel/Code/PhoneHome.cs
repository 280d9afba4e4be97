using CloudPanel.Settings;
using log4net;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace CloudPanel.Code
{
    public static class PhoneHome
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(PhoneHome));

        public static void Call()
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var content = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        { "company", SettingsRetrieve.Read<string>("AD_COMPANYNAME") },
                        { "version", SettingsRetrieve.Read<string>("VERSION") },
                        { "key", SettingsRetrieve.Read<string>("LICENSE_KEY") ?? string.Empty }
                    });
                    var response = client.PostAsync(SettingsRetrieve.Read<string>("PHONEHOME_URL"), content).Result;
                    logger.InfoFormat("Licence server answered {0}", (int)response.StatusCode);
                }
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Error calling the licence server: {0}", ex.ToString());
            }
        }
    }
}
