using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Data.Entity.SqlServer;

namespace AccessControlLibrary.LiftController
{
    /// <summary>
    /// Registers Entity Framework's SQL Server provider in code, so that no configuration file is
    /// needed, and turns off the database initializer: the schema script creates the tables.
    /// </summary>
    public class LiftControllerConfiguration : DbConfiguration
    {
        public LiftControllerConfiguration()
        {
            SetProviderServices(SqlProviderServices.ProviderInvariantName, SqlProviderServices.Instance);
            SetDatabaseInitializer<LiftControllerEntities>(null);
            SetDatabaseInitializer<LiftControlDatabaseManager.DynamicLiftControllerEntities>(null);
        }
    }

    /// <summary>
    /// Entity Framework context of the LiftController database (schema: Scripts/LiftController.sql).
    /// </summary>
    [DbConfigurationType(typeof(LiftControllerConfiguration))]
    public class LiftControllerEntities : DbContext
    {
        public LiftControllerEntities()
            : base(@"Data Source=localhost\SQLEXPRESS;Initial Catalog=LiftController;Integrated Security=True")
        {
        }

        public DbSet<LiftController> LiftControllers { get; set; }
        public DbSet<Floor> Floors { get; set; }
        public DbSet<TimeZone> TimeZones { get; set; }
        public DbSet<LiftAccess> LiftAccesses { get; set; }
        public DbSet<LiftAccessGroup> LiftAccessGroups { get; set; }
        public DbSet<EventRecord> EventRecords { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
            modelBuilder.Properties<System.DateTime>().Configure(property => property.HasColumnType("datetime"));
            modelBuilder.Entity<LiftController>().Ignore(controller => controller.isConnected).Ignore(controller => controller.ControllerTime);
            modelBuilder.Entity<LiftAccess>().HasKey(access => access.AuthorisedLiftAccessID);
        }
    }
}
