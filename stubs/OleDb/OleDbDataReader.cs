// Stand-in for System.Data.OleDb off Windows (see OleDbConnection.cs): rows read
// from SQLite as Jet gives them. Integers come as Int32 (SMALLINT as Int16), date
// columns as DateTime (kept as OLE Automation dates), bit columns as Boolean.
using System.Collections;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb {
    /// <summary>
    /// Reads the rows of an <see cref="OleDbCommand"/>.
    /// </summary>
    public sealed class OleDbDataReader : DbDataReader {

        #region Constructors

        internal OleDbDataReader(SqliteDataReader inner, SqliteCommand command,
            OleDbConnection closeConnection) {
            _inner = inner;
            _command = command;
            _closeConnection = closeConnection;
        }

        #endregion

        #region Fields

        private readonly SqliteDataReader _inner;

        private readonly SqliteCommand _command;

        private readonly OleDbConnection _closeConnection;

        #endregion

        #region Properties

        /// <inheritdoc/>
        public override int Depth => 0;

        /// <inheritdoc/>
        public override int FieldCount => _inner.FieldCount;

        /// <inheritdoc/>
        public override bool HasRows => _inner.HasRows;

        /// <inheritdoc/>
        public override bool IsClosed => _inner.IsClosed;

        /// <inheritdoc/>
        public override int RecordsAffected => _inner.RecordsAffected;

        /// <inheritdoc/>
        public override object this[int ordinal] => GetValue(ordinal);

        /// <inheritdoc/>
        public override object this[string name] => GetValue(GetOrdinal(name));

        #endregion

        #region Methods

        /// <inheritdoc/>
        public override bool Read() => _inner.Read();

        /// <inheritdoc/>
        public override bool NextResult() => _inner.NextResult();

        /// <inheritdoc/>
        public override void Close() {
            if (_inner.IsClosed) return;
            _inner.Close();
            _command.Dispose();
            _closeConnection?.Close();
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing) {
            if (disposing) Close();
            base.Dispose(disposing);
        }

        /// <inheritdoc/>
        public override string GetName(int ordinal) => _inner.GetName(ordinal);

        /// <inheritdoc/>
        public override int GetOrdinal(string name) => _inner.GetOrdinal(name);

        /// <inheritdoc/>
        public override string GetDataTypeName(int ordinal) =>
            _inner.GetDataTypeName(ordinal);

        /// <summary>
        /// Gets the type of a column from its declared type, or from its
        /// value where it has none.
        /// </summary>
        public override Type GetFieldType(int ordinal) {
            // Unlike the real OleDbDataReader, which reports the provider's column types, this
            // stub finds the type from words in the declared SQL type, tried in order. So DATETIME
            // matches at DATE, SMALLINT gives short before the INT test, and any other name
            // containing INT gives int.
            string declared = _declared(ordinal);
            if (declared.Contains("DATE") || declared.Contains("TIME"))
                return typeof(DateTime);
            if (declared.Contains("BIT") || declared.Contains("BOOL") ||
                declared.Contains("YESNO")) return typeof(bool);
            if (declared.Contains("SMALLINT")) return typeof(short);
            if (declared.Contains("INT") || declared.Contains("COUNTER"))
                return typeof(int);
            Type type = _inner.GetFieldType(ordinal);
            return type == typeof(long) ? typeof(int) : type;
        }

        /// <summary>
        /// Gets the value of a column, of the type
        /// <see cref="GetFieldType(int)"/> gives.
        /// </summary>
        public override object GetValue(int ordinal) {
            object value = _inner.GetValue(ordinal);
            if (value is DBNull) return value;
            Type type = GetFieldType(ordinal);
            // A number is read as an OLE Automation date, the form OleDbParameter.Stored writes,
            // and text is parsed with the invariant culture.
            if (type == typeof(DateTime))
                return value is string text
                    ? DateTime.Parse(text, CultureInfo.InvariantCulture)
                    : DateTime.FromOADate(Convert.ToDouble(value));
            if (type == typeof(bool)) return Convert.ToInt64(value) != 0;
            if (type == typeof(int) && value is long number &&
                number >= int.MinValue && number <= int.MaxValue)
                return (int)number;
            if (type == typeof(short) && value is long small &&
                small >= short.MinValue && small <= short.MaxValue)
                return (short)small;
            return value;
        }

        /// <inheritdoc/>
        public override int GetValues(object[] values) {
            int n = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < n; i++) values[i] = GetValue(i);
            return n;
        }

        /// <inheritdoc/>
        public override bool IsDBNull(int ordinal) => _inner.IsDBNull(ordinal);

        /// <inheritdoc/>
        public override bool GetBoolean(int ordinal) =>
            Convert.ToBoolean(GetValue(ordinal));

        /// <inheritdoc/>
        public override byte GetByte(int ordinal) =>
            Convert.ToByte(GetValue(ordinal));

        /// <inheritdoc/>
        public override long GetBytes(int ordinal, long dataOffset,
            byte[] buffer, int bufferOffset, int length) =>
            _inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);

        /// <inheritdoc/>
        public override char GetChar(int ordinal) =>
            Convert.ToChar(GetValue(ordinal));

        /// <inheritdoc/>
        public override long GetChars(int ordinal, long dataOffset,
            char[] buffer, int bufferOffset, int length) =>
            _inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);

        /// <inheritdoc/>
        public override DateTime GetDateTime(int ordinal) =>
            (DateTime)GetValue(ordinal);

        /// <inheritdoc/>
        public override decimal GetDecimal(int ordinal) =>
            Convert.ToDecimal(GetValue(ordinal));

        /// <inheritdoc/>
        public override double GetDouble(int ordinal) =>
            Convert.ToDouble(GetValue(ordinal));

        /// <inheritdoc/>
        public override float GetFloat(int ordinal) =>
            Convert.ToSingle(GetValue(ordinal));

        /// <inheritdoc/>
        public override Guid GetGuid(int ordinal) => _inner.GetGuid(ordinal);

        /// <inheritdoc/>
        public override short GetInt16(int ordinal) =>
            Convert.ToInt16(GetValue(ordinal));

        /// <inheritdoc/>
        public override int GetInt32(int ordinal) =>
            Convert.ToInt32(GetValue(ordinal));

        /// <inheritdoc/>
        public override long GetInt64(int ordinal) =>
            Convert.ToInt64(GetValue(ordinal));

        /// <inheritdoc/>
        public override string GetString(int ordinal) =>
            Convert.ToString(GetValue(ordinal), CultureInfo.InvariantCulture);

        /// <inheritdoc/>
        public override IEnumerator GetEnumerator() =>
            new DbEnumerator(this, false);

        /// <summary>
        /// Gets the columns, with the types that this reader gives.
        /// </summary>
        public override DataTable GetSchemaTable() {
            // The schema comes from SQLite, and only its DataType column is rewritten to agree
            // with GetFieldType.
            DataTable schema = _inner.GetSchemaTable();
            foreach (DataRow row in schema.Rows)
                row["DataType"] = GetFieldType((int)row["ColumnOrdinal"]);
            return schema;
        }

        private string _declared(int ordinal) =>
            (_inner.GetDataTypeName(ordinal) ?? "").ToUpperInvariant();

        #endregion
    }
}
