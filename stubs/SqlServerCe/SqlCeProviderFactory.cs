// Stand-in of System.Data.SqlServerCe.SqlCeProviderFactory (SQL Server Compact 4.0): creates the connections that
// hand the work on to MariaDB.
namespace System.Data.SqlServerCe
{
    using System.Data.Common;

    /// <summary>
    /// The ADO.NET provider factory registered under "System.Data.SqlServerCe.4.0" (DBContextConfig).
    /// </summary>
    public sealed class SqlCeProviderFactory : DbProviderFactory
    {
        public static readonly SqlCeProviderFactory Instance = new SqlCeProviderFactory();

        public override DbConnection CreateConnection() => new SqlCeConnection();
    }
}
