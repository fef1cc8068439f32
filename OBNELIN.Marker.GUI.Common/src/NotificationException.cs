/*
 * An exception that carries only a message and no inner exception.
 */
using System;

namespace OBNELIN.Marker.GUI.Common
{
    public class NotificationException : Exception
    {
        public NotificationException(string message) : base(message)
        {
        }
    }
}
