// Stand-in of System.Data.SqlServerCe.SqlCeConnection (SQL Server Compact 4.0): the connection to one .sdf file
// becomes a connection to one MariaDB database through MySql.Data.
namespace System.Data.SqlServerCe
{
    using System.Data.Common;
    using System.Security.Cryptography;
    using System.Text;

    using MySql.Data.MySqlClient;

    /// <summary>
    /// A connection to the database of one .sdf path. Of the SQL Server Compact keywords only Data Source is read:
    /// its full path names the MariaDB database. The server, user and password come from the environment variable
    /// SQLCE_MARIADB.
    /// </summary>
    public sealed class SqlCeConnection : DbConnection
    {
        /// <summary>
        /// The environment variable holding the MySQL connection string of the server, without a database.
        /// </summary>
        private const string ServerVariable = "SQLCE_MARIADB";

        private string _connectionString = string.Empty;
        private string _dataSource = string.Empty;
        private string _database = string.Empty;

        public SqlCeConnection()
        {
            Inner.StateChange += (sender, e) => OnStateChange(e);
        }

        /// <summary>
        /// The MySQL connection the work goes to.
        /// </summary>
        internal MySqlConnection Inner { get; } = new MySqlConnection();

        /// <summary>
        /// The MySQL connection string of the server, without a database.
        /// </summary>
        internal static string ServerConnectionString =>
            Environment.GetEnvironmentVariable(ServerVariable) is { Length: > 0 } value
                ? value
                : throw new InvalidOperationException(
                    $"The environment variable {ServerVariable} is not set. It must hold the MySQL connection string " +
                    "(server, port, user, password, no database) of the MariaDB that stands in for SQL Server " +
                    "Compact, e.g. the value stubs/SqlServerCe/start-mariadb.sh prints.");

        /// <summary>
        /// The SQL Server Compact connection string as given; setting it points the MySQL connection at the
        /// database of its Data Source.
        /// </summary>
        public override string ConnectionString
        {
            get => _connectionString;
            set
            {
                _connectionString = value ?? string.Empty;
                var keywords = new DbConnectionStringBuilder { ConnectionString = _connectionString };
                _dataSource = keywords.TryGetValue("Data Source", out var path) ? Convert.ToString(path) : string.Empty;
                _database = _dataSource.Length == 0 ? string.Empty : DatabaseOf(_dataSource);
                Inner.ConnectionString = _dataSource.Length == 0
                    ? string.Empty
                    : new MySqlConnectionStringBuilder(ServerConnectionString) { Database = _database }.ConnectionString;
            }
        }

        /// <summary>
        /// The MariaDB database of the .sdf path.
        /// </summary>
        public override string Database => _database;

        /// <summary>
        /// The .sdf path.
        /// </summary>
        public override string DataSource => _dataSource;

        public override string ServerVersion => Inner.ServerVersion;

        public override ConnectionState State => Inner.State;

        protected override DbProviderFactory DbProviderFactory => SqlCeProviderFactory.Instance;

        public override void Open() => Inner.Open();

        public override void Close() => Inner.Close();

        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);

        /// <summary>
        /// Goes through DbConnection, where MySqlConnection takes Unspecified as its default level.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) =>
            new SqlCeTransaction(this, (MySqlTransaction)((DbConnection)Inner).BeginTransaction(isolationLevel));

        protected override DbCommand CreateDbCommand() => new SqlCeCommand(Inner.CreateCommand()) { Connection = this };

        /// <summary>
        /// "sqlce_" and the SHA-1 of the full path in hex, so every path has a database of its own.
        /// </summary>
        private static string DatabaseOf(string path)
        {
            using (var sha1 = SHA1.Create())
            {
                var hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(path)));
                return "sqlce_" + BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Inner.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
