using System;

namespace CorePlus.RunTime {
    /// <summary>
    /// Provides guard methods that throw the standard argument exceptions
    /// when their condition holds.
    /// </summary>
    public static class Thrower {

        #region Public methods

        /// <summary>
        /// Throws <see cref="ArgumentNullException"/> when
        /// <paramref name="value"/> is null.
        /// </summary>
        /// <param name="value">The argument to check.</param>
        /// <param name="paramName">The name of the argument.</param>
        /// <param name="message">The message of the exception, if any.
        /// </param>
        public static void ThrowArgumentNullExceptionIf(object value,
            string paramName, string message = null) {
            if (value != null) return;
            throw message == null ? new ArgumentNullException(paramName)
                : new ArgumentNullException(paramName, message);
        }

        /// <summary>
        /// Throws <see cref="ArgumentException"/> when
        /// <paramref name="condition"/> holds.
        /// </summary>
        /// <param name="condition">Whether the argument is wrong.</param>
        /// <param name="message">The message of the exception.</param>
        /// <param name="paramName">The name of the argument, if any.</param>
        public static void ThrowArgumentExceptionIf(bool condition,
            string message, string paramName = null) {
            if (condition) throw new ArgumentException(message, paramName);
        }

        /// <summary>
        /// Throws <see cref="ArgumentOutOfRangeException"/> when
        /// <paramref name="condition"/> holds.
        /// </summary>
        /// <param name="condition">Whether the argument is out of range.
        /// </param>
        /// <param name="paramName">The name of the argument.</param>
        /// <param name="message">The message of the exception.</param>
        public static void ThrowArgumentOutOfRangeExceptionIf(bool condition,
            string paramName, string message) {
            if (condition)
                throw new ArgumentOutOfRangeException(paramName, message);
        }

        #endregion
    }
}
