namespace CorePlus.Sql.Properties {
    /// <summary>
    /// Holds the messages of the exceptions that the helpers throw.
    /// </summary>
    internal static class Messages {

        #region Properties

        /// <summary>
        /// The changes could not be saved through the command builder.
        /// </summary>
        internal static string DbHelperUpdateError =>
            "The changes could not be saved to the data source.";

        /// <summary>
        /// The data source is of a type that cannot be saved.
        /// </summary>
        internal static string DbHelperDataSource =>
            "The data source must be a DataTable, a DataSet or a DataRow[].";

        /// <summary>
        /// The page size is negative.
        /// </summary>
        internal static string DbHelperPageSizeError =>
            "The page size must not be negative.";

        /// <summary>
        /// A page after the first needs the primary key.
        /// </summary>
        internal static string DbHelperPrimaryKeyNull =>
            "A primary key is required to select a page after the first.";

        /// <summary>
        /// The current page is not positive.
        /// </summary>
        internal static string DbHelperCurrentPageOutOfRange =>
            "The current page must be greater than zero.";

        /// <summary>
        /// The columns are empty or "*".
        /// </summary>
        internal static string DbHelperColumnNotPermit =>
            "The columns must be named; an empty list or \"*\" is not " +
            "permitted.";

        /// <summary>
        /// The WHERE condition is empty.
        /// </summary>
        internal static string DbHelperWhereRequired =>
            "A WHERE condition is required.";

        /// <summary>
        /// The helper is of another kind than the one constructed.
        /// </summary>
        internal static string DbHelperInstance =>
            "The helper's command is not of the type this helper uses.";

        #endregion
    }
}
