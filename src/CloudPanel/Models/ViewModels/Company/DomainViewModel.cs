/*
 * Holds a domain's spam product as a string.
 */
namespace CloudPanel.Models.ViewModels.Company
{
    public class DomainViewModel
    {
        public string SpamProduct { get; set; }
    }
}
