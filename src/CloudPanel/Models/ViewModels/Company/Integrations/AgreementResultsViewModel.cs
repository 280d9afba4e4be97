using System;

namespace CloudPanel.Models.ViewModels.Company.Integrations
{
    public class AgreementResultsViewModel
    {
        public string Name { get; set; }
        public DateTime? LastAttempted { get; set; }
        public string[] LastResultList { get; set; }
    }
}
