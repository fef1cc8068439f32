/*
 * Defines an exception that carries a RaydimeMeterError and a meter name alongside the usual
 * message and inner exception.
 */
using System;

namespace OBNELIN.Marker.Common
{
    public class RaydimeMeterException : Exception
    {
        /// <summary>
        /// No constructor sets this or RaydimeMeterName, so callers assign both after construction.
        /// </summary>
        public RaydimeMeterError Error { get; set; }

        public string RaydimeMeterName { get; set; }

        public RaydimeMeterException()
        {
        }

        public RaydimeMeterException(string message)
            : base(message)
        {
        }

        public RaydimeMeterException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
