namespace CloudPanel.Base.Models.Database
{
    public class exch_RetentionTags
    {
    }
}
