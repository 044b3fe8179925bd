// Stand-in for System.Data.OleDb off Windows, where OLE DB and the Jet and ACE
// providers do not exist: the Data Source file of the connection string is kept
// as an SQLite database (Microsoft.Data.Sqlite), as Jet keeps its data in the .mdb.
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb {
    /// <summary>
    /// Builds and parses OLE DB connection strings.
    /// </summary>
    public sealed class OleDbConnectionStringBuilder : DbConnectionStringBuilder {

        #region Constructors

        /// <summary>
        /// Initializes a builder from a connection string.
        /// </summary>
        /// <param name="connectionString">The connection string to start
        /// from.</param>
        public OleDbConnectionStringBuilder(string connectionString) {
            ConnectionString = connectionString;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the name of the OLE DB provider.
        /// </summary>
        public string Provider {
            get => _get("Provider");
            set => this["Provider"] = value;
        }

        /// <summary>
        /// Gets or sets the file of the data.
        /// </summary>
        public string DataSource {
            get => _get("Data Source");
            set => this["Data Source"] = value;
        }

        #endregion

        #region Helpers

        private string _get(string keyword) =>
            TryGetValue(keyword, out object value) ? (string)value : "";

        #endregion
    }

    /// <summary>
    /// A connection to the file named by Data Source, kept as an SQLite
    /// database.
    /// </summary>
    public sealed class OleDbConnection : DbConnection {

        #region Constructors

        /// <summary>
        /// Initializes a connection without a connection string.
        /// </summary>
        public OleDbConnection() { }

        /// <summary>
        /// Initializes a connection with a connection string.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        public OleDbConnection(string connectionString) {
            ConnectionString = connectionString;
        }

        #endregion

        #region Fields

        private string _connectionString = "";

        private string _file;

        private SqliteConnection _inner;

        #endregion

        #region Properties

        /// <inheritdoc/>
        public override string ConnectionString {
            get => _connectionString;
            set => _connectionString = value ?? "";
        }

        /// <inheritdoc/>
        public override string Database => "";

        /// <inheritdoc/>
        public override string DataSource => _file ??
            new OleDbConnectionStringBuilder(_connectionString).DataSource;

        /// <inheritdoc/>
        public override string ServerVersion => Inner.ServerVersion;

        /// <inheritdoc/>
        public override ConnectionState State => _inner == null
            ? ConnectionState.Closed : ConnectionState.Open;

        /// <summary>
        /// Gets the open SQLite connection.
        /// </summary>
        internal SqliteConnection Inner => _inner ??
            throw new InvalidOperationException("The connection is not open.");

        /// <summary>
        /// Gets or sets the transaction in progress, if any.
        /// </summary>
        internal OleDbTransaction Transaction { get; set; }

        #endregion

        #region Methods

        /// <inheritdoc/>
        public override void Open() {
            if (_inner != null)
                throw new InvalidOperationException("The connection is open.");
            string file = DataSource;
            if (string.IsNullOrEmpty(file))
                throw new InvalidOperationException(
                    "The connection string names no Data Source.");
            var inner = new SqliteConnection(new SqliteConnectionStringBuilder {
                DataSource = file, Pooling = false }.ConnectionString);
            inner.Open();
            _inner = inner;
        }

        /// <inheritdoc/>
        public override void Close() {
            _inner?.Dispose();
            _inner = null;
            Transaction = null;
        }

        /// <summary>
        /// Changes to the database kept in the file
        /// <paramref name="databaseName"/>.
        /// </summary>
        /// <param name="databaseName">The file of the database.</param>
        public override void ChangeDatabase(string databaseName) {
            Inner.Dispose();
            _inner = null;
            _file = databaseName;
            Open();
        }

        /// <summary>
        /// Creates a command on this connection.
        /// </summary>
        /// <returns>The new command.</returns>
        public new OleDbCommand CreateCommand() =>
            new OleDbCommand { Connection = this };

        /// <inheritdoc/>
        protected override DbCommand CreateDbCommand() => CreateCommand();

        /// <inheritdoc/>
        protected override DbTransaction BeginDbTransaction(
            IsolationLevel isolationLevel) =>
            Transaction = new OleDbTransaction(this,
                Inner.BeginTransaction());

        /// <inheritdoc/>
        protected override void Dispose(bool disposing) {
            if (disposing) Close();
            base.Dispose(disposing);
        }

        #endregion
    }

    /// <summary>
    /// A transaction on an <see cref="OleDbConnection"/>.
    /// </summary>
    public sealed class OleDbTransaction : DbTransaction {

        #region Constructors

        internal OleDbTransaction(OleDbConnection connection,
            SqliteTransaction inner) {
            _connection = connection;
            Inner = inner;
        }

        #endregion

        #region Fields

        private OleDbConnection _connection;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the SQLite transaction.
        /// </summary>
        internal SqliteTransaction Inner { get; }

        /// <inheritdoc/>
        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;

        /// <inheritdoc/>
        protected override DbConnection DbConnection => _connection;

        #endregion

        #region Methods

        /// <inheritdoc/>
        public override void Commit() {
            Inner.Commit();
            _end();
        }

        /// <inheritdoc/>
        public override void Rollback() {
            Inner.Rollback();
            _end();
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                Inner.Dispose();
                _end();
            }
            base.Dispose(disposing);
        }

        private void _end() {
            if (_connection?.Transaction == this)
                _connection.Transaction = null;
            _connection = null;
        }

        #endregion
    }
}
