using System.Linq;
using System.Security.Cryptography;

namespace CloudPanel.Base
{
    public static class CPStaticHelpers
    {
        private const string Characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        public static string RandomCharacters(int length)
        {
            var bytes = new byte[length];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }

            var chars = new char[length];
            for (int i = 0; i < length; i++)
            {
                chars[i] = Characters[bytes[i] % Characters.Length];
            }

            return new string(chars);
        }

        public static string RandomCharacters(int length, bool specialCharacters)
        {
            string text = RandomCharacters(length);
            return specialCharacters ? new string(text.Select((c, i) => i % 4 == 3 ? "!#$%&*+-=?@^_~"[c % 14] : c).ToArray()) : text;
        }
    }
}
