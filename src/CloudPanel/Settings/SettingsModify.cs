namespace CloudPanel.Settings
{
    public static class SettingsModify
    {
        public static void Add(string key, string value)
        {
            SettingsRetrieve.Values.TryAdd(key, value);
        }

        public static void Update(string key, string value)
        {
            SettingsRetrieve.Values[key] = value;
        }
    }
}
