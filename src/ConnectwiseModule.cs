using CloudPanel.Base;
using CloudPanel.Base.AD;
using CloudPanel.Base.Database;
using CloudPanel.Base.Web;
using CloudPanel.Base.Settings;
using CloudPanel.Citrix;
using CloudPanel.Common.Broadsoft;
using Galbemex.ConnectWise;
using Galbemex.ConnectWise.Models;
using log4net;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;
using CloudPanel.Base.Models.Database;
using CloudPanel.Base.Models.Settings;
using static CloudPanel.Base.Translations.TranslationSets;

namespace CloudPanel.Modules.Company.Integrations
{
    public partial class ConnectwiseModule : NancyModule
    {

    }
}
