// Stand-in of System.Data.SqlServerCe.SqlCeCommand (SQL Server Compact 4.0): a command of a SqlCeConnection, run by
// the MySQL command it wraps.
namespace System.Data.SqlServerCe
{
    using System.Data.Common;

    /// <summary>
    /// Wraps a MySqlCommand, or a command MySql.Data.Entity made, and hands it the MySQL connection and
    /// transaction behind the stand-in ones it is given.
    /// </summary>
    public sealed class SqlCeCommand : DbCommand
    {
        private readonly DbCommand _inner;
        private SqlCeConnection _connection;
        private SqlCeTransaction _transaction;

        internal SqlCeCommand(DbCommand inner)
        {
            _inner = inner;
        }

        public override string CommandText
        {
            get => _inner.CommandText;
            set => _inner.CommandText = value;
        }

        public override int CommandTimeout
        {
            get => _inner.CommandTimeout;
            set => _inner.CommandTimeout = value;
        }

        public override CommandType CommandType
        {
            get => _inner.CommandType;
            set => _inner.CommandType = value;
        }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource
        {
            get => _inner.UpdatedRowSource;
            set => _inner.UpdatedRowSource = value;
        }

        protected override DbConnection DbConnection
        {
            get => _connection;
            set
            {
                _connection = (SqlCeConnection)value;
                _inner.Connection = _connection?.Inner;
            }
        }

        protected override DbParameterCollection DbParameterCollection => _inner.Parameters;

        protected override DbTransaction DbTransaction
        {
            get => _transaction;
            set
            {
                _transaction = (SqlCeTransaction)value;
                _inner.Transaction = _transaction?.Inner;
            }
        }

        public override void Cancel() => _inner.Cancel();

        public override int ExecuteNonQuery() => _inner.ExecuteNonQuery();

        public override object ExecuteScalar() => _inner.ExecuteScalar();

        public override void Prepare() => _inner.Prepare();

        /// <summary>
        /// In this stub the new parameter comes from the wrapped command, so it is not a
        /// SqlCeParameter, unlike SQL Server Compact, whose CreateParameter returns one.
        /// </summary>
        protected override DbParameter CreateDbParameter() => _inner.CreateParameter();

        /// <summary>
        /// The reader here is the wrapped command's reader, not a SqlCeDataReader as SQL Server
        /// Compact's ExecuteReader returns, so casting it to SqlCeDataReader fails in this stub.
        /// </summary>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => _inner.ExecuteReader(behavior);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _inner.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
