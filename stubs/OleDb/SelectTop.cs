// Part of the stand-ins in stubs/ (OLE DB and SQL Server), which run their SQL
// on SQLite: SELECT TOP n, as Jet and T-SQL write it, turned into SQLite's LIMIT.
using System.Text.RegularExpressions;

namespace Stubs {
    /// <summary>
    /// Turns each SELECT TOP n into a LIMIT n at the end of its query.
    /// </summary>
    internal static class SelectTop {

        #region Fields

        private static readonly Regex _top = new Regex(
            @"\bSELECT\s+TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);

        #endregion

        #region Methods

        /// <summary>
        /// Turns each SELECT TOP n of <paramref name="text"/> into a LIMIT n,
        /// the innermost query first.
        /// </summary>
        /// <param name="text">SQL with TOP.</param>
        /// <returns>SQL with LIMIT.</returns>
        internal static string ToLimit(string text) {
            for (Match m = _top.Match(text); m.Success; m = _top.Match(text)) {
                MatchCollection all = _top.Matches(text);
                m = all[all.Count - 1];
                int depth = 0, end = m.Index + m.Length;
                for (; end < text.Length; end++) {
                    char c = text[end];
                    if (c == '\'' || c == '"' || c == '[') {
                        int close = text.IndexOf(c == '[' ? ']' : c, end + 1);
                        end = close < 0 ? text.Length - 1 : close;
                    } else if (c == '(') depth++;
                    else if (c == ')' && depth-- == 0 || c == ';') break;
                }
                text = text.Substring(0, m.Index) + "SELECT " +
                    text.Substring(m.Index + m.Length, end - m.Index - m.Length) +
                    " LIMIT " + m.Groups[1].Value + text.Substring(end);
            }
            return text;
        }

        #endregion
    }
}
