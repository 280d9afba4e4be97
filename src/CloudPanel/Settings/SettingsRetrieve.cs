using CloudPanel.Base.Security;
using System;
using System.Collections.Concurrent;

namespace CloudPanel.Settings
{
    public static class SettingsRetrieve
    {
        internal static readonly ConcurrentDictionary<string, string> Values = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static T Read<T>(string key)
        {
            string value;
            if (!Values.TryGetValue(key, out value) || string.IsNullOrEmpty(value))
            {
                return default(T);
            }

            return (T)Convert.ChangeType(value, typeof(T));
        }

        public static string ReadDecrypt(string key)
        {
            return DataProtection.Decrypt(Read<string>(key), Read<string>("AD_SALTKEY"));
        }
    }
}
