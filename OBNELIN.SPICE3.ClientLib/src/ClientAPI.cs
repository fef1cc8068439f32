using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.IO;
using System.Text.RegularExpressions;
using MsgPack;
using MsgPack.Serialization;
using AL = OBNELIN.MsgPack.Rpc.RpcClientConfiguration;
using OBNELIN.MsgPack.Rpc;

namespace OBNELIN.SPICE3.ClientLib
{
    using OBNELIN.SPICE3.MsgPack.CustomSerialization;

    /// <summary>
    /// OBNELIN SP-ICE-3
    /// ========================================================
    /// 
    /// This is the brief documentation of the OBNELIN SP-ICE-3 Client API,
    /// the command set to control a SP-ICE-3 card using Ethernet interface. To
    /// understand it properly we assume that the reader already knows about the
    /// hardware operation and characteristics.
    /// 
    /// SP-ICE-3 Client API
    /// -------------------
    /// The Client API is an Ethernet based interface intended to communicate
    /// with the SP-ICE3 in a high level (including list generation and other
    /// abstractions) way. The Client API may be implemented on different
    /// platforms and in different languages. The Ethernet ports used and
    /// protocol being used are specified down below. The client command set
    /// with examples are described under CLIENT COMMAND SET.
    /// 
    /// Client API Control Commands
    /// ---------------------------
    /// Below, the Ethernet port numbers used by the client API, the
    /// login password and the platform dependent handling for them are
    /// described:
    /// 
    /// 1) Port and Protocol
    ///    Port 49374 is used for both the Bootloader and the Client Interface
    ///    based an 'interlocked' instruction - (response) communication.
    /// 
    ///    Apart from the synchronous RPC request and responses described below, the card may send
    ///    asynchronous notifications to the client with new status updates or unrequested
    ///    error messages.
    /// </summary>
    public class ClientAPI : IDisposable
    {
        /// <summary>
        /// The default TCP port for SP-ICE 3 connections.
        /// </summary>
        public const int DefaultPort = 49374;

        /// <summary>
        /// Every sub-API built in the constructor receives this instance and reaches the card
        /// through this adapter, so it must exist before any of them is created.
        /// </summary>
        internal ClientAdapter Adapter { get; }

        /// <summary>
        /// Gets or sets a timeout in milliseconds.
        /// </summary>
        public int Timeout
        {
            get { return Adapter.Timeout; }
            set { Adapter.Timeout = value; }
        }

        /// <summary>
        /// Gets a value indicating whether this connection is established.
        /// </summary>
        public bool Connected
        {
            get { return Adapter.Connected; }
        }

        /// <summary>
        /// Gets the card IP address the client is currently connected to.
        /// </summary>
        /// <exception cref="NotConnectedException">If client is not connected yet</exception>
        public IPAddress Address
        {
            // Reading the address before a connection exists throws rather than returning null or
            // a stale value.
            get { if (!Adapter.Connected)throw new NotConnectedException("Connection is not established"); return Adapter.Address; }
        }

        /// <summary>
        /// Access the API for controlling the list queue / buffer.
        /// </summary>
        public ListAPI List { get; }

        /// <summary>
        /// Access other system calls.
        /// </summary>
        public SystemAPI System { get; }

        /// <summary>
        /// Access the API for getting scanner information and for
        /// controlling general scanner settings.
        /// </summary>
        public ScannerAPI Scanner { get; }

        /// <summary>
        /// Control the scanner communication settings <see cref="ScannerCommunicationAPI"/>.
        /// </summary>
        public ScannerCommunicationAPI ScannerCommunication { get; }

        /// <summary>
        /// Access the API for controlling the head correction states.
        /// </summary>
        public HeadCorrectionAPI HeadCorrection { get; }

        /// <summary>
        /// Access the API for controlling the power correction states.
        /// </summary>
        public PowerCorrectionAPI PowerCorrection { get; }

        /// <summary>
        /// Access the API for controlling font resources.
        /// </summary>
        public FontAPI Font { get; }

        /// <summary>
        /// Control the digital input/output interface <see cref="GpioAPI"/>.
        /// </summary>
        public GpioAPI Gpio { get; }

        /// <summary>
        /// Control the start/finished flags interface <see cref="SfioAPI"/>
        /// </summary>
        public SfioAPI Sfio { get; }

        /// <summary>
        /// Control the SERIAL port <see cref="SerialPortAPI)"/>
        /// </summary>
        public SerialPortAPI SerialPort { get; }

        /// <summary>
        /// Control the SP-ICE-3 Adapter Board <see cref="AdapterBoardAPI"/>.
        /// </summary>
        public AdapterBoardAPI AdapterBoard { get; }

        /// <summary>
        /// Control external system processe <see cref="ProcessAPI"/>.
        /// </summary>
        public ProcessAPI Process { get; }

        /// <summary>
        /// Control variable memory <see cref="VariableAPI"/>
        /// </summary>
        public VariableAPI Variables { get; }

        /// <summary>
        /// Control laser related <see cref="Laser.LaserAPI"/>
        /// </summary>
        public LaserAPI Laser { get; }

        /// <summary>
        /// Control motf <see cref="MotfAPI"/>
        /// </summary>
        public MotfAPI Motf { get; }

        /// <summary>
        /// Control the motors <see cref="MotorAPI"/>
        /// </summary>
        public MotorAPI Motor { get; }

        /// <summary>
        /// Control the trace buffer configuration <see cref="TraceBufferAPI"/>
        /// </summary>
        public TraceBufferAPI TraceBuffer { get; }

        /// <summary>
        /// Access the API for configuring card settings.
        /// </summary>
        public ConfigurationAPI Configuration { get; }

        /// <summary>
        /// Access the API for directly setting and clearing the correction hardware registers.
        /// </summary>
        public InternalAPI Internal { get; }

        /// <summary>
        /// Creates an instance of <see cref="ClientAPI"/>
        /// </summary>
        public ClientAPI()
        {
            // The adapter is created first because the sub-APIs below take this client and reach
            // the card through it.
            Adapter = new ClientAdapter(this);
            List = new ListAPI(this);
            System = new SystemAPI(this);
            Scanner = new ScannerAPI(this);
            HeadCorrection = new HeadCorrectionAPI(this);
            PowerCorrection = new PowerCorrectionAPI(this);
            Font = new FontAPI(this);
            Gpio = new GpioAPI(this);
            AdapterBoard = new AdapterBoardAPI(this);
            Process = new ProcessAPI(this);
            Variables = new VariableAPI(this);
            Laser = new LaserAPI(this);
            Motf = new MotfAPI(this);
            Motor = new MotorAPI(this);
            TraceBuffer = new TraceBufferAPI(this);
            ScannerCommunication = new ScannerCommunicationAPI(this);
            Sfio = new SfioAPI(this);
            SerialPort = new SerialPortAPI(this);
            Configuration = new ConfigurationAPI(this);
            Internal = new InternalAPI(this);
        }

        /// <summary>
        /// Creates an instance of <see cref="ClientAPI"/>
        /// and connects to card /or anything else/ using
        /// a specified IP address and a port number
        /// </summary>
        /// <param name="cardAddress">The IP address or a hostname of the card</param>
        /// <param name="portNumber">The port number. Use <see cref="DefaultPort"/> for default value.</param>
        public ClientAPI(string cardAddress, int portNumber = ClientAPI.DefaultPort) : this()
        {
            // Connection errors propagate out of the constructor, so a failed connect yields no
            // instance to dispose.
            this.Connect(cardAddress, portNumber);
        }

        /// <summary>
        /// Creates an instance of <see cref="ClientAPI"/>
        /// and connects to a card using specified
        /// <see cref="CardInfo"/> instance
        /// </summary>
        /// <param name="cardInfo">The information about the card.</param>
        public ClientAPI(CardInfo cardInfo) : this()
        {
            Connect(cardInfo);
        }

        /// <summary>
        /// Disconnects the client from the card.
        /// </summary>
        public void Dispose()
        {
            // Disposing only disconnects; the same steps run whether or not a connection is open.
            this.Disconnect();
        }

        /// <summary>
        /// Connects to the card specified by the host name or IP address and port.
        /// </summary>
        /// <param name="hostNameOrAddress">The host name or ip address.</param>
        /// <param name="port">The port.</param>
        /// <exception cref="ArgumentException">Thrown if already connected.</exception>
        public void Connect(string hostNameOrAddress, int port = ClientAPI.DefaultPort)
        {
            // A second connect on a live connection is rejected instead of silently replacing the
            // open RPC client.
            if (Adapter.Connected) {
                throw new ArgumentException("Already connected");
            }
            Adapter.Connect(hostNameOrAddress, port);

            // Event callbacks are registered before the first RPC so notifications sent during the
            // handshake are not lost.
            Adapter._Events.RegisterEventCallbacks();
            // The handshake order matters: the client version is reported first, then the firmware
            // version and serial number are cached for later checks and log lines.
            try {
                this.SetClientLibVersion(Assembly.GetExecutingAssembly().GetName().Version.ToString());
                // Setting the firmware version also passes it to the RPC remote point, so every
                // call after this one sees the card's version.
                Adapter.FirmwareVersion = GetFirmwareProductVersion();
                Adapter.CardSerialNumber = this.GetCardSerialNumber();
                // The result is discarded; the call only checks that the link answers.
                GetUniversalTime();
            } catch (Exception) {
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// Predicts the ip address of a specific card by its serial number.
        /// </summary>
        /// <param name="serialNumber">The serial number, format must be \d{1,5}.</param>
        /// <param name="cardDisposition">Specifies that a card is built-in or installed.</param>
        /// <param name="useIPv6">Return an IPv6 address. For installed cards, only IPv6 will be supported.</param>
        /// <returns>An IP address as a string.</returns>
        public static string PredictIPAddressFromSerialNumber(string serialNumber, CardDisposition cardDisposition = CardDisposition.Internal, bool useIPv6 = true)
        {
            // Strips any run of S/P letters before a "3", so "SP3123", "sp3123" and "123" all
            // reduce to "123".
            Regex cardPrefix = new Regex("[SsPp]+3");
            // One to five digits only, so the parsed value lies in 0..99999 and the int parse
            // below cannot overflow.
            Regex serialVerifier = new Regex(@"^\d{1,5}$");
            string serialNumberStripped = cardPrefix.Replace(serialNumber, "");

            if (!serialVerifier.IsMatch(serialNumberStripped)) {
                throw new ArgumentException("Invalid serial number. The correct format is: [SP3]#####");                
            }

            if (!Int32.TryParse(serialNumberStripped, out int SerialNumber)) {
                throw new ArgumentException("Invalid serial number. The correct format is: [SP3]#####");
            }

            // For installed cards only the IPv6 form can be computed.
            if (cardDisposition == CardDisposition.ExternalP2P && !useIPv6) {
                throw new NotSupportedException($"Cannot predict IPv4 address for {Enum.GetName(typeof(CardDisposition), cardDisposition)} installed card.");
            }

            return IPCalc.SerialNumberToAddress(SerialNumber, useIPv6, cardDisposition == CardDisposition.Internal).ToString();
        }

        private void RediscoverAndConnect(CardInfo card)
        {
            // The address family of the stored card decides which family is tried first after
            // rediscovery.
            bool useIPv6 = card.IP.AddressFamily == AddressFamily.InterNetworkV6;
            // Discovery is retried up to three times before giving up.
            for (int i = 0; i < 3; i++) {
                var cards = Discover();

                //prefer IPv6 card
                IPAddress ipV6 = cards.FirstOrDefault(ci => ci.SerialNumber == card.SerialNumber && ci.IP.AddressFamily == AddressFamily.InterNetworkV6)?.IP;
                IPAddress ipV4 = cards.FirstOrDefault(ci => ci.SerialNumber == card.SerialNumber && ci.IP.AddressFamily == AddressFamily.InterNetwork)?.IP;
                
                // The original family is tried first, then IPv4, then IPv6 as a last fallback.
                if (useIPv6 && ipV6 != null) {
                    this.Connect(ipV6.ToString(), card.Port);
                    return;
                }

                if (ipV4 != null) {
                    this.Connect(ipV4.ToString(), card.Port);
                    return;
                }

                if (ipV6 != null) {
                    this.Connect(ipV6.ToString(), card.Port);
                    return;
                }
            }

            throw new ArgumentException(string.Format("Could not re-discover card {0}. Is it still physically connected?", card));
        }

        /// <summary>
        /// Connects to a card specified via the given <see cref="CardInfo"/>. 
        /// The serial number of the connected card is checked against
        /// the information object. The operation will fail if the serial numbers differ.
        /// </summary>
        /// <param name="card">The card info object to connect to.</param>
        /// <exception cref="VersionMismatchException">Thrown if the client library version and the firmware version does not match.</exception>
        public void Connect(CardInfo card)
        {
            // A wildcard address means the location is unknown, so the card is found by its serial
            // number instead of a direct connect.
            if (card.IP == IPAddress.Any || card.IP == IPAddress.IPv6Any) {
                RediscoverAndConnect(card);
                return;
            }

            try {
                Connect(card.IP.ToString(), card.Port);
                // Another card may now own this address, so the serial returned in the handshake
                // must match the expected one.
                if (Adapter.CardSerialNumber != card.SerialNumber)
                {
                    // The serial is copied before disconnecting, because Disconnect clears the
                    // cached value.
                    string receivedSerialNumber = Adapter.CardSerialNumber;
                    Disconnect();
                    throw new ArgumentException(string.Format("Found card {0} instead of {1} at {2}",
                        receivedSerialNumber, card.SerialNumber, card.IP));
                }
            } catch (RpcRemoteException ex) when (ex.InnerException is VersionMismatchException) {
                throw;
            } catch (Exception) {
                RediscoverAndConnect(card);
            }
        }

        /// <summary>
        /// Disconnects this instance.
        /// </summary>
        public void Disconnect()
        {
            // Callbacks are always removed, even when not connected, so a failed connect leaves no
            // handlers registered.
            this.Adapter._Events.RemoveEventCallbacks();
            if (this.Connected) {
                this.Adapter.Disconnect();
            }
        }

        /// <summary>
        /// Rescan the network automatically for SP-ICE3 cards.
        /// </summary>
        /// <returns>An array of <see cref="CardInfo"/> objects.</returns>
        public static CardInfo[] Discover()
        {
            return ClientUPnP.Discover();
        }

        /// <summary>
        /// Rescan the network automatically for SP-ICE3 cards using
        /// ICMP requests.
        /// <para />
        /// Use this method if <see cref="Discover()"/> does not find
        /// your card. This method is slower as it tries to connect to
        /// and check more than 1000 ip addresses - in fact it tries up to
        /// c.1500 IP addresses depending on the serial number range.
        /// </summary>
        /// <param name="fromSerialNumber">Only try to find cards with a serial number greater then this value.</param>
        /// <param name="toSerialNumber">Only try to find cards with a serial number less then this value.</param>
        /// <param name="repetitions">Defines how often each ip address is pinged.</param>
        /// <param name="pingTimeoutMs">Specifies the time until a time out occurs.</param>
        /// <param name="maxNumAddressesToPingInParallel">Specifies how many ip addresses are pinged in parallel to avoid to many open ping requests.</param>
        /// <returns></returns>
        public static CardInfo[] DiscoverByPinging(int fromSerialNumber, int toSerialNumber, int repetitions = 2, int pingTimeoutMs = 1000, int maxNumAddressesToPingInParallel = 1000)
        {
            return ClientPing.Discover(fromSerialNumber, toSerialNumber, repetitions, pingTimeoutMs, maxNumAddressesToPingInParallel);
 
        }

        #region Miscellaneous Client Command Set
        [SPICE3APICALL]
        private void SetClientLibVersion(string clientVersion)
        {
            // Reports this library's assembly version to the firmware.
            this.Adapter.Call("SetClientLibVersion", clientVersion);
        }

        private string GetFirmwareProductVersion()
        {
            return this.Adapter.Call<string>("GetFirmwareProductVersion");
        }

        private string GetCardSerialNumber()
        {
            return this.Adapter.Call<string>("GetCardSerialNumber");
        }

        private DateTime GetUniversalTime()
        {
            return this.Adapter.Call<DateTime>("GetUniversalTime");
        }
        #endregion

        #region Logging

        /// <summary>
        /// Enables logging to the specified TextWriter.
        /// </summary>
        /// <param name="writer">The text writer.</param>
        /// <param name="truncateArgumentLength">Truncate length of arguments. Negative value disables truncation. Zero results in an empty string.</param>
        /// <param name="ownsWriter">if set to <c>true</c> [owns writer].</param>
        public void EnableLog(TextWriter writer, int truncateArgumentLength = -1, bool ownsWriter = true)
        {
            Adapter.EnableLog(writer, truncateArgumentLength, ownsWriter);
            // The time query is only issued when connected, so the log shows a live round trip
            // right after it is enabled.
            if (this.Connected) {
                GetUniversalTime();
            }
        }

        /// <summary>
        /// Enables logging to a specified file.
        /// </summary>
        /// <param name="path">The path to the file to log to. If the file already exists, it will be appended.</param>
        /// <param name="truncateArgumentLength">Truncate length of arguments. Negative value disables truncation. Zero results in an empty string.</param>
        public void EnableLog(string path, int truncateArgumentLength = -1)
        {
            // Opens in append mode; the library owns this writer and closes it when logging is
            // disabled.
            EnableLog(new StreamWriter(path, true), truncateArgumentLength);
        }

        /// <summary>
        /// Disables logging.
        /// </summary>
        public void DisableLog()
        {
            Adapter.DisableLog();
        }
        #endregion

    }
}
