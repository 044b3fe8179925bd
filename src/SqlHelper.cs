using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using CorePlus.RunTime;

namespace CorePlus.Sql
{
    /// <summary>
    /// Provides a base class of database operation tool.
    /// </summary>
    [CLSCompliant(true)]
    public class SqlHelper : DbHelper, IDisposable
    {
        #region Fields

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private SqlDataReader _dataReader;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private SqlCommand _command;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the <see cref="IDataReader"/> instance associated with the current <see cref="DbHelper"/> object.
        /// </summary>
        public override IDataReader DataReader
        {
            get { return _dataReader; }

            protected set { _dataReader = (SqlDataReader) value; }
        }

        /// <summary>
        /// Gets the <see cref="IDbConnection"/> instance associated with the current <see cref="DbHelper"/> object.
        /// </summary>
        public override IDbConnection Connection
        {
            get { return _command.Connection; }
        }

        /// <summary>
        /// Gets the <see cref="IDbCommand"/> instance associated with the current <see cref="DbHelper"/> object.
        /// </summary>
        public override IDbCommand Command
        {
            get { return _command; }
        }

        #endregion

        #region ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlHelper"/> class.
        /// </summary>
        public SqlHelper()
        {
            // The command gets its own new, unopened connection. The default connection string is
            // copied only when one has been set; otherwise ConnectionString stays as it is until a
            // caller sets it.
            _command = new SqlConnection().CreateCommand();
            if (DefaultConnectionString != null)
            {
                ConnectionString = DefaultConnectionString;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlHelper"/> class.
        /// </summary>
        /// <param name="connection">The <see cref="SqlConnection"/> instance associated with this instance.</param>
        public SqlHelper(SqlConnection connection)
        {
            Thrower.ThrowArgumentNullExceptionIf(connection, "connection");

            // The connection is shared with the caller. This helper creates a command on it but
            // does not open it.
            _command = connection.CreateCommand();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlHelper"/> class.
        /// </summary>
        /// <param name="command">The <see cref="SqlCommand"/> instance associated with this instance.</param>
        public SqlHelper(SqlCommand command)
        {
            Thrower.ThrowArgumentNullExceptionIf(command, "command");

            _command = command;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlHelper"/> class.
        /// </summary>
        /// <param name="dataSource">The name or path of SQL Server to connect.</param>
        /// <param name="userName">The user name used to connect.</param>
        /// <param name="password">The password used to connect.</param>
        /// <param name="database">The name of the database.</param>
        /// <exception cref="ArgumentNullException">The argument 'database' is null (Nothing).</exception>
        public SqlHelper(string dataSource, string userName = null, string password = null, string database = null)
        {
            // The connection must exist before SetConnectionString runs, because the string it
            // builds is meant for this command's connection. The -1 timeouts leave both timeout
            // keywords unset.
            _command = new SqlConnection().CreateCommand();
            SetConnectionString(dataSource, userName, password, database, -1, -1);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlHelper"/> class.
        /// </summary>
        /// <param name="helper">The <see cref="DbHelper"/> instance contains necessary information.</param>
        public SqlHelper(DbHelper helper)
        {
            Thrower.ThrowArgumentNullExceptionIf(helper, "helper");

            // The new helper shares the other helper's command, and through it the same connection
            // and parameter collection. A helper whose command is not a SqlCommand, for example an
            // OLE DB one, is rejected with ArgumentException.
            _command = helper.Command as SqlCommand;
            Thrower.ThrowArgumentExceptionIf(_command == null, Properties.Messages.DbHelperInstance);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Creates a connection string.
        /// </summary>
        /// <param name="dataSource">The name or path of SQL Server to connect.</param>
        /// <param name="userName">The account name for authentication purposes. Pass null (Nothing) if there is no need.</param>
        /// <param name="password">The password for authentication purposes. Pass null (Nothing) if there is no need.</param>
        /// <param name="database">The name of the database.</param>
        /// <param name="openTimeOut">The time, in seconds, to wait while trying to establish a connection before terminating an attempt and generating an error.</param>
        /// <param name="connTimeOut">The minimum amount of time (in seconds) for this connection to live in the pool before being destroyed.</param>
        /// <returns>A connection string</returns>
        /// <exception cref="ArgumentNullException">The argument 'database' is null (Nothing).</exception>
        protected override string CreateConnectionString(string dataSource, string userName, string password, string database, int openTimeOut, int connTimeOut)
        {
            // The builder starts from the current ConnectionString, so any keyword this method
            // does not overwrite keeps its existing value. With an empty ConnectionString it
            // starts from no keywords.
            var connStrBuilder = new SqlConnectionStringBuilder(ConnectionString) { DataSource = dataSource };

            // A null user name selects Windows authentication, and any password passed with it is
            // ignored. A non-null user name switches to SQL Server login with the given password,
            // which may itself be null, and turns off integrated security carried over from the
            // current ConnectionString.
            if (userName == null)
                connStrBuilder.IntegratedSecurity = true;
            else
            {
                connStrBuilder.IntegratedSecurity = false;
                connStrBuilder.UserID = userName;
                connStrBuilder.Password = password;
            }

            // This check runs after the builder has been filled in, so a null database throws
            // ArgumentNullException only after DataSource and the credentials have been set on a
            // builder that is then discarded.
            Thrower.ThrowArgumentNullExceptionIf(database, "database");

            // A name ending in ".mdf" (in any letter case) is taken as a database file to attach
            // and is resolved against the current directory. For example, "App_Data\Shop.MDF"
            // becomes a full path under the working folder. Any other name is used as the catalog
            // name on the server.
            if (database.EndsWith(".mdf", StringComparison.OrdinalIgnoreCase))
                connStrBuilder.AttachDBFilename = Path.GetFullPath(database);
            else
                connStrBuilder.InitialCatalog = database;

            // A negative value, such as the -1 the constructor passes, leaves the timeout from the
            // existing connection string or the provider default unchanged. Zero is passed through
            // as it is.
            if (openTimeOut >= 0)
                connStrBuilder.ConnectTimeout = openTimeOut;

            // LoadBalanceTimeout is the SqlClient "Connection Lifetime" keyword. As with the open
            // timeout, a negative value skips the setting and zero is written as zero.
            if (connTimeOut >= 0)
                connStrBuilder.LoadBalanceTimeout = connTimeOut;

            return connStrBuilder.ConnectionString;
        }

        /// <summary>
        /// Adds a <see cref="IDbDataParameter"/> instance to the <see cref="IDbCommand"/> instance.
        /// </summary>
        public override IDbDataParameter AddParameter<T>(String name, T value)
        {
            // The generic overload passes the value straight through, so a null reference here is
            // not turned into DBNull.
            return _command.Parameters.AddWithValue(name, value);
        }

        /// <summary>
        /// Adds a <see cref="IDbDataParameter"/> instance to the <see cref="IDbCommand"/> instance.
        /// </summary>
        public override IDbDataParameter AddParameter(String name, Object value)
        {
            // A null value is sent as DBNull.Value, because AddWithValue with a plain null does
            // not send a database NULL.
            if (value == null)
                return _command.Parameters.AddWithValue(name, DBNull.Value);
            // Enums are sent as their numeric value, in the enum's underlying type.
            if (value is Enum)
                return _command.Parameters.AddWithValue(name, Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType())));
            return _command.Parameters.AddWithValue(name, value);
        }

        /// <summary>
        /// Adds a <see cref="IDbDataParameter"/> instance to the <see cref="IDbCommand"/> instance.
        /// </summary>
        public override IDbDataParameter AddParameter(String name, Byte[] value)
        {
            // A null array becomes a database NULL with no explicit type or size.
            if (value == null)
                return _command.Parameters.AddWithValue(name, DBNull.Value);
            // The parameter is typed as fixed-length binary, with a size equal to the array
            // length. A 16-byte array gives size 16, and an empty array gives size 0.
            var parameter = _command.Parameters.Add(name, SqlDbType.Binary, value.Length);
            parameter.Value = value;
            return parameter;
        }

        /// <summary>
        /// Adds a <see cref="SqlParameter"/> instance to the <see cref="SqlParameterCollection"/> instance.
        /// </summary>
        /// <param name="name">The <see cref="String"/> instance of a valid identifier name.</param>
        /// <param name="value">The value of the parameter.</param>
        /// <param name="type">One of the <see cref="SqlDbType"/> values.</param>
        /// <returns>The <see cref="SqlParameter"/> instance that created for database access.</returns>
        public IDbDataParameter AddParameter(String name, Object value, SqlDbType type)
        {
            var parameter = _command.Parameters.Add(name, type);
            parameter.Value = value;
            return parameter;
        }

        /// <summary>
        /// Adds a <see cref="SqlParameter"/> instance to the <see cref="SqlParameterCollection"/> instance.
        /// </summary>
        /// <param name="name">The <see cref="String"/> instance of a valid identifier name.</param>
        /// <param name="value">The value of the parameter.</param>
        /// <param name="type">One of the <see cref="SqlDbType"/> values.</param>
        /// <param name="size">The size of the <paramref name="value"/>.</param>
        /// <returns>The <see cref="SqlParameter"/> instance that created for database access.</returns>
        public IDbDataParameter AddParameter(String name, Object value, SqlDbType type, Int32 size)
        {
            // Size is set after Value, so the caller's size replaces any size the value would
            // otherwise imply. For strings and binary data, a smaller size truncates what is sent.
            var parameter = _command.Parameters.Add(name, type);
            parameter.Value = value;
            parameter.Size = size;
            return parameter;
        }

        /// <summary>
        /// Executes a Transact-SQL statement against the connection and returns the number of rows affected.
        /// </summary>
        /// <param name="sql">The SQL command to execute.</param>
        /// <param name="parameter">An array of values that are used to set the datatype, direction and size of parameters, 
        /// and to provide parameter information.</param>
        /// <returns> The number of rows affected.</returns>
        public static Int32 ExecuteNonQuery(String sql, params SqlParameter[] parameter)
        {
            return ExecuteNonQuery(sql, CommandType.Text, parameter);
        }

        /// <summary>
        /// Executes a Transact-SQL statement against the connection and returns the number of rows affected.
        /// </summary>
        /// <param name="commandText">The SQL command to execute.</param>
        /// <param name="commandType">One of the <see cref="CommandType"/> values.</param>
        /// <param name="parameter">An array of values that are used to set the datatype, direction and size of parameters, 
        /// and to provide parameter information.</param>
        /// <returns>The number of rows affected.</returns>
        public static Int32 ExecuteNonQuery(String commandText, CommandType commandType, params SqlParameter[] parameter)
        {
            Int32 rows = 0;
            var connection = new SqlConnection(DefaultConnectionString);
            using (SqlCommand command = connection.CreateCommand())
            {
                // The returned flag tells whether this call has to close the connection itself.
                // The connection is closed only when the flag is set.
                Boolean needCloseConnection = PrepareCommand(connection, command, commandType, commandText, parameter);
                try { rows = command.ExecuteNonQuery(); }
                finally
                {
                    // The parameters are cleared in finally, even when execution throws. This
                    // detaches them from the command so the same SqlParameter objects can be added
                    // to another command afterwards.
                    command.Parameters.Clear();
                    if (needCloseConnection) connection.Close();
                }
            }
            return rows;
        }

        /// <summary>
        /// Executes the query, and returns the first column of the first row in the result set returned by the query. Additional columns or rows are ignored.
        /// </summary>
        /// <param name="sql">The SQL command to execute.</param>
        /// <param name="parameter">An array of values that are used to set the datatype, direction and size of parameters, 
        /// and to provide parameter information.</param>
        /// <returns>The first column of the first row in the result set.</returns>
        public static Object ExecuteScalar(String sql, params SqlParameter[] parameter)
        {
            return ExecuteScalar(sql, CommandType.Text, parameter);
        }

        /// <summary>
        /// Executes the query, and returns the first column of the first row in the result set returned by the query. Additional columns or rows are ignored.
        /// </summary>
        /// <param name="commandText">The SQL command to execute.</param>
        /// <param name="commandType">One of the <see cref="CommandType"/> values.</param>
        /// <param name="parameter">An array of values that are used to set the datatype, direction and size of parameters, 
        /// and to provide parameter information.</param>
        /// <returns>The first column of the first row in the result set.</returns>
        public static Object ExecuteScalar(String commandText, CommandType commandType, params SqlParameter[] parameter)
        {
            Object value = null;
            var connection = new SqlConnection(DefaultConnectionString);
            using (SqlCommand command = connection.CreateCommand())
            {
                Boolean needCloseConnection = PrepareCommand(connection, command, commandType, commandText, parameter);
                // This returns null when the result set has no rows, and DBNull.Value when the
                // first cell holds a database NULL.
                try { value = command.ExecuteScalar(); }
                finally
                {
                    command.Parameters.Clear();
                    if (needCloseConnection) connection.Close();
                }
            }
            return value;
        }

        /// <summary>
        /// Executes the query, and returns a <see cref="DataTable"/> instance filled with records from the database.
        /// </summary>
        /// <param name="sql">The SQL command to execute.</param>
        /// <param name="parameter">An array of values that are used to set the datatype, direction and size of parameters, 
        /// and to provide parameter information.</param>
        /// <returns>The <see cref="DataTable"/> instance filled with records from the database.</returns>
        public static DataTable ExecuteTable(String sql, SqlParameter[] parameter)
        {
            return ExecuteTable(sql, CommandType.Text, parameter);
        }

        /// <summary>
        /// Executes the query, and returns a <see cref="DataTable"/> instance filled with records from the database.
        /// </summary>
        /// <param name="commandText">The SQL command to execute.</param>
        /// <param name="commandType">One of the <see cref="CommandType"/> values.</param>
        /// <param name="parameter">An array of values that are used to set the datatype, direction and size of parameters, 
        /// and to provide parameter information.</param>
        /// <returns>A <see cref="DataTable"/> instance filled with records from the database.</returns>
        public static DataTable ExecuteTable(String commandText, CommandType commandType, params SqlParameter[] parameter)
        {
            var table = new DataTable();
            // Disposing the reader also closes its connection, because the reader was opened with
            // CommandBehavior.CloseConnection.
            using (SqlDataReader reader = ExecuteReader(commandText, commandType, parameter)) table.Load(reader);
            return table;
        }

        /// <summary>
        /// Sends the <see cref="SqlCommand.CommandText"/> to the <see cref="SqlCommand.Connection"/> 
        /// and builds a <see cref="SqlDataReader"/> instance.
        /// </summary>
        /// <param name="sql">The SQL command to execute.</param>
        /// <param name="parameter">An array of values that are used to set the datatype, direction and size of parameters, 
        /// and to provide parameter information.</param>
        /// <returns>A <see cref="SqlDataReader"/> instance.</returns>
        public static SqlDataReader ExecuteReader(string sql, params SqlParameter[] parameter)
        {
            return ExecuteReader(sql, CommandType.Text, parameter);
        }

        /// <summary>
        /// Executes the query, and returns the <see cref="DataSet"/> instance that filled with records from the database.
        /// </summary>
        public static DataSet ExecuteDataSet(String commandText, CommandType commandType, params String[] tables)
        {
            // The connection is disposed when the call returns, so the DataSet that comes back is
            // fully filled and detached from the connection.
            using (var connection = new SqlConnection(DefaultConnectionString))
                return ExecuteDataSet(connection, commandText, commandType, tables);
        }

        /// <summary>
        /// Executes the query, and returns the <see cref="DataSet"/> instance that filled with records from the database.
        /// </summary>
        /// <param name="commandText">The SQL command to execute.</param>
        /// <param name="commandType">One of the <see cref="CommandType"/> values.</param>
        public static DataSet ExecuteDataSet(String commandText, CommandType commandType, params SqlParameter[] commandParameters)
        {
            using (var connection = new SqlConnection(DefaultConnectionString))
            using (SqlCommand command = connection.CreateCommand())
            {
                PrepareCommand(connection, command, commandType, commandText, commandParameters);
                using (var adapter = new SqlDataAdapter(command))
                {
                    var dataSet = new DataSet();
                    // Fill opens the connection itself if it is closed and restores its previous
                    // state afterwards. Result sets are added as tables named "Table", "Table1",
                    // and so on. The parameters are cleared so they can be added to another command.
                    try { adapter.Fill(dataSet); }
                    finally { command.Parameters.Clear(); }
                    return dataSet;
                }
            }
        }

        /// <summary>
        /// Sends the <see cref="SqlCommand.CommandText"/> to the <see cref="SqlCommand.Connection"/> 
        /// and builds a <see cref="SqlDataReader"/> instance.
        /// </summary>
        /// <param name="commandText">The SQL command to execute.</param>
        /// <param name="commandType">One of the <see cref="CommandType"/> values.</param>
        /// <param name="parameter">An array of values that are used to set the datatype, direction and size of parameters, 
        /// and to provide parameter information.</param>
        /// <returns>A <see cref="SqlDataReader"/> instance.</returns>
        public static SqlDataReader ExecuteReader(string commandText, CommandType commandType, params SqlParameter[] parameter)
        {
            // This connection is not disposed here, because on success its ownership passes to the
            // returned reader.
            var connection = new SqlConnection(DefaultConnectionString);
            SqlCommand command = connection.CreateCommand();
            try
            {
                PrepareCommand(connection, command, commandType, commandText, parameter);
                // With CloseConnection, the connection's lifetime is tied to the returned reader.
                // The caller must close or dispose the reader, or the connection stays open.
                // Disposing the command in finally does not close the open reader.
                return command.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                // No reader owns the connection yet, so it is closed here.
                connection.Close();
                throw;
            }
            finally { command.Dispose(); }
        }

        /// <summary>
        /// Initializes a new instance of a <see cref="DbDataAdapter"/> class.
        /// </summary>
        /// <returns>A <see cref="DbDataAdapter"/> instance that implement for the provider operation.</returns>
        public override DbDataAdapter CreateAdapter()
        {
            // The adapter uses this helper's shared command as its SelectCommand, so parameters
            // already added to the command apply to it.
            return new SqlDataAdapter(_command);
        }

        /// <summary>
        /// Automatically generates single-table commands that are used to reconcile changes made to a <see cref="DataSet"/> instance with the associated database provider.
        /// </summary>
        /// <param name="adapter">The <see cref="DbDataAdapter"/> instance associated with this instance.</param>
        /// <returns>A <see cref="DbCommandBuilder"/> instance used for reconcile changes made to a database with the associated <see cref="DataSet"/> instance.</returns>
        protected override DbCommandBuilder CreateCommandBuilder(DbDataAdapter adapter)
        {
            // Bracket quoting lets the generated INSERT, UPDATE and DELETE statements handle table
            // and column names that contain spaces or reserved words.
            return new SqlCommandBuilder((SqlDataAdapter) adapter) { QuotePrefix = @"[", QuoteSuffix = @"]" };
        }
        #endregion
    }
}
