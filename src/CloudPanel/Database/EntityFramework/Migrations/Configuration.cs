using System.Data.Entity.Migrations;

namespace CloudPanel.Database.EntityFramework.Migrations
{
    public sealed class Configuration : DbMigrationsConfiguration<CloudPanelContext>
    {
        public Configuration()
        {
            AutomaticMigrationsEnabled = true;
            AutomaticMigrationDataLossAllowed = true;
        }
    }
}
