/*
 * Nests companies in a tree of this same type. Companies is null until set, so code that walks the
 * tree must check each level.
 */
using System.Collections.Generic;

namespace CloudPanel.Models.ViewModels.Security
{
    public class PermissionsViewModelResellerCompanies
    {
        public string CompanyCode { get; set; }
        public string CompanyName { get; set; }
        public List<PermissionsViewModelResellerCompanies> Companies { get; set; }
    }
}
