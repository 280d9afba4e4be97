using CloudPanel.Base.Security;
using CloudPanel.Base.Settings;
using CloudPanel.Database.EntityFramework;
using CloudPanel.Settings;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace CloudPanel.Rollback.FileSaver
{
    // Documents kept on disk per user: <files directory>/<folder>/<SHA-256 of the user>/<file>, their secrets encrypted with the user's key.
    public class FileSaver
    {
        private readonly string connectionString;
        private readonly string directory;

        public FileSaver(string connectionString) : this(connectionString, SettingsRetrieve.Read<string>(ApplicationSettings.FilesDirectory.VAR_DIR))
        {
        }

        public FileSaver(string connectionString, string directory)
        {
            this.connectionString = connectionString;
            this.directory = directory;
        }

        public string GetDirectory(string folder, string user)
        {
            return Path.Combine(directory, folder, SHA256Hash(user));
        }

        public string GetFullFilepath(string folder, string user, string filename)
        {
            return Path.Combine(GetDirectory(folder, user), filename);
        }

        public string GetMimeType(string path)
        {
            return MimeMapping.GetMimeMapping(path);
        }

        public void DeleteFile(dynamic fileId)
        {
            int id = fileId;
            using (CloudPanelContext ctx = new CloudPanelContext(connectionString))
            {
                var file = ctx.Doc_Generic_File.Single(x => x.ID == id);
                File.Delete(GetFullFilepath("CloudPanel-Documents", file.UploadedBy, file.Filename));
                ctx.Doc_Generic_File.Remove(file);
                ctx.SaveChanges();
            }
        }

        public string Encrypt(string text, string user)
        {
            return DataProtection.Encrypt(text, UserKey(user));
        }

        // The plain text as Base64.
        public string Decrypt(string encrypted, string user)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(DataProtection.Decrypt(encrypted, UserKey(user))));
        }

        public static string SHA256Hash(string text)
        {
            using (var sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }

        private static string UserKey(string user)
        {
            return SettingsRetrieve.Read<string>("AD_SALTKEY") + user;
        }
    }
}
