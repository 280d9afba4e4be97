namespace CloudPanel.Base.Models.Database
{
    public class Domains
    {
    }
}
