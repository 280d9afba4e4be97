// Stand-in for Spyc, the YAML library: Dump writes a dictionary as YAML mapping lines, values double-quoted.
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace Spyc
{
    public static class Spyc
    {
        public static string Dump(Dictionary<string, object> data)
        {
            var yaml = new StringBuilder();
            foreach (var pair in data)
            {
                yaml.Append(pair.Key).Append(": ").Append(JsonConvert.SerializeObject(pair.Value?.ToString() ?? string.Empty)).Append('\n');
            }
            return yaml.ToString();
        }
    }
}
