namespace CloudPanel.Base.Models.API
{
    public class ModuleReloaderViewModel
    {
    }
}
