using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Text;

using CorePlus.Core;
using CorePlus.Sql.Properties;
using CorePlus.RunTime;

using static CorePlus.RunTime.Thrower;

namespace CorePlus.Sql {
    /// <summary>
    /// Provides generalized methods for creating, populating, or manipulating
    /// databases via an instance of <see cref="System.Data.IDbConnection"/>
    /// and its derivatives.
    /// </summary>
    [CLSCompliant(true), DebuggerDisplay("{_devDebug()}")]
    public abstract class DbHelper :
        IDisposable {

        #region Constructors

        /// <summary>
        /// Initializes an instance of <see cref="DbHelper"/>.
        /// </summary>
        protected DbHelper() { }

        #endregion

        #region Fields

        /// <summary>
        /// Backing store for DefaultConnectionString, shared by all instances.
        /// </summary>
        private static string _defaultConnectionString;

        #endregion

        #region Public abstract methods

        /// <summary>
        /// Extracts a connection string based on the supplied
        /// <paramref name="dataSource"/> and overridden parameters.
        /// </summary>
        /// <param name="dataSource">
        /// Data source to be used in a new connection string, e.g.
        /// - a complete connection string
        /// - the machine name of a database server
        /// - the abstract database or provider-specific connection file,
        ///   e.g. datafile.mdf for MSSQL or mydatabase.db for SQLite
        /// </param>
        /// <param name="userName">
        /// User name for database access (if applicable).
        /// </param>
        /// <param name="password">
        /// Password for database access (if applicable).
        /// </param>
        /// <param name="database">
        /// Initial database (e.g. catalog for MSSQL), or if applicable, a
        /// user session ID, e.g. "Session=MSSQLSYSTEMRESOURCE;" for Oracle
        /// access.
        /// </param>
        /// <param name="openTimeout">
        /// Number of seconds to wait for a connection to open - if not
        /// specified, whatever number is asserted in the connection string or
        /// the provider's default is used.
        /// </param>
        /// <param name="connTimeout">
        /// Number of seconds to wait between operating - if not specified,
        /// whatever number is asserted in the connection string or the
        /// provider's default is used.
        /// </param>
        /// <returns>
        /// A connection string appropriate to the database technology, host,
        /// name, credentials, and other information supplied.
        /// </returns>
        protected abstract string CreateConnectionString(
            string dataSource, string userName, string password,
            string database, int openTimeout, int connTimeout);

        #endregion

        #region Public abstract properties

        /// <summary>
        /// Initializes and returns a connection to the database.
        /// </summary>
        public abstract IDbConnection Connection { get; }

        /// <summary>
        /// Initializes and returns a commmand or procedure for the database
        /// specified by <see cref="Connection"/>.
        /// </summary>
        public abstract IDbCommand Command { get; }

        /// <summary>
        /// Gets the instance of <see cref="IDataReader"/> holding rows that
        /// were returned by a query.
        /// </summary>
        public abstract IDataReader DataReader { get; protected set; }

        #endregion

        #region Public abstract methods

        /// <summary>
        /// Adds a new parameter to the active data command, going with its
        /// original type.
        /// </summary>
        /// <typeparam name="T">
        /// Type of the parameter to add.
        /// </typeparam>
        /// <param name="name">
        /// Name of the parameter to add.
        /// </param>
        /// <param name="value">
        /// Value of the parameter to add.
        /// </param>
        /// <returns>
        /// The newly added parameter.
        /// </returns>
        public abstract IDbDataParameter AddParameter<T>(string name, T value);

        /// <summary>
        /// Adds a new parameter to the active data command, going with its
        /// original type.
        /// </summary>
        /// <param name="name">
        /// Name of the parameter to add.
        /// </param>
        /// <param name="value">
        /// Value of the parameter to add.
        /// </param>
        /// <returns>
        /// The newly added parameter.
        /// </returns>
        public abstract IDbDataParameter AddParameter(string name,
            object value);

        /// <summary>
        /// Adds a new parameter to the active data command, going with its
        /// original type.
        /// </summary>
        /// <param name="name">
        /// Name of the parameter to add.
        /// </param>
        /// <param name="value">
        /// Value of the parameter to add.
        /// </param>
        /// <returns>
        /// The newly added parameter.
        /// </returns>
        public abstract IDbDataParameter AddParameter(string name,
            byte[] value);

        /// <summary>
        /// Creates a new adapter that can fill datasets and resolve updates
        /// for its related <see cref="System.Data.Common.DbCommandBuilder"/>.
        /// </summary>
        /// <returns>An instantiated instance of a
        /// <see cref="System.Data.Common.DbDataAdapter"/> type.</returns>
        public abstract DbDataAdapter CreateAdapter();

        /// <summary>
        /// Creates a command builder for the type to build commands from the
        /// provided adpater.
        /// </summary>
        /// <param name="adapter">The source of the adapter to build a
        /// command builder from.</param>
        /// <returns>An instantiated instance of a
        /// <see cref="System.Data.Common.DbCommandBuilder"/> type.</returns>
        protected abstract DbCommandBuilder CreateCommandBuilder(
            DbDataAdapter adapter);
        #endregion

        #region Public methods
        /// <summary>
        /// Obtains a connection string based on the supplied
        /// <paramref name="dataSource"/> and overridden parameters, then sets
        /// the <see cref="ConnectionString"/> for the database connection.
        /// </summary>
        /// <param name="dataSource">
        /// Data source to be used in a new connection string, e.g.
        /// - a complete connection string
        /// - the machine name of a database server
        /// - the abstract database or provider-specific connection file,
        ///   e.g. datafile.mdf for MSSQL or mydatabase.db for SQLite
        /// </param>
        /// <param name="userName">
        /// User name for database access (if applicable).
        /// </param>
        /// <param name="password">
        /// Password for database access (if applicable).
        /// </param>
        /// <param name="database">
        /// Initial database (e.g. catalog for MSSQL), or if applicable, a
        /// user session ID, e.g. "Session=MSSQLSYSTEMRESOURCE;" for Oracle
        /// access.
        /// </param>
        /// <param name="connTimeout">
        /// Number of seconds to wait between operating - if not specified,
        /// whatever number is asserted in the connection string or the
        /// provider's default is used.
        /// </param>
        /// <param name="openTimeout">
        /// Number of seconds to wait for a connection to open - if not
        /// specified, whatever number is asserted in the connection string or
        /// the provider's default is used.
        /// </param>
        public void SetConnectionString(string dataSource,
            string userName = null, string password = null,
            string database = null, int connTimeout = -1,
            int openTimeout = -1) {

            #region Requirements

            ThrowArgumentNullExceptionIf(dataSource, nameof(dataSource));

            // A '=' marks a complete connection string of key=value pairs. It replaces the current
            // string verbatim, and the user, password, database and timeouts are ignored. A bare
            // name such as a machine name or file goes through CreateConnectionString.
            if (dataSource.IndexOf('=') >= 0) {
                // replace the connection string instead
                ConnectionString = dataSource;
                return;
            }
            // "?? 1" keeps null as null, while an empty string has length 0 and becomes null.
            // Implementations therefore receive null or a non-empty string, never "".
            if ((userName?.Length ?? 1) == 0) userName = null;
            if ((password?.Length ?? 1) == 0) password = null;
            if ((database?.Length ?? 1) == 0) database = null;

            #endregion
            
            // The abstract signature takes openTimeout before connTimeout, the reverse of this
            // method's parameter order. Swapping these two arguments would exchange the timeouts
            // silently. Both arrive as -1 when the caller omits them.
            ConnectionString = CreateConnectionString(
                dataSource, userName, password, database, openTimeout,
                connTimeout);
        }

        /// <summary>
        /// Using the connection string whose key is specified, sets
        /// <see cref="ConnectionString"/> to the connection's value.
        /// </summary>
        /// <param name="configSectionNodeName">
        /// The key name associated with the connection string.
        /// </param>
        /// <returns>
        /// A string instance representing the connection string and whether or
        /// not it was extracted.
        /// </returns>
        public string LoadConnectionString(string configSectionNodeName) {
            // A name missing from the configuration gives null. ConnectionString is then left
            // unchanged and null is returned. Otherwise the assignment's value is returned.
            ConnectionStringSettings css =
                ConfigurationManager.ConnectionStrings[configSectionNodeName];

            return css == null ? null :
                ConnectionString = css.ConnectionString;
        }

        /// <summary>
        /// Using the connection string at the specified index, sets
        /// <see cref="ConnectionString"/> to the connection's value.
        /// </summary>
        /// <param name="index">
        /// The index within the connection string collection for the string
        /// association.
        /// </param>
        /// <returns>
        /// A string instance representing the connection string and whether or
        /// not it was extracted.
        /// </returns>
        public string LoadConnectionString(int index) {
            // The null check covers only a null entry. An index outside the collection is left to
            // the collection's own indexer.
            ConnectionStringSettings css =
                ConfigurationManager.ConnectionStrings[index];

            return css == null ? null :
                ConnectionString = css.ConnectionString;
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Gets or sets the wait time before the command times out during
        /// operations with <see cref="IDbCommand"/>.
        /// </summary>
        public int CommandTimeout {
            // All of these pass-through members act on whatever Command or Connection returns at
            // each call. Their settings persist only if those getters hand back the same instance
            // every time.
            get => Command.CommandTimeout;
            set => Command.CommandTimeout = value;
        }

        /// <summary>
        /// Gets a value indicating whether the database connection is closed
        /// (<see langword="true" />) or open (<see langword="false" />).
        /// </summary>
        public bool IsClosed => Connection.State != ConnectionState.Open;

        /// <summary>
        /// Gets or sets the connection string used to open the database.
        /// </summary>
        public string ConnectionString {
            get => Connection.ConnectionString;
            // Providers commonly reject a new connection string while the connection is open.
            // Change it only after Close.
            set => Connection.ConnectionString = value;
        }

        /// <summary>
        /// Gets data parameters that are relevant to the query being loaded
        /// into the database. These parameters may set the string for a
        /// query or procedure, or be part of one.
        /// </summary>
        public IDataParameterCollection Parameters => Command.Parameters;

        #endregion

        #region Public methods

        /// <summary>
        /// Wraps <see cref="IDbConnection.Open()"/> for invoking the database
        /// connection given the implied connection string.
        /// </summary>
        public void Open() {
            // IDbConnection.Open on an already open connection typically throws
            // InvalidOperationException, hence the early return.
            if (Connection.State == ConnectionState.Open) return;
            Connection.Open();
        }

        /// <summary>
        /// Wraps <see cref="IDataReader.Close()"/> for closing the data
        /// reader if it is set and still open.
        /// </summary>
        public void CloseReader() {
            // The getter is read once, and an already closed reader is skipped.
            IDataReader dataReader = DataReader;
            if (dataReader != null && !dataReader.IsClosed)
                dataReader.Close();
        }

        /// <summary>
        /// Wraps <see cref="IDbConnection.Close()"/> for closing the
        /// database connection as well as wrapping
        /// <see cref="IDataReader.Close()"/> if it is set.
        /// </summary>
        public void Close() {
            // The reader is closed before the connection. DataReader keeps its reference, so
            // CanRead turns false through IsClosed rather than through null.
            IDataReader dataReader = DataReader;
            if (dataReader != null && !dataReader.IsClosed)
                dataReader.Close();
            IDbConnection cn = Connection;
            if (cn.State == ConnectionState.Open)
                cn.Close();
        }

        /// <summary>
        /// Wraps <see cref="IDbConnection.ChangeDatabase(String)"/> for
        /// changing the currently selected database from the beginning of the
        /// command.
        /// </summary>
        /// <param name="databaseName">
        /// The name of the database to switch to.
        /// </param>
        public void ChangeDatabase(string databaseName) =>
            Connection.ChangeDatabase(databaseName);

        /// <summary>
        /// Gets or sets the SQL string.
        /// </summary>
        public string Sql {
            get => CommandText;
            set {
                // Sql and Procedure share CommandText, so reading Sql after setting Procedure
                // returns the procedure name.
                CommandType = CommandType.Text;
                CommandText = value;
            }
        }

        /// <summary>
        /// Gets or sets the stored procedure.
        /// </summary>
        public string Procedure {
            get => CommandText;
            set {
                CommandType = CommandType.StoredProcedure;
                CommandText = value;
            }
        }

        /// <summary>
        /// Gets or sets the type of command represented by the
        /// current <see cref="Command"/>.
        /// </summary>
        public CommandType CommandType {
            get => Command.CommandType;
            set => Command.CommandType = value;
        }

        /// <summary>
        /// Gets or sets the <see cref="Command"/> text commands to run against
        /// the data source.
        /// </summary>
        public string CommandText {
            get => Command.CommandText;
            set => Command.CommandText = value;
        }

        /// <summary>
        /// Wraps <see cref="String.Format(String, Object[])"/> for setting the
        /// string and replacing format items in it with text equivalents of
        /// the corresponding objects in <paramref name="args"/>.
        /// </summary>
        /// <param name="sql">
        /// Query including the string to use.
        /// </param>
        /// <param name="args">
        /// Arguments to the query.
        /// </param>
        public void SetSql(string sql, params object[] args) =>
            Sql = string.Format(sql, args);

        #endregion

        #region AddParameter

        /// <summary>
        /// Wraps <see cref="AddParameter(String, Object)"/> for adding a new
        /// parameter to the current command that is a <see cref="DateTime"/>
        /// type.
        /// </summary>
        /// <param name="name">
        /// Name of the parameter to add.
        /// </param>
        /// <param name="value">
        /// Value of the parameter to add.
        /// </param>
        /// <returns>
        /// Newly added parameter.
        /// </returns>
        public virtual IDbDataParameter AddParameter(string name,
            DateTime value) => AddParameter<object>(name, value);

        #region Add Specific Size

        /// <summary>
        /// Wraps <see cref="AddParameter(String, Object)"/> and sets the size
        /// of the parameter.
        /// </summary>
        /// <typeparam name="T">
        /// Type of the parameter to add.
        /// </typeparam>
        /// <param name="name">
        /// Name of the parameter to add.
        /// </param>
        /// <param name="value">
        /// Value of the parameter to add.
        /// </param>
        /// <param name="size">
        /// Size of the data for the parameter (such as the maximum characters
        /// in a string).
        /// </param>
        /// <returns>
        /// Newly added parameter.
        /// </returns>
        public IDbDataParameter AddParameter<T>(string name, T value,
            int size) {
            // This call resolves to the abstract AddParameter<T>(string, T), not to the object
            // overload. An exact T match beats the boxing conversion to object. The size is set on
            // the instance that call returns, after it is already in the collection.
            IDbDataParameter p = AddParameter(name, value);
            p.Size = size;
            return p;
        }

        /// <summary>
        /// Wraps <see cref="AddParameter(String, Object)"/> and sets the size
        /// of the parameter.
        /// </summary>
        /// <param name="name">
        /// Name of the parameter to add.
        /// </param>
        /// <param name="value">
        /// Value of the parameter to add.
        /// </param>
        /// <param name="size">
        /// Size of the data for the parameter (such as the maximum characters
        /// in a string).
        /// </param>
        /// <returns>
        /// Newly added parameter.
        /// </returns>
        public IDbDataParameter AddParameter(string name, object value,
            int size) {
            // Both AddParameter<object> and AddParameter(string, object) match here exactly. C#
            // prefers the non-generic one, so this goes to the object overload.
            IDbDataParameter p = AddParameter(name, value);
            p.Size = size;
            return p;
        }

        #endregion

        #region Add Nullable

        /// <summary>
        /// Wraps <see cref="AddParameter(String,Object)"/> for adding a new
        /// parameter to the current command, being a nullable structure of
        /// the specified <typeparamref name="T"/>.
        /// </summary>
        /// <typeparam name="T">
        /// Type of the parameter to add, being a nullable structure.
        /// </typeparam>
        /// <param name="name">
        /// Name of the parameter to add.
        /// </param>
        /// <param name="value">
        /// Value of the parameter to add.
        /// </param>
        /// <returns>
        /// Newly added parameter.
        /// </returns>
        public IDbDataParameter AddParameter<T>(string name, T? value)
            where T : struct =>
            value == null ? AddParameter(name, (object)null)
                          : AddParameter(name, value.Value);

        #endregion

        /// <summary>
        /// Wraps <see cref="IList.Add(object)"/> for adding a new parameter
        /// to the current <see cref="Command"/>.
        /// </summary>
        /// <param name="p">Parameter to add.</param>
        public void AddParameter(IDbDataParameter p) => Parameters.Add(p);

        /// <summary>
        /// Adds new parameters to the current command using a dictionary.
        /// </summary>
        /// <param name="d">
        /// Dictionary to add. The key must be the name of the parameter, and
        /// the value must be the value of the parameter.
        /// </param>
        public void AddParameters(IDictionary d) {

            #region Requirements

            ThrowArgumentNullExceptionIf(d, nameof(d));

            #endregion
            
            // Each key is cast to string as it is reached. A non-string key throws
            // InvalidCastException after the earlier keys have already been added. Values are
            // boxed as object, so the object overload is chosen, and a null value is passed as
            // null.
            foreach (string key in d.Keys) AddParameter(key, d[key]);
        }

        /// <summary>
        /// Adds new parameters of the specified sequence to the current
        /// command.
        /// </summary>
        /// <param name="p">
        /// Sequence of parameters to add.
        /// </param>
        public void AddParameters(IEnumerable<IDataParameter> p) {
            // A null sequence throws from GetEnumerator before anything is added. Elements are
            // added as given, in order.
            IDataParameterCollection pc = Parameters;
            using (IEnumerator<IDataParameter> e = p.GetEnumerator())
                while (e.MoveNext()) {
                    pc.Add(e.Current);
                }
        }

        /// <summary>
        /// Wraps <see cref="IList.Clear()"/> for clearing all parameters
        /// associated with the current command.
        /// </summary>
        public void ClearParameters() => Command.Parameters.Clear();

        /// <summary>
        /// Wraps <see cref="IDataParameterCollection.RemoveAt(string)" /> for
        /// removing the indicated parameter.
        /// </summary>
        /// <param name="name">The name of the parameter in the
        /// <see cref="Command"/> to remove.</param>
        public void RemoveParameter(string name) =>
            Command.Parameters.RemoveAt(name);

        /// <summary>
        /// Wraps <see cref="IList.RemoveAt(int)"/> for
        /// removing the indicated parameter.
        /// </summary>
        /// <param name="index">The index of the parameter within the
        /// <see cref="Command"/> to remove.</param>
        public void RemoveParameter(int index) =>
            ((IList)Command.Parameters).RemoveAt(index);

        #endregion

        #region Execute Query
        
        /// <summary>
        /// Opens the connection when it is not open. Otherwise it closes any reader still open,
        /// because many providers allow only one open reader per connection. Those providers throw
        /// on the next execute or BeginTransaction while a reader is open. When the connection was
        /// not open, the reader is left as it is.
        /// </summary>
        private void _executeRequirements() {
            if (Connection.State != ConnectionState.Open) Open();

            else {
                IDataReader dr = DataReader;

                if (dr != null && !dr.IsClosed) dr.Close();
            }
        }

        /// <summary>
        /// Method for executing the database query in its given state.
        /// </summary>
        public void Execute() {
            _executeRequirements();
            // Parameters are cleared in finally, on success and on failure alike, so every execute
            // consumes them and a rerun must add them again. DataReader is replaced only when
            // ExecuteReader returns. After a throw it keeps the previous reader or null.
            try { DataReader = Command.ExecuteReader();
            } finally { Command.Parameters.Clear(); }
        }

        /// <summary>
        /// Method for executing the database query in its given state.
        /// </summary>
        /// <param name="commandText">Command text to set to the command
        /// prior to executing it.</param>
        public void Execute(string commandText) {
            CommandText = commandText;
            Execute();
        }

        /// <summary>
        /// Alternate method for obtaining the reader as a return value of
        /// the function.
        /// </summary>
        /// <returns>Instance of the related reader.</returns>
        public IDataReader ExecuteReader() {
            // The returned reader is the same instance held in DataReader. The next execute, Close
            // or Dispose on this helper closes it under the caller.
            Execute();
            return DataReader;
        }

        /// <summary>
        /// Wraps <see cref="IDbCommand.ExecuteReader()"/> for executing the
        /// query in its given state using a
        /// <see cref="IDataReader"/> and <see cref="CommandBehavior"/>.
        /// </summary>
        /// <param name="behavior">Behavior of the reader to execute using the
        /// command.</param>
        /// <returns>Instance of the related reader</returns>
        public IDataReader ExecuteReader(CommandBehavior behavior) {
            _executeRequirements();
            try {
                // With CommandBehavior.CloseConnection, closing this reader also closes the
                // connection. The next execute reopens it through _executeRequirements.
                return DataReader = Command.ExecuteReader(behavior);
            } finally { Command.Parameters.Clear(); }
        }

        /// <summary>
        /// Method for executing the database query in the given state and
        /// returning the data reader.
        /// </summary>
        /// <param name="commandText">Command text to set to the command
        /// prior to executing it.</param>
        /// <returns>Instance of the related reader.</returns>
        public IDataReader ExecuteReader(string commandText) {
            Execute(commandText);
            return DataReader;
        }

        /// <summary>
        /// Alternate method for executing the query and obtaining a data
        /// reader using a modal <see cref="System.Data.CommandBehavior"/>.
        /// </summary>
        /// <param name="commandText">Command text to be set to the command
        /// prior to executing it.</param>
        /// <param name="behavior">Actions to taken on the data reader after
        /// completing the command.</param>
        /// <returns>
        /// An <see cref="System.Data.IDataReader"/> instance.
        /// </returns>
        public IDataReader ExecuteReader(string commandText,
            CommandBehavior behavior) {
            CommandText = commandText;
            return ExecuteReader(behavior);
        }

        /// <summary>
        /// Wraps <see cref="IDbCommand.ExecuteScalar()"/> for executing the
        /// query and returning a single value from it, ignoring all other
        /// results.
        /// </summary>
        /// <returns>Object specified by the first column of the query,
        /// or null if there are no rows.</returns>
        public Object ExecuteScalar() {
            _executeRequirements();
            // Returns null when there are no rows and DBNull.Value when the first cell is null.
            try { return Command.ExecuteScalar();
            } finally { Command.Parameters.Clear(); }
        }

        /// <summary>
        /// Wraps <see cref="IDbCommand.ExecuteScalar()"/> for executing the
        /// query and returning a single value from it, ignoring all other
        /// results.
        /// </summary>
        /// <param name="commandText">Term to pass to the <see cref="Command"/>
        /// prior to execution.</param>
        /// <returns>Object specified by the first column of the query,
        /// or null if there are no rows.</returns>
        public Object ExecuteScalar(string commandText) {
            CommandText = commandText;
            return ExecuteScalar();
        }

        /// <summary>
        /// Wraps <see cref="IDbCommand.ExecuteNonQuery()"/> for executing the
        /// query and ignoring any query results - used for updating the
        /// database.
        /// </summary>
        /// <returns>Count of rows affected.</returns>
        public int ExecuteNonQuery() {
            _executeRequirements();
            // Providers commonly return -1 for statements without a row count. ExecuteCommits
            // treats only values above zero as committed, so both 0 and -1 give false.
            try { return Command.ExecuteNonQuery();
            } finally { Command.Parameters.Clear(); }
        }

        /// <summary>
        /// Wraps <see cref="IDbCommand.ExecuteNonQuery()"/> for executing the
        /// query and ignoring any query results - used for updating the
        /// database.
        /// </summary>
        /// <param name="commandText">Term to pass to the <see cref="Command"/>
        /// prior to execution.</param>
        /// <returns>Count of rows affected.</returns>
        public int ExecuteNonQuery(string commandText) {
            CommandText = commandText;
            return ExecuteNonQuery();
        }

        /// <summary>
        /// Wraps <see cref="DataTable()"/> for executing the query and
        /// filling the given <see cref="DataTable"/>.
        /// </summary>
        /// <param name="dataTable">The table to be filled with the
        /// information requested from the data reader loaded from the query.
        /// </param>
        /// <returns>Filled <see cref="DataTable"/>.</returns>
        public DataTable ExecuteTable(DataTable dataTable) {

            #region Requirements

            // The null check runs before Execute, so a null table never runs the query or consumes
            // the parameters.
            ThrowArgumentNullExceptionIf(dataTable, nameof(dataTable));

            #endregion
            Execute();
            // Load consumes the first result set. Any further result sets remain on DataReader.
            dataTable.Load(DataReader);
            return dataTable;
        }

        /// <summary>
        /// Wraps <see cref="DataTable()"/> for constructing a new one and
        /// executing the query, then populating the constructed table.
        /// </summary>
        /// <returns>Filled <see cref="DataTable"/>.</returns>
        public DataTable ExecuteTable() {
            DataTable dataTable = new DataTable();

            Execute();
            dataTable.Load(DataReader);
            return dataTable;
        }

        /// <summary>
        /// Executes a query with the given text and returns a
        /// <see cref="DataTable"/> with all rows loaded from it.
        /// </summary>
        /// <param name="commandText">Command text to set to the command
        /// prior to executing it.</param>
        /// <returns>Filled <see cref="DataTable"/>.</returns>
        public DataTable ExecuteTable(string commandText) {
            CommandText = commandText;
            return ExecuteTable();
        }

        /// <summary>
        /// Executes a query with the given text and returns a
        /// <see cref="DataTable"/> with all rows loaded from the given data
        /// reader.
        /// </summary>
        /// <param name="commandText">Command text to set to the command
        /// prior to executing it.</param>
        /// <param name="dataTable">
        /// <see cref="DataTable"/> to populate the rows of from the
        /// <see cref="System.Data.IDataReader"/>.</param>
        /// <returns>Filled <see cref="DataTable"/>.</returns>
        public DataTable ExecuteTable(string commandText, DataTable dataTable)
        {
            CommandText = commandText;
            return ExecuteTable(dataTable);
        }

        /// <summary>
        /// Wraps <see cref="DataSet.Load(IDataReader,LoadOption,String[])"/>
        /// for executing the query and filling the tables of a newly
        /// instantiated <see cref="DataSet"/> with its result.
        /// </summary>
        /// <param name="tables">Collection of tables to share the
        /// constructed set.</param>
        /// <returns>Filled <see cref="DataSet"/>.</returns>
        public DataSet ExecuteDataSet(params string[] tables) {

            DataSet dataSet = new DataSet();

            Execute();
            // OverwriteChanges replaces both the current and original row versions. Result sets
            // fill the named tables in order, the first into tables[0].
            dataSet.Load(DataReader, LoadOption.OverwriteChanges,
                tables);
            return dataSet;
        }

        /// <summary>
        /// Wraps <see cref="DataSet.Load(IDataReader,LoadOption,String[])"/>
        /// for executing the query and filling the tables of the supplied
        /// <see cref="DataSet"/> with its result.
        /// </summary>
        /// <param name="dataSet"><see cref="DataSet"/> to populate the
        /// tables of from the <see cref="System.Data.IDataReader"/>.</param>
        /// <param name="tables">Collection of tables to share the
        /// constructed set.</param>
        /// <returns>Filled <see cref="DataSet"/>.</returns>
        public DataSet ExecuteDataSet(DataSet dataSet, params string[] tables)
        {
            // No null check is made here, so a null dataSet fails only after the query has run and
            // the parameters were cleared.
            Execute();
            dataSet.Load(DataReader, LoadOption.OverwriteChanges,
                tables);
            return dataSet;
        }

        /// <summary>
        /// Executes the query specified by the given
        /// <paramref name="commandText"/> and returns a dataset composed
        /// from results of the query.
        /// </summary>
        /// <param name="commandText">Command text to set to the command
        /// prior to executing it.</param>
        /// <param name="tables">Collection of tables to share the
        /// constructed set.</param>
        /// <returns>Filled <see cref="DataSet"/>.</returns>
        public DataSet ExecuteDataSet(string commandText,
            params string[] tables) {
            CommandText = commandText;
            return ExecuteDataSet(tables);
        }

        /// <summary>
        /// Executes the query specified by the given
        /// <paramref name="commandText"/> and fills the tables of the
        /// supplied <see cref="DataSet"/> with its result.
        /// </summary>
        /// <param name="commandText">Command text to set to the command
        /// prior to executing it.</param>
        /// <param name="dataSet"><see cref="DataSet"/> to populate the
        /// tables of from the <see cref="System.Data.IDataReader"/>.</param>
        /// <param name="tables">Collection of tables to share the
        /// constructed set.</param>
        /// <returns>Filled <see cref="DataSet"/>.</returns>
        public DataSet ExecuteDataSet(string commandText, DataSet dataSet,
            params string[] tables) {
            CommandText = commandText;
            return ExecuteDataSet(dataSet, tables);
        }

        /// <summary>
        /// Wraps <see cref="ExecuteNonQuery()"/> for performing a non-query
        /// operation and returning a success value indicating whether or not
        /// it committed.
        /// </summary>
        /// <returns><see langword="true"/> if committed;
        /// otherwise <see langword="false"/>.</returns>
        public bool ExecuteCommits() => ExecuteNonQuery() > 0;

        /// <summary>
        /// Wraps <see cref="ExecuteNonQuery()"/> for performing a non-query
        /// operation given the specified <paramref name="commandText"/> and
        /// returns a success value indicating whether or not it committed.
        /// </summary>
        /// <param name="commandText">The query to execute for its commit.
        /// </param>
        /// <returns><see langword="true"/> if committed;
        /// otherwise <see langword="false"/>.</returns>
        public bool ExecuteCommits(string commandText)
            => ExecuteNonQuery(commandText) > 0;

        /// <summary>
        /// Method to try executing the command given the parameters
        /// without processing it.
        /// </summary>
        /// <returns>New index or affected record.</returns>
        public int TryExecute() {
            // -1 is the failure value. Any exception from ExecuteNonQuery or Commit is rolled back
            // and reported as -1. Failures while opening or beginning the transaction, or from
            // Rollback itself, propagate. Unlike the other execute methods, parameters stay on the
            // command afterwards.
            var rtn = -1; // Starting return value.

            // This must precede BeginTransaction, which needs an open connection and, on many
            // providers, no open reader.
            _executeRequirements();
            using (IDbTransaction t = Command.Transaction =
                Connection.BeginTransaction()) {
                try {
                    rtn = Command.ExecuteNonQuery();
                    t.Commit();
                } catch {
                    t.Rollback();
                    rtn = -1;
                }
            }
            return rtn;
        }

        /// <summary>
        /// Method to try executing the command given the parameters where
        /// out of this memory for execution in which it returns a -1
        /// "connection failed" value or an index containing a newly created
        /// row.
        /// </summary>
        /// <param name="commandText">The query to execute for its commit.
        /// </param>
        /// <returns>New index or affected record.</returns>
        public int TryExecute(string commandText) {
            Command.CommandText = commandText;
            return TryExecute();
        }

        /// <summary>
        /// Wraps the <see cref="IDbCommand.Cancel"/> method.
        /// </summary>
        public void Cancel() => Command.Cancel();

        /// <summary>
        /// Method to count the number of records in the specified table.
        /// </summary>
        /// <param name="table">Table name to execute the count.</param>
        /// <param name="where">The option conditions to include within
        /// the resulting count.</param>
        /// <returns>Count of the number of records within the table.
        /// </returns>
        public virtual int ExecuteCount(string table, string where) {
            // CreateCountCommand switches the command to Text and keeps any parameters already
            // added. The unboxing cast succeeds only when the provider returns a boxed Int32. An
            // Int64 or decimal count throws InvalidCastException.
            CreateCountCommand(table, where);
            return (int)ExecuteScalar();
        }
        #endregion

        #region Read Data

        /// <summary>
        /// Indicates whether or not data can be read by quickly verifying that
        /// the reader has been set and is not closed.
        /// </summary>
        public bool CanRead => DataReader?.IsClosed == false;

        /// <summary>
        /// Wraps the <see cref="IDataReader.FieldCount"/> property which gets
        /// the number of columns in the current row.
        /// </summary>
        public int FieldCount => DataReader?.FieldCount ?? -1;

        /// <summary>
        /// Wraps the <see cref="IDataReader.Read()"></see> method.
        /// </summary>
        /// <returns>Value indicating whether or not another line is readable.
        /// </returns>
        public bool Read() => DataReader.Read();

        /// <summary>
        /// Wraps the <see cref="IDataReader.NextResult()"/> method.
        /// </summary>
        /// <returns>Value indicating whether or not another result is
        /// available.</returns>
        public bool NextResult() => DataReader.NextResult();

        #region GetNullable

        /// <summary>
        /// Wraps <see cref="IDataRecord.this[int]" /> and gets the column
        /// value for nullable <see cref="ValueType"/> columns.
        /// </summary>
        /// <typeparam name="T">ValueType of the Nullable column to get
        /// values from.</typeparam>
        /// <param name="name">Column name to get value from.</param>
        /// <returns>Column value from the table.</returns>
        public T? GetNullable<T>(string name) where T : struct {
            // "value is T" matches only the exact boxed type, so a long column read as
            // GetNullable<int> gives null rather than a converted value.
            object value = DataReader[name];
            return Convert.IsDBNull(value) ? null
                : value is T ? (T?)(T)value : null;
        }

        /// <summary>
        /// Wraps <see cref="IDataRecord.this[int]" /> and gets the column
        /// value for nullable <see cref="ValueType"/> columns.
        /// </summary>
        /// <typeparam name="T">ValueType of the Nullable column to get
        /// values from.</typeparam>
        /// <param name="name">Column name to get value from.</param>
        /// <param name="defaultValue">Value to use in place of a value of
        /// another type from the table.</param>
        /// <returns>Column value from the table.</returns>
        public T? GetNullable<T>(string name, T? defaultValue)
            where T : struct {
            // defaultValue applies only to a type mismatch, while DBNull still yields null.
            // Example: a cell holding int 5 read with GetNullable<long>(name, 7) gives 7.
            object value = DataReader[name];
            return Convert.IsDBNull(value) ? null
                : (value is T) ? (T)value : defaultValue;
        }

        /// <summary>
        /// Wraps <see cref="IDataRecord.this[int]" /> and gets the column
        /// value for nullable <see cref="ValueType"/> columns.
        /// </summary>
        /// <typeparam name="T">ValueType of the Nullable column to get
        /// values from.</typeparam>
        /// <param name="i">Column index to get value from.</param>
        /// <returns>Column value from the table.</returns>
        public T? GetNullable<T>(int i) where T : struct {
            object value = DataReader.GetValue(i);
            return Convert.IsDBNull(value) ? null :
                (value is T) ? (T?)(T)value : null;
        }

        /// <summary>
        /// Wraps <see cref="IDataRecord.this[int]" /> and gets the column
        /// value for nullable <see cref="ValueType"/> columns.
        /// </summary>
        /// <typeparam name="T">ValueType of the Nullable column to get
        /// values from.</typeparam>
        /// <param name="i">Column index to get value from.</param>
        /// <param name="defaultValue">Value to use in place of a value of
        /// another type from the table.</param>
        /// <returns>Column value from the table.</returns>
        public T? GetNullable<T>(int i, T? defaultValue) where T : struct
        {
            object value = DataReader.GetValue(i);
            return Convert.IsDBNull(value) ? null :
                value is T ? (T)value : defaultValue;
        }

        #endregion

        #region GetBoolean

        /// <summary>
        /// Wraps <see cref="IDataRecord.this[int]" /> and gets the column
        /// value for <see cref="Boolean"/> columns.
        /// </summary>
        /// <param name="name">Column name to get value from.</param>
        /// <param name="defaultValue">Value to use in place of DBNull
        /// value from the table.</param>
        /// <returns>Column value from the table.</returns>
        public bool GetBool(string name, bool defaultValue = false)
        {
            object value = DataReader[name];
            // The unboxing needs a stored bool, so a numeric 0 or 1 throws InvalidCastException.
            // An unknown column name throws from the reader's indexer.
            return value is System.DBNull ? defaultValue : (bool)value;
        }

        /// <summary>
        /// Wraps <see cref="IDataRecord.this[int]" /> and gets the column
        /// value for <see cref="Boolean"/> columns.
        /// </summary>
        /// <param name="i">Column index to get value from.</param>
        /// <param name="defaultValue">Value to use in place of DBNull
        /// value from the table.</param>
        /// <returns>Column value from the table.</returns>
        public bool GetBool(int i, bool defaultValue = false) =>
            DataReader[i] is System.DBNull ? defaultValue :
                DataReader.GetBoolean(i);

        #endregion

        #region GetString

        /// <summary>
        /// Wraps <see cref="IDataRecord.this[int]" /> and gets the column
        /// value for <see cref="String"/> columns.
        /// </summary>
        /// <param name="name">Column name to get string from.</param>
        /// <param name="defaultValue">Value to use in place of DBNull
        /// value from the table.</param>
        /// <returns>Column value from the table.</returns>
        public string GetString(string name, string defaultValue = null)
        {
            object value = DataReader[name];
            // ToString formats numbers and dates with the current culture. For example, 1.5
            // becomes "1,5" under a German culture.
            return value is System.DBNull ? defaultValue : value.ToString();
        }

        /// <summary>
        /// Wraps <see cref="IDataRecord.this[int]" /> and gets the column
        /// value for <see cref="String"/> columns.
        /// </summary>
        /// <param name="i">Column index for string value from.</param>
        /// <param name="defaultValue">Value to use in place of DBNull
        /// value from the table.</param>
        /// <returns>Column value from the table.</returns>
        public string GetString(int i, string defaultValue = null) {
            object value = DataReader[i];
            return value is DBNull ? defaultValue : value.ToString();
        }
        #endregion

        #region GetDateTime

        /// <summary>
        /// Wraps <see cref="IDataRecord.this[int]" /> and gets the column
        /// value for <see cref="DateTime"/> columns.
        /// </summary>
        /// <param name="name">Column name to get value from.</param>
        /// <returns>Column value from the table.</returns>
        public DateTime GetDateTime(string name)
        {
            object value = DataReader[name];
            // A null cell comes back as DateTime.MinValue, which cannot be told apart from a
            // stored MinValue.
            return value is DBNull ? DateTime.MinValue : (DateTime)value;
        }

        /// <summary>
        /// Wraps <see cref="IDataRecord.this[int]" /> and gets the column
        /// value for <see cref="DateTime"/> columns.
        /// </summary>
        /// <param name="name">Column name to get value from.</param>
        /// <param name="defaultValue">Value to use in place of DBNull
        /// value from the table.</param>
        /// <returns>Column value from the table.</returns>
        public DateTime GetDateTime(string name, DateTime defaultValue)
        {
            object value = DataReader[name];
            return value is DBNull ? defaultValue : (DateTime)value;
        }

        /// <summary>
        /// Wraps <see cref="IDataRecord.this[int]" /> and gets the column
        /// value for <see cref="DateTime"/> columns.
        /// </summary>
        /// <param name="i">Column index to get value from.</param>
        /// <returns>Column value from the table.</returns>
        public DateTime GetDateTime(int i) => DataReader[i] is DBNull
            ? DateTime.MinValue : DataReader.GetDateTime(i);

        /// <summary>
        /// Wraps <see cref="IDataRecord.this[int]" /> and gets the column
        /// value for <see cref="DateTime"/> columns.
        /// </summary>
        /// <param name="i">Column index to get value from.</param>
        /// <param name="defaultValue">Value to use in place of DBNull
        /// value from the table.</param>
        /// <returns>Column value from the table.</returns>
        public DateTime GetDateTime(int i, DateTime defaultValue) =>
            DataReader[i] is DBNull ? defaultValue : DataReader.GetDateTime(i);

        #endregion

        #region GetInt32

        /// <summary>
        /// Wraps <see cref="IDataRecord.this[int]" /> and gets the column
        /// value for <see cref="int"/> columns.
        /// </summary>
        /// <param name="name">Column name to get value from.</param>
        /// <param name="defaultValue">Value to use in place of DBNull
        /// value from the table.</param>
        /// <returns>Column value from the table.</returns>
        public int GetInt(string name, int defaultValue = 0)
        {
            object value = DataReader[name];
            // The unboxing needs an exact Int32, so a short or long column throws
            // InvalidCastException here.
            return value is DBNull ? defaultValue : (int)value;
        }

        /// <summary>
        /// Wraps <see cref="IDataRecord.this[int]" /> and gets the column
        /// value for <see cref="int"/> columns.
        /// </summary>
        /// <param name="i">Column index to get value from.</param>
        /// <param name="defaultValue">Value to use in place of DBNull
        /// value from the table.</param>
        /// <returns>Column value from the table.</returns>
        public int GetInt(int i, int defaultValue = 0) =>
            DataReader[i] is DBNull ? defaultValue : DataReader.GetInt32(i);

        #endregion

        #region GetInt16

        /// <summary>
        /// Wraps <see cref="IDataRecord.this[int]" /> and gets the column
        /// value for <see cref="Int16"/> columns.
        /// </summary>
        /// <param name="name">Column name to get value from.</param>
        /// <returns>Column value from the table.</returns>
        public short GetShort(string name, short defaultValue = 0)
        {
            object value = DataReader[name];
            // The unboxing needs an exact Int16, so a byte or int column throws
            // InvalidCastException.
            return (value is System.DBNull) ? defaultValue : (short)value;
        }

        /// <summary>
        /// Wraps <see cref="IDataRecord.this[int]" /> and gets the column
        /// value for <see cref="Int16"/> columns.
        /// </summary>
        /// <param name="i">Column index to get value from.</param>
        /// <returns>Column value from the table.</returns>
        public short GetShort(int i, short defaultValue = 0) =>
            DataReader[i] is DBNull ? defaultValue : DataReader.GetInt16(i);

        #endregion

        #region GetInt64

        /// <summary>
        /// Wraps <see cref="IDataRecord.this[int]" /> and gets the column
        /// value for <see cref="Int64"/> columns.
        /// </summary>
        /// <param name="name">Column name to get value from.</param>
        /// <returns>Column value from the table.</returns>
        public long GetLong(string name, long defaultValue = 0) {
            object value = DataReader[name];
            // The unboxing needs an exact Int64, so an int column throws InvalidCastException.
            return value is System.DBNull ? defaultValue : (long)value;
        }

        /// <summary>
        /// Wraps <see cref="IDataRecord.this[int]" /> and gets the column
        /// value for <see cref="Int64"/> columns.
        /// </summary>
        /// <param name="i">Column index to get value from.</param>
        /// <returns>Column value from the table.</returns>
        public long GetLong(int i, long defaultValue = 0) => DataReader[i] is
            DBNull ? defaultValue : DataReader.GetInt64(i);
        #endregion

        #region GetValue

        /// <summary>
        /// Wraps <see cref="IDataRecord.this[int]" /> and gets the object
        /// value for given columns.
        /// </summary>
        /// <param name="name">Column name to get value from.</param>
        /// <param name="defaultValue">Value to use in place of DBNull
        /// value from the table.</param>
        /// <returns>Column value from the table.</returns>
        public object GetValue(string name, object defaultValue = null)
        {
            object value = DataReader[name];
            return Convert.IsDBNull(value) ? defaultValue : value;
        }

        /// <summary>
        /// Wraps <see cref="IDataRecord.this[int]" /> and gets the object
        /// value for given columns.
        /// </summary>
        /// <param name="i">Column index to get value from.</param>
        /// <param name="defaultValue">Value to use in place of DBNull
        /// value from the table.</param>
        /// <returns>Column value from the table.</returns>
        public object GetValue(int i, object defaultValue = null)
        {
            object value = DataReader[i];
            return Convert.IsDBNull(value) ? defaultValue : value;
        }

        /// <summary>
        /// Wraps <see cref="IDataRecord.this[int]" /> and gets the object
        /// value for given columns.
        /// </summary>
        /// <returns>Column value from the table.</returns>
        public object[] GetArray() {
            // Fills by column index, so values[i] is column i. The loop direction does not affect
            // the result. DBNull cells are kept as DBNull. Without a current row GetValue throws
            // InvalidOperationException, which _devDebug relies on.
            var n = DataReader.FieldCount;
            var values = new object[n];

            for (var i = n - 1; i >= 0; --i)
                values[i] = DataReader.GetValue(i);
            return values;
        }

        /// <summary>
        /// Wraps <see cref="IDataRecord.this[int]" /> and gets the object
        /// value for given columns.
        /// </summary>
        /// <typeparam name="T">Type to cast the result as.</typeparam>
        /// <param name="name">Column name to get value from.</param>
        /// <param name="defaultValue">Value to use in place of DBNull
        /// value from the table.</param>
        /// <returns>Column value from the table.</returns>
        public T GetValue<T>(string name, T defaultValue = default(T))
        {
            object value = DataReader[name];
            // DBNull maps to defaultValue. For value types, (T) is an unboxing that needs the
            // exact type. T = int? works on a boxed int, but T = long on a boxed int throws
            // InvalidCastException.
            return Convert.IsDBNull(value) ? defaultValue : (T)value;
        }

        /// <summary>
        /// Wraps <see cref="IDataRecord.this[int]" /> and gets the object
        /// value for given columns.
        /// </summary>
        /// <typeparam name="T">Type to cast the result as.</typeparam>
        /// <param name="i">Column index to get value from.</param>
        /// <param name="defaultValue">Value to use in place of DBNull
        /// value from the table.</param>
        /// <returns>Column value from the table.</returns>
        public T GetValue<T>(int i, T defaultValue = default(T))
        {
            object value = DataReader[i];
            return Convert.IsDBNull(value) ? defaultValue : (T)value;
        }

        /// <summary>
        /// Method to try and return a column value cast as the specified
        /// type else provide the default value specified.
        /// </summary>
        /// <typeparam name="T">Type to cast the result as.</typeparam>
        /// <param name="i">Column index to get value from.</param>
        /// <param name="defaultValue">Value to use in place of DBNull
        /// value from the table.</param>
        /// <returns>Column value from the table.</returns>
        public T TryGetValue<T>(int i, T defaultValue = default(T)) {
            // Any exception yields defaultValue. That covers an unknown column, no current row, a
            // type mismatch, and DBNull cast to a value type. TryGetValue<object> on a null cell
            // returns DBNull.Value, not the default, because that cast succeeds.
            try { return (T)DataReader[i]; }
            catch { return defaultValue; }
        }

        /// <summary>
        /// Method to try and return a column value cast as the specified
        /// type else provide the default value specified.
        /// </summary>
        /// <typeparam name="T">Type to cast the result as.</typeparam>
        /// <param name="name">Column name to get value from.</param>
        /// <param name="defaultValue">Value to use in place of DBNull
        /// value from the table.</param>
        /// <returns>Column value from the table.</returns>
        public T TryGetValue<T>(string name, T defaultValue = default(T)) {
            try { return (T)DataReader[name]; }
            catch { return defaultValue; }
        }
        #endregion

        #endregion

        #region Dispose
        /// <summary>
        /// Wraps <see cref="IDbCommand.Dispose()"/>,
        /// <see cref="IDbConnection.Dispose()"/>, and
        /// <c>IDataReader.Dispose()</c> in order to release the resources
        /// used by the database.
        /// </summary>
        public void Dispose() {
            // The reader, then the command, then the connection are released, each before the
            // object it depends on.
            if (DataReader != null) DataReader.Dispose();
            IDbConnection connection = Connection;
            Command.Dispose();
            connection.Dispose();
        }
        #endregion

        #region Schema
        /// <summary>
        /// Setting Continue makes Fill skip a row that raises an error while being loaded, instead
        /// of throwing. The count Fill returns excludes skipped rows. The handler is static and
        /// keeps no reference to this instance.
        /// </summary>
        private static void _dataAdapter_FillError(object sender,
            FillErrorEventArgs e) { e.Continue = true; }

        private DbDataAdapter _createAdapter() {
            // An open reader would keep the connection busy for the adapter's own command.
            CloseReader();

            DbDataAdapter adapter = CreateAdapter();

            adapter.FillError += _dataAdapter_FillError;
            return adapter;
        }

        private DbCommandBuilder _createCommandBuilder() {
            CloseReader();

            DbDataAdapter adapter = CreateAdapter();

            // With ContinueUpdateOnError, a row whose update fails gets its RowError set and the
            // adapter moves on instead of throwing. Example: of 10 changed rows, 2 fail. Update
            // returns 8, and those 2 rows carry RowError.
            adapter.ContinueUpdateOnError = true;

            // CreateCommandBuilder must bind the builder to this adapter. The Update methods reach
            // the adapter only through builder.DataAdapter.
            DbCommandBuilder builder = CreateCommandBuilder(adapter);

            // The Get*Command calls derive SQL from the adapter's SelectCommand and its schema.
            // They throw InvalidOperationException when that is missing or has no key column. The
            // DataSource setter catches exactly that exception type.
            adapter.DeleteCommand = builder.GetDeleteCommand();
            adapter.InsertCommand = builder.GetInsertCommand();
            adapter.UpdateCommand = builder.GetUpdateCommand();
            return builder;
        }

        /// <summary>
        /// Method to read the schema, quickly fill the provided DataSet
        /// by using the DbDataAdapter.Fill method.
        /// </summary>
        /// <param name="dataSet">DataSet to fill with the generic system.
        /// </param>
        /// <returns>Count of updated or deleted records.</returns>
        public int Fill(DataSet dataSet) => _createAdapter().Fill(dataSet);

        /// <summary>
        /// Method to read the schema, quickly fill the provided DataSet
        /// by using the DbDataAdapter.Fill method.
        /// </summary>
        /// <param name="dataSet">DataSet to fill with the generic system.</param>
        /// <param name="srcTable">The source table to use the data within within
        /// the DataSet.</param>
        /// <returns>Count of updated or deleted records.</returns>
        public int Fill(DataSet dataSet, string srcTable) =>
            _createAdapter().Fill(dataSet, srcTable);

        /// <summary>
        /// Method to read the schema, quickly fill the provided DataSet
        /// by using the DbDataAdapter.Fill method.
        /// </summary>
        /// <param name="startRecord">Starting row point of the data
        /// extraction.</param>
        /// <param name="maxRecord">Ending row point of the data
        /// extraction.</param>
        /// <param name="dataTable">Tables to fill or supply the fill with
        /// its structure and data.</param>
        /// <returns>Count of updated or deleted records.</returns>
        public int Fill(int startRecord, int maxRecord,
            params DataTable[] dataTable) =>
            _createAdapter().Fill(startRecord, maxRecord, dataTable);

        /// <summary>
        /// Method to read the schema, quickly fill the provided DataSet
        /// by using the DbDataAdapter.Fill method.
        /// </summary>
        /// <param name="dataTable">Table to fill.</param>
        /// <returns>Count of updated or deleted records.</returns>
        public int Fill(DataTable dataTable) =>
            _createAdapter().Fill(dataTable);

        /// <summary>
        /// Method to save all the updates within the DataSet by building
        /// the delete, insert, and update commands.  Since this is a
        /// rudimentary method, make sure the SelectCommand is written for
        /// the table and schema.
        /// </summary>
        /// <param name="dataSet">DataSet to build the update from.</param>
        /// <returns>Number of rows updated.</returns>
        public int Update(DataSet dataSet) {
            // The count is computed inside the using. The builder is disposed only after Update
            // returns.
            using (DbCommandBuilder builder = _createCommandBuilder())
                return builder.DataAdapter.Update(dataSet);
        }

        /// <summary>
        /// Method to save all the updates within the DataTable by building
        /// the delete, insert, and update commands.  Since this is a
        /// rudimentary method, make sure the SelectCommand is written for
        /// the table and schema.
        /// </summary>
        /// <param name="dataTable">The table to update.</param>
        /// <returns>The number updated.</returns>
        public int Update(DataTable dataTable) {
            using (DbCommandBuilder builder = _createCommandBuilder())
                return builder.DataAdapter.Update(dataTable);
        }

        /// <summary>
        /// Method to save all the updates within the DataRows by building
        /// the delete, insert, and update commands.  Since this is a
        /// rudimentary method, make sure the SelectCommand is written for
        /// the table and schema.
        /// </summary>
        /// <param name="dataRows">DataRows to update.</param>
        /// <returns>Count of updated rows.</returns>
        public int Update(DataRow[] dataRows) {
            using (DbCommandBuilder builder = _createCommandBuilder())
                return builder.DataAdapter.Update(dataRows);
        }

        /// <summary>
        /// Method to save all the updates within the DataSet and source
        /// table name by building the delete, insert, and update commands.
        /// Since this is a rudimentary method, make sure the SelectCommand
        /// is written for the DataSet table and schema.
        /// </summary>
        /// <param name="dataSet">DataSet to update.</param>
        /// <param name="srcTable">The name of the table.</param>
        /// <returns>Count of affected rows.</returns>
        public int Update(DataSet dataSet, string srcTable) {
            using (DbCommandBuilder builder = _createCommandBuilder())
                return builder.DataAdapter.Update(dataSet, srcTable);
        }
        #endregion

        #region Data Source
        /// <summary>
        /// Sets or gets the DataTable, DataSet, or DataRow[] for related
        /// DataGrids or other similar controls.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public object DataSource
        {
            // Reading this property executes the current command and clears its parameters.
            // DebuggerBrowsable Never keeps the debugger from running the query just by showing
            // the object.
            get => ExecuteTable();

            set
            {
                #region Requirements

                if (value == null)
                    throw new ArgumentNullException(nameof(value));

                #endregion

                try
                {
                    // The builder and its commands are created before the type is examined. An
                    // unsupported value type can therefore still fail in command generation, which
                    // is reported as the wrapped update error, before it reaches the
                    // ArgumentException below.
                    using (var builder = _createCommandBuilder())
                    {
                        DataTable dataTable = value as DataTable;
                        if (dataTable != null) {
                            builder.DataAdapter.Update(dataTable);
                            return;
                        }
                        DataSet dataSet = value as DataSet;
                        if (dataSet != null) {
                            builder.DataAdapter.Update(dataSet);
                            return;
                        }
                        DataRow[] dataRows = value as DataRow[];
                        if (dataRows != null) {
                            builder.DataAdapter.Update(dataRows);
                            return;
                        }
                    }
                } catch (InvalidOperationException eiop) {
                    throw new InvalidOperationException(
                        Messages.DbHelperUpdateError, eiop);
                }
                // This is reached only when value is none of DataTable, DataSet or DataRow[].
                throw new ArgumentException(Messages.DbHelperDataSource);
            }
        }

        #endregion

        #region Static members

        #region Variables

        /// <summary>
        /// Gets or sets the default connection string.
        /// </summary>
        public static string DefaultConnectionString
        {
            // This is static, so a single value is shared by every DbHelper subclass in the
            // process.
            get => _defaultConnectionString;

            set => _defaultConnectionString = value;
        }

        #endregion

        #region Global Actions

        /// <summary>
        /// Executes a non query method and will call the
        /// connection.Close automatically.
        /// </summary>
        /// <param name="connection">The connection to
        /// execute scalar on.</param>
        /// <param name="commandText">The SQL string to execute.</param>
        /// <param name="commandType">The type of command to execute.</param>
        /// <param name="parameter ">The list of parameters to add
        /// to the command.</param>
        /// <returns>Number of rows affected.</returns>
        public static int ExecuteNonQuery(IDbConnection connection,
            string commandText, CommandType commandType,
            params IDataParameter[] parameter) {
            int rtn = 0;

            using (IDbCommand cmd = connection.CreateCommand())
            {
                bool autoCloseConnection = PrepareCommand(
                    connection, cmd, commandType, commandText, parameter);

                try { rtn = cmd.ExecuteNonQuery(); }
                finally
                {
                    // Parameters are removed before disposal. An ADO.NET parameter object can
                    // belong to only one collection at a time, and clearing lets the caller pass
                    // the same objects to another command.
                    cmd.Parameters.Clear();
                    // The connection is closed only when PrepareCommand opened it. A connection
                    // the caller passed in already open stays open.
                    if (autoCloseConnection) connection.Close();
                }
            }
            return rtn;
        }

        /// <summary>
        /// Executes a non query method and will call the
        /// connection.Close automatically.
        /// </summary>
        /// <param name="connection">The connection to
        /// execute scalar on.</param>
        /// <param name="commandText">The SQL string to execute.</param>
        /// <param name="commandType">The type of command to execute.</param>
        /// <param name="parameter ">The list of parameters to add
        /// to the command.</param>
        /// <returns>An object that represents the first cell
        /// of every row.</returns>
        public static object ExecuteScalar(IDbConnection connection,
            string commandText, CommandType commandType,
            params IDataParameter[] parameter) {
            object rtn = null;

            using (IDbCommand cmd = connection.CreateCommand())
            {
                bool autoCloseConnection = PrepareCommand(
                    connection, cmd, commandType, commandText, parameter);

                try { rtn = cmd.ExecuteScalar(); }
                finally
                {
                    cmd.Parameters.Clear();
                    if (autoCloseConnection) connection.Close();
                }
            }
            return rtn;
        }

        /// <summary>
        /// Executes a data received from the
        /// SQL request.
        /// </summary>
        /// <param name="connection">The connection to
        /// execute scalar on.</param>
        /// <param name="commandText">The SQL string to execute.</param>
        /// <param name="commandType">The type of command to execute.</param>
        /// <param name="parameter ">The list of parameters to add
        /// to the command.</param>
        /// <returns>A read-only cache of the result.</returns>
        public static DataTable ExecuteTable(IDbConnection connection,
            string commandText, CommandType commandType,
            params IDataParameter[] parameter) {
            DataTable rtn = new DataTable();

            // Disposing this reader closes the connection through CloseConnection. A connection
            // passed in open comes back closed.
            using (IDataReader dr = ExecuteReader(connection, commandText,
                commandType, parameter))
            {
                rtn.Load(dr);
            }
            return rtn;
        }

        /// <summary>
        /// Executes a data set received from the
        /// SQL request.
        /// </summary>
        /// <param name="connection">The connection to
        /// execute scalar on.</param>
        /// <param name="commandText">The SQL string to execute.</param>
        /// <param name="commandType">The type of command to execute.</param>
        /// <param name="tables">The list of table names that should be
        /// used for each result.</param>
        /// <returns>A read-only cache of the result(s).</returns>
        public static DataSet ExecuteDataSet(IDbConnection connection,
            string commandText, CommandType commandType,
            params string[] tables) {
            DataSet rtn = new DataSet();

            // Passing null binds to the params array itself, and PrepareCommand skips a null
            // array. This overload therefore cannot carry parameters.
            using (IDataReader dr = ExecuteReader(connection, commandText,
                commandType, null)) { rtn.Load(dr, LoadOption.OverwriteChanges,
                tables); }
            return rtn;
        }

        /// <summary>
        /// Executes a non query method.  Remember to close or the data
        /// reader will throw an exception.  To close the reader, use the
        /// following instructions.
        /// 
        /// using(IDataReader dr = ExecuteReader(...))
        ///     // do something with the reader.
        ///     
        /// </summary>
        /// <param name="connection">The connection to
        /// execute scalar on.</param>
        /// <param name="commandText">The SQL string to execute.</param>
        /// <param name="commandType">The type of command to execute.</param>
        /// <param name="parameter ">The list of parameters to add
        /// to the command.</param>
        /// <returns>The IDataReader that is created during the request.</returns>
        public static IDataReader ExecuteReader(IDbConnection connection,
            string commandText, CommandType commandType,
            params IDataParameter[] parameter) {
            // The command is left undisposed: some providers (ODBC) close
            // the connection of a CloseConnection reader through it.
            IDbCommand cmd = connection.CreateCommand();

            bool autoCloseConnection = PrepareCommand(connection, cmd,
                commandType, commandText, parameter);

            // CloseConnection ties the connection to the reader. Closing or disposing the reader
            // closes the connection even when it was open before this call, so autoCloseConnection
            // matters only on the failure path.
            try { return cmd.ExecuteReader(CommandBehavior.CloseConnection); }
            catch
            {
                // No reader owns the connection yet: close what was opened.
                if (autoCloseConnection) connection.Close();
                throw;
            }
        }

        /// <summary>
        /// Prepares a given command object for operations
        /// such as ExecuteReader or ExecuteScalar.  This method
        /// will open the database connection, properly apply
        /// the command string,
        /// properly apply the parameter sets, and indicate
        /// if the database connection should be closed after
        /// the operation.
        /// </summary>
        /// <param name="connection">The SQL database connection to
        /// process the command on.</param>
        /// <param name="command">The command to process.</param>
        /// <param name="commandType">The type of command to
        /// apply to the command object.</param>
        /// <param name="commandText">The SQL string to insert into
        /// the command object prior to execution.</param>
        /// <param name="commandParameters">The list of command
        /// parameters to apply to the command prior to execution.</param>
        /// <returns>
        /// Optionally returns a boolean that indicates whether
        /// or not we need to close the database connection after
        /// we are done executing the sql parameters.
        /// </returns>
        protected static bool PrepareCommand(
            IDbConnection connection,
            IDbCommand command,
            CommandType commandType,
            string commandText,
            IDataParameter[] commandParameters) {
            #region Declarations

            bool rtn;

            #endregion

            #region Actions on the open status of the connection?

            // Any state other than Open counts as needing Open. The result is true only when this
            // call opened the connection, and callers close it only in that case.
            if (connection.State != ConnectionState.Open) {
                rtn = true;
                connection.Open();
            }
            else rtn = false;

            #endregion

            #region Command settings

            // The connection is set explicitly because this protected method accepts any command,
            // not only one created by this connection.
            command.Connection = connection;
            command.CommandText = commandText;
            command.CommandType = commandType;

            #endregion

            #region Actions on command parameters

            // A null array adds nothing. Each element is added as given, in array order.
            if (commandParameters != null)
                foreach (IDataParameter parameter in commandParameters)
                    command.Parameters.Add(parameter);

            #endregion

            return rtn;
        }
        #endregion
        #endregion

        #region Generic SQL replacements

        /// <summary>
        /// Method to quickly format a SELECT command to the provided
        /// string.
        /// </summary>
        /// <param name="table">The table name to utilize.</param>
        /// <param name="column">The SQL column string to utilize.</param>
        /// <param name="where">The SQL where statement to utilize.</param>
        /// <param name="orderBy">The SQL order by string to utilize.</param>
        /// <returns>Select command string.</returns>
        public string CreateSelectCommand(string table, string column = "*",
            string where = null, string orderBy = null) =>
            Sql = string.Format("SELECT {0} FROM {1}{2}{3}", column, table,
                string.IsNullOrEmpty(where) ? null : " WHERE " + where,
                string.IsNullOrEmpty(orderBy) ? null : " ORDER BY " + orderBy);

        /// <summary>
        /// Method to quickly format a SELECT command that returns a
        /// specified number of rows with an optional current page index
        /// offset.
        /// </summary>
        /// <param name="table">The table name to utilize.</param>
        /// <param name="pageSize">The page size to return.</param>
        /// <param name="currentPage">The current page to begin the
        /// query on.</param>
        /// <param name="primaryKey">Primary key for the table.</param>
        /// <param name="column">The SQL column string to utilize.</param>
        /// <param name="where">The SQL where statement to utilize.</param>
        /// <param name="orderBy">The SQL order by string to utilize.</param>
        /// <returns>Select command string.</returns>
        public string CreateSelectCommand(string table, int pageSize,
            int currentPage = 1, string primaryKey = null, string column = "*",
            string where = null, string orderBy = null)
        {
            #region Requirements

            // A pageSize of 0 passes and yields "TOP 0", which returns no rows.
            ThrowArgumentNullExceptionIf(table, nameof(table));
            ThrowArgumentNullExceptionIf(column, nameof(column));
            ThrowArgumentOutOfRangeExceptionIf(pageSize < 0, nameof(pageSize),
                Messages.DbHelperPageSizeError);

            #endregion

            // A null or empty where or orderBy contributes nothing, because concatenating null
            // yields "".
            string swhere = string.IsNullOrEmpty(where) ? null :
                    " WHERE " + where,
                sorder = string.IsNullOrEmpty(orderBy) ? null :
                    " ORDER BY " + orderBy;

            // The first page needs no primaryKey. Since currentPage is checked only after this
            // shortcut, currentPage 0 with a null primaryKey reports the primaryKey error.
            if (currentPage == 1)
                return Sql = "SELECT TOP " + pageSize + " " + column +
                    " FROM " + table + swhere + sorder;

            #region Requirements

            ThrowArgumentNullExceptionIf(primaryKey, nameof(primaryKey),
                Messages.DbHelperPrimaryKeyNull);
            ThrowArgumentOutOfRangeExceptionIf(currentPage <= 0,
                nameof(currentPage), Messages.DbHelperCurrentPageOutOfRange);

            #endregion

            // Worked example: table "T1", pageSize 10, currentPage 3, primaryKey "Id", column "*",
            // where "a=1", orderBy "Id" gives {7}=30 and {8}=20. The result is "SELECT TOP 10 *
            // FROM (SELECT TOP 30 * FROM T1 WHERE a=1 AND Id NOT IN (SELECT TOP 20 Id FROM T1
            // WHERE a=1 ORDER BY Id) ORDER BY Id) AS T". The innermost query lists the keys of
            // pages one and two, the middle query drops them, and the outer TOP keeps one page.
            // Both products use int arithmetic, so in an unchecked context 100000 * 30000 wraps to
            // -1294967296.
            return Sql = string.Format("SELECT TOP {3} * FROM " +
                "(SELECT TOP {7} {1} FROM {0} WHERE {5}{2} NOT IN" +
                " (SELECT TOP {8} {2} FROM {0}{4}{6}){6}) AS T", table, column,
                primaryKey, pageSize, swhere, string.IsNullOrEmpty(where)
                ? null : where + " AND ", sorder, pageSize * currentPage,
                pageSize * (currentPage - 1));
        }

        /// <summary>
        /// Method to quickly create an insert command.
        /// </summary>
        /// <param name="table">The SQL table name to use when inserting
        /// records.</param>
        /// <param name="column">The column names to utilize when inserting
        /// values into the table.</param>
        /// <returns>Insert command string.</returns>
        public string CreateInsertCommand(string table, string column) {
            #region Requirements

            // "*" and empty are rejected because the VALUES list is derived from the column names.
            ThrowArgumentExceptionIf(string.IsNullOrEmpty(column) ||
                column == "*", Messages.DbHelperColumnNotPermit, nameof(column));

            #endregion

            StringBuilder rtn = new StringBuilder("INSERT INTO ");

            rtn.Append(table);
            rtn.Append("(");
            rtn.Append(column);
            rtn.Append(") VALUES(");

            var notFirst = false;

            foreach (string col in column.Split(','))
            {
                if (notFirst) rtn.Append(',');
                else notFirst = true;
                // Example: table "Users" with column "[Name], Age" gives "INSERT INTO
                // Users([Name], Age) VALUES(@Name,@Age)". Parameters must be added under those
                // trimmed names. An empty segment, as in "a,", yields a bare "@".
                rtn.Append(GetColumnNameParameter(col));
            }
            rtn.Append(")");
            return Sql = rtn.ToString();
        }

        /// <summary>
        /// Method to quickly create a delete command.
        /// </summary>
        /// <param name="table">The SQL table name to use when deleting
        /// records.</param>
        /// <param name="where">The condition necessary to identify
        /// which record should be deleted.</param>
        /// <returns>Delete command string.</returns>
        public virtual string CreateDeleteCommand(string table, string where) {
            #region Requirements

            // An empty where is rejected, so this method never builds a DELETE without a WHERE
            // clause.
            ThrowArgumentExceptionIf(string.IsNullOrEmpty(where),
                Messages.DbHelperWhereRequired, nameof(where));

            #endregion

            return Sql = string.Format("DELETE FROM {0} WHERE {1}", table,
                where);
        }

        /// <summary>
        /// Method to quickly create an update command given the specified
        /// table, columns, and where statement.
        /// </summary>
        /// <param name="table">The SQL table name to use when updating.</param>
        /// <param name="column">The comma delimited string of columns
        /// to update.</param>
        /// <param name="where">The conditions to specify which row is
        /// to have its values updated..</param>
        /// <returns>Update command string.</returns>
        public string CreateUpdateCommand(string table, string column,
            string where) {
            #region Requirements

            ThrowArgumentExceptionIf(string.IsNullOrEmpty(where), Messages
                .DbHelperWhereRequired, nameof(where));
            ThrowArgumentExceptionIf(string.IsNullOrEmpty(column) ||
                column == "*", Messages.DbHelperColumnNotPermit,
                nameof(column));

            #endregion

            StringBuilder rtn = new StringBuilder("UPDATE ");
            rtn.Append(table);
            rtn.Append(" SET ");

            var notFirst = false;

            foreach (string col in column.Split(','))
            {
                if (notFirst) rtn.Append(',');
                else notFirst = true;
                rtn.Append(col);
                rtn.Append('=');
                // Example: "Users", "[Name], Age" and "Id=@Id" give "UPDATE Users SET
                // [Name]=@Name, Age=@Age WHERE Id=@Id". The column text is copied untrimmed, and
                // only the parameter name is trimmed.
                rtn.Append(GetColumnNameParameter(col));
            }
            rtn.Append(" WHERE ");
            rtn.Append(where);
            return Sql = rtn.ToString();
        }

        /// <summary>
        /// Method to quickly format a COUNT command to the
        /// provided string.
        /// </summary>
        /// <param name="table">The table to use when building the SQL
        /// COUNT command.</param>
        /// <param name="where">The SQL where statement to utilize.</param>
        /// <returns>Count command string.</returns>
        public string CreateCountCommand(string table, string where = null) =>
            Sql = "SELECT COUNT(*) FROM " + table +
                (string.IsNullOrEmpty(where) ? null : " WHERE " + where);

        /// <summary>
        /// Method to return the parameter name for the specified column.
        /// </summary>
        /// <param name="columnName">The column name to return for the
        /// parameter.</param>
        /// <returns>Formatted parameter string.</returns>
        protected virtual string GetColumnNameParameter(string columnName) =>
            '@' + columnName.Trim(' ', '\t', '[', ']', '`', '\'',
                '\"', '\r', '\n', '(', ')');
        #endregion

        #region Helpers

        /// <summary>
        /// Prepares a string describing the current database action status.
        /// </summary>
        private string _devDebug() {
            string rtn, valueString, nameCommand, valueCommand;

            // This text is built for DebuggerDisplay. The fallback catches only
            // InvalidOperationException, which GetArray raises when there is no current row. Other
            // exceptions reach the debugger display.
            if (CanRead) {
                try {
                    rtn = "Data=";
                    valueString = QC.String(GetArray());
                    nameCommand = "CommandText=";
                    valueCommand = CommandText;
                }
                catch (InvalidOperationException)
                {
                    rtn = "FieldCount=";
                    valueString = FieldCount.ToString();
                    nameCommand = "CommandText=";
                    valueCommand = CommandText;
                }
            }
            else
                if (!IsClosed) {
                    rtn = "CommandText=";
                    valueString = CommandText;
                    nameCommand = "CommandType=";
                    valueCommand = CommandType.ToString();
                }
                else
                {
                    // With a closed connection and no command text, the connection string is shown
                    // first.
                    if (string.IsNullOrEmpty(CommandText))
                    {
                        rtn = "ConnectionString=";
                        valueString = ConnectionString;
                        nameCommand = "CommandText=";
                        valueCommand = CommandText;
                    }
                    else
                    {
                        rtn = "CommandText=";
                        valueString = CommandText;
                        nameCommand = "ConnectionString=";
                        valueCommand = ConnectionString;
                    }
                }
            // Null or empty parts print as "null". For example, "CommandText=SELECT
            // 1&CommandType=Text".
            return rtn + (string.IsNullOrEmpty(valueString) ? "null" :
                valueString) + "&" + nameCommand +
                (string.IsNullOrEmpty(valueCommand) ? "null" : valueCommand);
        }
        #endregion

        #region Methods

        /// <summary>
        /// Serves as a hash function for the object.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode() => ConnectionString.GetHashCode();

        #endregion
    }
}
