/*
 * Groups companies under one reseller code and name. Companies stays null until it is set.
 */
using System.Collections.Generic;

namespace CloudPanel.Models.ViewModels.Plans
{
    public class PlanResellersViewModel
    {
        public string ResellerCode { get; set; }
        public string ResellerName { get; set; }
        public List<PlanCompaniesViewModel> Companies { get; set; }
    }
}
