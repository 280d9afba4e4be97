namespace CloudPanel.Base
{
    public class AuthenticatedUser
    {
    }
}
