// Stand-in for Nancy's security parts: RequiresClaims, CSRF cookie, forms and stateless sign-in, cryptography, cookie sessions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Nancy.Bootstrapper;
using Nancy.Cookies;
using Nancy.Cryptography;
using Newtonsoft.Json;

namespace Nancy.Security
{
    // In a module constructor these add a module Before hook; inside a running route they check at once and end the route.
    public static class ModuleSecurity
    {
        public static void RequiresClaims(this INancyModule module, params Predicate<Claim>[] requiredClaims)
        {
            Require(module, context => !IsAuthenticated(context.CurrentUser) ? HttpStatusCode.Unauthorized
                : requiredClaims.All(x => context.CurrentUser.Claims.Any(c => x(c))) ? null : (Response)HttpStatusCode.Forbidden);
        }

        private static void Require(INancyModule module, Func<NancyContext, Response> check)
        {
            if (module.Context == null)
            {
                module.Before += check;
                return;
            }
            var response = check(module.Context);
            if (response != null)
            {
                throw new RouteExecutionEarlyExitException(response);
            }
        }

        private static bool IsAuthenticated(ClaimsPrincipal user)
        {
            return user != null && user.Identity != null && user.Identity.IsAuthenticated;
        }
    }

    public static class Csrf
    {
        public static void Enable(IPipelines pipelines)
        {
            pipelines.AfterRequest += context =>
            {
                if (!context.Request.Cookies.ContainsKey("NCSRF"))
                {
                    context.Response.WithCookie(new NancyCookie("NCSRF", Guid.NewGuid().ToString("N")) { HttpOnly = true, Path = "/" });
                }
            };
        }
    }
}

namespace Nancy.Authentication.Forms
{
    public interface IUserMapper
    {
        ClaimsPrincipal GetUserFromIdentifier(Guid identifier, NancyContext context);
    }

    public class FormsAuthenticationConfiguration
    {
        public CryptographyConfiguration CryptographyConfiguration { get; set; }

        public string RedirectUrl { get; set; }

        public IUserMapper UserMapper { get; set; }
    }

    // The "_ncfa" cookie: Base64 HMAC followed by the encrypted user identifier.
    public static class FormsAuthentication
    {
        public static void Enable(IPipelines pipelines, FormsAuthenticationConfiguration configuration)
        {
            pipelines.BeforeRequest += context =>
            {
                string cookie;
                Guid identifier;
                if (context.Request.Cookies.TryGetValue("_ncfa", out cookie) && Guid.TryParse(configuration.CryptographyConfiguration.Open(cookie), out identifier))
                {
                    context.CurrentUser = configuration.UserMapper.GetUserFromIdentifier(identifier, context);
                }
                return null;
            };
        }
    }
}

namespace Nancy.Authentication.Stateless
{
    public class StatelessAuthenticationConfiguration
    {
        public StatelessAuthenticationConfiguration(Func<NancyContext, ClaimsPrincipal> getUserIdentity)
        {
            GetUserIdentity = getUserIdentity;
        }

        public Func<NancyContext, ClaimsPrincipal> GetUserIdentity { get; }
    }

    public static class StatelessAuthentication
    {
        public static void Enable(IPipelines pipelines, StatelessAuthenticationConfiguration configuration)
        {
            pipelines.BeforeRequest += context =>
            {
                context.CurrentUser = configuration.GetUserIdentity(context) ?? context.CurrentUser;
                return null;
            };
        }
    }
}

namespace Nancy.Cryptography
{
    public interface IKeyGenerator
    {
        byte[] GetBytes(int count);
    }

    public interface IEncryptionProvider
    {
        string Encrypt(string data);

        string Decrypt(string data);
    }

    public interface IHmacProvider
    {
        byte[] GenerateHmac(string data);
    }

    public class CryptographyConfiguration
    {
        public CryptographyConfiguration(IEncryptionProvider encryptionProvider, IHmacProvider hmacProvider)
        {
            EncryptionProvider = encryptionProvider;
            HmacProvider = hmacProvider;
        }

        public IEncryptionProvider EncryptionProvider { get; }

        public IHmacProvider HmacProvider { get; }

        internal string Seal(string value)
        {
            var encrypted = EncryptionProvider.Encrypt(value);
            return Convert.ToBase64String(HmacProvider.GenerateHmac(encrypted)) + encrypted;
        }

        // The decrypted value, or null when the HMAC does not match.
        internal string Open(string value)
        {
            int length = Convert.ToBase64String(HmacProvider.GenerateHmac(string.Empty)).Length;
            if (value == null || value.Length <= length)
            {
                return null;
            }
            var encrypted = value.Substring(length);
            return value.Substring(0, length) == Convert.ToBase64String(HmacProvider.GenerateHmac(encrypted)) ? EncryptionProvider.Decrypt(encrypted) : null;
        }
    }

    public class PassphraseKeyGenerator : IKeyGenerator
    {
        private readonly string passphrase;
        private readonly byte[] salt;
        private readonly int iterations;

        public PassphraseKeyGenerator(string passphrase, byte[] salt, int iterations)
        {
            this.passphrase = passphrase;
            this.salt = salt;
            this.iterations = iterations;
        }

        public byte[] GetBytes(int count)
        {
            using (var generator = new Rfc2898DeriveBytes(passphrase, salt, iterations))
            {
                return generator.GetBytes(count);
            }
        }
    }

    public class AesEncryptionProvider : IEncryptionProvider
    {
        private readonly byte[] key;
        private readonly byte[] iv;

        public AesEncryptionProvider(IKeyGenerator keyGenerator)
        {
            key = keyGenerator.GetBytes(32);
            iv = keyGenerator.GetBytes(16);
        }

        public string Encrypt(string data)
        {
            using (var aes = Aes.Create())
            using (var encryptor = aes.CreateEncryptor(key, iv))
            {
                var bytes = Encoding.UTF8.GetBytes(data);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        public string Decrypt(string data)
        {
            try
            {
                using (var aes = Aes.Create())
                using (var decryptor = aes.CreateDecryptor(key, iv))
                {
                    var bytes = Convert.FromBase64String(data);
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bytes, 0, bytes.Length));
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }

    public class DefaultHmacProvider : IHmacProvider
    {
        private readonly byte[] key;

        public DefaultHmacProvider(IKeyGenerator keyGenerator)
        {
            key = keyGenerator.GetBytes(64);
        }

        public byte[] GenerateHmac(string data)
        {
            using (var hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
            }
        }
    }
}

namespace Nancy.Session
{
    public interface ISession
    {
        object this[string key] { get; set; }
    }

    public class Session : ISession
    {
        internal readonly Dictionary<string, object> Values;
        internal bool HasChanged;

        public Session() : this(new Dictionary<string, object>())
        {
        }

        internal Session(Dictionary<string, object> values)
        {
            Values = values;
        }

        public object this[string key]
        {
            get
            {
                object value;
                return Values.TryGetValue(key, out value) ? value : null;
            }
            set
            {
                Values[key] = value;
                HasChanged = true;
            }
        }
    }

    // The "_nc" cookie: the session values as JSON, encrypted and signed like the forms cookie.
    public static class CookieBasedSessions
    {
        public static void Enable(IPipelines pipelines, CryptographyConfiguration cryptographyConfiguration)
        {
            pipelines.BeforeRequest += context =>
            {
                string cookie;
                var data = context.Request.Cookies.TryGetValue("_nc", out cookie) ? cryptographyConfiguration.Open(cookie) : null;
                context.Request.Session = new Session(string.IsNullOrEmpty(data) ? new Dictionary<string, object>() : JsonConvert.DeserializeObject<Dictionary<string, object>>(data));
                return null;
            };
            pipelines.AfterRequest += context =>
            {
                var session = context.Request.Session as Session;
                if (session != null && session.HasChanged)
                {
                    context.Response.WithCookie(new NancyCookie("_nc", cryptographyConfiguration.Seal(JsonConvert.SerializeObject(session.Values))) { HttpOnly = true, Path = "/" });
                }
            };
        }
    }
}
