// Stand-in for Nancy's HTTP types: Request, Url, RequestHeaders, HttpFile, Response, NancyContext and cookies.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Web;
using Nancy.Cookies;
using Nancy.Session;

namespace Nancy
{
    public enum HttpStatusCode
    {
        OK = 200,
        SeeOther = 303,
        TemporaryRedirect = 307,
        BadRequest = 400,
        Unauthorized = 401,
        Forbidden = 403,
        NotFound = 404,
        MethodNotAllowed = 405,
        NotAcceptable = 406,
        InternalServerError = 500
    }

    public class Url
    {
        public string Scheme { get; set; } = "http";

        public string HostName { get; set; } = "localhost";

        public int Port { get; set; } = 80;

        public string BasePath { get; set; } = string.Empty;

        public string Path { get; set; } = "/";

        public string SiteBase
        {
            get
            {
                bool defaultPort = (Scheme == "http" && Port == 80) || (Scheme == "https" && Port == 443);
                return Scheme + "://" + HostName + (defaultPort ? string.Empty : ":" + Port);
            }
        }
    }

    public class HttpFile
    {
        public string Name { get; set; }

        public Stream Value { get; set; }
    }

    public class RequestHeaders
    {
        private readonly Dictionary<string, IEnumerable<string>> headers;

        public RequestHeaders(IDictionary<string, IEnumerable<string>> headers)
        {
            this.headers = new Dictionary<string, IEnumerable<string>>(headers ?? new Dictionary<string, IEnumerable<string>>(), StringComparer.OrdinalIgnoreCase);
        }

        public IEnumerable<string> this[string name]
        {
            get
            {
                IEnumerable<string> values;
                return headers.TryGetValue(name, out values) ? values : Enumerable.Empty<string>();
            }
        }

        public IEnumerable<Tuple<string, decimal>> Accept
        {
            get { return Weighted("Accept"); }
        }

        public IEnumerable<Tuple<string, decimal>> AcceptLanguage
        {
            get { return Weighted("Accept-Language"); }
        }

        public string ContentType
        {
            get { return this["Content-Type"].FirstOrDefault(); }
        }

        private IEnumerable<Tuple<string, decimal>> Weighted(string name)
        {
            return this[name].SelectMany(x => x.Split(',')).Select(part =>
            {
                var pieces = part.Split(';');
                decimal quality = 1m;
                foreach (var parameter in pieces.Skip(1).Select(x => x.Split('=')).Where(x => x.Length == 2 && x[0].Trim() == "q"))
                {
                    decimal.TryParse(parameter[1].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out quality);
                }
                return Tuple.Create(pieces[0].Trim(), quality);
            }).Where(x => x.Item1.Length > 0).OrderByDescending(x => x.Item2).ToList();
        }
    }

    public class Request
    {
        public Request()
        {
            Session = new Session.Session();
        }

        public string Method { get; set; } = "GET";

        public Url Url { get; set; } = new Url();

        public string Path
        {
            get { return Url.Path; }
        }

        public dynamic Query { get; set; } = new DynamicDictionary();

        public dynamic Form { get; set; } = new DynamicDictionary();

        public IEnumerable<HttpFile> Files { get; set; } = new List<HttpFile>();

        public IDictionary<string, string> Cookies { get; } = new Dictionary<string, string>();

        public RequestHeaders Headers { get; set; } = new RequestHeaders(null);

        public Stream Body { get; set; } = new MemoryStream();

        public string UserHostAddress { get; set; }

        public ISession Session { get; set; }
    }

    public class Response
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;

        public string ContentType { get; set; } = "text/html";

        public IDictionary<string, string> Headers { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public IList<INancyCookie> Cookies { get; } = new List<INancyCookie>();

        public Action<Stream> Contents { get; set; } = stream => { };

        public static implicit operator Response(string contents)
        {
            return contents == null ? null : Text(contents, "text/html; charset=utf-8");
        }

        public static implicit operator Response(HttpStatusCode statusCode)
        {
            return new Response { StatusCode = statusCode };
        }

        internal static Response Text(string text, string contentType)
        {
            return Bytes(Encoding.UTF8.GetBytes(text ?? string.Empty), contentType);
        }

        // Mono's ASP.NET output stream refuses a write of no bytes.
        internal static Response Bytes(byte[] bytes, string contentType)
        {
            return new Response { ContentType = contentType, Contents = stream => { if (bytes.Length > 0) stream.Write(bytes, 0, bytes.Length); } };
        }
    }

    public static class ResponseExtensions
    {
        public static Response WithHeader(this Response response, string header, string value)
        {
            response.Headers[header] = value;
            return response;
        }

        public static Response WithStatusCode(this Response response, HttpStatusCode statusCode)
        {
            response.StatusCode = statusCode;
            return response;
        }

        public static Response WithCookie(this Response response, INancyCookie cookie)
        {
            response.Cookies.Add(cookie);
            return response;
        }
    }

    public class NancyContext
    {
        internal string RootPath;

        public Request Request { get; set; }

        public Response Response { get; set; }

        public ClaimsPrincipal CurrentUser { get; set; }

        public dynamic Parameters { get; set; }

        public CultureInfo Culture { get; set; } = CultureInfo.CurrentCulture;
    }
}

namespace Nancy.Extensions
{
    public static class ContextExtensions
    {
        public static string ToFullPath(this NancyContext context, string path)
        {
            return path != null && path.StartsWith("~/") ? context.Request.Url.BasePath + path.Substring(1) : path;
        }
    }
}

namespace Nancy.Cookies
{
    public interface INancyCookie
    {
        string Name { get; }

        string Value { get; }

        string Path { get; set; }

        bool HttpOnly { get; set; }
    }

    public class NancyCookie : INancyCookie
    {
        public NancyCookie(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }

        public string Path { get; set; }

        public bool HttpOnly { get; set; }

        public override string ToString()
        {
            var cookie = new StringBuilder(HttpUtility.UrlEncode(Name) + "=" + HttpUtility.UrlEncode(Value));
            if (Path != null)
            {
                cookie.Append("; path=" + Path);
            }
            if (HttpOnly)
            {
                cookie.Append("; HttpOnly");
            }
            return cookie.ToString();
        }
    }
}
