// Stand-in for Nancy's bootstrapper and engine: life cycle, module discovery, routing, pipelines and error handling.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Nancy.Bootstrapper;
using Nancy.Configuration;
using Nancy.Responses.Negotiation;
using Nancy.TinyIoc;
using Nancy.ViewEngines;

namespace Nancy
{
    public interface IRootPathProvider
    {
        string GetRootPath();
    }

    public abstract class DefaultNancyBootstrapper
    {
        private static readonly ConcurrentDictionary<string, RoutePattern> patterns = new ConcurrentDictionary<string, RoutePattern>();
        private readonly Pipelines pipelines = new Pipelines();
        private readonly NancyEnvironment environment = new NancyEnvironment();
        private IRootPathProvider rootPathProvider;
        private List<Type> moduleTypes;

        protected TinyIoCContainer ApplicationContainer { get; private set; }

        protected abstract IRootPathProvider RootPathProvider { get; }

        protected virtual Func<ITypeCatalog, NancyInternalConfiguration> InternalConfiguration
        {
            get { return NancyInternalConfiguration.WithOverrides(x => { }); }
        }

        public virtual void Configure(INancyEnvironment environment)
        {
        }

        protected virtual void ConfigureApplicationContainer(TinyIoCContainer container)
        {
        }

        protected virtual void ConfigureRequestContainer(TinyIoCContainer container, NancyContext context)
        {
        }

        protected virtual void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
        }

        protected virtual void RequestStartup(TinyIoCContainer container, IPipelines pipelines, NancyContext context)
        {
        }

        public void Initialise()
        {
            Configure(environment);
            ApplicationContainer = new TinyIoCContainer();
            ConfigureApplicationContainer(ApplicationContainer);
            rootPathProvider = RootPathProvider;
            ApplicationContainer.Register(rootPathProvider);
            var assemblies = new List<Assembly> { GetType().Assembly };
            var provider = InternalConfiguration(null).ResourceAssemblyProvider;
            if (provider != null)
            {
                assemblies.AddRange(((IResourceAssemblyProvider)ApplicationContainer.Resolve(provider)).GetAssembliesToScan());
            }
            moduleTypes = assemblies.Distinct().SelectMany(x => x.GetTypes())
                .Where(x => typeof(NancyModule).IsAssignableFrom(x) && !x.IsAbstract && !x.ContainsGenericParameters).ToList();
            ApplicationStartup(ApplicationContainer, pipelines);
        }

        // Per request: application Before, request Before, module Before, route, module After, request After, application After.
        internal Response Handle(Request request)
        {
            var context = new NancyContext { Request = request, RootPath = rootPathProvider.GetRootPath() };
            var requestPipelines = new Pipelines();
            try
            {
                var container = ApplicationContainer.GetChildContainer();
                ConfigureRequestContainer(container, context);
                RequestStartup(container, requestPipelines, context);
                context.Response = pipelines.BeforeRequest.Invoke(context) ?? requestPipelines.BeforeRequest.Invoke(context) ?? Route(context, container);
                requestPipelines.AfterRequest.Invoke(context);
                pipelines.AfterRequest.Invoke(context);
                return context.Response;
            }
            catch (Exception exception)
            {
                var error = Unwrap(exception);
                return requestPipelines.OnError.Invoke(context, error) ?? pipelines.OnError.Invoke(context, error)
                    ?? Response.Text(environment.DisplayErrorTraces ? error.ToString() : error.Message, "text/plain; charset=utf-8").WithStatusCode(HttpStatusCode.InternalServerError);
            }
        }

        private Response Route(NancyContext context, TinyIoCContainer container)
        {
            var path = context.Request.Path.TrimEnd('/');
            var method = context.Request.Method.ToUpperInvariant();
            var matches = new List<Tuple<NancyModule, Route, DynamicDictionary, int>>();
            foreach (var module in moduleTypes.Select(x => (NancyModule)container.Resolve(x)))
            {
                foreach (var route in module.Routes)
                {
                    var pattern = patterns.GetOrAdd(route.Path, x => new RoutePattern(x));
                    var parameters = pattern.Match(path);
                    if (parameters != null)
                    {
                        matches.Add(Tuple.Create(module, route, parameters, pattern.Score));
                    }
                }
            }
            context.Parameters = new DynamicDictionary();
            if (matches.Count == 0)
            {
                return Response.Text("Not Found", "text/plain").WithStatusCode(HttpStatusCode.NotFound);
            }
            var candidates = matches.Where(x => x.Item2.Method == method).OrderByDescending(x => x.Item4).ToList();
            if (candidates.Count == 0)
            {
                return Response.Text("Method Not Allowed", "text/plain").WithStatusCode(HttpStatusCode.MethodNotAllowed);
            }
            var chosen = candidates.FirstOrDefault(x => x.Item2.Condition == null || x.Item2.Condition(context));
            if (chosen == null)
            {
                return Response.Text("Not Found", "text/plain").WithStatusCode(HttpStatusCode.NotFound);
            }
            context.Parameters = chosen.Item3;
            return Invoke(chosen.Item1, chosen.Item2, chosen.Item3, context);
        }

        private static Response Invoke(NancyModule module, Route route, DynamicDictionary parameters, NancyContext context)
        {
            var thread = Thread.CurrentThread;
            CultureInfo culture = thread.CurrentCulture, uiCulture = thread.CurrentUICulture;
            thread.CurrentCulture = thread.CurrentUICulture = context.Culture;
            module.Context = context;
            try
            {
                try
                {
                    context.Response = module.Before.Invoke(context) ?? ToResponse(module, Await(route.Action(parameters, CancellationToken.None)));
                }
                catch (Exception exception) when (Unwrap(exception) is RouteExecutionEarlyExitException)
                {
                    return ((RouteExecutionEarlyExitException)Unwrap(exception)).Response;
                }
                module.After.Invoke(context);
                return context.Response;
            }
            finally
            {
                thread.CurrentCulture = culture;
                thread.CurrentUICulture = uiCulture;
            }
        }

        private static object Await(object result)
        {
            var task = result as Task;
            if (task == null)
            {
                return result;
            }
            task.GetAwaiter().GetResult();
            return task.GetType().IsGenericType ? task.GetType().GetProperty("Result").GetValue(task) : null;
        }

        private static Response ToResponse(NancyModule module, object result)
        {
            if (result == null)
            {
                return new Response();
            }
            if (result is Response || result is string || result is HttpStatusCode)
            {
                return result is Response ? (Response)result : result is string ? (Response)(string)result : (Response)(HttpStatusCode)result;
            }
            return (result as Negotiator ?? new Negotiator(module).WithModel(result)).ToResponse();
        }

        private static Exception Unwrap(Exception exception)
        {
            while ((exception is AggregateException || exception is TargetInvocationException) && exception.InnerException != null)
            {
                exception = exception.InnerException;
            }
            return exception;
        }

        // "/a/{Id:int}/{Name}.pdf": literal segments case-insensitive, captures (with int/guid constraints) anywhere in a segment.
        private class RoutePattern
        {
            private readonly Regex regex;
            private readonly Dictionary<string, string> constraints = new Dictionary<string, string>();

            public RoutePattern(string template)
            {
                var expression = new StringBuilder("^");
                foreach (var segment in template.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var captures = Regex.Matches(segment, @"\{(\w+)(?::(\w+))?\}").Cast<Match>().ToList();
                    int last = 0;
                    expression.Append('/');
                    foreach (var capture in captures)
                    {
                        expression.Append(Regex.Escape(segment.Substring(last, capture.Index - last)) + "(?<" + capture.Groups[1].Value + ">[^/]+?)");
                        if (capture.Groups[2].Success)
                        {
                            constraints[capture.Groups[1].Value] = capture.Groups[2].Value.ToLowerInvariant();
                        }
                        last = capture.Index + capture.Length;
                    }
                    expression.Append(Regex.Escape(segment.Substring(last)));
                    bool plainCapture = captures.Count == 1 && captures[0].Length == segment.Length && !captures[0].Groups[2].Success;
                    Score += captures.Count == 0 ? 100 : plainCapture ? 1 : 10;
                }
                regex = new Regex(expression.Append('$').ToString(), RegexOptions.IgnoreCase);
            }

            public int Score { get; }

            public DynamicDictionary Match(string path)
            {
                var match = regex.Match(path);
                if (!match.Success)
                {
                    return null;
                }
                var parameters = new DynamicDictionary();
                foreach (var name in regex.GetGroupNames().Skip(1))
                {
                    object value = match.Groups[name].Value;
                    string constraint;
                    if (constraints.TryGetValue(name, out constraint))
                    {
                        value = Constrain((string)value, constraint);
                        if (value == null)
                        {
                            return null;
                        }
                    }
                    parameters[name] = value;
                }
                return parameters;
            }

            private static object Constrain(string value, string constraint)
            {
                int number;
                Guid guid;
                switch (constraint)
                {
                    case "int":
                        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? (object)number : null;
                    case "guid":
                        return Guid.TryParse(value, out guid) ? (object)guid : null;
                    default:
                        return value;
                }
            }
        }
    }

    internal class RouteExecutionEarlyExitException : Exception
    {
        public RouteExecutionEarlyExitException(Response response)
        {
            Response = response;
        }

        public Response Response { get; }
    }
}

namespace Nancy.Bootstrapper
{
    public interface IPipelines
    {
        BeforePipeline BeforeRequest { get; set; }

        AfterPipeline AfterRequest { get; set; }

        ErrorPipeline OnError { get; set; }
    }

    internal class Pipelines : IPipelines
    {
        public BeforePipeline BeforeRequest { get; set; } = new BeforePipeline();

        public AfterPipeline AfterRequest { get; set; } = new AfterPipeline();

        public ErrorPipeline OnError { get; set; } = new ErrorPipeline();
    }

    public class BeforePipeline
    {
        private readonly List<Func<NancyContext, Response>> items = new List<Func<NancyContext, Response>>();

        public static BeforePipeline operator +(BeforePipeline pipeline, Func<NancyContext, Response> item)
        {
            pipeline.items.Add(item);
            return pipeline;
        }

        internal Response Invoke(NancyContext context)
        {
            return items.Select(x => x(context)).FirstOrDefault(x => x != null);
        }
    }

    public class AfterPipeline
    {
        private readonly List<Action<NancyContext>> items = new List<Action<NancyContext>>();

        public static AfterPipeline operator +(AfterPipeline pipeline, Action<NancyContext> item)
        {
            pipeline.items.Add(item);
            return pipeline;
        }

        internal void Invoke(NancyContext context)
        {
            items.ForEach(x => x(context));
        }
    }

    public class ErrorPipeline
    {
        private readonly List<Func<NancyContext, Exception, Response>> items = new List<Func<NancyContext, Exception, Response>>();

        public static ErrorPipeline operator +(ErrorPipeline pipeline, Func<NancyContext, Exception, Response> item)
        {
            pipeline.items.Add(item);
            return pipeline;
        }

        internal Response Invoke(NancyContext context, Exception exception)
        {
            return items.Select(x => x(context, exception)).FirstOrDefault(x => x != null);
        }
    }

    public interface ITypeCatalog
    {
    }

    public class NancyInternalConfiguration
    {
        public Type ResourceAssemblyProvider { get; set; }

        public static Func<ITypeCatalog, NancyInternalConfiguration> WithOverrides(Action<NancyInternalConfiguration> configurationBuilder)
        {
            return catalog =>
            {
                var configuration = new NancyInternalConfiguration();
                configurationBuilder(configuration);
                return configuration;
            };
        }
    }
}

namespace Nancy.Configuration
{
    public interface INancyEnvironment
    {
        bool DisplayErrorTraces { get; set; }
    }

    internal class NancyEnvironment : INancyEnvironment
    {
        public bool DisplayErrorTraces { get; set; }
    }

    public static class TraceConfigurationExtensions
    {
        public static void Tracing(this INancyEnvironment environment, bool enabled, bool displayErrorTraces)
        {
            environment.DisplayErrorTraces = displayErrorTraces;
        }
    }
}

namespace Nancy.ViewEngines
{
    public interface IResourceAssemblyProvider
    {
        IEnumerable<Assembly> GetAssembliesToScan();
    }
}
