// Stand-in for System.Data.OleDb off Windows (see OleDbConnection.cs): the
// adapter and the command builder, whose commands bind ? markers in order.
using System.Data.Common;

namespace System.Data.OleDb {
    /// <summary>
    /// Fills data sets from an <see cref="OleDbCommand"/> and saves their
    /// changes.
    /// </summary>
    public sealed class OleDbDataAdapter : DbDataAdapter {

        #region Constructors

        /// <summary>
        /// Initializes an adapter with its select command.
        /// </summary>
        /// <param name="selectCommand">The command that selects the rows.
        /// </param>
        public OleDbDataAdapter(OleDbCommand selectCommand) {
            SelectCommand = selectCommand;
        }

        #endregion

        #region Events

        /// <summary>
        /// Occurs before a row is saved.
        /// </summary>
        public event EventHandler<RowUpdatingEventArgs> RowUpdating;

        #endregion

        #region Methods

        /// <inheritdoc/>
        protected override void OnRowUpdating(RowUpdatingEventArgs value) =>
            RowUpdating?.Invoke(this, value);

        #endregion
    }

    /// <summary>
    /// Writes the INSERT, UPDATE and DELETE commands of an
    /// <see cref="OleDbDataAdapter"/> from its select command.
    /// </summary>
    public sealed class OleDbCommandBuilder : DbCommandBuilder {

        #region Constructors

        /// <summary>
        /// Initializes a builder for an adapter.
        /// </summary>
        /// <param name="adapter">The adapter whose commands to write.</param>
        public OleDbCommandBuilder(OleDbDataAdapter adapter) {
            DataAdapter = adapter;
        }

        #endregion

        #region Methods

        /// <inheritdoc/>
        protected override void ApplyParameterInfo(DbParameter parameter,
            DataRow row, StatementType statementType, bool whereClause) { }

        /// <inheritdoc/>
        protected override string GetParameterName(int parameterOrdinal) =>
            "p" + parameterOrdinal;

        /// <inheritdoc/>
        protected override string GetParameterName(string parameterName) =>
            parameterName;

        /// <inheritdoc/>
        protected override string GetParameterPlaceholder(int parameterOrdinal) =>
            "?";

        /// <inheritdoc/>
        protected override void SetRowUpdatingHandler(DbDataAdapter adapter) {
            if (adapter == DataAdapter)
                ((OleDbDataAdapter)adapter).RowUpdating += _rowUpdating;
            else
                ((OleDbDataAdapter)adapter).RowUpdating -= _rowUpdating;
        }

        private void _rowUpdating(object sender, RowUpdatingEventArgs e) =>
            RowUpdatingHandler(e);

        #endregion
    }
}
