/*
 * Pairs a company code with its name for plan listings.
 */
namespace CloudPanel.Models.ViewModels.Plans
{
    public class PlanCompaniesViewModel
    {
        public string CompanyCode { get; set; }
        public string CompanyName { get; set; }
    }
}
