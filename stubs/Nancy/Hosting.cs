// Stand-in for Nancy.Hosting.Aspnet: the ASP.NET IHttpHandler that runs the application's bootstrapper.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace Nancy.Hosting.Aspnet
{
    public class NancyHttpRequestHandler : IHttpHandler
    {
        private static readonly object sync = new object();
        private static DefaultNancyBootstrapper bootstrapper;

        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            var synchronizationContext = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                Write(Bootstrapper().Handle(ToRequest(context.Request)), context.Response);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(synchronizationContext);
            }
        }

        // The one concrete DefaultNancyBootstrapper subclass in the bin folder's assemblies (those that use Nancy), initialised once.
        private static DefaultNancyBootstrapper Bootstrapper()
        {
            lock (sync)
            {
                if (bootstrapper == null)
                {
                    var types = new List<Type>();
                    foreach (var file in Directory.GetFiles(HttpRuntime.BinDirectory, "*.dll"))
                    {
                        try
                        {
                            var assembly = Assembly.Load(AssemblyName.GetAssemblyName(file));
                            if (assembly.GetReferencedAssemblies().Any(x => x.Name == "Nancy"))
                            {
                                types.AddRange(assembly.GetTypes());
                            }
                        }
                        catch (ReflectionTypeLoadException e)
                        {
                            types.AddRange(e.Types.Where(x => x != null));
                        }
                        catch (Exception)
                        {
                        }
                    }
                    var type = types.First(x => x.IsSubclassOf(typeof(DefaultNancyBootstrapper)) && !x.IsAbstract);
                    var instance = (DefaultNancyBootstrapper)Activator.CreateInstance(type);
                    instance.Initialise();
                    bootstrapper = instance;
                }
                return bootstrapper;
            }
        }

        private static Request ToRequest(HttpRequest source)
        {
            var basePath = (HttpRuntime.AppDomainAppVirtualPath ?? string.Empty).TrimEnd('/');
            var path = source.Path.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) ? source.Path.Substring(basePath.Length) : source.Path;
            var request = new Request
            {
                Method = source.HttpMethod,
                Url = new Url { Scheme = source.Url.Scheme, HostName = source.Url.Host, Port = source.Url.Port, BasePath = basePath, Path = path.Length == 0 ? "/" : path },
                Query = Parse(source.Url.Query.TrimStart('?')),
                Headers = new RequestHeaders(source.Headers.AllKeys.ToDictionary(x => x, x => (IEnumerable<string>)source.Headers.GetValues(x))),
                UserHostAddress = source.UserHostAddress
            };
            foreach (var cookie in (source.Headers["Cookie"] ?? string.Empty).Split(';').Select(x => x.Split(new[] { '=' }, 2)).Where(x => x.Length == 2))
            {
                request.Cookies[cookie[0].Trim()] = HttpUtility.UrlDecode(cookie[1].Trim());
            }
            var body = new MemoryStream();
            source.InputStream.CopyTo(body);
            request.Body = body;
            var contentType = source.ContentType ?? string.Empty;
            if (contentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
            {
                request.Form = Parse(Encoding.UTF8.GetString(body.ToArray()));
            }
            else if (contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
            {
                var form = new DynamicDictionary();
                request.Files = Multipart(body.ToArray(), Regex.Match(contentType, "boundary=\"?([^\";]+)").Groups[1].Value, form);
                request.Form = form;
            }
            body.Position = 0;
            return request;
        }

        private static DynamicDictionary Parse(string text)
        {
            var values = new DynamicDictionary();
            foreach (var pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split(new[] { '=' }, 2)))
            {
                Add(values, HttpUtility.UrlDecode(pair[0]), pair.Length == 2 ? HttpUtility.UrlDecode(pair[1]) : string.Empty);
            }
            return values;
        }

        // A repeated name keeps all its values, joined with commas.
        private static void Add(DynamicDictionary values, string name, string value)
        {
            object existing;
            values.Values[name] = values.Values.TryGetValue(name, out existing) ? existing + "," + value : value;
        }

        private static List<HttpFile> Multipart(byte[] data, string boundary, DynamicDictionary form)
        {
            var files = new List<HttpFile>();
            var delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            var headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
            int start = IndexOf(data, delimiter, 0);
            while (start >= 0)
            {
                int partStart = start + delimiter.Length + 2;
                int next = IndexOf(data, delimiter, partStart);
                int headersEnd = IndexOf(data, headerEnd, partStart);
                if (next < 0 || headersEnd < 0 || headersEnd > next)
                {
                    break;
                }
                var headers = Encoding.UTF8.GetString(data, partStart, headersEnd - partStart);
                int bodyStart = headersEnd + 4, bodyLength = Math.Max(0, next - 2 - bodyStart);
                var name = Regex.Match(headers, "\\bname=(?:\"(?<v>[^\"]*)\"|(?<v>[^;\\r\\n]*))", RegexOptions.IgnoreCase).Groups["v"].Value;
                var fileName = Regex.Match(headers, "\\bfilename=(?:\"(?<v>[^\"]*)\"|(?<v>[^;\\r\\n]*))", RegexOptions.IgnoreCase).Groups["v"].Value;
                if (fileName.Length > 0)
                {
                    files.Add(new HttpFile { Name = fileName, Value = new MemoryStream(data, bodyStart, bodyLength, false) });
                }
                else
                {
                    Add(form, name, Encoding.UTF8.GetString(data, bodyStart, bodyLength));
                }
                start = next;
            }
            return files;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }

        private static void Write(Response response, HttpResponse target)
        {
            target.StatusCode = (int)response.StatusCode;
            target.SuppressFormsAuthenticationRedirect = true;
            target.ContentType = response.ContentType;
            foreach (var header in response.Headers)
            {
                target.AppendHeader(header.Key, header.Value);
            }
            foreach (var cookie in response.Cookies)
            {
                target.AppendHeader("Set-Cookie", cookie.ToString());
            }
            response.Contents(target.OutputStream);
        }
    }
}
