// Stand-in of System.Data.Entity.SqlServerCompact.SqlCeMigrationSqlGenerator (EF6 provider of SQL Server Compact
// 4.0): MySql.Data.Entity's migration SQL generator, which already drops the "dbo." schema from the names it writes.
namespace System.Data.Entity.SqlServerCompact
{
    using System.Data.Entity.Migrations.Model;

    using MySql.Data.Entity;

    /// <summary>
    /// Writes the migrations' SQL for MariaDB, with varchar where the MySQL generator writes nvarchar.
    /// </summary>
    public class SqlCeMigrationSqlGenerator : MySqlMigrationSqlGenerator
    {
        /// <summary>
        /// MariaDB's national character set is utf8mb3, which MySql.Data 6.9 cannot read; a varchar column takes
        /// the database's utf8mb4.
        /// </summary>
        protected override string Generate(ColumnModel op)
        {
            var column = base.Generate(op);
            return column.StartsWith("nvarchar", StringComparison.OrdinalIgnoreCase) ? column.Substring(1) : column;
        }
    }
}
