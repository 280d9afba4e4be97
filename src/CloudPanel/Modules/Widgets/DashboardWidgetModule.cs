using log4net;
using Nancy;

namespace CloudPanel.Modules.Widgets
{
    public partial class DashboardWidgetModule : NancyModule
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(DashboardWidgetModule));

        public DashboardWidgetModule() : base("/dashboard/widgets/tasks")
        {
            Get("/installing/{TOP:int}", GetActivelyInstalling);
            Get("/manualinstall/{TOP:int}", GetManualInstallRequired);
            Get("/acknowledged/{TOP:int}", GetAcknowledgedTasks);
            Put("/{TaskID:int}/acknowledge", AcknowledgeTask);
        }
    }
}
