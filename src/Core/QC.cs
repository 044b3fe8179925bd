using System;

namespace CorePlus.Core {
    /// <summary>
    /// Provides quick conversions of values to text.
    /// </summary>
    public static class QC {

        #region Public methods

        /// <summary>
        /// Gets the text of a row's values, separated by commas, with
        /// "null" for a null or <see cref="DBNull"/> value.
        /// </summary>
        /// <param name="values">The values of the row.</param>
        /// <returns>The text of the values.</returns>
        public static string String(object[] values) =>
            values == null ? null : string.Join(", ", Array.ConvertAll(
                values, v => v == null || v is DBNull ? "null"
                    : v.ToString()));

        #endregion
    }
}
