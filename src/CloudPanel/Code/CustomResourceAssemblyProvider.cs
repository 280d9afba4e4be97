using Nancy.ViewEngines;
using System.Collections.Generic;
using System.Reflection;

namespace CloudPanel.Code
{
    public class CustomResourceAssemblyProvider : IResourceAssemblyProvider
    {
        public IEnumerable<Assembly> GetAssembliesToScan()
        {
            return new[] { typeof(CustomResourceAssemblyProvider).Assembly };
        }
    }
}
