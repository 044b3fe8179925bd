// Stand-in for System.Data.OleDb off Windows (see OleDbConnection.cs): commands
// written for Jet are run on SQLite. Parameters bind by position, to ? and
// @name markers alike; DELETE * FROM and SELECT TOP n (also nested) are taken.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb {
    /// <summary>
    /// The OLE DB types of parameters that the callers name.
    /// </summary>
    public enum OleDbType {
        /// <summary>A stream of bytes.</summary>
        Binary = 128,
        /// <summary>A string of Unicode characters.</summary>
        VarWChar = 202
    }

    /// <summary>
    /// A parameter of an <see cref="OleDbCommand"/>.
    /// </summary>
    public sealed class OleDbParameter : DbParameter {

        #region Constructors

        /// <summary>
        /// Initializes a parameter.
        /// </summary>
        public OleDbParameter() { }

        /// <summary>
        /// Initializes a parameter with a name and a value.
        /// </summary>
        /// <param name="name">The name of the parameter.</param>
        /// <param name="value">The value of the parameter.</param>
        public OleDbParameter(string name, object value) {
            ParameterName = name;
            Value = value;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the OLE DB type of the parameter.
        /// </summary>
        public OleDbType OleDbType { get; set; }

        /// <inheritdoc/>
        public override DbType DbType { get; set; } = DbType.Object;

        /// <inheritdoc/>
        public override ParameterDirection Direction { get; set; } =
            ParameterDirection.Input;

        /// <inheritdoc/>
        public override bool IsNullable { get; set; }

        /// <inheritdoc/>
        public override string ParameterName { get; set; } = "";

        /// <inheritdoc/>
        public override int Size { get; set; }

        /// <inheritdoc/>
        public override string SourceColumn { get; set; } = "";

        /// <inheritdoc/>
        public override bool SourceColumnNullMapping { get; set; }

        /// <inheritdoc/>
        public override DataRowVersion SourceVersion { get; set; } =
            DataRowVersion.Current;

        /// <inheritdoc/>
        public override object Value { get; set; }

        #endregion

        #region Methods

        /// <inheritdoc/>
        public override void ResetDbType() => DbType = DbType.Object;

        /// <summary>
        /// Gets the value as SQLite keeps it: dates as OLE Automation dates,
        /// enums as numbers, strings and binary data cut to a set size.
        /// </summary>
        internal object Stored() {
            object value = Value ?? throw new InvalidOperationException(
                "No value given for parameter " + ParameterName + ".");
            if (value is DateTime date) return date.ToOADate();
            if (value is Enum) return Convert.ToInt64(value);
            if (Size > 0 && value is string text && text.Length > Size)
                return text.Substring(0, Size);
            if (Size > 0 && value is byte[] bytes && bytes.Length > Size)
                return bytes[..Size];
            return value;
        }

        #endregion
    }

    /// <summary>
    /// The parameters of an <see cref="OleDbCommand"/>, bound in order.
    /// </summary>
    public sealed class OleDbParameterCollection : DbParameterCollection {

        #region Fields

        private readonly List<OleDbParameter> _items = new List<OleDbParameter>();

        #endregion

        #region Properties

        /// <inheritdoc/>
        public override int Count => _items.Count;

        /// <inheritdoc/>
        public override object SyncRoot => _items;

        /// <summary>
        /// Gets the parameter at <paramref name="index"/>.
        /// </summary>
        public new OleDbParameter this[int index] => _items[index];

        #endregion

        #region Methods

        /// <summary>
        /// Adds a parameter with a name and a value.
        /// </summary>
        public OleDbParameter AddWithValue(string name, object value) =>
            _add(new OleDbParameter(name, value));

        /// <summary>
        /// Adds a parameter with a name and an OLE DB type.
        /// </summary>
        public OleDbParameter Add(string name, OleDbType type) =>
            _add(new OleDbParameter { ParameterName = name, OleDbType = type });

        /// <summary>
        /// Adds a parameter with a name, an OLE DB type and a size.
        /// </summary>
        public OleDbParameter Add(string name, OleDbType type, int size) {
            OleDbParameter p = Add(name, type);
            p.Size = size;
            return p;
        }

        /// <inheritdoc/>
        public override int Add(object value) {
            _add((OleDbParameter)value);
            return _items.Count - 1;
        }

        /// <inheritdoc/>
        public override void AddRange(Array values) {
            foreach (object value in values) Add(value);
        }

        /// <inheritdoc/>
        public override void Clear() => _items.Clear();

        /// <inheritdoc/>
        public override bool Contains(object value) =>
            _items.Contains((OleDbParameter)value);

        /// <inheritdoc/>
        public override bool Contains(string value) => IndexOf(value) >= 0;

        /// <inheritdoc/>
        public override void CopyTo(Array array, int index) =>
            ((ICollection)_items).CopyTo(array, index);

        /// <inheritdoc/>
        public override IEnumerator GetEnumerator() => _items.GetEnumerator();

        /// <inheritdoc/>
        public override int IndexOf(object value) =>
            _items.IndexOf((OleDbParameter)value);

        /// <inheritdoc/>
        public override int IndexOf(string parameterName) =>
            _items.FindIndex(p => string.Equals(p.ParameterName,
                parameterName, StringComparison.OrdinalIgnoreCase));

        /// <inheritdoc/>
        public override void Insert(int index, object value) =>
            _items.Insert(index, (OleDbParameter)value);

        /// <inheritdoc/>
        public override void Remove(object value) =>
            _items.Remove((OleDbParameter)value);

        /// <inheritdoc/>
        public override void RemoveAt(int index) => _items.RemoveAt(index);

        /// <inheritdoc/>
        public override void RemoveAt(string parameterName) =>
            RemoveAt(_indexOf(parameterName));

        /// <inheritdoc/>
        protected override DbParameter GetParameter(int index) => _items[index];

        /// <inheritdoc/>
        protected override DbParameter GetParameter(string parameterName) =>
            _items[_indexOf(parameterName)];

        /// <inheritdoc/>
        protected override void SetParameter(int index, DbParameter value) =>
            _items[index] = (OleDbParameter)value;

        /// <inheritdoc/>
        protected override void SetParameter(string parameterName,
            DbParameter value) =>
            _items[_indexOf(parameterName)] = (OleDbParameter)value;

        private OleDbParameter _add(OleDbParameter p) {
            _items.Add(p);
            return p;
        }

        private int _indexOf(string parameterName) {
            int i = IndexOf(parameterName);
            if (i < 0)
                throw new IndexOutOfRangeException("No parameter named " +
                    parameterName + ".");
            return i;
        }

        #endregion
    }

    /// <summary>
    /// A command run on the SQLite file of its <see cref="OleDbConnection"/>.
    /// </summary>
    public sealed class OleDbCommand : DbCommand {

        #region Fields

        private static readonly Regex _deleteAll = new Regex(
            @"^\s*DELETE\s+\*\s+FROM\b", RegexOptions.IgnoreCase);

        private string _commandText = "";

        #endregion

        #region Properties

        /// <inheritdoc/>
        public override string CommandText {
            get => _commandText;
            set => _commandText = value ?? "";
        }

        /// <inheritdoc/>
        public override int CommandTimeout { get; set; } = 30;

        /// <inheritdoc/>
        public override CommandType CommandType { get; set; } =
            CommandType.Text;

        /// <summary>
        /// Gets or sets the connection of the command.
        /// </summary>
        public new OleDbConnection Connection { get; set; }

        /// <summary>
        /// Gets the parameters of the command.
        /// </summary>
        public new OleDbParameterCollection Parameters { get; } =
            new OleDbParameterCollection();

        /// <inheritdoc/>
        public override bool DesignTimeVisible { get; set; }

        /// <inheritdoc/>
        public override UpdateRowSource UpdatedRowSource { get; set; }

        /// <inheritdoc/>
        protected override DbConnection DbConnection {
            get => Connection;
            set => Connection = (OleDbConnection)value;
        }

        /// <inheritdoc/>
        protected override DbParameterCollection DbParameterCollection =>
            Parameters;

        /// <inheritdoc/>
        protected override DbTransaction DbTransaction { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Does nothing: a command runs to its end before it returns.
        /// </summary>
        public override void Cancel() { }

        /// <inheritdoc/>
        public override void Prepare() { }

        /// <inheritdoc/>
        public override int ExecuteNonQuery() {
            using (SqliteCommand command = _build())
                return command.ExecuteNonQuery();
        }

        /// <inheritdoc/>
        public override object ExecuteScalar() {
            using (DbDataReader reader = ExecuteReader())
                return reader.Read() ? reader.GetValue(0) : null;
        }

        /// <summary>
        /// Runs the command and returns its rows.
        /// </summary>
        public new OleDbDataReader ExecuteReader() =>
            ExecuteReader(CommandBehavior.Default);

        /// <summary>
        /// Runs the command and returns its rows.
        /// </summary>
        /// <param name="behavior">CloseConnection closes the connection with
        /// the reader; the other flags change nothing here.</param>
        public new OleDbDataReader ExecuteReader(CommandBehavior behavior) {
            SqliteCommand command = _build();
            return new OleDbDataReader(command.ExecuteReader(), command,
                (behavior & CommandBehavior.CloseConnection) != 0
                    ? Connection : null);
        }

        /// <inheritdoc/>
        protected override DbDataReader ExecuteDbDataReader(
            CommandBehavior behavior) => ExecuteReader(behavior);

        /// <inheritdoc/>
        protected override DbParameter CreateDbParameter() =>
            new OleDbParameter();

        /// <summary>
        /// Makes the SQLite command: the text turned from Jet's SQL and the
        /// parameters bound to its markers in order.
        /// </summary>
        private SqliteCommand _build() {
            if (Connection == null)
                throw new InvalidOperationException("The command has no connection.");
            SqliteCommand command = Connection.Inner.CreateCommand();
            command.Transaction = Connection.Transaction?.Inner;
            command.CommandTimeout = CommandTimeout;

            var text = new StringBuilder();
            int marker = 0;
            for (int i = 0; i < _commandText.Length; i++) {
                char c = _commandText[i];
                int end = i;
                if (c == '\'' || c == '"' || c == '[') {
                    end = _commandText.IndexOf(c == '[' ? ']' : c, i + 1);
                    if (end < 0) end = _commandText.Length - 1;
                } else if (c == '?' || c == '@' && i + 1 < _commandText.Length &&
                    (char.IsLetter(_commandText[i + 1]) || _commandText[i + 1] == '_')) {
                    if (c == '@')
                        while (end + 1 < _commandText.Length &&
                            (char.IsLetterOrDigit(_commandText[end + 1]) ||
                             _commandText[end + 1] == '_')) end++;
                    if (marker >= Parameters.Count)
                        throw new InvalidOperationException(
                            "No value given for one or more required parameters.");
                    text.Append("@p").Append(marker);
                    command.Parameters.AddWithValue("@p" + marker,
                        Parameters[marker].Stored());
                    marker++;
                    i = end;
                    continue;
                }
                text.Append(_commandText, i, end - i + 1);
                i = end;
            }
            command.CommandText = Stubs.SelectTop.ToLimit(_deleteAll.Replace(text.ToString(),
                "DELETE FROM"));
            return command;
        }

        #endregion
    }
}
