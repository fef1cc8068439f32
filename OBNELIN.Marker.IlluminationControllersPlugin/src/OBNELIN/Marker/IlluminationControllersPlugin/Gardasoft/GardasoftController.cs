/*
 * Adapts a Gardasoft controller object to the plugin's illumination-controller interface while
 * still exposing it as a Gardasoft IController. Property reads forward to the wrapped controller
 * through null-conditional access, so each has a fallback when no controller was supplied.
 * Operation methods forward straight through with no such guard. Channel configuration and
 * controller data are stored on this wrapper rather than forwarded.
 */
using System.Collections.Generic;
using System.Xml;
using Gardasoft.Controller.API.EventsArgs;
using Gardasoft.Controller.API.Interfaces;
using Gardasoft.Controller.API.Managers;
using OBNELIN.Marker.IlluminationControllersPlugin.Base;

namespace OBNELIN.Marker.IlluminationControllersPlugin.Gardasoft
{
    public class GardasoftController : IIlluminationController, IController
    {
        /// <summary>
        /// Wrapped controller. The constructor accepts null without checking; getters tolerate
        /// that, but the forwarding methods below would throw.
        /// </summary>
        private readonly IController _controller;

        public GardasoftController(IController gc)
        {
            _controller = gc;
        }

        public IController Controller => _controller;

        /// <summary>
        /// Built from two forwarded values. With no wrapped controller, Manufacturer is null and
        /// interpolates as empty, while SerialNumber falls back to -1, so the ID becomes " -1".
        /// </summary>
        public string ControllerID => $"{Manufacturer} {SerialNumber}";
        public string Manufacturer => Controller?.Manufacturer;
        public string Model => Controller?.Model;
        public int SerialNumber => Controller?.SerialNumber ?? -1;
        public string MACAddress => Controller?.MACAddress;
        public string IPAddress => Controller?.IPAddress;
        public string Caption => Controller?.Caption;
        public bool IsOpen => Controller?.IsOpen ?? false;
        public bool IsTrinitiController => Controller?.IsTrinitiController ?? false;
        public bool IsLensChannel => Controller?.IsLensChannel ?? false;
        public string LastResponse => Controller?.LastResponse;
        public string LastCommand => Controller?.LastCommand;
        public int ChannelCount => Controller?.Channels.Count ?? 0;
        public int CommunicationsMonitorInterval => Controller?.CommunicationsMonitorInterval ?? 0;
        public ControllerCommandStatus CommandStatus => Controller?.CommandStatus ?? ControllerCommandStatus.Idle;
        public ControllerConnectionStatus ConnectionStatus => Controller?.ConnectionStatus ?? ControllerConnectionStatus.Closed;

        private List<ChannelConfigurationData> _channelConfigurationData;
        /// <summary>
        /// Kept only on this wrapper and never passed to the wrapped controller; null until a
        /// caller assigns it.
        /// </summary>
        public List<ChannelConfigurationData> ChannelConfigurationData { get => _channelConfigurationData; set => _channelConfigurationData = value; }

        /// <summary>
        /// The interface form returns the enum and reports FatalError when there is no controller.
        /// The public Status below returns null in that case instead.
        /// </summary>
        ControllerStatus IController.Status => Controller?.Status ?? ControllerStatus.FatalError;
        public string Status => Controller?.Status.ToString();

        public List<IChannel> Channels => Controller?.Channels;
        public RegisterManager Registers => Controller?.Registers;
        private ControllerData _controllerData;
        public ControllerData ControllerData { get => _controllerData; set => _controllerData = value; }

        public event System.EventHandler<ControllerConnectionStatusChangedEventArgs> ConnectionStatusChanged;
        public event System.EventHandler<ControllerStatusChangedEventArgs> StatusChanged;
        public event System.EventHandler<ControllerCommandStatusChangedEventArgs> CommandStatusChanged;

        /// <summary>
        /// The explicit implementation supplies the setter the interface requires, while the public
        /// property above stays read-only. A write is silently dropped when no controller is
        /// wrapped.
        /// </summary>
        int IController.CommunicationsMonitorInterval
        {
            get => Controller?.CommunicationsMonitorInterval ?? 0;
            set
            {
                if (Controller != null)
                    Controller.CommunicationsMonitorInterval = value;
            }
        }

        /// <summary>
        /// From here on, every operation forwards directly, so calling one with no wrapped
        /// controller raises a NullReferenceException.
        /// </summary>
        public void ClearError()
        {
            Controller.ClearError();
        }
        public void Close()
        {
            Controller.Close();
        }
        public void Open()
        {
            Controller.Open();
        }
        public void SendCommand(string command)
        {
            Controller.SendCommand(command);
        }
        public void StoreConfiguration()
        {
            Controller.StoreConfiguration();
        }

        public void ExportConfiguration(string fileName, SaveMode mode = SaveMode.SaveAll)
        {
            Controller.ExportConfiguration(fileName, mode);
        }

        public void ExportConfiguration(XmlTextWriter writer, SaveMode mode = SaveMode.SaveAll)
        {
            Controller.ExportConfiguration(writer, mode);
        }

        public void ImportConfiguration(string fileName)
        {
            Controller.ImportConfiguration(fileName);
        }

        public void ImportConfiguration(XmlTextReader reader)
        {
            Controller.ImportConfiguration(reader);
        }

        /// <summary>
        /// Interface callers receive the command's response string, whereas the public SendCommand
        /// above discards it.
        /// </summary>
        string IController.SendCommand(string command)
        {
            return Controller.SendCommand(command);
        }

        /// <summary>
        /// Returns whatever object the wrapped controller produces for the register; its runtime
        /// type is decided there.
        /// </summary>
        public object ReadRegister(global::Gardasoft.Controller.API.Model.Register register)
        {
            return Controller.ReadRegister(register);
        }

        public void WriteRegister(global::Gardasoft.Controller.API.Model.Register register, object value)
        {
            Controller.WriteRegister(register, value);
        }
    }
}
