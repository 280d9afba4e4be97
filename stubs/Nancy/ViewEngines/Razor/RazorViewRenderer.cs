// Stand-in for Nancy.ViewEngines.Razor: compiles a .cshtml view with Razor and CodeDom and renders it.
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web;
using System.Web.Razor;
using Microsoft.CSharp;

namespace Nancy.ViewEngines.Razor
{
    public static class RazorViewRenderer
    {
        private static readonly ConcurrentDictionary<string, Lazy<Type>> views = new ConcurrentDictionary<string, Lazy<Type>>();

        public static string Render(string viewFile, object model, object viewBag)
        {
            var path = Path.GetFullPath(viewFile);
            var key = path + "|" + File.GetLastWriteTimeUtc(path).Ticks;
            var type = views.GetOrAdd(key, k => new Lazy<Type>(() => Compile(path))).Value;
            var view = (NancyRazorViewBase)Activator.CreateInstance(type);
            view.Model = Convert(model);
            view.ViewBag = Convert(viewBag);
            view.Execute();
            return view.ToString();
        }

        private static Type Compile(string path)
        {
            var host = new RazorEngineHost(new CSharpRazorCodeLanguage())
            {
                DefaultBaseClass = typeof(NancyRazorViewBase).FullName,
                DefaultNamespace = "RazorViews",
                DefaultClassName = "View"
            };
            host.NamespaceImports.Add("System");
            host.NamespaceImports.Add("System.Collections.Generic");
            host.NamespaceImports.Add("System.Linq");
            GeneratorResults generated;
            using (var reader = new StreamReader(path))
            {
                generated = new RazorTemplateEngine(host).GenerateCode(reader, null, null, path);
            }
            if (!generated.Success)
            {
                throw new InvalidOperationException("Razor view " + path + " could not be parsed:\n" + string.Join("\n",
                    generated.ParserErrors.Select(e => "line " + (e.Location.LineIndex + 1) + ": " + e.Message)));
            }
            var references = AppDomain.CurrentDomain.GetAssemblies()
                .Concat(new[] { typeof(Uri).Assembly, typeof(Enumerable).Assembly, Assembly.Load("Microsoft.CSharp, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a"), typeof(HttpUtility).Assembly, typeof(NancyRazorViewBase).Assembly })
                .Where(a => !a.IsDynamic && a != typeof(object).Assembly && !string.IsNullOrEmpty(a.Location))
                .GroupBy(a => a.GetName().Name).Select(g => g.First().Location).ToArray();
            var parameters = new CompilerParameters(references) { GenerateInMemory = true };
            var results = new CSharpCodeProvider().CompileAssemblyFromDom(parameters, generated.GeneratedCode);
            if (results.Errors.HasErrors)
            {
                throw new InvalidOperationException("Razor view " + path + " failed to compile:\n" + string.Join("\n",
                    results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).Select(e => e.FileName + "(" + e.Line + "," + e.Column + "): " + e.ErrorNumber + " " + e.ErrorText)));
            }
            return results.CompiledAssembly.GetType("RazorViews.View");
        }

        private static object Convert(object value)
        {
            if (value == null || value is string || value is IDynamicMetaObjectProvider)
            {
                return value;
            }
            var type = value.GetType();
            if (IsAnonymous(type))
            {
                IDictionary<string, object> expando = new ExpandoObject();
                foreach (var property in type.GetProperties())
                {
                    expando[property.Name] = Convert(property.GetValue(value));
                }
                return expando;
            }
            var enumerable = type.GetInterfaces().Concat(new[] { type })
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            var element = enumerable == null ? typeof(object) : enumerable.GetGenericArguments()[0];
            if (value is IEnumerable && (element == typeof(object) || IsAnonymous(element)))
            {
                return ((IEnumerable)value).Cast<object>().Select(Convert).ToList();
            }
            return value;
        }

        private static bool IsAnonymous(Type type)
        {
            return type.Name.Contains("Anon") && type.IsDefined(typeof(CompilerGeneratedAttribute), false);
        }
    }
}
