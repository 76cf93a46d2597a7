// Stand-in of System.Data.Entity.SqlServerCompact.SqlCeProviderServices (EntityFramework.SqlServerCompact, the EF6
// provider of SQL Server Compact 4.0): hands the work on to MySql.Data.Entity's MySqlProviderServices.
namespace System.Data.Entity.SqlServerCompact
{
    using System.Data.Common;
    using System.Data.Entity.Core.Common;
    using System.Data.Entity.Core.Common.CommandTrees;
    using System.Data.Entity.Core.Metadata.Edm;
    using System.Data.Entity.Infrastructure;
    using System.Data.Entity.Migrations.History;
    using System.Data.Entity.Migrations.Sql;
    using System.Data.SqlServerCe;
    using System.Text.RegularExpressions;

    using MySql.Data.Entity;
    using MySql.Data.MySqlClient;

    /// <summary>
    /// The EF6 provider services registered under "System.Data.SqlServerCe.4.0" (DBContextConfig). The manifest,
    /// the SQL and the parameters are MySQL's; a database is created on the MariaDB server when absent. As EF
    /// asks provider services for services too, it also gives EF the migration SQL generator and the MySQL history
    /// context for its invariant name.
    /// </summary>
    public sealed class SqlCeProviderServices : DbProviderServices
    {
        private const string ProviderInvariantName = "System.Data.SqlServerCe.4.0";

        private const string MySqlInvariantName = "MySql.Data.MySqlClient";

        private readonly MySqlProviderServices _mySql = new MySqlProviderServices();

        private SqlCeProviderServices()
        {
        }

        public static SqlCeProviderServices Instance { get; } = new SqlCeProviderServices();

        public override object GetService(Type type, object key)
        {
            if (ProviderInvariantName.Equals(key))
            {
                if (type == typeof(Func<MigrationSqlGenerator>))
                {
                    return new Func<MigrationSqlGenerator>(() => new SqlCeMigrationSqlGenerator());
                }

                if (type == typeof(Func<DbConnection, string, HistoryContext>))
                {
                    return new Func<DbConnection, string, HistoryContext>(
                        (connection, schema) => new HistoryTable(connection, schema));
                }
            }

            // The MySQL generator finds the MySQL provider services through a MySqlConnection of its own.
            if (type == typeof(IProviderInvariantName) && key is MySqlClientFactory)
            {
                return new MySqlName();
            }

            if (type == typeof(DbProviderServices) && MySqlInvariantName.Equals(key))
            {
                return _mySql;
            }

            return base.GetService(type, key);
        }

        protected override string GetDbProviderManifestToken(DbConnection connection) =>
            _mySql.GetProviderManifestToken(((SqlCeConnection)connection).Inner);

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken) =>
            _mySql.GetProviderManifest(manifestToken);

        protected override DbCommandDefinition CreateDbCommandDefinition(
            DbProviderManifest providerManifest,
            DbCommandTree commandTree) =>
            new CommandDefinition(_mySql.CreateCommandDefinition(providerManifest, commandTree));

        protected override void SetDbParameterValue(DbParameter parameter, TypeUsage parameterType, object value) =>
            _mySql.SetParameterValue(parameter, parameterType, value);

        protected override bool DbDatabaseExists(
            DbConnection connection,
            int? commandTimeout,
            Lazy<StoreItemCollection> storeItemCollection) =>
            DatabaseExists(connection);

        protected override bool DbDatabaseExists(
            DbConnection connection,
            int? commandTimeout,
            StoreItemCollection storeItemCollection) =>
            DatabaseExists(connection);

        /// <summary>
        /// Creates the empty database; the tables come from the migrations.
        /// </summary>
        protected override void DbCreateDatabase(
            DbConnection connection,
            int? commandTimeout,
            StoreItemCollection storeItemCollection)
        {
            // The name is "sqlce_" and hex digits (SqlCeConnection), so it is safe to write into the statements.
            // A database left from a deleted .sdf file is dropped: a new file starts empty. (Only when it is there:
            // the note a DROP of no database gives makes Connector/NET read SHOW WARNINGS, whose utf8mb3 it can't.)
            if (SchemaExists(connection))
                RunOnServer($"DROP DATABASE `{connection.Database}`", null);
            RunOnServer($"CREATE DATABASE `{connection.Database}` CHARACTER SET utf8mb4", null);
            File.WriteAllBytes(connection.DataSource, new byte[0]);
        }

        /// <summary>
        /// As with SQL Server Compact, the database is there while its .sdf file is: the file marks the database
        /// on the server.
        /// </summary>
        private static bool DatabaseExists(DbConnection connection) =>
            File.Exists(connection.DataSource) && SchemaExists(connection);

        private static bool SchemaExists(DbConnection connection) =>
            Convert.ToInt64(
                RunOnServer(
                    "SELECT COUNT(*) FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = @name",
                    connection.Database)) > 0;

        /// <summary>
        /// Runs one statement on the server, outside any database; <paramref name="name"/> is its @name.
        /// </summary>
        private static object RunOnServer(string sql, string name)
        {
            using (var server = new MySqlConnection(SqlCeConnection.ServerConnectionString))
            using (var command = new MySqlCommand(sql, server))
            {
                command.Parameters.AddWithValue("@name", name);
                server.Open();
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// MySql.Data.Entity's history context, declared here because EF looks for the DbConfiguration in the
        /// assembly of a context's type and would find MySql.Data.Entity's own there instead of the plugin's.
        /// </summary>
        private sealed class HistoryTable : MySqlHistoryContext
        {
            public HistoryTable(DbConnection existingConnection, string defaultSchema)
                : base(existingConnection, defaultSchema)
            {
            }
        }

        private sealed class MySqlName : IProviderInvariantName
        {
            public string Name => MySqlInvariantName;
        }

        /// <summary>
        /// The MySQL command definition, whose commands are wrapped so EF can give them the stand-in connection
        /// and transaction.
        /// </summary>
        private sealed class CommandDefinition : DbCommandDefinition
        {
            /// <summary>
            /// MySql.Data.Entity 6.9.5 turns Contains, StartsWith and EndsWith on a parameter into a LIKE on the
            /// parameter's name written as text, e.g. LIKE '%p__linq__0%'.
            /// </summary>
            private static readonly Regex LikeOnParameterName = new Regex(@"LIKE '(%?)(\w+)(%?)'");

            private readonly DbCommandDefinition _mySql;

            public CommandDefinition(DbCommandDefinition mySql)
            {
                _mySql = mySql;
            }

            /// <summary>
            /// Makes such a LIKE take the parameter's value (its % and _ still act as wildcards).
            /// </summary>
            public override DbCommand CreateCommand()
            {
                var command = _mySql.CreateCommand();
                command.CommandText = LikeOnParameterName.Replace(
                    command.CommandText,
                    like => command.Parameters.Contains(like.Groups[2].Value)
                        ? $"LIKE CONCAT('{like.Groups[1]}', @{like.Groups[2]}, '{like.Groups[3]}')"
                        : like.Value);
                return new SqlCeCommand(command);
            }
        }
    }
}
