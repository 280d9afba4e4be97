// Report settings: LocalTimeOffsetMinutes counts the minutes from local time to UTC, as JavaScript's getTimezoneOffset does.
using System;

namespace CloudPanel.Modules.Reports
{
    public static class Settings
    {
        public static int LocalTimeOffsetMinutes
        {
            get { return (int)-TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes; }
        }
    }
}
