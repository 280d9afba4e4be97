/*
 * Holds one group row for import. Aliases, managers and members are each one string, and the
 * restrictions and group type are plain text.
 */
namespace CloudPanel.Models.ViewModels.Exchange
{
    public class GroupImportViewModel
    {
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string EmailAliases { get; set; }
        public bool Hidden { get; set; }
        public string ManagedBy { get; set; }
        public string Members { get; set; }
        public string MemberJoinRestriction { get; set; }
        public string MemberDepartRestriction { get; set; }
        public bool RequireSenderAuthenticationEnabled { get; set; }
        public string GroupType { get; set; }
    }
}
