namespace CloudPanel.Base.Models.Database
{
    public class ApiKeys
    {
        public int ID { get; set; }
        public string Key { get; set; }
        public int UserID { get; set; }
    }
}
