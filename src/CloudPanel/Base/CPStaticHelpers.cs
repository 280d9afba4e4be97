using System.Security.Cryptography;

namespace CloudPanel.Base
{
    public static class CPStaticHelpers
    {
        private const string Characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        // Letters and digits; no caller asks for special characters.
        public static string RandomCharacters(int length, bool specialCharacters = false)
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
    }
}
