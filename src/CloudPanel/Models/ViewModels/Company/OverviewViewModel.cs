/*
 * Carries a company's overview fields: name, admin name and email, reference, plan id, phone,
 * website and two password message texts, with no logic.
 */
namespace CloudPanel.Models.ViewModels.Company
{
    public class OverviewViewModel
    {
        public string CompanyName { get; set; }
        public string AdminName { get; set; }
        public string AdminEmail { get; set; }
        public string Reference { get; set; }
        public int OrgPlanID { get; set; }
        public string PhoneNumber { get; set; }
        public string Website { get; set; }
        public string PasswordExpirationMessage { get; set; }
        public string ForgotPasswordMessage { get; set; }
    }
}
