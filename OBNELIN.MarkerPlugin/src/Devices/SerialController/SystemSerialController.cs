/*
 * Manages the serial ports configured for a plugin: a settings view edits the list of port
 * definitions, and the callback rebuilds both the base class `Ports` list and a
 * name-to-`SerialPort` map from it, rejecting names the system does not report. Connect only
 * checks that every mapped name still exists, and Disconnect closes any port that is open. Ports
 * are opened lazily by the two `WritePort` overloads. These send each message, optionally wait for
 * an exact expected reply through `ReadResponse`, and turn timeouts and I/O errors into
 * `ApplicationException`.
 */
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.SerialController;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using slf4net;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3;

namespace OBNELIN.MarkerPlugin.Devices.SerialController
{
    [PluginMetadata("PC/Computer serial controller",
        "Serial controller to access the COM ports")]
    public class SystemSerialController : BaseSerialController
    {
        private readonly ILogger _logger;

        /// <summary>
        /// Keyed by port name. It is filled only by `DoShowUICallback`, so it starts empty and
        /// stays in step with `Ports`.
        /// </summary>
        public IDictionary<string, SerialPort> SerialPortMap { get; }

        public SystemSerialController(ILogger logger)
        {
            _logger = logger;
            SerialPortMap = new Dictionary<string, SerialPort>();
            // `Ports` comes from the base class; clearing it makes a new controller start with no
            // definitions, matching the empty map.
            Ports.Clear();
        }

        public override void Connect()
        {
            if (IsConnected)
                return;

            // Connecting opens nothing; it only validates names and fails on the first configured
            // port that is absent, leaving `IsConnected` false.
            var allPorts = SerialPort.GetPortNames().ToHashSet();
            foreach (var portName in SerialPortMap.Keys)
            {
                if (!allPorts.Contains(portName))
                    throw new ApplicationException($"Invalid serial port \"{portName}\" ");
            }
            IsConnected = true;
            InvokeConnected();
        }

        public override void Disconnect()
        {
            if (!IsConnected)
                return;

            // Only ports opened earlier by `WritePort` can be open here; the rest are skipped.
            foreach (var port in SerialPortMap.Values)
            {
                if (port.IsOpen)
                    port.Close();
            }
            IsConnected = false;
            InvokeDisconnected();
        }

        public override Task HandleExternalDeviceRequestAsync(IList<Tuple<ChainableFeatureType, ExpandoObject>> chainRequests, CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public override void Initialize()
        {
            
        }

        /// <summary>
        /// Prefills the view with one view model per current definition, so the user edits a copy
        /// of the list rather than `Ports` itself.
        /// </summary>
        protected override Control DoShowUI(string id)
        {
            var view = new SystemSerialControllerSettingView();

            foreach (var serialPortDefinition in Ports)
                view.SerialPortDefinitionViewModels.Add(new SerialPortDefinitionViewModel() { SerialPortDefinition = serialPortDefinition });

            return view;
        }

        protected override void DoShowUICallback(PluginSettingsView settingsView)
        {
            if (!(settingsView.CustomSettingsView is SystemSerialControllerSettingView systemSerialControllerSetingView))
                return;

            // Existing ports are closed and dropped before rebuilding, because their settings may
            // have changed. New `SerialPort` objects are created closed.
            Ports.Clear();

            foreach (var serialPort in SerialPortMap.Values)
            {
                if (serialPort.IsOpen)
                    serialPort.Close();
            }

            SerialPortMap.Clear();

            foreach (var serialPortDefinitionViewModel in systemSerialControllerSetingView.SerialPortDefinitionViewModels)
            {
                var serialPortDefinition = serialPortDefinitionViewModel.SerialPortDefinition;
                var allPorts = SerialPort.GetPortNames().ToHashSet();

                // An unknown name throws partway through the loop, so `Ports` and the map keep
                // only the definitions accepted before it. A duplicate name makes `Dictionary.Add`
                // throw as well.
                if (!allPorts.Contains(serialPortDefinition.Name))
                    throw new ApplicationException($"Invalid serial port \"{serialPortDefinition.Name}\" ");

                Ports.Add(serialPortDefinition);
                SerialPortMap.Add(serialPortDefinition.Name, new SerialPort()
                {
                    PortName = serialPortDefinition.Name,
                    BaudRate = serialPortDefinition.BaudRate,
                    DataBits = serialPortDefinition.DataSize,
                    Parity = serialPortDefinition.Parity,
                    StopBits = serialPortDefinition.StopBits,
                    Handshake = serialPortDefinition.Handshake,
                    NewLine = serialPortDefinition.NewLine.Text,
                    ReadTimeout = serialPortDefinition.ReadTimeout,
                    WriteTimeout = serialPortDefinition.WriteTimeout
                });
            }
        }

        /// <summary>
        /// Returns `Guid.Empty` both when the name is not mapped and after sending; `condition` and
        /// `parentListGuid` are not read here.
        /// </summary>
        public override Guid WritePort(string portName, IList<SerialPortTextData> values, int delay, IOPortCondition condition, Guid? parentListGuid)
        {
            Logger.Debug($"Sending {values.Count} data to serial port \"{portName}\" (with embedded EOL).");

            SerialPortMap.TryGetValue(portName, out var serialPort);
            if (serialPort == null)
                return Guid.Empty;

            foreach (var value in values)
            {
                // Null or whitespace messages are skipped entirely, so they neither open the port
                // nor cause a delay.
                if (string.IsNullOrWhiteSpace(value.TransmitMessage))
                    continue;

                if (!serialPort.IsOpen)
                    serialPort.Open();

                // ASCII encoding turns any non-ASCII character into '?'. The port's NewLine is
                // appended so the device receives a terminated line.
                var transmitBytes = Encoding.ASCII.GetBytes(value.TransmitMessage + serialPort.NewLine);
                try
                {
                    _logger.Debug($"Sending text to serial port \"{portName}\".");

                    SendCommand(serialPort, transmitBytes);

                    _logger.Debug($"Finished sending text to serial port \"{portName}\".");
                }
                catch (Exception ex) when (ex is TimeoutException || ex is IOException)
                {
                    throw new ApplicationException($"Timeout sending data to serial port \"{serialPort.PortName}\".");
                }

                if (value.HasResponse)
                {
                    // The expected reply also gets NewLine appended, so the device must echo the
                    // terminator for the comparison to pass.
                    var expectedResponseBytes = Encoding.ASCII.GetBytes(value.ExpectedResponseMessage + serialPort.NewLine);
                    try
                    {
                        _logger.Debug($"Waiting response from serial port \"{portName}\"");

                        var valid = ReadResponse(serialPort, expectedResponseBytes);

                        // This mismatch exception is not caught by the filter below, which only
                        // wraps timeouts and I/O errors, so it propagates unchanged.
                        if (!valid)
                            throw new ApplicationException($"The received response does not match the expected response \"{value.ExpectedResponseMessage}\".");

                        _logger.Debug($"Received response from serial port \"{portName}\".");
                    }
                    catch (Exception ex) when (ex is TimeoutException || ex is IOException)
                    {
                        throw new ApplicationException($"Timeout reading data from serial port \"{serialPort.PortName}\".");
                    }
                }

                // The delay follows every sent value, including the last, but only when the list
                // has more than one entry.
                if (values.Count > 1)
                    Thread.Sleep(delay);
            }

            return Guid.Empty;
        }

        /// <summary>
        /// Binary counterpart of the text overload: bytes are sent and compared as given, with no
        /// encoding and no NewLine appended.
        /// </summary>
        public override Guid WritePort(string portName, IList<SerialPortBinaryData> values, int delay, IOPortCondition condition, Guid? parentListGuid)
        {
            Logger.Debug($"Sending {values.Count} data to serial port \"{portName}\" (with embedded EOL).");

            SerialPortMap.TryGetValue(portName, out var serialPort);
            if (serialPort == null)
                return Guid.Empty;

            foreach (var value in values)
            {
                // Empty payloads are skipped, mirroring the whitespace check of the text overload.
                if(value.TransmitMessage.Length == 0)
                    continue;

                if (!serialPort.IsOpen)
                    serialPort.Open();

                try
                {
                    SendCommand(serialPort, value.TransmitMessage);
                }
                catch (Exception ex) when (ex is TimeoutException || ex is IOException)
                {
                    throw new ApplicationException($"Timeout sending data to serial port \"{serialPort.PortName}\".");
                }

                if (value.HasResponse)
                {
                    try
                    {
                        var valid = ReadResponse(serialPort, value.ExpectedResponseMessage);
                        if (!valid)
                            throw new ApplicationException("The received response does not match the expected response.");
                    }
                    catch (Exception ex) when (ex is TimeoutException || ex is IOException)
                    {
                        throw new ApplicationException($"Timeout reading data from serial port \"{serialPort.PortName}\".");
                    }
                }

                if (values.Count > 1)
                    Thread.Sleep(delay);
            }

            return Guid.Empty;
        }

        private void SendCommand(SerialPort serialPort, byte[] commandBytes)
        {
            // Writing goes through `BaseStream`, so the timeout is copied onto the stream
            // explicitly. A non-writable stream is only logged, and the write is still attempted.
            var serialPortStream = serialPort.BaseStream;
            if (!serialPortStream.CanWrite)
                Logger.Debug($"Serial port \"{serialPort.PortName}\" does not support write action.");

            serialPortStream.WriteTimeout = serialPort.WriteTimeout;

            serialPortStream.Write(commandBytes, 0, commandBytes.Length);
        }

        /// <summary>
        /// Reads in 128-byte chunks until at least as many bytes as expected have arrived, then
        /// compares only that many. Any surplus bytes in the final chunk are discarded.
        /// </summary>
        private bool ReadResponse(SerialPort serialPort, byte[] expectedResponseBytes)
        {
            const int bufferSize = 128;

            var commandSize = expectedResponseBytes.Length;
            var output = new byte[commandSize];
            var offset = 0;

            // read bytes count until counsumed bytes matches expected response size
            while (true)
            {
                var readoutput = new byte[bufferSize];
                var serialPortStream = serialPort.BaseStream;

                if (!serialPortStream.CanRead)
                    Logger.Debug($"Serial port \"{serialPort.PortName}\" does not support read action.");

                serialPortStream.ReadTimeout = serialPort.ReadTimeout;

                var readBytesCount = serialPortStream.Read(readoutput, 0, readoutput.Length);
                // The copy length is capped at the remaining space. Example: expected 5 bytes,
                // first read 3 copies 3 (offset 3), next read 4 gives 3+4>5, so it copies 5-3=2.
                Buffer.BlockCopy(readoutput, 0, output, offset, offset + readBytesCount > commandSize ? commandSize - offset : readBytesCount);

                offset += readBytesCount;
                // The comparison is byte-for-byte, and the first differing byte returns false.
                if (offset >= commandSize)
                {
                    for (int i = 0; i < commandSize; i++)
                    {
                        if (output[i] != expectedResponseBytes[i])
                            return false;
                    }
                    return true;
                }

            }
        }
    }
}
