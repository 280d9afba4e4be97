namespace CloudPanel.Base.Models.Database
{
    public class Plans_ExchangeActiveSync
    {
    }
}
