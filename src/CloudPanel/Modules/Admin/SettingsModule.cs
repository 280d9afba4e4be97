/*
 * Sends GET requests for the admin settings root to the setup page with a 303 redirect.
 */
using CloudPanel.Base;
using Nancy;
using Nancy.Responses;
using Nancy.Security;

namespace CloudPanel.Modules.Admin
{
    public class SettingsModule : NancyModule
    {
        public SettingsModule() : base("/admin/settings")
        {
            // SeeOther tells the client to fetch the setup page with a GET.
            Get("/", _ =>
                Response.AsRedirect("~/admin/setup", RedirectResponse.RedirectType.SeeOther));
        }
    }
}
