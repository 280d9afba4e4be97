namespace CloudPanel.Base.Models.Database
{
    public class ResourceMailboxes
    {
    }
}
