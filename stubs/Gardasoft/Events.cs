// Plain stand-in for the Gardasoft SDK's controller status values and event arguments (a device
// SDK): the members the illumination plug-in reads.
using System;

namespace Gardasoft.Controller.API.EventsArgs
{
    public enum ControllerCommandStatus
    {
        Idle,
        Complete,
        Failed
    }

    public enum ControllerConnectionStatus
    {
        Closed,
        Open
    }

    public enum ControllerStatus
    {
        Ok,
        FatalError
    }

    public class ControllerConnectionStatusChangedEventArgs : EventArgs
    {
        public string ControllerCaption { get; set; }
        public ControllerConnectionStatus ConnectionStatus { get; set; }
    }

    public class ControllerStatusChangedEventArgs : EventArgs
    {
        public string ControllerCaption { get; set; }
        public ControllerStatus ControllerStatus { get; set; }
    }

    public class ControllerCommandStatusChangedEventArgs : EventArgs
    {
        public string ControllerCaption { get; set; }
        public ControllerCommandStatus ControllerCommandStatus { get; set; }
        public string Message { get; set; }
    }
}
