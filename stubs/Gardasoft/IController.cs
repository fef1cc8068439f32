// Plain stand-in for the Gardasoft SDK's controller and channel interfaces (a device SDK): the
// members the illumination plug-in calls.
using System;
using System.Collections.Generic;
using System.Xml;
using Gardasoft.Controller.API.EventsArgs;
using Gardasoft.Controller.API.Managers;
using Gardasoft.Controller.API.Model;

namespace Gardasoft.Controller.API.Interfaces
{
    public interface IController
    {
        string Manufacturer { get; }
        string Model { get; }
        int SerialNumber { get; }
        string MACAddress { get; }
        string IPAddress { get; }
        string Caption { get; }
        bool IsOpen { get; }
        bool IsTrinitiController { get; }
        bool IsLensChannel { get; }
        string LastResponse { get; }
        string LastCommand { get; }
        int CommunicationsMonitorInterval { get; set; }
        ControllerCommandStatus CommandStatus { get; }
        ControllerConnectionStatus ConnectionStatus { get; }
        ControllerStatus Status { get; }
        List<IChannel> Channels { get; }
        RegisterManager Registers { get; }

        event EventHandler<ControllerConnectionStatusChangedEventArgs> ConnectionStatusChanged;
        event EventHandler<ControllerStatusChangedEventArgs> StatusChanged;
        event EventHandler<ControllerCommandStatusChangedEventArgs> CommandStatusChanged;

        void ClearError();
        void Close();
        void Open();
        string SendCommand(string command);
        void StoreConfiguration();
        void ExportConfiguration(string fileName, SaveMode mode = SaveMode.SaveAll);
        void ExportConfiguration(XmlTextWriter writer, SaveMode mode = SaveMode.SaveAll);
        void ImportConfiguration(string fileName);
        void ImportConfiguration(XmlTextReader reader);
        object ReadRegister(Register register);
        void WriteRegister(Register register, object value);
    }

    public interface IChannel
    {
        int Number { get; }
        RegisterManager Registers { get; }
    }
}
