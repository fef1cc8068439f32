/*
 * Adds level-specific shortcuts to TraceSource, all ending in TraceEvent with event id 0 or in the
 * built-in TraceInformation. Every method carries Conditional("TRACE"), so when TRACE is not
 * defined the calls are removed from the calling code, including the evaluation of their
 * arguments.
 */
using System.Diagnostics;
namespace OBNELIN.SPICE3
{
    public static class TraceSourceExtensions
    {
        #region TraceError

        [Conditional("TRACE")]
        public static void TraceError(this TraceSource ts, string message)
        {
            ts.TraceEvent(TraceEventType.Error, 0, message);
        }

        [Conditional("TRACE")]
        public static void TraceError(this TraceSource ts, string message, params object[] args)
        {
            // Formats with the current culture before forwarding. A placeholder with no matching
            // argument makes string.Format throw FormatException.
            ts.TraceError(string.Format(message, args));
        }

        #endregion

        #region TraceWarning

        [Conditional("TRACE")]
        public static void TraceWarning(this TraceSource ts, string message)
        {
            ts.TraceEvent(TraceEventType.Warning, 0, message);
        }

        [Conditional("TRACE")]
        public static void TraceWarning(this TraceSource ts, string message, params object[] args)
        {
            ts.TraceWarning(string.Format(message, args));
        }

        #endregion

        #region TraceVerbose

        [Conditional("TRACE")]
        public static void TraceVerbose(this TraceSource ts, string message)
        {
            ts.TraceEvent(TraceEventType.Verbose, 0, message);
        }

        [Conditional("TRACE")]
        public static void TraceVerbose(this TraceSource ts, string message, params object[] args)
        {
            ts.TraceVerbose(string.Format(message, args));
        }

        [Conditional("TRACE")]
        public static void TraceVerbose(this TraceSource ts, object obj)
        {
            // A null obj throws NullReferenceException here.
            ts.TraceVerbose(obj.ToString());
        }

        [Conditional("TRACE")]
        public static void TraceInformation(this TraceSource ts, object obj)
        {
            // Resolves to the instance method TraceSource.TraceInformation(string), because
            // instance methods take precedence over extension methods, so this call does not
            // recurse.
            ts.TraceInformation(obj.ToString());
        }

        #endregion
    }
}
