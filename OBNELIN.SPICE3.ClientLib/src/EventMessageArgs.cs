using System;

namespace OBNELIN.SPICE3.ClientLib
{

    /// <summary>
    /// Provides data for the MessageEvent,
    /// whenever a message from to the
    /// client is sent.
    /// </summary>
    internal class EventMessageArgs : EventArgs
    {
        /// <summary>
        /// Gets the message.
        /// </summary>
        /// <value>
        /// The message.
        /// </value>
        internal string Message { get; }

        /// <summary>
        /// Null for plain messages; set only by the exception constructor, and ToString checks it
        /// to add the error prefix.
        /// </summary>
        internal Exception Error { get; }

        internal EventMessageArgs(string message)
        {
            Message = message;
        }

        internal EventMessageArgs(Exception ex)
        {
            // The message joins the whole inner-exception chain.
            Message = ex.GetAllExceptionMessages();
            Error = ex;
        }

        public override string ToString()
        {
            if (null == Error) {
                return Message;
            } else {
                return string.Format("Error: {0}", Message);
            }
        }
    }
}
