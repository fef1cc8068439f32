// Plain stand-in for a Gardasoft lighting controller (a device): the one controller the stand-in's
// discovery presents, with its channels and the registers the illumination plug-in reads and
// writes, held in memory. It measures nothing: status registers keep their initial values.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Gardasoft.Controller.API.EventsArgs;
using Gardasoft.Controller.API.Interfaces;
using Gardasoft.Controller.API.Model;

namespace Gardasoft.Controller.API.Managers
{
    internal class StandInController : IController
    {
        public StandInController(int serialNumber, int channelCount)
        {
            SerialNumber = serialNumber;
            Channels = Enumerable.Range(1, channelCount).Select(n => (IChannel)new StandInChannel(n)).ToList();
            // The controller's own registers, and the channel counters it reports for the whole unit.
            Registers = new RegisterManager("Controller", Enum.GetNames(typeof(Register.Controller))
                .Concat(new[] { nameof(Register.Channel.ChannelTriggerCount), nameof(Register.Channel.ChannelInputStatus), nameof(Register.Channel.ChannelMeasurementsValid) })
                .Select(StandInChannel.CreateRegister));
        }

        public string Manufacturer => "Gardasoft";
        public string Model => "Stand-in";
        public int SerialNumber { get; }
        /// <summary>
        /// With no network link, both addresses are fixed empty text, whereas a controller found on
        /// a real network reports its own addresses.
        /// </summary>
        public string MACAddress => string.Empty;
        public string IPAddress => string.Empty;
        public string Caption => Model + " " + SerialNumber;
        public bool IsOpen => ConnectionStatus == ControllerConnectionStatus.Open;
        public bool IsTrinitiController => false;
        public bool IsLensChannel => false;
        public string LastResponse { get; private set; } = string.Empty;
        public string LastCommand { get; private set; } = string.Empty;
        public int CommunicationsMonitorInterval { get; set; }
        public ControllerCommandStatus CommandStatus { get; private set; }
        public ControllerConnectionStatus ConnectionStatus { get; private set; }
        public ControllerStatus Status => ControllerStatus.Ok;
        public List<IChannel> Channels { get; }
        public RegisterManager Registers { get; }

        public event EventHandler<ControllerConnectionStatusChangedEventArgs> ConnectionStatusChanged;
        public event EventHandler<ControllerStatusChangedEventArgs> StatusChanged;
        public event EventHandler<ControllerCommandStatusChangedEventArgs> CommandStatusChanged;

        /// <summary>
        /// Open and Close only set ConnectionStatus and raise ConnectionStatusChanged; unlike the
        /// SDK's controllers, no connection to a device is made or dropped, so opening cannot fail
        /// here.
        /// </summary>
        public void Open() => SetConnectionStatus(ControllerConnectionStatus.Open);

        public void Close() => SetConnectionStatus(ControllerConnectionStatus.Closed);

        private void SetConnectionStatus(ControllerConnectionStatus status)
        {
            ConnectionStatus = status;
            ConnectionStatusChanged?.Invoke(this, new ControllerConnectionStatusChangedEventArgs { ControllerCaption = Caption, ConnectionStatus = status });
        }

        public void ClearError() => Registers[nameof(Register.Controller.ErrorCode)].CurrentValue = 0;

        /// <summary>The stand-in understands no text command: it records it and answers with an empty reply.</summary>
        public string SendCommand(string command)
        {
            LastCommand = command;
            LastResponse = string.Empty;
            CommandStatus = ControllerCommandStatus.Complete;
            CommandStatusChanged?.Invoke(this, new ControllerCommandStatusChangedEventArgs { ControllerCaption = Caption, ControllerCommandStatus = CommandStatus, Message = LastResponse });
            return LastResponse;
        }

        /// <summary>The registers are kept in memory already.</summary>
        public void StoreConfiguration()
        {
        }

        public void ExportConfiguration(string fileName, SaveMode mode = SaveMode.SaveAll)
        {
            using (var writer = new XmlTextWriter(fileName, System.Text.Encoding.UTF8))
                ExportConfiguration(writer, mode);
        }

        public void ExportConfiguration(XmlTextWriter writer, SaveMode mode = SaveMode.SaveAll)
        {
            writer.WriteStartElement("Controller");
            foreach (var registers in new[] { Registers }.Concat(Channels.Select(c => c.Registers)))
            {
                writer.WriteStartElement(nameof(Registers));
                writer.WriteAttributeString("Name", registers.Name);
                foreach (var register in registers)
                    writer.WriteElementString(register.Name, Convert.ToString(register.CurrentValue, System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        public void ImportConfiguration(string fileName)
        {
            using (var reader = new XmlTextReader(fileName))
                ImportConfiguration(reader);
        }

        public void ImportConfiguration(XmlTextReader reader)
        {
            var document = new XmlDocument();
            document.Load(reader);
            foreach (XmlElement element in document.SelectNodes("/Controller/Registers"))
            {
                var registers = new[] { Registers }.Concat(Channels.Select(c => c.Registers)).First(r => r.Name == element.GetAttribute("Name"));
                foreach (XmlElement value in element.ChildNodes.OfType<XmlElement>())
                    registers[value.Name].CurrentValue = value.InnerText;
            }
        }

        /// <summary>
        /// Both calls work on the register object alone: a read returns its in-memory value and a
        /// write stores it through CurrentValue's conversion, where the SDK exchanges the value
        /// with the device.
        /// </summary>
        public object ReadRegister(Register register) => register.CurrentValue;

        public void WriteRegister(Register register, object value) => register.CurrentValue = value;
    }

    internal class StandInChannel : IChannel
    {
        public StandInChannel(int number)
        {
            Number = number;
            Registers = new RegisterManager("Channel " + number, Enum.GetNames(typeof(Register.Channel)).Select(CreateRegister));
        }

        public int Number { get; }

        public RegisterManager Registers { get; }

        /// <summary>A register of the type its value has on the controller, starting at zero (empty text).</summary>
        internal static Register CreateRegister(string name)
        {
            Type type = name == nameof(Register.Channel.ChannelMode) ? typeof(Register.ChannelMode)
                : name == nameof(Register.Controller.DirectCommandReply) ? typeof(string)
                : IntegerRegisters.Contains(name) ? typeof(int) : typeof(double);
            return new Register(name, type) { CurrentValue = type == typeof(string) ? (object)string.Empty : 0 };
        }

        private static readonly string[] IntegerRegisters =
        {
            nameof(Register.Channel.ChannelTriggerInput), nameof(Register.Channel.ChannelTriggerCount), nameof(Register.Channel.ChannelInputStatus),
            nameof(Register.Channel.ChannelMeasurementsValid), nameof(Register.Controller.ErrorCode), nameof(Register.Controller.InternalTriggerMode),
            nameof(Register.Controller.KeyboardLock), nameof(Register.Controller.KeyboardLockCode), nameof(Register.Controller.ControllerManufacturerID),
            nameof(Register.Controller.ControllerRangeID), nameof(Register.Controller.ControllerSpecialID)
        };
    }
}
