/*
 * Defines an RPC remote exception for a failed list run that can carry the queued and current list
 * ids, which stay at -1 unless one of the last two constructors sets them.
 */
using System;
using System.Collections.Generic;
using OBNELIN.MsgPack.Rpc;

namespace OBNELIN.SPICE3
{
    // Summary:
    //     Exception that is thrown when executing a list fails.
    public class ListExecutionException : RpcRemoteException
    {
        /// <summary>
        /// Used only by the constructor that takes just an inner exception; the others pass the
        /// caller's message or none.
        /// </summary>
        private const string _defaultMessage = "List execution could not be completed due to an error.";

        public int QueuedListId { get; set; } = -1;
        public int CurrentListId { get; set; } = -1;

        public ListExecutionException() { }
        public ListExecutionException(Exception innerException) : base(_defaultMessage, innerException) { }
        public ListExecutionException(string message) : base(message) { }
        public ListExecutionException(string message, Exception innerException) : base(message, innerException) { }
        /// <summary>
        /// Both ids are stored exactly as given, with no range check.
        /// </summary>
        public ListExecutionException(int queuedListId, int currentListId, string message) : base(message)
        {
            QueuedListId = queuedListId;
            CurrentListId = currentListId;
        }
        public ListExecutionException(int queuedListId, int currentListId, string message, Exception innerException) : base(message, innerException)
        {
            QueuedListId = queuedListId;
            CurrentListId = currentListId;
        }
    }
}
