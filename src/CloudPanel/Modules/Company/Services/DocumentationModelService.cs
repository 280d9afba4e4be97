using CloudPanel.Base;
using CloudPanel.Base.Models.Database;
using CloudPanel.Base.Security;
using CloudPanel.Database.EntityFramework;
using CloudPanel.Rollback.FileSaver;
using CloudPanel.Settings;
using Nancy;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CloudPanel.Modules.Company.Services
{
    // Company documentation: passwords (each with its own key), files, tutorials, product keys and SSL certificates (with the user's key).
    public class DocumentationModelService
    {
        private const string PasswordLog = "Documentation-Passwords";

        public async Task PasswordInsert(string connectionString, string companyCode, string name, string password, string secrecy, string user, int categoryId, string reference)
        {
            using (CloudPanelContext ctx = new CloudPanelContext(connectionString))
            {
                var pw = new doc_password { CompanyId = ctx.Companies.Single(x => x.CompanyCode == companyCode).CompanyId };
                ctx.Doc_Password.Add(pw);
                Fill(pw, name, password, secrecy, categoryId, reference);
                await ctx.SaveChangesAsync();
                ctx.Audit_Log_Detailed.Add(new audit_log_detailed { Type = PasswordLog, ForeignKey = pw.PasswordId, TimeStamp = DateTime.Now, User = user, Message = $"Created password {name}" });
                await ctx.SaveChangesAsync();
            }
        }

        public async Task PasswordUpdate(string connectionString, dynamic passwordId, string name, string password, string secrecy, string user, int categoryId, string reference)
        {
            int id = passwordId;
            using (CloudPanelContext ctx = new CloudPanelContext(connectionString))
            {
                var pw = ctx.Doc_Password.Single(x => x.PasswordId == id);
                var changed = new List<string>();
                if (pw.Description != name) changed.Add("name");
                if (DataProtection.Decrypt(pw.Password, pw.Key) != password) changed.Add("password");
                if (pw.Secrecy != secrecy) changed.Add("secrecy");
                if (pw.CategoryId != categoryId) changed.Add("category");
                if (pw.Notes != reference) changed.Add("reference");
                Fill(pw, name, changed.Contains("password") ? password : null, secrecy, categoryId, reference);
                ctx.Audit_Log_Detailed.Add(new audit_log_detailed { Type = PasswordLog, ForeignKey = id, TimeStamp = DateTime.Now, User = user, Message = $"Updated password {name}: " + (changed.Count == 0 ? "no changes" : string.Join(", ", changed)) });
                await ctx.SaveChangesAsync();
            }
        }

        public void PasswordDelete(string connectionString, dynamic passwordId)
        {
            int id = passwordId;
            using (CloudPanelContext ctx = new CloudPanelContext(connectionString))
            {
                ctx.Doc_Password.Remove(ctx.Doc_Password.Single(x => x.PasswordId == id));
                ctx.SaveChanges();
            }
        }

        // The plain text as Base64: a password with the key kept beside it, anything else with the user's key.
        public string Decrypt(string encrypted, string user)
        {
            using (CloudPanelContext ctx = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR")))
            {
                string key = ctx.Doc_Password.Where(x => x.Password == encrypted).Select(x => x.Key).FirstOrDefault();
                return key == null ? new FileSaver(null).Decrypt(encrypted, user) : Convert.ToBase64String(Encoding.UTF8.GetBytes(DataProtection.Decrypt(encrypted, key)));
            }
        }

        // A new document (fileId null), or new name and, with a file, a new version of document fileId.
        public void SaveFile(string directory, string connectionString, string user, string name, HttpFile file, dynamic fileId)
        {
            var saver = new FileSaver(connectionString, directory);
            using (CloudPanelContext ctx = new CloudPanelContext(connectionString))
            {
                doc_generic_file doc;
                if (fileId == null)
                {
                    doc = ctx.Doc_Generic_File.Add(new doc_generic_file());
                }
                else
                {
                    int id = fileId;
                    doc = ctx.Doc_Generic_File.Single(x => x.ID == id);
                }

                doc.Name = name;
                if (file != null)
                {
                    if (doc.Filename != null)
                    {
                        File.Delete(saver.GetFullFilepath("CloudPanel-Documents", doc.UploadedBy, doc.Filename));
                    }

                    doc.Version++;
                    doc.Filename = Guid.NewGuid().ToString("N").Substring(0, 8) + "_" + Path.GetFileName(file.Name);
                    doc.Uploaded = DateTime.Now;
                    doc.UploadedBy = user;
                    Write(saver.GetDirectory("CloudPanel-Documents", user), doc.Filename, file);
                }

                ctx.SaveChanges();
            }
        }

        public doc_tutorial GetTutorial(string title)
        {
            using (CloudPanelContext ctx = new CloudPanelContext(SettingsRetrieve.Read<string>("SQLCONNSTR")))
            {
                return ctx.Doc_Tutorial.FirstOrDefault(x => x.Title == title);
            }
        }

        public GenericMarkdown GetTutorialMarkdown(string title)
        {
            string text = File.ReadAllText(GetTutorial(title).FilePath);
            var match = Regex.Match(text, @"^---\n(.*?)---\n\n?", RegexOptions.Singleline);
            return new GenericMarkdown
            {
                FrontMatter = match.Groups[1].Value.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split(new[] { ": " }, 2, StringSplitOptions.None))
                    .ToDictionary(x => x[0], x => x.Length < 2 ? "" : x[1].StartsWith("\"") ? JsonConvert.DeserializeObject<string>(x[1]) : x[1]),
                Markdown = text.Substring(match.Length),
                Html = new DocumentationService().RenderHtml(text)
            };
        }

        public void ProductKeyInsert(string connectionString, string product, string key, string expiry, string user, int categoryId, string reference)
        {
            using (CloudPanelContext ctx = new CloudPanelContext(connectionString))
            {
                ctx.Doc_Product_Key.Add(new doc_product_key { Product = product, Key = new FileSaver(connectionString).Encrypt(key, user), Expiry = Date(expiry), CategoryId = categoryId, Reference = reference });
                ctx.SaveChanges();
            }
        }

        public void ProductKeyUpdate(string connectionString, dynamic keyId, string product, string key, string expiry, string user, int categoryId, string reference)
        {
            int id = keyId;
            using (CloudPanelContext ctx = new CloudPanelContext(connectionString))
            {
                var pk = ctx.Doc_Product_Key.Single(x => x.ID == id);
                pk.Product = product;
                pk.Key = new FileSaver(connectionString).Encrypt(key, user);
                pk.Expiry = Date(expiry);
                pk.CategoryId = categoryId;
                pk.Reference = reference;
                ctx.SaveChanges();
            }
        }

        public void ProductKeyDelete(string connectionString, dynamic keyId)
        {
            int id = keyId;
            using (CloudPanelContext ctx = new CloudPanelContext(connectionString))
            {
                ctx.Doc_Product_Key.Remove(ctx.Doc_Product_Key.Single(x => x.ID == id));
                ctx.SaveChanges();
            }
        }

        public void SSLCertificateInsert(string connectionString, string directory, string product, HttpFile file, string expiry, string user, int categoryId, string reference)
        {
            using (CloudPanelContext ctx = new CloudPanelContext(connectionString))
            {
                var cert = ctx.Doc_SSL_Certificate.Add(new doc_ssl_certificate());
                Fill(cert, new FileSaver(connectionString, directory), product, file, expiry, user, categoryId, reference);
                ctx.SaveChanges();
            }
        }

        public void SSLCertificateUpdate(string connectionString, string directory, dynamic certificateId, string product, HttpFile file, string expiry, string user, int categoryId, string reference)
        {
            int id = certificateId;
            using (CloudPanelContext ctx = new CloudPanelContext(connectionString))
            {
                Fill(ctx.Doc_SSL_Certificate.Single(x => x.ID == id), new FileSaver(connectionString, directory), product, file, expiry, user, categoryId, reference);
                ctx.SaveChanges();
            }
        }

        public void SSLCertificateDelete(string connectionString, dynamic certificateId)
        {
            int id = certificateId;
            using (CloudPanelContext ctx = new CloudPanelContext(connectionString))
            {
                ctx.Doc_SSL_Certificate.Remove(ctx.Doc_SSL_Certificate.Single(x => x.ID == id));
                ctx.SaveChanges();
            }
        }

        private static void Fill(doc_password pw, string name, string password, string secrecy, int categoryId, string reference)
        {
            pw.Description = name;
            pw.Secrecy = secrecy;
            pw.CategoryId = categoryId;
            pw.Notes = reference;
            if (password != null)
            {
                pw.Key = CPStaticHelpers.RandomCharacters(128, false);
                pw.Password = DataProtection.Encrypt(password, pw.Key);
                pw.LastPasswordChange = DateTime.Now;
            }
        }

        // The upload is kept in the user's SSL folder; a PEM file gives its first certificate, the whole chain and the private key.
        private static void Fill(doc_ssl_certificate cert, FileSaver saver, string product, HttpFile file, string expiry, string user, int categoryId, string reference)
        {
            cert.Product = product;
            cert.Expiry = Date(expiry);
            cert.CategoryId = categoryId;
            cert.Reference = reference;
            if (file == null)
            {
                return;
            }

            byte[] data = Write(saver.GetDirectory("CloudPanel-Documents", user) + "/SSL/", Path.GetFileName(file.Name), file);
            string text = Encoding.UTF8.GetString(data);
            var chain = Regex.Matches(text, "-----BEGIN CERTIFICATE-----.+?-----END CERTIFICATE-----", RegexOptions.Singleline).Cast<Match>().Select(x => x.Value).ToList();
            string single = chain.Count > 0 ? chain[0] : Convert.ToBase64String(data);
            cert.CertificateType = chain.Count > 0 ? "PEM" : Path.GetExtension(file.Name).TrimStart('.').ToUpperInvariant();
            cert.CertificateBinary = saver.Encrypt(single, user);
            cert.CertificateFullBinary = saver.Encrypt(chain.Count > 0 ? string.Join("\n", chain) : single, user);
            cert.KeyBinary = saver.Encrypt(Regex.Match(text, "-----BEGIN [A-Z ]*PRIVATE KEY-----.+?-----END [A-Z ]*PRIVATE KEY-----", RegexOptions.Singleline).Value, user);
            cert.CertificatePassword = saver.Encrypt(string.Empty, user);
            cert.KeyFileName = file.Name;
        }

        private static byte[] Write(string directory, string filename, HttpFile file)
        {
            Directory.CreateDirectory(directory);
            var data = new MemoryStream();
            file.Value.CopyTo(data);
            File.WriteAllBytes(Path.Combine(directory, filename), data.ToArray());
            return data.ToArray();
        }

        private static DateTime Date(string value)
        {
            return DateTime.Parse(value, CultureInfo.InvariantCulture);
        }
    }
}
