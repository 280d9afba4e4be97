using Nancy;
using System;
using System.Web;

namespace CloudPanel.Code
{
    public class ApplicationRootPathProvider : IRootPathProvider
    {
        public string GetRootPath()
        {
            return HttpRuntime.AppDomainAppPath ?? AppDomain.CurrentDomain.BaseDirectory;
        }
    }
}
