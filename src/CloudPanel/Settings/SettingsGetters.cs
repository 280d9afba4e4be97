namespace CloudPanel.Settings
{
    public static class SettingsGetters
    {
        public static string ExchangeUri
        {
            get { return string.Format("http://{0}/PowerShell", SettingsRetrieve.Read<string>("EX_SERVER")); }
        }
    }
}
