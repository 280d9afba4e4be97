namespace CloudPanel.Base.Models.Database
{
    public class doc_passwordaudit
    {
    }
}
