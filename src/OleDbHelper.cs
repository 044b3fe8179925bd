using System;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Diagnostics;
using System.IO;
using CorePlus.RunTime;
using CorePlus.Sql.Properties;

namespace CorePlus.Sql
{
    /// <summary>
    /// Provides a base class of database operation tool.
    /// </summary>
    [CLSCompliant(true)]
    public class OleDbHelper : DbHelper, IDisposable
    {
        #region Fields

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private OleDbDataReader _dataReader;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private OleDbCommand _command;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the <see cref="IDataReader"/> instance associated with the current <see cref="DbHelper"/> object.
        /// </summary>
        public override IDataReader DataReader
        {
            get { return _dataReader; }

            protected set { _dataReader = (OleDbDataReader) value; }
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
        /// Initializes a new instance of the <see cref="OleDbHelper"/> class.
        /// </summary>
        public OleDbHelper()
        {
            // The command gets its own new, unopened connection. The default string is copied only
            // when one has been set.
            _command = new OleDbConnection().CreateCommand();
            if (DefaultConnectionString != null)
            {
                ConnectionString = DefaultConnectionString;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OleDbHelper"/> class.
        /// </summary>
        /// <param name="connection">The <see cref="OleDbConnection"/> instance associated with this instance.</param>
        public OleDbHelper(OleDbConnection connection)
        {
            Thrower.ThrowArgumentNullExceptionIf(connection, "connection");

            _command = connection.CreateCommand();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OleDbHelper"/> class.
        /// </summary>
        /// <param name="command">The <see cref="OleDbCommand"/> instance associated with this instance.</param>
        public OleDbHelper(OleDbCommand command)
        {
            Thrower.ThrowArgumentNullExceptionIf(command, "command");

            _command = command;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OleDbHelper"/> class.
        /// </summary>
        /// <param name="dbFilePath">The path of the database file.</param>
        /// <param name="userName">The user name used to connect.</param>
        /// <param name="password">The password used to connect.</param>
        /// <exception cref="ArgumentNullException">The argument 'dbFilePath' is null (Nothing).</exception>
        public OleDbHelper(string dbFilePath, string userName = null, string password = null)
        {
            _command = new OleDbConnection().CreateCommand();
            // The database argument is null here, because file-based sources have only a path. The
            // -1 values leave both timeout keywords unset.
            SetConnectionString(dbFilePath, userName, password, null, -1, -1);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OleDbHelper"/> class.
        /// </summary>
        /// <param name="helper">The <see cref="DbHelper"/> instance contains necessary information.</param>
        public OleDbHelper(DbHelper helper)
        {
            Thrower.ThrowArgumentNullExceptionIf(helper, "helper");

            // The new helper shares the other helper's command, and so the same connection and
            // parameter collection. A helper built on a non-OLE DB command is rejected with
            // ArgumentException.
            _command = helper.Command as OleDbCommand;
            Thrower.ThrowArgumentExceptionIf(_command == null, Messages.DbHelperInstance);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Creates a connection string.
        /// </summary>
        /// <param name="fileName">The path of the database file.</param>
        /// <param name="userName">The account name for authentication purposes. Pass null (Nothing) if there is no need.</param>
        /// <param name="password">The password for authentication purposes. Pass null (Nothing) if there is no need.</param>
        /// <param name="database">The name of the database.</param>
        /// <param name="openTimeOut">The time, in seconds, to wait while trying to establish a connection before terminating an attempt and generating an error.</param>
        /// <param name="connTimeOut">The minimum amount of time (in seconds) for this connection to live in the pool before being destroyed.</param>
        /// <returns>A connection string</returns>
        /// <exception cref="ArgumentNullException">The argument 'fileName' is null (Nothing).</exception>
        protected override string CreateConnectionString(string fileName, string userName, string password, string database, int openTimeOut, int connTimeOut)
        {
            // The builder starts from the current ConnectionString, so keywords not set below,
            // such as a Provider already present, carry over. The file path is resolved against
            // the current directory. A null fileName throws ArgumentNullException from
            // Path.GetFullPath, and the database argument is never read.
            var connStrBuilder = new OleDbConnectionStringBuilder(ConnectionString) { DataSource = Path.GetFullPath(fileName) };

            // Negative values skip these keywords. The constructor passes -1 for both, so a
            // file-based connection normally has neither one.
            if (openTimeOut >= 0)
                connStrBuilder.Add("Connect Timeout", openTimeOut);

            if (connTimeOut >= 0)
                connStrBuilder.Add("Connection Lifetime", connTimeOut);

            // The extension match ignores case, so "Data.MDB" or "Book.XLSX" get their provider
            // too. Any other extension leaves the Provider and Extended Properties from the
            // existing connection string, or none at all.
            switch (Path.GetExtension(fileName).ToLowerInvariant())
            {
                // The .mdb and .xls formats use the Jet 4.0 provider. The .accdb and .xlsx formats
                // need ACE 12.0, because Jet cannot open them.
                case ".mdb":
                    connStrBuilder.Provider = "Microsoft.Jet.OLEDB.4.0";
                    break;
                case ".xls":
                    connStrBuilder.Provider = "Microsoft.Jet.OLEDB.4.0";
                    // HDR=Yes makes the first worksheet row supply the column names, so data reads
                    // start at the second row.
                    connStrBuilder.Add("Extended Properties", "Excel 8.0;HDR=Yes;IMEX=3");
                    break;
                case ".accdb":
                    connStrBuilder.Provider = "Microsoft.ACE.OLEDB.12.0";
                    break;
                case ".xlsx":
                    connStrBuilder.Provider = "Microsoft.ACE.OLEDB.12.0";
                    // This is the same header rule as for .xls, with the keyword form used by the
                    // ACE provider for .xlsx workbooks.
                    connStrBuilder.Add("Extended Properties", "Excel 12.0 Xml;HDR=YES;IMEX=3");
                    break;
            }

            // If no user name is given, a non-null password is taken as the database password of
            // the file itself. If a user name is given, both values are sent as uid and pwd, even
            // when the password is null.
            if (userName == null)
            {
                if (password != null) connStrBuilder.Add("Jet OLEDB:Database Password", password);
            }
            else
            {
                connStrBuilder.Add("uid", userName);
                connStrBuilder.Add("pwd", password);
            }

            return connStrBuilder.ConnectionString;
        }

        /// <summary>
        /// Adds a <see cref="IDbDataParameter"/> instance to the <see cref="IDbCommand"/> instance.
        /// </summary>
        public override IDbDataParameter AddParameter<T>(String name, T value)
        {
            // The generic overload does no conversion. A DateTime passed through it reaches the
            // provider as a DateTime rather than a double, and a null is not turned into DBNull.
            return _command.Parameters.AddWithValue(name, value);
        }

        /// <summary>
        /// Adds a <see cref="IDbDataParameter"/> instance to the <see cref="IDbCommand"/> instance.
        /// </summary>
        public override IDbDataParameter AddParameter(String name, Object value)
        {
            // A null value becomes DBNull.Value, because AddWithValue with a plain null does not
            // send a database NULL.
            if (value == null)
                return _command.Parameters.AddWithValue(name, DBNull.Value);
            // DateTime values are sent as OLE Automation dates, which are days since 1899-12-30
            // with the time as a fraction. For example, 1900-01-01 at midnight becomes 2.0, and
            // 1899-12-31 at noon becomes 1.5.
            if (value is DateTime)
                return _command.Parameters.AddWithValue(name, ((DateTime) value).ToOADate());
            // Enums are sent as their number, in the enum's underlying type.
            if (value is Enum)
                return _command.Parameters.AddWithValue(name, Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType())));
            return _command.Parameters.AddWithValue(name, value);
        }

        /// <summary>
        /// Adds a <see cref="IDbDataParameter"/> instance to the <see cref="IDbCommand"/> instance.
        /// </summary>
        public override IDbDataParameter AddParameter(String name, DateTime value)
        {
            // This typed overload applies the same OLE Automation conversion as the object
            // overload, so DateTime values behave the same way whichever overload is chosen.
            return _command.Parameters.AddWithValue(name, value.ToOADate());
        }

        /// <summary>
        /// Adds a <see cref="IDbDataParameter"/> instance to the <see cref="IDbCommand"/> instance.
        /// </summary>
        public override IDbDataParameter AddParameter(String name, Byte[] value)
        {
            if (value == null)
                return _command.Parameters.AddWithValue(name, DBNull.Value);
            // The size equals the array length, so a 10-byte array gives size 10 and an empty
            // array gives size 0.
            var parameter = _command.Parameters.Add(name, OleDbType.Binary, value.Length);
            parameter.Value = value;
            return parameter;
        }

        /// <summary>
        /// Adds a <see cref="OleDbParameter"/> instance to the <see cref="OleDbParameterCollection"/> instance.
        /// </summary>
        /// <param name="name">The <see cref="String"/> instance of a valid identifier name.</param>
        /// <param name="value">The value of the parameter.</param>
        /// <param name="type">One of the <see cref="OleDbType"/> values.</param>
        /// <returns>The <see cref="OleDbParameter"/> instance that created for database access.</returns>
        public IDbDataParameter AddParameter(String name, Object value, OleDbType type)
        {
            var parameter = _command.Parameters.Add(name, type);
            parameter.Value = value;
            return parameter;
        }

        /// <summary>
        /// Adds a <see cref="OleDbParameter"/> instance to the <see cref="OleDbParameterCollection"/> instance.
        /// </summary>
        /// <param name="name">The <see cref="String"/> instance of a valid identifier name.</param>
        /// <param name="value">The value of the parameter.</param>
        /// <param name="type">One of the <see cref="OleDbType"/> values.</param>
        /// <param name="size">The size of the <paramref name="value"/>.</param>
        /// <returns>The <see cref="OleDbParameter"/> instance that created for database access.</returns>
        public IDbDataParameter AddParameter(String name, Object value, OleDbType type, Int32 size)
        {
            // Size is set after Value, so the given size governs how much of a string or binary
            // value is sent.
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
        /// <returns>The number of rows affected.</returns>
        public static Int32 ExecuteNonQuery(String sql, params OleDbParameter[] parameter)
        {
            // OLE DB binds parameters by position, not by name, so the array order must match the
            // order of the placeholders in the SQL text.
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
        public static Int32 ExecuteNonQuery(String commandText, CommandType commandType, params OleDbParameter[] parameter)
        {
            Int32 rows = 0;
            OleDbConnection connection = new OleDbConnection(DefaultConnectionString);
            using (OleDbCommand command = connection.CreateCommand())
            {
                // The flag shows whether this call must close the connection. The connection is
                // closed only when the flag is set.
                Boolean needClose = PrepareCommand(connection, command, commandType, commandText, parameter);
                try { rows = command.ExecuteNonQuery(); }
                finally
                {
                    // The parameters are cleared in finally, even when execution throws. This
                    // frees the OleDbParameter objects so they can be added to another command.
                    command.Parameters.Clear();
                    if (needClose) connection.Close();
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
        public static Object ExecuteScalar(String sql, params OleDbParameter[] parameter)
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
        public static Object ExecuteScalar(String commandText, CommandType commandType, params OleDbParameter[] parameter)
        {
            Object value = null;
            OleDbConnection connection = new OleDbConnection(DefaultConnectionString);
            using (OleDbCommand command = connection.CreateCommand())
            {
                Boolean needCloseConnection = PrepareCommand(connection, command, commandType, commandText, parameter);
                // This returns null when there are no rows, and DBNull.Value when the first cell
                // is a database NULL.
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
        public static DataTable ExecuteTable(String sql, OleDbParameter[] parameter)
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
        public static DataTable ExecuteTable(String commandText, CommandType commandType, params OleDbParameter[] parameter)
        {
            var table = new DataTable();
            // Disposing the reader closes its connection through CommandBehavior.CloseConnection.
            using (var reader = ExecuteReader(commandText, commandType, parameter)) table.Load(reader);
            return table;
        }

        /// <summary>
        /// Sends the <see cref="OleDbCommand.CommandText"/> to the <see cref="OleDbCommand.Connection"/> 
        /// and builds a <see cref="OleDbDataReader"/> instance.
        /// </summary>
        /// <param name="sql">The SQL command to execute.</param>
        /// <param name="parameter">An array of values that are used to set the datatype, direction and size of parameters, 
        /// and to provide parameter information.</param>
        /// <returns>A <see cref="OleDbDataReader"/> instance.</returns>
        public static OleDbDataReader ExecuteReader(string sql, params OleDbParameter[] parameter)
        {
            return ExecuteReader(sql, CommandType.Text, parameter);
        }

        /// <summary>
        /// Executes the query, and returns the <see cref="DataSet"/> instance that filled with records from the database.
        /// </summary>
        public static DataSet ExecuteDataSet(String commandText, CommandType commandType, params String[] tables)
        {
            // The connection is disposed on return, after the DataSet has been filled.
            using (var connection = new OleDbConnection(DefaultConnectionString))
                return ExecuteDataSet(connection, commandText, commandType, tables);
        }

        /// <summary>
        /// Executes the query, and returns the <see cref="DataSet"/> instance that filled with records from the database.
        /// </summary>
        /// <param name="commandText">The SQL command to execute.</param>
        /// <param name="commandType">One of the <see cref="CommandType"/> values.</param>
        public static DataSet ExecuteDataSet(String commandText, CommandType commandType, params OleDbParameter[] commandParameters)
        {
            using (var connection = new OleDbConnection(DefaultConnectionString))
            using (var command = connection.CreateCommand())
            {
                PrepareCommand(connection, command, commandType, commandText, commandParameters);
                using (var adapter = new OleDbDataAdapter(command))
                {
                    var dataSet = new DataSet();
                    // Fill opens and restores the connection state by itself. Result sets become
                    // tables named "Table", "Table1", and so on. The parameters are cleared so
                    // they can be added to another command.
                    try { adapter.Fill(dataSet); }
                    finally { command.Parameters.Clear(); }
                    return dataSet;
                }
            }
        }

        /// <summary>
        /// Sends the <see cref="OleDbCommand.CommandText"/> to the <see cref="OleDbCommand.Connection"/> 
        /// and builds a <see cref="OleDbDataReader"/> instance.
        /// </summary>
        /// <param name="commandText">The SQL command to execute.</param>
        /// <param name="commandType">One of the <see cref="CommandType"/> values.</param>
        /// <param name="parameter">An array of values that are used to set the datatype, direction and size of parameters, 
        /// and to provide parameter information.</param>
        /// <returns>A <see cref="OleDbDataReader"/> instance.</returns>
        public static OleDbDataReader ExecuteReader(string commandText, CommandType commandType, params OleDbParameter[] parameter)
        {
            var connection = new OleDbConnection(DefaultConnectionString);
            var command = connection.CreateCommand();
            try
            {
                PrepareCommand(connection, command, commandType, commandText, parameter);
                // The returned reader owns the connection, and closing it closes the connection.
                // Disposing the command in finally does not close the reader, so the caller must
                // dispose it.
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
            // The adapter uses the shared command as its SelectCommand, including any parameters
            // already added.
            return new OleDbDataAdapter(_command);
        }

        /// <summary>
        /// Automatically generates single-table commands that are used to reconcile changes made to a <see cref="DataSet"/> instance with the associated database provider.
        /// </summary>
        /// <param name="adapter">The <see cref="DbDataAdapter"/> instance associated with this instance.</param>
        /// <returns>A <see cref="DbCommandBuilder"/> instance used for reconcile changes made to a database with the associated <see cref="DataSet"/> instance.</returns>
        protected override DbCommandBuilder CreateCommandBuilder(DbDataAdapter adapter)
        {
            // Square brackets are the quoting style that Access and Excel accept for names with
            // spaces, such as a column named "Order Date" or a sheet name like [Sheet1$].
            return new OleDbCommandBuilder((OleDbDataAdapter) adapter) { QuotePrefix = @"[", QuoteSuffix = @"]" };
        }

        public override string CreateDeleteCommand(string table, string where)
        {
            // A WHERE clause is required, so this method never builds a statement that deletes
            // every row. Null or empty input throws ArgumentException.
            Thrower.ThrowArgumentExceptionIf(String.IsNullOrEmpty(where), Messages.DbHelperWhereRequired, "where");
            // "DELETE * FROM" is the Access SQL form. For example, table "Orders" and where "Id =
            // 5" give "DELETE * FROM Orders WHERE Id = 5". The text is stored in Sql as well as
            // returned. Both arguments are inserted into the statement exactly as given.
            return Sql = string.Format("DELETE * FROM {0} WHERE {1}", table, where);
        }
        #endregion
    }
}
