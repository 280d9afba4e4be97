namespace CloudPanel.Base.Models.Database
{
    public class Contacts
    {
    }
}
