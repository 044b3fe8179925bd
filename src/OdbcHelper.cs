/*
 * Adapts ADO.NET's ODBC classes to the DbHelper base class, so that shared helper code can run
 * commands against an ODBC data source. Each instance holds one OdbcCommand and exposes it, its
 * connection and the current reader. That command is built on a new or supplied connection,
 * supplied directly, or taken over from another helper, and every parameter method adds to it.
 * Connection strings are built from a file path whose extension chooses the ODBC driver. The
 * static methods instead open a fresh connection from DbHelper.DefaultConnectionString on each
 * call and run a single command on it.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using CorePlus.RunTime;
using CorePlus.Sql.Properties;

namespace CorePlus.Sql
{
    /// <summary>
    /// Every instance member works through the single _command field, so each constructor sets it
    /// before anything else can use the helper.
    /// </summary>
    [CLSCompliant(true)]
    public class OdbcHelper : DbHelper, IDisposable
    {
        /// <summary>
        /// Backticks quote identifiers in the generated INSERT, UPDATE and DELETE text, so a column
        /// named Order is written as `Order`. The explicit cast throws InvalidCastException if an
        /// adapter from another provider is passed in.
        /// </summary>
        protected override DbCommandBuilder CreateCommandBuilder(DbDataAdapter adapter)
        {
            return new OdbcCommandBuilder((OdbcDataAdapter)adapter)
            {
                QuotePrefix = "`",
                QuoteSuffix = "`"
            };
        }
        /// <summary>
        /// _dataReader holds whatever reader was last assigned through the DataReader setter;
        /// _command is the command that all instance members share.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private OdbcDataReader _dataReader;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private OdbcCommand _command;
        public override IDataReader DataReader
        {
            get
            {
                return this._dataReader;
            }
            // The cast throws InvalidCastException for a reader from another provider, while null
            // passes through and clears the field.
            protected set
            {
                this._dataReader = (OdbcDataReader)value;
            }
        }
        /// <summary>
        /// No connection is stored separately: this returns the command's current connection, so it
        /// follows any reassignment of _command.Connection.
        /// </summary>
        public override IDbConnection Connection
        {
            get
            {
                return this._command.Connection;
            }
        }
        public override IDbCommand Command
        {
            get
            {
                return this._command;
            }
        }
        /// <summary>
        /// The new connection has no connection string yet, so one must be assigned through
        /// ConnectionString before the command can run.
        /// </summary>
        private void InitializeCommand()
        {
            this._command = new OdbcConnection().CreateCommand();
        }
        /// <summary>
        /// If DefaultConnectionString is null, the command's connection stays without a connection
        /// string until the caller sets one.
        /// </summary>
        public OdbcHelper()
        {
            this.InitializeCommand();
            if (DbHelper.DefaultConnectionString != null)
            {
                this.ConnectionString = DbHelper.DefaultConnectionString;
            }
        }
        /// <summary>
        /// The helper keeps only the command created from the caller's connection and shares that
        /// connection with any other user of it.
        /// </summary>
        public OdbcHelper(OdbcConnection connection)
        {
            Thrower.ThrowArgumentNullExceptionIf(connection, "connection", null);
            this._command = connection.CreateCommand();
        }
        /// <summary>
        /// The caller's command is kept as it is, with its text, parameters and connection, so
        /// changes made through either reference show in both.
        /// </summary>
        public OdbcHelper(OdbcCommand command)
        {
            Thrower.ThrowArgumentNullExceptionIf(command, "command", null);
            this._command = command;
        }
        /// <summary>
        /// Passing -1 for both timeouts leaves Connect Timeout and Connection Lifetime out of the
        /// built string, because the builder adds each one only when it is zero or more.
        /// </summary>
        public OdbcHelper(string dataSource, string userName = null, string password = null, string database = null)
        {
            this.InitializeCommand();
            this.SetConnectionString(dataSource, userName, password, database, -1, -1);
        }
        /// <summary>
        /// Both helpers then act on the same command object. A helper whose command is not an
        /// OdbcCommand makes the as cast yield null, and the check then throws ArgumentException.
        /// </summary>
        public OdbcHelper(DbHelper helper)
        {
            Thrower.ThrowArgumentNullExceptionIf(helper, "helper", null);
            this._command = helper.Command as OdbcCommand;
            Thrower.ThrowArgumentExceptionIf(this._command == null, Messages.DbHelperInstance, null);
        }
        [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "Only build the connection string.")]
        protected override string CreateConnectionString(string dataSource, string userName, string password, string database, int openTimeOut, int connTimeOut)
        {
            string driverName;
            // The extension test ignores case, so ".DBF" or ".Csv" pick their drivers too. Any
            // other extension falls through to the Oracle driver. A path with no extension throws
            // here, before any connection string is built.
            switch (Path.GetExtension(dataSource).ToLowerInvariant())
            {
                case "":
                    throw new ArgumentException("数据源不是合法的文件名。无法生成连接字符串。");
                // For example, "data\a.dbf" selects the dBase driver and "store.db" selects the
                // SQLite3 driver.
                case ".dbf":
                    driverName = "{microsoft dbase driver(*.dbf)}";
                    break;
                case ".db":
                    driverName = "{SQLite3 ODBC Driver}";
                    break;
                case ".dbc":
                    driverName = "{microsoft Visual Foxpro driver}";
                    break;
                case ".csv":
                case ".txt":
                    driverName = "{microsoft text driver(*.txt; *.csv)}";
                    break;
                default:
                    driverName = "{microsoft odbc for oracle}";
                    break;
            }
            // The overload below receives both the chosen driver name and the same path, which
            // becomes the Database key.
            return this.CreateConnectionString(driverName, dataSource, userName, password, database, openTimeOut, connTimeOut);
        }
        [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "Needs to create connection strings.")]
        protected virtual string CreateConnectionString(string driver, string dataSource, string userName, string password, string database, int openTimeOut, int connTimeOut)
        {
            // Starting from the current ConnectionString keeps any keys already set on it. Only
            // Driver, the optional timeouts and Database are replaced.
            OdbcConnectionStringBuilder cb = new OdbcConnectionStringBuilder(this.ConnectionString)
            {
                Driver = driver
            };
            // Zero counts as a real value: openTimeOut 0 adds "Connect Timeout=0", while any
            // negative value skips the key.
            if (openTimeOut >= 0)
            {
                cb.Add("Connect Timeout", openTimeOut);
            }
            if (connTimeOut >= 0)
            {
                cb.Add("Connection Lifetime", connTimeOut);
            }
            // Database is always the absolute path of the data source file that chose the driver,
            // resolved against the process's current directory, for example "data\a.dbf" run from
            // C:\app gives C:\app\data\a.dbf.
            cb["Database"] = Path.GetFullPath(dataSource);
            // The builder's string holds the carried-over keys together with Driver, Database and
            // any timeouts added above.
            return cb.ConnectionString;
        }
        /// <summary>
        /// Unlike the object overload, this one has no null-to-DBNull or enum handling: the value
        /// is passed to AddWithValue as given.
        /// </summary>
        public override IDbDataParameter AddParameter<T>(string name, T value)
        {
            return this._command.Parameters.AddWithValue(name, value);
        }
        public override IDbDataParameter AddParameter(string name, object value)
        {
            // A null value is sent as DBNull.Value, so the parameter stands for SQL NULL.
            if (value == null)
            {
                return this._command.Parameters.AddWithValue(name, DBNull.Value);
            }
            if (value is Enum)
            {
                // The value is stored as its number in the enum's underlying type, for example 2
                // instead of the member name.
                return this._command.Parameters.AddWithValue(name, Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType())));
            }
            return this._command.Parameters.AddWithValue(name, value);
        }
        /// <summary>
        /// Size is set to the array length, so a 16-byte array gives a Binary parameter of size 16;
        /// a null array becomes DBNull.Value, as in the object overload.
        /// </summary>
        public override IDbDataParameter AddParameter(string name, byte[] value)
        {
            if (value == null)
            {
                return this._command.Parameters.AddWithValue(name, DBNull.Value);
            }
            OdbcParameter p = this._command.Parameters.Add(name, OdbcType.Binary, value.Length);
            p.Value = value;
            return p;
        }
        /// <summary>
        /// Only the type is set here and the size is left unset; the overload below also sets Size.
        /// </summary>
        public IDbDataParameter AddParameter(string name, object value, OdbcType type)
        {
            OdbcParameter p = this._command.Parameters.Add(name, type);
            p.Value = value;
            return p;
        }
        public IDbDataParameter AddParameter(string name, object value, OdbcType type, int size)
        {
            OdbcParameter p = this._command.Parameters.Add(name, type);
            p.Value = value;
            p.Size = size;
            return p;
        }
        [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "The connection string be validated.")]
        public static int ExecuteNonQuery(string sql, params OdbcParameter[] parameter)
        {
            return OdbcHelper.ExecuteNonQuery(sql, CommandType.Text, parameter);
        }
        [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "The connection string can be validated")]
        public static int ExecuteNonQuery(string commandText, CommandType commandType, params OdbcParameter[] parameter)
        {
            // If execution throws, the exception propagates and rows is never returned.
            int rows = 0;
            OdbcConnection connection = new OdbcConnection(DbHelper.DefaultConnectionString);
            using (OdbcCommand command = connection.CreateCommand())
            {
                // PrepareCommand's result says whether this method must close the connection
                // afterwards, and the finally block does so even when execution throws.
                bool needCloseConnection = DbHelper.PrepareCommand(connection, command, commandType, commandText, parameter);
                try
                {
                    rows = command.ExecuteNonQuery();
                }
                finally
                {
                    // Clearing detaches the caller's OdbcParameter objects from this command, so
                    // the same array can be reused in a later call.
                    command.Parameters.Clear();
                    if (needCloseConnection)
                    {
                        connection.Close();
                    }
                }
            }
            return rows;
        }
        [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "The connection string can be validated")]
        public static object ExecuteScalar(string sql, params OdbcParameter[] parameter)
        {
            return OdbcHelper.ExecuteScalar(sql, CommandType.Text, parameter);
        }
        [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "The connection string be validated.")]
        public static object ExecuteScalar(string commandText, CommandType commandType, params OdbcParameter[] parameter)
        {
            // Execution errors propagate to the caller, so result is returned only after
            // ExecuteScalar has completed.
            object result = null;
            OdbcConnection connection = new OdbcConnection(DbHelper.DefaultConnectionString);
            using (OdbcCommand command = connection.CreateCommand())
            {
                bool needCloseConnection = DbHelper.PrepareCommand(connection, command, commandType, commandText, parameter);
                try
                {
                    result = command.ExecuteScalar();
                }
                finally
                {
                    // The cleanup mirrors ExecuteNonQuery: parameters are released and the
                    // connection is closed only when PrepareCommand asked for it.
                    command.Parameters.Clear();
                    if (needCloseConnection)
                    {
                        connection.Close();
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// This overload has no params keyword, so callers pass an array, or null, explicitly.
        /// </summary>
        [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "Create session table.")]
        public static DataTable ExecuteTable(string sql, OdbcParameter[] parameter)
        {
            return OdbcHelper.ExecuteTable(sql, CommandType.Text, parameter);
        }
        [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "Create session table.")]
        public static DataTable ExecuteTable(string commandText, CommandType commandType, params OdbcParameter[] parameter)
        {
            DataTable table = new DataTable();
            // Load reads every row before the using block disposes the reader, and that disposal
            // closes the connection opened by ExecuteReader.
            using (OdbcDataReader reader = OdbcHelper.ExecuteReader(commandText, commandType, parameter))
            {
                table.Load(reader);
            }
            return table;
        }
        [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "Connection String validated.")]
        public static OdbcDataReader ExecuteReader(string sql, params OdbcParameter[] parameter)
        {
            return OdbcHelper.ExecuteReader(sql, CommandType.Text, parameter);
        }
        [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "Connection String validated.")]
        [SuppressMessage("Microsoft.Globalization", "CA1305:Specify IFormatProvider", Justification = "Format a table name.")]
        public static DataSet ExecuteDataSet(string commandText, CommandType commandType, params string[] tables)
        {
            using (OdbcConnection connection = new OdbcConnection(DbHelper.DefaultConnectionString))
            {
                return DbHelper.ExecuteDataSet(connection, commandText, commandType, tables);
            }
        }
        [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "Connection String validated.")]
        public static DataSet ExecuteDataSet(string commandText, CommandType commandType, params OdbcParameter[] commandParameters)
        {
            using (OdbcConnection connect = new OdbcConnection(DbHelper.DefaultConnectionString))
            {
                using (OdbcCommand command = connect.CreateCommand())
                {
                    // PrepareCommand's result is ignored because the enclosing using disposes the
                    // connection in every case.
                    DbHelper.PrepareCommand(connect, command, commandType, commandText, commandParameters);
                    using (OdbcDataAdapter adapter = new OdbcDataAdapter(command))
                    {
                        DataSet dataset = new DataSet();
                        // The parameters are cleared so they can be added to another command.
                        try
                        {
                            adapter.Fill(dataset);
                        }
                        finally
                        {
                            command.Parameters.Clear();
                        }
                        // The dataset is returned after the parameters are cleared, and the using
                        // blocks then dispose the adapter, the command and the connection in that
                        // order.
                        return dataset;
                    }
                }
            }
        }
        [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "The connection string is validated by the connection.")]
        public static OdbcDataReader ExecuteReader(string commandText, CommandType commandType, params OdbcParameter[] parameter)
        {
            // Each call uses a new connection built from the default string, so calls share no
            // connection state.
            OdbcConnection connection = new OdbcConnection(DbHelper.DefaultConnectionString);
            OdbcCommand command = connection.CreateCommand();
            DbHelper.PrepareCommand(connection, command, commandType, commandText, parameter);
            // With CloseConnection, disposing the returned reader also closes the connection,
            // through the command, which is therefore left undisposed. The caller must dispose
            // the reader or the connection stays open.
            try
            {
                return command.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                // No reader owns the connection yet, so it is closed here.
                connection.Close();
                throw;
            }
        }
        /// <summary>
        /// The adapter is built on the helper's own command, so parameters added through this
        /// helper also apply to the adapter's select query.
        /// </summary>
        public override DbDataAdapter CreateAdapter()
        {
            return new OdbcDataAdapter(this._command);
        }
    }
}
