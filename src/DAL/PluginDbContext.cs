/*
 * Entity Framework context over a SQL Server Compact file that stores invoices and their lines.
 * The connection string is built from a file path under the host's data storage directory, inside
 * a subfolder named after the plugin assembly. Each construction installs the migrate-to-latest
 * initializer and creates the database file if it does not exist yet, so the schema is brought up
 * to date before first use.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.DAL
{
    using System.Data.Entity;
    using System.IO;
    using System.Reflection;

    using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Entities;
    using Resto.Front.Api.SzamlazzInvocePlugin.Migrations;

    [DbConfigurationType(typeof(DBContextConfig))]
    internal class PluginDbContext : DbContext
    {
        /// <summary>
        /// The database size limit is in megabytes and the lock timeout in milliseconds, so a
        /// locked row is waited on for up to five minutes.
        /// </summary>
        private const string ConnectionStringFormat =
            @"Persist Security Info = False; Data Source = ""{0}""; File Mode = 'Read Write'; Max Database Size = 4091; SSCE:Default Lock Timeout=300000; Flush interval = 1";

        private static string _storageFolderPath;
        private static string ConnectionString => string.Format(ConnectionStringFormat, DatabaseFileFullPath);

        private static string DatabaseFileFullPath => Path.Combine(StorageFolderPath, DbFileName);

        private static string StorageFolderPath
        {
            get
            {
                // The combined path is computed once and cached in the static field.
                if (string.IsNullOrEmpty(_storageFolderPath))
                {
                    _storageFolderPath = Path.Combine(RootFolderName, SubFolderName);
                }

                // Runs on every access, not just the first, so a folder deleted while the plugin
                // runs is recreated; it does nothing if the folder already exists.
                Directory.CreateDirectory(_storageFolderPath);
                return _storageFolderPath;
            }
        }

        private static string SubFolderName => typeof(PluginDbContext).Assembly.GetName().Name;

        private static string DbFileName => $"{Assembly.GetExecutingAssembly().GetName().Name}.sdf";

        private static string RootFolderName => PluginContext.Integration.GetDataStorageDirectoryPath();

        public DbSet<InvoiceRecord> Invoices { get; set; }

        public DbSet<InvoiceLineRecord> InvoiceLines { get; set; }

        public PluginDbContext()
            : base(ConnectionString)
        {
            Database.SetInitializer(new MigrateDatabaseToLatestVersion<PluginDbContext, Configuration>());
            Database.CreateIfNotExists();
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Every decimal property in the model is stored with precision 18 and scale 4, so
            // amounts keep four decimal places.
            modelBuilder.Properties<decimal>().Configure(p => { p.HasPrecision(18, 4); });
        }
    }
}
