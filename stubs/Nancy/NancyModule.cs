// Stand-in for Nancy's NancyModule: route registration, Negotiate, View, ViewBag and the response helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nancy.Bootstrapper;
using Nancy.Extensions;
using Nancy.Responses.Negotiation;
using Nancy.ViewEngines.Razor;
using Newtonsoft.Json;

namespace Nancy
{
    public interface INancyModule
    {
        NancyContext Context { get; set; }

        BeforePipeline Before { get; set; }
    }

    public abstract class NancyModule : INancyModule
    {
        internal readonly List<Route> Routes = new List<Route>();

        protected NancyModule() : this(string.Empty)
        {
        }

        protected NancyModule(string modulePath)
        {
            ModulePath = modulePath;
        }

        public string ModulePath { get; }

        public NancyContext Context { get; set; }

        public Request Request
        {
            get { return Context.Request; }
        }

        public IResponseFormatter Response
        {
            get { return new ResponseFormatter(Context); }
        }

        public Negotiator Negotiate
        {
            get { return new Negotiator(this); }
        }

        public ViewRenderer View
        {
            get { return new ViewRenderer(this); }
        }

        public dynamic ViewBag { get; } = new DynamicDictionary();

        public BeforePipeline Before { get; set; } = new BeforePipeline();

        public AfterPipeline After { get; set; } = new AfterPipeline();

        public void Get(string path, Func<dynamic, object> action, Func<NancyContext, bool> condition = null) { Add("GET", path, condition, (p, t) => action(p)); }
        public void Post(string path, Func<dynamic, object> action, Func<NancyContext, bool> condition = null) { Add("POST", path, condition, (p, t) => action(p)); }
        public void Post(string path, Func<dynamic, Task<object>> action, Func<NancyContext, bool> condition = null) { Add("POST", path, condition, (p, t) => action(p)); }
        public void Put(string path, Func<dynamic, object> action, Func<NancyContext, bool> condition = null) { Add("PUT", path, condition, (p, t) => action(p)); }
        public void Put(string path, Func<dynamic, Task<object>> action, Func<NancyContext, bool> condition = null) { Add("PUT", path, condition, (p, t) => action(p)); }
        public void Put(string path, Func<dynamic, CancellationToken, Task<object>> action, Func<NancyContext, bool> condition = null) { Add("PUT", path, condition, (p, t) => action(p, t)); }
        public void Delete(string path, Func<dynamic, object> action, Func<NancyContext, bool> condition = null) { Add("DELETE", path, condition, (p, t) => action(p)); }

        private void Add(string method, string path, Func<NancyContext, bool> condition, Func<object, CancellationToken, object> action)
        {
            Routes.Add(new Route { Method = method, Path = ModulePath.TrimEnd('/') + "/" + path.TrimStart('/'), Condition = condition, Action = action });
        }
    }

    internal class Route
    {
        public string Method;
        public string Path;
        public Func<NancyContext, bool> Condition;
        public Func<object, CancellationToken, object> Action;
    }

    public class ViewRenderer
    {
        private readonly NancyModule module;

        public ViewRenderer(NancyModule module)
        {
            this.module = module;
        }

        public Response this[string viewName]
        {
            get { return Views.Render(module, viewName, null); }
        }
    }

    public interface IResponseFormatter
    {
        NancyContext Context { get; }
    }

    internal class ResponseFormatter : IResponseFormatter
    {
        public ResponseFormatter(NancyContext context)
        {
            Context = context;
        }

        public NancyContext Context { get; }
    }

    public static class FormatterExtensions
    {
        public static Response AsJson(this IResponseFormatter formatter, object model, HttpStatusCode statusCode = HttpStatusCode.OK)
        {
            return Views.Json(model).WithStatusCode(statusCode);
        }

        public static Response AsRedirect(this IResponseFormatter formatter, string location, RedirectResponse.RedirectType type = RedirectResponse.RedirectType.SeeOther)
        {
            return new RedirectResponse(formatter.Context.ToFullPath(location), type);
        }

        public static Response AsFile(this IResponseFormatter formatter, string filePath, string contentType, bool download = false)
        {
            if (!File.Exists(filePath))
            {
                return HttpStatusCode.NotFound;
            }
            return new Response { ContentType = contentType, Contents = stream => { using (var file = File.OpenRead(filePath)) file.CopyTo(stream); } }
                .WithHeader("Content-Disposition", (download ? "attachment" : "inline") + "; filename=\"" + Path.GetFileName(filePath) + "\"");
        }

        public static Response FromByteArray(this IResponseFormatter formatter, byte[] body, string contentType = null)
        {
            return Response.Bytes(body, contentType ?? "application/octet-stream");
        }
    }

    public class RedirectResponse : Response
    {
        public RedirectResponse(string location, RedirectType type = RedirectType.SeeOther)
        {
            StatusCode = type == RedirectType.Temporary ? HttpStatusCode.TemporaryRedirect : HttpStatusCode.SeeOther;
            Headers["Location"] = location;
        }

        public enum RedirectType
        {
            Temporary,
            SeeOther
        }
    }

    internal static class Views
    {
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };

        public static Response Json(object model)
        {
            return Response.Text(JsonConvert.SerializeObject(model, settings), "application/json; charset=utf-8");
        }

        // Views/<name>, adding ".cshtml"; each path part matches case-insensitively, as view names differ in case ("Error/500", "error/500").
        public static Response Render(NancyModule module, string name, object model)
        {
            var path = module.Context.RootPath;
            var relative = "Views/" + (name.EndsWith(".cshtml", StringComparison.OrdinalIgnoreCase) ? name : name + ".cshtml");
            foreach (var part in relative.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var exact = Path.Combine(path, part);
                path = File.Exists(exact) || Directory.Exists(exact) ? exact : !Directory.Exists(path) ? null
                    : Directory.EnumerateFileSystemEntries(path).FirstOrDefault(x => string.Equals(Path.GetFileName(x), part, StringComparison.OrdinalIgnoreCase));
                if (path == null)
                {
                    break;
                }
            }
            if (path == null || !File.Exists(path))
            {
                throw new InvalidOperationException("View '" + name + "' was not found in Views");
            }
            return Response.Text(RazorViewRenderer.Render(path, model, module.ViewBag), "text/html; charset=utf-8");
        }
    }
}

namespace Nancy.Responses.Negotiation
{
    public class Negotiator
    {
        internal readonly NancyModule Module;
        internal readonly List<string> AllowedRanges = new List<string>();
        internal object Model;
        internal string ViewName;
        internal HttpStatusCode StatusCode = HttpStatusCode.OK;

        public Negotiator(NancyModule module)
        {
            Module = module;
        }

        public Negotiator WithModel(object model)
        {
            Model = model;
            return this;
        }

        public Negotiator WithView(string viewName)
        {
            ViewName = viewName;
            return this;
        }

        public Negotiator WithStatusCode(HttpStatusCode statusCode)
        {
            StatusCode = statusCode;
            return this;
        }

        public Negotiator WithAllowedMediaRange(string mediaRange)
        {
            AllowedRanges.Add(mediaRange);
            return this;
        }

        // The view when text/html is listed with a q at least that of application/json (or is the only allowed range), else JSON.
        internal Response ToResponse()
        {
            var accept = Module.Context.Request.Headers.Accept.ToList();
            if (accept.Count == 0)
            {
                accept.Add(Tuple.Create("*/*", 1m));
            }
            decimal html = Quality(accept, "text/html"), json = Quality(accept, "application/json");
            bool htmlAllowed = html > 0 && Allowed("text/html"), jsonAllowed = json > 0 && Allowed("application/json");
            Response response;
            if (htmlAllowed && ViewName != null && (!jsonAllowed || accept.Any(x => x.Item1.Equals("text/html", StringComparison.OrdinalIgnoreCase) && x.Item2 >= json)))
            {
                response = Views.Render(Module, ViewName, Model);
            }
            else if (jsonAllowed)
            {
                response = Views.Json(Model);
            }
            else
            {
                return HttpStatusCode.NotAcceptable;
            }
            return response.WithStatusCode(StatusCode);
        }

        private bool Allowed(string mediaType)
        {
            return AllowedRanges.Count == 0 || AllowedRanges.Any(x => Matches(x, mediaType));
        }

        private static decimal Quality(IEnumerable<Tuple<string, decimal>> accept, string mediaType)
        {
            return accept.Where(x => Matches(x.Item1, mediaType)).Select(x => x.Item2).DefaultIfEmpty(0m).Max();
        }

        private static bool Matches(string range, string mediaType)
        {
            var type = mediaType.Split('/');
            var parts = range.Split(';')[0].Trim().Split('/');
            return parts.Length == 2 && (parts[0] == "*" || parts[0].Equals(type[0], StringComparison.OrdinalIgnoreCase))
                && (parts[1] == "*" || parts[1].Equals(type[1], StringComparison.OrdinalIgnoreCase));
        }
    }
}
