/*
 * Describes security roles in three shapes: a short list row for each reseller's role, the full
 * role with one boolean per action, and a user row with its company. RoleID links a list row to
 * its full role. These classes only hold values: nothing ties one flag to another, so an Update
 * flag can be true while the matching View flag is false.
 */
namespace CloudPanel.Models.ViewModels.Security
{
    public class PermissionsListViewModel
    {
        public string ResellerCode { get; set; }
        public int RoleID { get; set; }
        public string DisplayName { get; set; }
    }
    public class PermissionsViewModel
    {
        public int RoleID { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Every bool defaults to false and RoleID to 0, so any flag not set when the model is
        /// built reads false.
        /// </summary>
        public bool EditPermissions { get; set; }
        public bool IsReseller { get; set; }
        public bool AddCompanies { get; set; }
        public bool UpdateCompanies { get; set; }
        public bool DeleteCompanies { get; set; }
        public bool ViewCompanyBilling { get; set; }
        public bool UpdateCompanyBilling { get; set; }
        /// <summary>
        /// ResetPassword and ResetLogin are separate flags from UpdateUser.
        /// </summary>
        public bool ViewUser { get; set; }
        public bool CreateUser { get; set; }
        public bool DeleteUser { get; set; }
        public bool UpdateUser { get; set; }
        public bool ResetPassword { get; set; }
        public bool ResetLogin { get; set; }
        public bool MoveUsers { get; set; }
        public bool DepartmentLockdown { get; set; }
        /// <summary>
        /// Domain has its own four flags. From ViewContact through DeleteRetention the flags are
        /// grouped by action: View, Create, Update, then Delete, each covering contact, group,
        /// resource, public folder, ActiveSync and retention in that order.
        /// </summary>
        public bool ViewDomain { get; set; }
        public bool UpdateDomain { get; set; }
        public bool CreateDomain { get; set; }
        public bool DeleteDomain { get; set; }
        public bool ViewContact { get; set; }
        public bool ViewGroup { get; set; }
        public bool ViewResource { get; set; }
        public bool ViewPublicFolder { get; set; }
        public bool ViewActiveSync { get; set; }
        public bool ViewRetention { get; set; }
        public bool CreateContact { get; set; }
        public bool CreateGroup { get; set; }
        public bool CreateResource { get; set; }
        public bool CreatePublicFolder { get; set; }
        public bool CreateActiveSync { get; set; }
        public bool CreateRetention { get; set; }
        public bool UpdateContact { get; set; }
        public bool UpdateGroup { get; set; }
        public bool UpdateResource { get; set; }
        public bool UpdatePublicFolder { get; set; }
        public bool UpdateActiveSync { get; set; }
        public bool UpdateRetention { get; set; }
        public bool DeleteContact { get; set; }
        public bool DeleteGroup { get; set; }
        public bool DeleteResource { get; set; }
        public bool DeletePublicFolder { get; set; }
        public bool DeleteActiveSync { get; set; }
        public bool DeleteRetention { get; set; }
        /// <summary>
        /// WipeMobileDevices is a flag of its own, apart from DeleteMobileDevices.
        /// </summary>
        public bool EnableExchange { get; set; }
        public bool DisableExchange { get; set; }
        public bool ViewMobileDevices { get; set; }
        public bool UpdateMobileDevices { get; set; }
        public bool DeleteMobileDevices { get; set; }
        public bool WipeMobileDevices { get; set; }
        public bool AllowMailboxPlanChange { get; set; }
        public bool ViewCitrix { get; set; }
        public bool LogOffCitrix { get; set; }
        public bool AssignCitrix { get; set; }
        public bool SendMessageCitrix { get; set; }
        public bool RemoveCitrix { get; set; }
        /// <summary>
        /// Adding and removing security group members have their own flags, apart from
        /// UpdateSecurityGroup.
        /// </summary>
        public bool ViewSecurityGroup { get; set; }
        public bool UpdateSecurityGroup { get; set; }
        public bool CreateSecurityGroup { get; set; }
        public bool DeleteSecurityGroup { get; set; }
        public bool AddSecurityGroupMember { get; set; }
        public bool DeleteSecurityGroupMember { get; set; }
        public bool ViewExchangeReports { get; set; }
        public bool ViewCitrixReports { get; set; }
        /// <summary>
        /// Certificates, files, passwords, product keys and tutorials each have their own View,
        /// Create, Update and Delete flags. Files also have DownloadFile.
        /// </summary>
        public bool ViewCertificate { get; set; }
        public bool UpdateCertificate { get; set; }
        public bool CreateCertificate { get; set; }
        public bool DeleteCertificate { get; set; }
        public bool ViewFile { get; set; }
        public bool CreateFile { get; set; }
        public bool DownloadFile { get; set; }
        public bool UpdateFile { get; set; }
        public bool DeleteFile { get; set; }
        public bool ViewPassword { get; set; }
        public bool UpdatePassword { get; set; }
        public bool DeletePassword { get; set; }
        public bool CreatePassword { get; set; }
        public bool ViewProductKey { get; set; }
        public bool UpdateProductKey { get; set; }
        public bool DeleteProductKey { get; set; }
        public bool CreateProductKey { get; set; }
        public bool ViewTutorial { get; set; }
        public bool UpdateTutorial { get; set; }
        public bool DeleteTutorial { get; set; }
        public bool CreateTutorial { get; set; }
        public bool ViewSpam { get; set; }
        public bool ViewSpamLogs { get; set; }
        public bool ReleaseSpam { get; set; }
        public bool AddAllowBlockSpam { get; set; }
        public bool DeleteAllowBlockSpam { get; set; }
        public bool RequireTwoFactor { get; set; }
        public bool ViewPasswordPolicies { get; set; }
        public bool CreatePasswordPolicies { get; set; }
        public bool UpdatePasswordPolicies { get; set; }
        public bool DeletePasswordPolicies { get; set; }
        /// <summary>
        /// Both arrays stay null until they are set, so a reader must handle null as well as an
        /// empty array.
        /// </summary>
        public string[] LimitVisibility { get; set; }
        public string[] GrantAccess { get; set; }
    }
    /// <summary>
    /// Pairs a user's numeric id, display name and UPN with the code and name of the user's
    /// company.
    /// </summary>
    public class PermissionsViewModelUser
    {
        public int UserID { get; set; }
        public string DisplayName { get; set; }
        public string UserPrincipalName { get; set; }
        public string CompanyCode { get; set; }
        public string CompanyName { get; set; }
    }
}
