using CloudPanel.Settings;
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace CloudPanel.Util.Password
{
    // The pwned-passwords range service (k-anonymity): only the first five hex digits of the SHA-1 leave the program.
    public static class HaveIBeenPwned
    {
        private static readonly HttpClient client = new HttpClient();

        public static async Task<int> CheckPassword(string password)
        {
            string hash;
            using (var sha = SHA1.Create())
            {
                hash = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(password)).Select(b => b.ToString("X2")));
            }

            string range = await client.GetStringAsync(SettingsRetrieve.Read<string>("ADV_HAVEIBEENPWNED_URL").TrimEnd('/') + "/range/" + hash.Substring(0, 5)).ConfigureAwait(false);
            var match = range.Split('\n').Select(x => x.Trim().Split(':')).FirstOrDefault(x => x.Length == 2 && x[0].Equals(hash.Substring(5), StringComparison.OrdinalIgnoreCase));
            return match == null ? 0 : int.Parse(match[1]);
        }
    }
}
