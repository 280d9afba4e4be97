namespace CloudPanel.Base.Models.API
{
    public enum PasswordVisibility
    {
        Public,
        Private
    }
}
