namespace CloudPanel.Modules
{
    public static class LocalizationModule
    {
        public static readonly string[] ValidLanguages = { "en-US" };
    }
}
