namespace CloudPanel.Base.Models.Database
{
    public class Branding
    {
        public int ID { get; set; }
        public string HostName { get; set; }
        public string Name { get; set; }
    }
}
