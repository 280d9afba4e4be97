// Stand-in for Nancy.ModelBinding: Bind<T> from the form, query and route parameters, or from a JSON body.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace Nancy.ModelBinding
{
    public static class ModuleExtensions
    {
        public static TModel Bind<TModel>(this INancyModule module, params string[] blacklistedProperties)
        {
            var model = Activator.CreateInstance<TModel>();
            var request = module.Context.Request;
            JObject json = null;
            if ((request.Headers.ContentType ?? string.Empty).StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
            {
                request.Body.Position = 0;
                var text = new StreamReader(request.Body).ReadToEnd();
                json = text.Trim().Length > 0 ? JObject.Parse(text) : new JObject();
            }
            var sources = new[] { (DynamicDictionary)request.Form, (DynamicDictionary)request.Query, (DynamicDictionary)module.Context.Parameters };
            foreach (var property in typeof(TModel).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(x => x.CanWrite && x.GetIndexParameters().Length == 0 && !blacklistedProperties.Contains(x.Name, StringComparer.OrdinalIgnoreCase)))
            {
                if (json != null)
                {
                    var token = json.GetValue(property.Name, StringComparison.OrdinalIgnoreCase);
                    if (token != null)
                    {
                        property.SetValue(model, token.ToObject(property.PropertyType));
                    }
                    continue;
                }
                object value = null;
                foreach (var source in sources.Where(x => x != null))
                {
                    if (source.Values.TryGetValue(property.Name, out value) || source.Values.TryGetValue(property.Name + "[]", out value))
                    {
                        break;
                    }
                }
                if (value != null)
                {
                    property.SetValue(model, Convert(value, property.PropertyType));
                }
            }
            return model;
        }

        private static object Convert(object value, Type type)
        {
            if (!type.IsArray || !(value is string))
            {
                return DynamicDictionaryValue.To(value, type);
            }
            var parts = ((string)value).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var array = Array.CreateInstance(type.GetElementType(), parts.Length);
            for (int i = 0; i < parts.Length; i++)
            {
                array.SetValue(DynamicDictionaryValue.To(parts[i], type.GetElementType()), i);
            }
            return array;
        }
    }
}
