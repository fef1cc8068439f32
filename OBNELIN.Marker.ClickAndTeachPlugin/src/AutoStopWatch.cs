/*
 * Times a block of code used in a using statement. The constructor reports a start message and
 * then starts a Stopwatch, and Dispose stops it and reports the title with the elapsed
 * milliseconds. Both messages go through an optional callback.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
#pragma warning disable CS1591

namespace OBNELIN.Marker.ClickAndTeachPlugin
{
    internal class AutoStopWatch : IDisposable
    {
        private readonly Action<string> outputHandler;
        private readonly Stopwatch stopwatch;
        private readonly string title = string.Empty;

        /// <summary>
        /// The message is built before StartNew, so building it is not timed. With no callback
        /// every message is dropped. The title defaults to the calling member's name.
        /// </summary>
        public AutoStopWatch(Action<string> outputHandler = null, [CallerMemberName] string titel = null)
        {
            title = titel;
            this.outputHandler = outputHandler;
            Output(Resources.Strings.StringLiteral_StateStarted + title + Resources.Strings.StringLiteral_Semikolon);
            stopwatch = Stopwatch.StartNew();
        }

        public void Dispose()
        {
            stopwatch.Stop();
            Output(string.Format(Resources.Strings.StringLiteral_TimeNeededInMs, title, stopwatch.ElapsedMilliseconds));
        }

        private void Output(string message)
        {
            outputHandler?.Invoke(message);
        }
    }
}
