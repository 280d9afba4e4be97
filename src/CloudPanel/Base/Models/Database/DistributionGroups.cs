namespace CloudPanel.Base.Models.Database
{
    public class DistributionGroups
    {
    }
}
