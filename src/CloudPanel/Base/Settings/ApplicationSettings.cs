namespace CloudPanel.Base.Settings
{
    public static class ApplicationSettings
    {
        public static class FilesDirectory
        {
            public const string VAR_DIR = "FILES_VARDIR";
        }
    }
}
