using CloudPanel.Base.Models.Database;
using CloudPanel.Settings;
using System;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Linq;

namespace CloudPanel.Database.EntityFramework
{
    [DbConfigurationType(typeof(EF6Npgsql.NpgsqlDbConfiguration))]
    public partial class CloudPanelContext : DbContext
    {
        public CloudPanelContext() : this(SettingsRetrieve.Read<string>("SQLCONNSTR"))
        {
        }

        public CloudPanelContext(string connectionString) : base(connectionString)
        {
        }

        public virtual DbSet<cp_Settings> cp_Settings { get; set; }
        public virtual DbSet<AuditTrace> AuditTrace { get; set; }
        public virtual DbSet<AuditLog> AuditLog { get; set; }
        public virtual DbSet<Companies> Companies { get; set; }
        public virtual DbSet<Users> Users { get; set; }
        public virtual DbSet<UserRoles> UserRoles { get; set; }
        public virtual DbSet<ApiKeys> ApiKeys { get; set; }
        public virtual DbSet<Branding> Branding { get; set; }
        public virtual DbSet<DistributionGroups> DistributionGroups { get; set; }
        public virtual DbSet<Contacts> Contacts { get; set; }
        public virtual DbSet<ResourceMailboxes> ResourceMailboxes { get; set; }
        public virtual DbSet<DelayedUserTask> DelayedUserTask { get; set; }
        public virtual DbSet<exch_RetentionPolicies> exch_RetentionPolicies { get; set; }
        public virtual DbSet<exch_RetentionTags> exch_RetentionTags { get; set; }
        public virtual DbSet<exch_RetentionTagToPolicy> exch_RetentionTagToPolicy { get; set; }
        public virtual DbSet<exch_Databases> exch_Databases { get; set; }
        public virtual DbSet<doc_category> Doc_Category { get; set; }
        public virtual DbSet<doc_password> Doc_Password { get; set; }
        public virtual DbSet<doc_passwordaudit> Doc_PasswordAudit { get; set; }
        public virtual DbSet<Plans_ExchangeMailbox> Plans_ExchangeMailbox { get; set; }
        public virtual DbSet<tp_CWCompanies> tp_CWCompanies { get; set; }
        public virtual DbSet<tp_CWAgreements> tp_CWAgreements { get; set; }
        public virtual DbSet<tp_CWProductToSecurityGroup> tp_CWProductToSecurityGroup { get; set; }
        public virtual DbSet<doc_passwordchangelog> Doc_PasswordChangeLog { get; set; }
        public virtual DbSet<audit_log_detailed> Audit_Log_Detailed { get; set; }
        public virtual DbSet<doc_generic_file> Doc_Generic_File { get; set; }
        public virtual DbSet<doc_tutorial> Doc_Tutorial { get; set; }
        public virtual DbSet<doc_tutorial_changes> Doc_Tutorial_Changes { get; set; }
        public virtual DbSet<doc_product_key> Doc_Product_Key { get; set; }
        public virtual DbSet<doc_ssl_certificate> Doc_SSL_Certificate { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
            modelBuilder.Entity<Plans_ExchangeMailbox>().HasOptional(x => x.ThirdParty_Connectwise).WithRequired().WillCascadeOnDelete(true);
            modelBuilder.Entity<Companies>().HasOptional(x => x.CWCompany).WithRequired().WillCascadeOnDelete(true);
            modelBuilder.Entity<tp_CWAgreements>().HasOptional(x => x.ProductToSecurityGroup).WithRequired().WillCascadeOnDelete(true);
        }

        public int SaveChanges(string username)
        {
            foreach (var entry in ChangeTracker.Entries<cp_Settings>().Where(x => x.State == EntityState.Added || x.State == EntityState.Modified))
            {
                entry.Entity.LastUpdated = DateTime.Now;
                entry.Entity.LastUpdatedBy = username;
            }

            return SaveChanges();
        }
    }
}
