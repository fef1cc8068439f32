using System;

namespace OBNELIN.SPICE3.ClientLib
{
    /// <summary>
    /// Extension methods used by the client library.
    /// </summary>
    public static class ClientLibExtensions
    {
        /// <summary>
        /// Gets the messages of an exception and all of its inner exceptions.
        /// </summary>
        /// <param name="ex">The exception.</param>
        /// <param name="msgs">The messages collected so far.</param>
        /// <returns>The messages separated by commas.</returns>
        public static string GetAllExceptionMessages(this Exception ex, string msgs = "")
        {
            // A null exception gives an empty string and not null.
            if (null == ex) {
                return string.Empty;
            }
            // The empty string marks the first call; passing a non-empty msgs replaces this
            // exception's own message.
            if (msgs == "") {
                msgs = ex.Message;
            }
            if (null != ex.InnerException) {
                // Recurses through the inner chain, e.g. "outer, middle, inner".
                msgs = msgs + ", " + GetAllExceptionMessages(ex.InnerException);
            }
            return msgs;
        }
    }
}
