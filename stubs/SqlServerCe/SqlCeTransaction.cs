// Stand-in of System.Data.SqlServerCe.SqlCeTransaction (SQL Server Compact 4.0): a transaction of a SqlCeConnection,
// run by the MySQL transaction it wraps.
namespace System.Data.SqlServerCe
{
    using System.Data.Common;

    using MySql.Data.MySqlClient;

    public sealed class SqlCeTransaction : DbTransaction
    {
        private SqlCeConnection _connection;

        internal SqlCeTransaction(SqlCeConnection connection, MySqlTransaction inner)
        {
            _connection = connection;
            Inner = inner;
        }

        /// <summary>
        /// The MySQL transaction the work goes to.
        /// </summary>
        internal MySqlTransaction Inner { get; }

        /// <summary>
        /// Null once committed or rolled back, as EF expects of a finished transaction.
        /// </summary>
        protected override DbConnection DbConnection => _connection;

        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;

        public override void Commit()
        {
            Inner.Commit();
            _connection = null;
        }

        public override void Rollback()
        {
            Inner.Rollback();
            _connection = null;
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
