/*
 * Exception whose message defaults to a firmware-error text and which can carry a second, remote
 * stack trace in RemoteStackTrace. The constructors that take a message substitute the default
 * text for null, and ToString joins the type, message, inner exception, remote trace and local
 * trace.
 */
using System;
using System.Linq;
using System.Text;

namespace OBNELIN.SPICE3
{
    public class Spice3AppException : Exception
    {
        /// <summary>
        /// Public field that callers set; ToString prints it between the inner exception and the
        /// local stack trace.
        /// </summary>
        public string RemoteStackTrace;
        private const string _defaultMessage = "A firmware exception occurred.";

        protected class StringMask
        {
            public static string NullString(string actual)
            {
                if (actual != null)
                    return actual;
                return string.Empty;
            }

            public static string NullString(string actual, string mask)
            {
                if (actual != null)
                    return actual;
                return mask;
            }

            /// <summary>
            /// Null and empty both yield emptyValue, because null is first mapped to an empty
            /// string.
            /// </summary>
            public static string EmptyString(string actual, string emptyValue)
            {
                if (NullString(actual).Length == 0)
                    return emptyValue;
                return actual;
            }
        }

        /// <summary>
        /// Leaves the message to Exception's own default text, not _defaultMessage.
        /// </summary>
        public Spice3AppException() { }

        public Spice3AppException(Exception innerException) : base(_defaultMessage, innerException) { }
        /// <summary>
        /// Only null is replaced by the default message; an empty string is kept as it is.
        /// </summary>
        public Spice3AppException(string message) : base(StringMask.NullString(message, _defaultMessage)) { }
        public Spice3AppException(string message, Exception innerException) : 
            base(StringMask.NullString(message, _defaultMessage), innerException)
        { }

        /// <summary>
        /// Example: a thrown instance with one inner exception and a remote trace gives the type
        /// and message, then " ---&gt; " with the inner exception's ToString and the end-of-inner
        /// marker, then the remote trace with its end marker, and last the local stack trace.
        /// Absent parts are left out.
        /// </summary>
        public override string ToString()
        {
            StringBuilder result = new StringBuilder(this.GetType().ToString());
            result.Append(": ").Append(this.Message);
            if (this.InnerException != null)
            {
                result.Append(" ---> ").Append(this.InnerException.ToString());
                result.Append(Environment.NewLine);
                result.Append("  --- End of inner exception stack trace ---");
            }
            if (this.RemoteStackTrace != null)
            {
                result.Append(Environment.NewLine).Append(this.RemoteStackTrace);
                result.Append(Environment.NewLine);
                result.Append("  --- End of remote exception stack trace ---");
            }
            if (this.StackTrace != null)
            {
                result.Append(Environment.NewLine).Append(this.StackTrace);
            }

            return result.ToString();
        }
    }
}
