/*
 * Starts the firmware process and holds two helpers it relies on. Main parses the command line,
 * hooks the unhandled-exception, ProcessExit and SIGTERM paths, runs Init, starts a background
 * pool warm-up, and then blocks in run until the channel manager ends. Init sets up the driver
 * singletons and config managers on the calling thread while EEPROM/adapter-board setup and both
 * head devices initialize on worker threads. It joins those threads and funnels any failure into a
 * single catch that sets InitializationError. QuadratureDecoderConfigManager pushes per-module
 * encoder settings to the MOTF driver. ObnelinProtocol runs a ping/ack state machine that
 * exchanges one framed, CRC-checked message with one scanner axis.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using CommandLine;
using NLog;
using NLog.Config;
using OBNELIN.SPICE3.Driver;
using OBNELIN.SPICE3.RTB.Communication;
using OBNELIN.SPICE3.RTB.Dispatcher;
using CommandLineParser = CommandLine.Parser;

namespace OBNELIN.SPICE3.RTB
{
    public static class Program
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Stays null until the first GetProductVersion call fills it.
        /// </summary>
        private static string _productVersion;

        /// <summary>
        /// Holds a default instance until Main replaces it with the parsed values, so readers
        /// before parsing see defaults.
        /// </summary>
        public static CmdLineOptions CmdLineOptions { get; private set; } = new CmdLineOptions();

        public static int Main(string[] args)
        {
            // Any result other than Parsed ends the process with exit code 1 before any handler is
            // hooked or any hardware is touched.
            if (CommandLineParser.Default.ParseArguments<CmdLineOptions>(args) is not Parsed<CmdLineOptions> parsed)
            {
                return 1;
            }
            CmdLineOptions = parsed.Value;
            // Hooked before Init, so an exception escaping any thread from here on is logged as
            // fatal and ends the process with code 1.
            AppDomain.CurrentDomain.UnhandledException += rtbUnhandledException;
            AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;
            // .NET raises no ProcessExit on SIGTERM: the signal takes the same stop path, then ends the process.
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => CurrentDomain_ProcessExit(context, EventArgs.Empty));
            // Init must finish before run starts the channels; the pool warm-up runs in the
            // background and is not awaited.
            Init();
            asyncInitPools();
            // run returns only after ChannelManager.WaitForEnd returns, which the stop path
            // triggers; only then does Main return 0 and dispose the SIGTERM registration.
            run();
            return 0;
        }

        public static void Init()
        {
            _log.Info($"TID={Thread.CurrentThread.ManagedThreadId} Initing.");
            try
            {
                // Shared by both kinds of worker lambda through closure capture. If several
                // workers fail, the last write wins and only that exception is rethrown after the
                // joins.
                Exception threadException = null;

                // Initialize the singletons
                var engineSysPath = Driver.Utils.HardwarePath("/sys/class/engine/engine");
                // All six SysOperations singletons receive the same engine path and are
                // initialized before any worker thread starts.
                EngineSysOperations.Instance.Init(engineSysPath);
                QuadratureDecoderSysOperations.Instance.Init(engineSysPath);
                MotfSysOperations.Instance.Init(engineSysPath);
                PortSysOperations.Instance.Init(engineSysPath);
                SpiSysOperations.Instance.Init(engineSysPath);
                MotorSysOperations.Instance.Init(engineSysPath);

                // parallelize the ScannerControllers, SPI, and EEPROM animation threads to speed up the initialization
                Controller.Instance.Init();
                // EEPROM and adapter-board setup runs here in parallel with the rest of Init. Its
                // exception is caught so it does not reach the unhandled-exception handler, which
                // would exit the process.
                var animationDevices = new Thread(start: () =>
                {
                    try
                    {
                        HardwareEeprom.Instance.Init();
                        EmulatedEeprom.Instance.Init();
                        AdapterBoardManager.Instance.Init();
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex);
                        threadException = ex;
                        // The failure is handed back to Init through threadException.
                    }
                });
                animationDevices.Start();

                // Two head devices are created, each initialized on its own thread.
                var headThreads = new Thread[2];
                for (var i = 0; i < 2; i++)
                {
                    // head is declared inside the loop, so each lambda captures its own device
                    // rather than the shared loop variable i.
                    var head = new Driver.HeadCommunicationDevice(i);
                    // The Instances slot is filled on the calling thread before the worker starts,
                    // so later code can index it even while Init is still running on that device.
                    Driver.HeadCommunicationDevice.Instances[i] = head;
                    headThreads[i] = new Thread(start: () =>
                    {
                        try
                        {
                            head.Init();
                        }
                        catch (Exception ex)
                        {
                            _log.Error(ex);
                            threadException = ex;
                        }
                    });
                    headThreads[i].Start();
                }

                // SPI devices are created and initialized one by one on the calling thread;
                // SpiSysOperations.ModuleCount sets how many.
                for (var i = 0; i < SpiSysOperations.ModuleCount; ++i)
                {
                    var spiDevice = new SpiDevice(i);
                    SpiDevice.Instances[i] = spiDevice;
                    spiDevice.Init();
                }

                // init the network manager
                ChannelManager.Instance.Init();

                //Init everything config related
                FileManager.Instance.Init();
                SystemConfigManager.Instance.Init();
                LaserConfigManager.Instance.Init();
                ScannerConfigManager.Instance.Init();
                GpioConfigManager.Instance.Init();
                MotfConfigManager.Instance.Init();
                EventConfigManager.Instance.Init();
                SpiConfigManager.Instance.Init();
                QuadratureDecoderConfigManager.Instance.Init();
                ProcessVariableManager.Instance.Init();
                SerialPortConfigManager.Instance.Init();
                TraceBufferConfigManager.Instance.Init();
                MotorConfigManager.Instance.Init();
                MotorVariableManager.Instance.Init();

                // power calibration needs LaserConfig, ScanheadFormat and the data tables
                PowerCalibration.Instance.Init();

                // Every worker is joined before threadException is read, so no late failure is
                // missed and no worker still runs when Configure is reached.
                animationDevices.Join();
                for (var i = 0; i < 2; i++)
                {
                    headThreads[i].Join();
                }
                if (threadException != null)
                {
                    throw threadException;
                }
            }
            catch (Exception ex)
            {
                // Catches failures thrown on this thread as well as worker failures rethrown
                // above.
                _log.Error(ex, "Initialization failure - card may not function as expected!");
                // Modify Operating State
                OperatingStateManager.Instance.SetError(OperatingState.InitializationError);
                // Configure is skipped after an initialization failure. The card stays in
                // InitializationError instead of being reset to defaults.
                return;
            }

            // Reached only when every Init step and every worker succeeded.
            Configure();
        }

        public static void Configure()
        {
            try
            {
                // A failure here only sets ConfigurationError and is not rethrown, so Main still
                // goes on to run the channels.
                CommandManager.Instance.ResetToDefaults();
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Configuration failure - card may not function as expected!");
                // Modify Operating State
                OperatingStateManager.Instance.SetError(OperatingState.ConfigurationError);
            }
        }

        private static void run()
        {
            // The time-zone thread starts only after Run returns; WaitForEnd is the call that
            // blocks.
            ChannelManager.Instance.Run();

            // Load supported time zones on low priority thread
            var initTimeZone = new Thread(
                start: () =>
                {
                    // note: Thread's name only gets recognized by the debugger if set immediately, so don't do debug.Info here
                    Thread.Yield();
                    // IsBackground is set on this thread, so this work never keeps the process
                    // alive once WaitForEnd returns.
                    var systemDispatcher = new SystemDispatcher();
                    systemDispatcher.GetSupportedTimeZones();
                }
            ) { Name = "Init \"GetSupportedTimeZones\"", Priority = ThreadPriority.Lowest, IsBackground = true };
            initTimeZone.Start();

            ChannelManager.Instance.WaitForEnd();
        }

        public static string GetProductVersion()
        {
            // Computed lazily on first use. The informational version is preferred, and the
            // assembly's numeric version is the fallback when that attribute is absent.
            if (_productVersion == null)
            {
                var attr = Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(),
                                                        typeof(AssemblyInformationalVersionAttribute)) as
                    AssemblyInformationalVersionAttribute;
                _productVersion = attr?.InformationalVersion ?? Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            return _productVersion;
        }

        private static string getBuildDateTime()
        {
            // Uses the creation time of the calling assembly's file. Each separator is quoted in
            // the format string, so it is written literally rather than replaced by a
            // culture-specific separator.
            var buildDateTime = File.GetCreationTime(Assembly.GetCallingAssembly().Location);
            return buildDateTime.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss");
        }

        private static void rtbUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            _log.Fatal(
                (Exception)e.ExceptionObject,
                "SP-ICE 3 firmware encountered unhandled Exception");
            // Environment.Exit raises ProcessExit, so CurrentDomain_ProcessExit still asks the
            // channel manager to stop before the process ends.
            Environment.Exit(1);
        }

        // Workaround for: CreateSourceSwitch acquires an exclusive lock on the ListStack when the first DeferredListCommand is created (which is very time consuming)
        // ==> Moved to a new thread with low priority (so all other important jobs can work while this is in progress).
        private static void asyncInitPools()
        {
            void poolInitFct()
            {
                // The list and the single ClearMask command exist only to trigger the first-use
                // work on this low-priority thread. The command is marked unused and the list is
                // cleared, so nothing stays in use.
                var commandList = CommandList.Create();
                var listStack = new ListCommand.ListStack();
                commandList.Add(CommandList.NewCommand(CommandCode.ClearMask));
                CommandList.MarkCommandUnused(commandList[0]);
                commandList.Clear();
            }

            // note: Thread's name only gets recognized by the debugger if set immediately, so don't do debug.Info here
            var asyncInit = new Thread(
                start: poolInitFct
            )
            { Name = "asyncInitPools", Priority = ThreadPriority.Lowest, IsBackground = true };
            // Main does not wait for this thread, and IsBackground is set on it.
            asyncInit.Start();
        }

        private static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            // Reached from ProcessExit and from the SIGTERM registration in Main; either way it
            // calls ChannelManager.Stop, which lets run's WaitForEnd return.
            _log.Info("Requesting Stop.");
            ChannelManager.Instance.Stop();
            _log.Info("Done.");
        }
    }

    /// <summary>
    /// Loads the quadrature decoder configuration file and applies it to the MOTF and counter
    /// drivers, one module per entry in Config.Modules. It is a singleton with a private
    /// constructor.
    /// </summary>
    class QuadratureDecoderConfigManager : ConfigManager<QuadratureDecoderConfig>
    {
        const string _fileName = "QuadratureDecoderConfig.json";

        /// <summary>
        /// Private, so Instance is the only object of this type.
        /// </summary>
        QuadratureDecoderConfigManager() : base(_fileName)
        {
            AddConverterConfig(new OBNELIN.SPICE3.RTB.DeprecatedConfig.QD3.QuadratureDecoderConfigV3());
        }
        internal static QuadratureDecoderConfigManager Instance { get; } = new QuadratureDecoderConfigManager();

        /// <summary>
        /// Called by the ConfigManager base class; all of the work is done in
        /// SetQuadratureDecoderConfig.
        /// </summary>
        protected override void ApplyConfig()
        {
            SetQuadratureDecoderConfig();
        }
        /// <summary>
        /// Modules are configured in order. An exception on module i leaves modules before i
        /// already applied and those after i untouched.
        /// </summary>
        private void SetQuadratureDecoderConfig()
        {
            var motf = MotfSysOperations.Instance;
            var counter = QuadratureDecoderSysOperations.Instance;
            for (var i = 0; i < Config.Modules.Length; ++i)
            {
                // Runs before any write for module i, so an index the MOTF driver does not accept
                // is rejected before changing anything.
                Driver.MotfSysOperations.CheckEncoderIndex(
                    i,
                    "Error configuring QuadratureDecoder for MOTF"
                    );

                var distancePerCount = Config.Modules[i].DistancePerCount;
                // Zero or negative values are rejected here, before SetEncoderScale is called and
                // before the divisions in the simulation branch below.
                if (distancePerCount <= 0)
                {
                    throw new ArgumentException($"Cannot set the 'DistancePerCount' for QuadratureDecoder[{i}]: Its value {distancePerCount} must be greater than 0");
                }
                try
                {
                    // An OverflowException from the driver is rethrown as an ArgumentException
                    // that names the value and the module.
                    motf.SetEncoderScale(i, distancePerCount);
                }
                catch (OverflowException ex)
                {
                    throw new ArgumentException($"Unable to set DistancePerCount={distancePerCount} for QuadratureDecoder {i}.", ex);
                }

                // Speed and acceleration are given in distance units and divided into counts. For
                // example, SimulationSpeed 100 with DistancePerCount 0.5 gives 200.
                if (Config.Modules[i].SimulateEncoder)
                {
                    motf.SetSimulationSpeed(i,
                                             Config.Modules[i].SimulationSpeed / distancePerCount,
                                             Config.Modules[i].SimulationAcceleration / distancePerCount);
                    // The rates are set before simulation is switched on; this branch always
                    // passes true.
                    motf.SimulateEncoder(i, Config.Modules[i].SimulateEncoder);
                }
                else
                {
                    // Simulation is switched off first, then its rates are zeroed and the hardware
                    // counter is reset.
                    motf.SimulateEncoder(i, false);
                    motf.SetSimulationSpeed(i, 0.0, 0.0);
                    counter.ResetEncoder(i);
                }
                // Direction and index enabling are applied in both branches.
                motf.InvertDirection(i, Config.Modules[i].InvertDirection);
                motf.EnableIndex(i, Config.Modules[i].EnableIndex);
            }
        }

        /// <summary>
        /// if the fieldsize is modified (substantial on dual head), we have to reconfigure the decoder offsets
        /// </summary>
        internal void OnFieldSizeUpdated()
        {
            // Does nothing until the base class marks the manager initialized; after that it
            // reapplies every module.
            if (_IsInitialized)
            {
                ApplyConfig();
            }
        }
    }

    /// <summary>
    /// This class implements the interface between the MotionControl and the Scanners Portcontroller.
    /// The Obnelin protocol is used to carry out the communication to the scanner (TTL): Commands, Status, 
    /// Data transfer between RTC and scanner. Interaction with the Scanner requires that the TCR format be known.
    /// It is expected that the ScanHeadFormat command was sent prior to calling methods in this class.
    /// </summary>
    class ObnelinProtocol
    {
        /// <summary>
        /// One ObnelinProtocol object keeps all per-exchange state in its fields. TransceiveMessage
        /// resets those fields on every call, and execute and the handlers below then read and
        /// update them.
        /// </summary>
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        public static ObnelinProtocol Instance { get; } = new ObnelinProtocol();

        /// <summary>
        /// Error count allowed per exchange: status errors and transmit timeouts share _Errors, and
        /// the fourth error throws.
        /// </summary>
        private const int MaxErrors = 3;
        private const int PingTimeoutMs = 20;
        /// <summary>
        /// A ping word has the upper nibble 1000 and carries a 4-bit counter in the lower nibble.
        /// </summary>
        private const ushort PingPongHeaderMask = 0b11110000;
        private const ushort PingPongHeaderData = 0b10000000;
        private const ushort PingPongCounterMask = 0b00001111;
        private const int TransmitTimeoutMs = 5;

        /// <summary>
        /// Idle means no ping is pending, Wait means a ping was sent and a reply is awaited, and
        /// Queued means the scanner's ping was received and the reply goes out when the ping timer
        /// expires.
        /// </summary>
        private enum PingState
        {
            Idle = 0,
            Wait,
            Queued,
        };

        /// <summary>
        /// Start waits for the scanner's ping reply before the first byte. SentA and SentB
        /// alternate per transmitted byte, and SentEom waits for AckEom.
        /// </summary>
        private enum TxState
        {
            Idle = 0,
            Start,
            SentA,
            SentB,
            SentEom,
        };

        /// <summary>
        /// Sent and received as the high byte of a frame, with the argument in the low byte.
        /// </summary>
        private enum Command : ushort
        {
            PayloadA = 0b11111100,
            PayloadB = 0b11111101,
            Eom = 0b11111110,
            AckNack = 0b11111111,
        }

        /// <summary>
        /// Argument values of an AckNack frame. Values below PingStart count as errors, 1000xxxx
        /// values are pings, and AckA, AckB and AckEom equal PayloadA, PayloadB and Eom.
        /// </summary>
        private enum Status : ushort
        {   // scanner responses
            None = 0b00000000,

            BadCRC = 0b00010000,
            MessageTooLong = 0b00010001,

            PingStart = 0b10000000, // 1000xxxx
            PingEnd = 0b10001111, // 1000xxxx

            AckA = 0b11111100,
            AckB = 0b11111101,
            AckEom = 0b11111110,
        }

        /// <summary>
        /// Starts at the ping header with counter 0.
        /// </summary>
        ushort _PingData = PingPongHeaderData;

        /// <summary>
        /// One slot per axis; only the slot at _Axis is written or read.
        /// </summary>
        readonly uint[] _TxBuffer = new uint[3];
        readonly uint[] _RxBuffer = new uint[3];
        /// <summary>
        /// Ring buffer for received bytes; its size of 32 matches the limit enforced by
        /// checkDataLength.
        /// </summary>
        readonly byte[] _ReceiveData = new byte[32];

        PingState _PingState;
        DateTime? _PingTimeout;
        TxState _TxState;
        byte[] _TransmitMessage;
        ushort _TransmitCrc;
        int _BytesTransmitted;
        int _BytesToTransmit;
        DateTime? _TransmitTimeout;
        bool _MessageTransmitted;
        int _ReceiveIndex;
        int _BytesReceived;
        bool _MessageReceived;
        int _Head;
        int _Axis;
        Axes _Axes;
        int _Errors;

        public ObnelinProtocol()
        {
        }

        /// <summary>
        /// A success step adds 2 and a timeout step adds 1, and the counter wraps within the lower
        /// nibble. For example, 0x8F + 2 = 0x91, which masks to 0x01 and becomes 0x81 again after
        /// the header is restored.
        /// </summary>
        private void incrementPing(bool hasError)
        {
            _PingData += (ushort)(hasError ? 1 : 2);
            _PingData &= PingPongCounterMask;
            _PingData |= PingPongHeaderData;
        }

        private bool isPing(Status status)
        {
            // Compares only the upper nibble, so any value from 0x80 to 0x8F counts as a ping.
            return (status & (Status)PingPongHeaderMask) == Status.PingStart;
        }

        private bool isError(Status status)
        {
            // Everything below 0x80 counts as an error, including None (0).
            return (ushort)status < (ushort)Status.PingStart;
        }

        private bool isSuccess(Status status)
        {
            return (ushort)status >= (ushort)Status.AckA;
        }

        /// <summary>
        /// The transmit message is implicitly given a space at the end for the CRC.
        /// This method returns the CRC for the index at the end of the message.
        /// </summary>
        private byte getTransmitMessageAtIndex(int index)
        {
            // For a message of length n, index n yields the CRC high byte and index n+1 the low
            // byte. With n = 4, index 4 gives the high byte, index 5 the low byte, and index 6
            // throws.
            if (index < _TransmitMessage.Length)
            {
                return _TransmitMessage[index];
            }
            index -= _TransmitMessage.Length;
            if (index-- == 0)
            {
                return (byte)(_TransmitCrc >> 8);
            }
            if (index-- == 0)
            {
                return (byte)_TransmitCrc;
            }
            throw new ArgumentException("Index for 'TransmitMessage' is out of bounds");
        }

        /// <summary>
        /// Generates a checksum for the given part of the buffer using the CRC-16-CCITT polynomial: 1 0001 0000 0010 0001 (0x11021), or (0x1021) ignoring the MSB 1 bit
        /// </summary>
        private ushort calculateChecksum(byte[] buffer, int offset, int count)
        {
            // Starts at 0 and shifts each byte in MSB first, then appends 16 zero bits. As a
            // result, running the same routine over a message followed by its CRC (high byte
            // first) yields 0, which the receive path checks.
            ushort crc = 0;

            var index = offset;
            byte data;
            int shift;
            while ((count -= 1) >= 0)
            {
                data = buffer[index];
                // Wraps at the buffer end, so a range can be read circularly out of the receive
                // ring buffer.
                if ((index += 1) >= buffer.Length)
                {
                    index = 0;
                }
                shift = 8;
                while ((shift -= 1) >= 0)
                {
                    if ((crc & 0x8000) != 0)
                    {
                        crc <<= 1;
                        // The next data bit enters at bit 0 before the polynomial XOR whenever the
                        // bit shifted out was set.
                        crc |= (ushort)((data & 0x80) >> 7);
                        crc ^= 0x1021;
                    }
                    else
                    {
                        crc <<= 1;
                        crc |= (ushort)((data & 0x80) >> 7);
                    }
                    data <<= 1;
                }
            }
            // The augmentation step: 16 zero bits are shifted through without data input.
            shift = 16;
            while ((shift -= 1) >= 0)
            {

                // final CRC calculation
                if ((crc & 0x8000) != 0)
                {
                    crc <<= 1;
                    crc ^= 0x1021;
                }
                else
                {
                    crc <<= 1;
                }
            }

            return crc;
        }

        private void checkDataLength(int length, string info)
        {
            // Lengths up to and including 32 bytes are allowed.
            if (length <= 32)
            {
                return;
            }
            throw new ArgumentException(string.Format("Cannot send the command to the scanhead: the {0} buffer length exceeds the maximum permissible length of {1} bytes",
                info,
                32));
        }

        private void send(Command command, ushort argument)
        {
            _log.Trace("Tx {0:X2}{1:X2}", (ushort)command, argument);
            // Packs the command into the high byte and the argument into the low byte, then shifts
            // the frame left 4 bits. For example, AckNack 0xFF with 0x81 becomes 0xFF81 << 4 =
            // 0xFF810.
            _TxBuffer[_Axis] = (uint)((ushort)command << 8 | argument) << 4;
            Driver.HeadCommunicationDevice.Instances[_Head].Write(_Axes, _TxBuffer, true, 0);
            // Every send, payload frames included, re-arms the ping timer and sets Wait, which
            // overrides any earlier ping state.
            _PingTimeout = DateTime.Now.AddMilliseconds(PingTimeoutMs);
            _PingState = PingState.Wait;
        }

        private void send(Command command, Status status)
        {
            send(command, (ushort)status);
        }

        private Command parseScannerCommand(out ushort argument)
        {
            // Reverses the packing in send: drops the low 4 bits, then splits the result into a
            // command byte and an argument byte.
            var data = _RxBuffer[_Axis] >> 4;
            argument = (ushort)(data & 0xFF);
            return (Command)((ushort)(data >> 8 & 0xFF));
        }

        private void incrementAndCheckError(Status status)
        {
            // Non-error statuses are not counted. The first three errors return quietly and the
            // fourth throws with a message that names the status.
            if (!isError(status))
            {
                return;
            }
            if (++_Errors <= MaxErrors)
            {
                return;
            }

            var message = status == Status.BadCRC ? "Scanner reported a CRC error" :
                status == Status.MessageTooLong ? "Scanner reported that the received message is too long" :
                $"Scanner reported the following error: '{status}'";
            message += $".\nThe maximum number of errors (={MaxErrors}) is exceeded";

            throw new ApplicationException(message);
        }

        private void processScannerStatus(Status status)
        {
            // While idle, a scanner ping is not answered at once. Its counter is adopted and
            // raised by 2, and the reply is queued for the ping timer: status 0x85 is stored as
            // 0x87 here.
            if (_TxState == TxState.Idle)
            {
                if (isPing(status))
                {
                    _PingData = (ushort)((ushort)status & PingPongCounterMask);
                    incrementPing(false);
                    _PingTimeout = DateTime.Now.AddMilliseconds(PingTimeoutMs);
                    _PingState = PingState.Queued;
                    return;
                }
            }
            else if (_TxState == TxState.Start)
            {
                // The scanner's ping reply is the go-ahead for the first byte, which is sent as
                // PayloadA. Any other status in Start is ignored.
                if (isPing(status))
                {
                    _TransmitTimeout = DateTime.Now.AddMilliseconds(TransmitTimeoutMs);
                    send(Command.PayloadA, getTransmitMessageAtIndex(_BytesTransmitted));
                    _TxState = TxState.SentA;
                    return;
                }
            }
            else if (_TxState == TxState.SentA && status == Status.AckA || _TxState == TxState.SentB && status == Status.AckB)
            {
                _TransmitTimeout = DateTime.Now.AddMilliseconds(TransmitTimeoutMs);
                // _BytesToTransmit includes the two CRC bytes. Eom carries the total minus 3: a
                // 4-byte message gives 6 bytes and an Eom argument of 3, and the receiver adds the
                // 3 back.
                if (++_BytesTransmitted >= _BytesToTransmit)
                {
                    send(Command.Eom, (ushort)(_BytesToTransmit - 3));
                    _TxState = TxState.SentEom;
                    return;
                }
                // The next byte goes out with the other payload command, so consecutive bytes
                // alternate between A and B.
                send(_TxState == TxState.SentA ? Command.PayloadB : Command.PayloadA, getTransmitMessageAtIndex(_BytesTransmitted));
                _TxState = _TxState == TxState.SentA ? TxState.SentB : TxState.SentA;
                return;
            }
            else if (_TxState == TxState.SentA || _TxState == TxState.SentB)
            {
                // An error resends the same byte with the same command. Other statuses, such as a
                // ping or the wrong ack, are ignored in this state.
                if (isError(status))
                {
                    incrementAndCheckError(status);
                    _TransmitTimeout = DateTime.Now.AddMilliseconds(TransmitTimeoutMs);
                    send(_TxState == TxState.SentA ? Command.PayloadA : Command.PayloadB, getTransmitMessageAtIndex(_BytesTransmitted));
                    return;
                }
            }
            else if (_TxState == TxState.SentEom)
            {
                // An error after Eom restarts the whole message from byte 0 as PayloadA.
                if (isError(status))
                {
                    incrementAndCheckError(status);
                    _BytesTransmitted = 0;
                    _TransmitTimeout = DateTime.Now.AddMilliseconds(TransmitTimeoutMs);
                    send(Command.PayloadA, getTransmitMessageAtIndex(_BytesTransmitted));
                    _TxState = TxState.SentA;
                    return;
                }
                if (status == Status.AckEom)
                {
                    // Transmission is complete. A ping follows and TxState returns to Idle, so
                    // later scanner pings take the Idle branch.
                    _MessageTransmitted = true;
                    incrementPing(false);
                    send(Command.AckNack, _PingData);
                    _PingState = PingState.Wait;
                    _TxState = TxState.Idle;
                }
            }
        }

        private void processScannerCommand()
        {
            var command = parseScannerCommand(out var argument);
            _log.Trace("Rx {0:X2}{1:X2}", (ushort)command, argument);
            // A payload byte goes into the ring buffer. It is acknowledged by echoing its command
            // code as the status, because AckA and AckB share those values.
            if (command == Command.PayloadA || command == Command.PayloadB)
            {
                _ReceiveData[_ReceiveIndex] = (byte)argument;
                if (++_ReceiveIndex >= _ReceiveData.Length)
                {
                    _ReceiveIndex = 0;
                }
                _BytesReceived += 1;
                send(Command.AckNack, (ushort)command);
            }
            else if (command == Command.Eom)
            {
                // Restores the real length, CRC included, from the sender's minus-3 encoding.
                // _BytesReceived is cleared before the length check, so a message that is too long
                // leaves it at 0.
                argument += 3;
                _BytesReceived = 0;
                if (argument > _ReceiveData.Length)
                {
                    send(Command.AckNack, Status.MessageTooLong);
                    return;
                }
                // Rewinds to where the message starts in the ring. For example, an index of 2 with
                // a length of 6 gives -4, which wraps to 28.
                _ReceiveIndex -= argument;
                if (_ReceiveIndex < 0)
                {
                    _ReceiveIndex += _ReceiveData.Length;
                }
                // A result of 0 over the data plus its CRC means the message is intact; see
                // calculateChecksum.
                if (calculateChecksum(_ReceiveData, _ReceiveIndex, argument) == 0)
                {
                    // Counts the CRC bytes; TransceiveMessage strips them when it copies the
                    // result.
                    _BytesReceived = argument;
                    send(Command.AckNack, Status.AckEom);
                    _MessageReceived = true;
                }
                else
                {
                    send(Command.AckNack, Status.BadCRC);
                }
            }
            else if (command == Command.AckNack)
            {
                processScannerStatus((Status)argument);
            }
            else
            {
                // An unknown command ends the exchange; TransceiveMessage's finally still unlocks
                // the head.
                throw new InvalidOperationException(string.Format("Received unknown enum 'Command' = {0} from scanner using the obnelin protocol.", command));
            }
        }

        private void onPingPongTimerExpired()
        {
            _log.Trace("PTO state={0}", _PingState);
            // Cleared first. In the Wait and Queued cases, send re-arms it; in Idle, it stays null
            // and no ping is sent.
            _PingTimeout = null;
            if (_PingState == PingState.Wait)
            {
                // No reply arrived in time, so the counter advances by 1 and the ping is resent.
                incrementPing(hasError: true);
                send(Command.AckNack, _PingData);
            }
            else if (_PingState == PingState.Queued)
            {
                // Answers a queued scanner ping with the counter raised by 2 once more: a stored
                // 0x87 is sent as 0x89.
                incrementPing(hasError: false);
                send(Command.AckNack, _PingData);
            }
        }

        private void onTransmitTimerExpired()
        {
            _log.Trace("TTO state={0}", _TxState);
            // With nothing in flight, the timer is dropped without counting an error.
            if (_TxState == TxState.Idle)
            {
                _TransmitTimeout = null;
                return;
            }
            // Timeouts share _Errors with scanner-reported errors, so the fourth error of either
            // kind ends the exchange.
            if (++_Errors > MaxErrors)
            {
                throw new TimeoutException(
                    $"Scanner did not acknowledge the last transmitted command within the timeout period of {TransmitTimeoutMs}ms." +
                    $".\nThe maximum number of errors (={MaxErrors}) is exceeded.\n" +
                    "Please verify the scanhead's power and cables, and that the correct scan head format is selected (see 'ScannerConfig.HeadFormat')."
                    );
            }

            _TransmitTimeout = DateTime.Now.AddMilliseconds(TransmitTimeoutMs);
            // Resends whatever is currently unacknowledged: the current payload byte with its A or
            // B command, or the Eom frame.
            if (_TxState == TxState.SentA || _TxState == TxState.SentB)
            {
                send(_TxState == TxState.SentA ? Command.PayloadA : Command.PayloadB, getTransmitMessageAtIndex(_BytesTransmitted));
            }
            else if (_TxState == TxState.SentEom)
            {
                send(Command.Eom, (ushort)(_BytesToTransmit - 3));
            }
        }

        private void execute(int timeoutMilliseconds)
        {
            // Loops until both directions are done, under one overall deadline. Each pass fires
            // any expired timers, shortens the wait to the nearest pending timer, and then blocks
            // in Read for at most that long.
            var endTime = DateTime.Now.AddMilliseconds(timeoutMilliseconds);
            Axes nack = default;
            while (!_MessageTransmitted || !_MessageReceived)
            {
                var now = DateTime.Now;
                // Rounds to the nearest millisecond: 3.6 ms left gives 4.
                var awaitDelay = (int)(endTime.Subtract(now).TotalMilliseconds + 0.5);
                if (awaitDelay <= 0)
                {
                    throw new TimeoutException($"Could not exchange messages with scanner {_Head} on axis {_Axis} (TxD length={_BytesToTransmit}bytes) in the allotted time of {timeoutMilliseconds}ms.\n" +
                        "Please verify the scanhead's power and cables, and that the correct scan head format is selected (see 'ScannerConfig.HeadFormat').");
                }

                if (_PingTimeout.HasValue)
                {
                    // The int cast truncates toward zero, so a timer counts as expired only once
                    // it is at least 1 ms overdue; until then it limits the wait to 0.
                    var timeout = (int)_PingTimeout.Value.Subtract(now).TotalMilliseconds;
                    if (timeout < 0)
                    {
                        onPingPongTimerExpired();
                        if (_PingTimeout.HasValue)
                        {
                            // The new deadline is measured against the now taken at the top of the
                            // pass, and negative values are clamped to 0.
                            awaitDelay = Math.Min(awaitDelay, Math.Max(0, (int)_PingTimeout.Value.Subtract(now).TotalMilliseconds));
                        }
                    }
                    else
                    {
                        awaitDelay = Math.Min(awaitDelay, timeout);
                    }
                }
                if (_TransmitTimeout.HasValue)
                {
                    var timeout = (int)_TransmitTimeout.Value.Subtract(now).TotalMilliseconds;
                    if (timeout < 0)
                    {
                        onTransmitTimerExpired();
                        if (_TransmitTimeout.HasValue)
                        {
                            awaitDelay = Math.Min(awaitDelay, Math.Max(0, (int)_TransmitTimeout.Value.Subtract(now).TotalMilliseconds));
                        }
                    }
                    else
                    {
                        awaitDelay = Math.Min(awaitDelay, timeout);
                    }
                }

                // Only a read that reports exactly the selected axis is handled as an incoming
                // frame.
                var ack = Driver.HeadCommunicationDevice.Instances[_Head].Read(out nack, _Axes, _RxBuffer, awaitDelay);
                if (ack == _Axes)
                {
                    processScannerCommand();
                }
            }
        }

        /// <summary>
        /// Exchanges one message with one scanner axis. It validates the head, axis and length,
        /// resets every per-exchange field, sends the first ping when there is data to send, and
        /// runs execute. It then returns the received payload without its CRC, or an empty array
        /// when no response was requested.
        /// </summary>
        internal byte[] TransceiveMessage(int head, Axis axis, byte[] transmitMessage, bool requestResponse, int timeoutMilliseconds)
        {
            checkDataLength(transmitMessage.Length, "transmit");

            // Axis values above 2 are addressed on the next head with 3 subtracted: axis 4 on head
            // 0 becomes axis 1 on head 1.
            var viaHeadTwo = (int)axis > 2;
            // Despite the variable's name, the value comes from GetHeadCount and bounds head
            // below.
            var axisCount = ScannerConfig.GetHeadCount(ScannerConfigManager.Instance.Config.HeadFormat);

            if (viaHeadTwo && head != 0)
            {
                throw new ArgumentException($"Unable to send the commands for the given axis to head {head}");
            }

            if (viaHeadTwo && ScannerConfig.GetAxisCount(ScannerConfigManager.Instance.Config.HeadFormat) <= 3)
            {
                throw new ArgumentException($"Given axis is incompatible with the ScanHeadFormat {ScannerConfigManager.Instance.Config.HeadFormat}");
            }

            if (head >= axisCount)
            {
                throw new ArgumentException($"Requested command for head {head}, but only {axisCount} heads supported.");
            }

            if (viaHeadTwo)
            {
                ++head;
                axis = axis - 3;
            }

            var headInstance = Driver.HeadCommunicationDevice.Instances[head];

            // Every exit after this point, including exceptions from execute and the handlers,
            // passes through the finally that unlocks the head.
            headInstance.Lock(timeoutMilliseconds);

            try
            {
                _log.Trace("SetHeadReceiveMode: head={0} axis={1} mode={2}", head, axis, Driver.HeadReceiveMode.All);
                headInstance.SetReceiveMode(axis, Driver.HeadReceiveMode.All);
                _Head = head;
                _Axis = (int)axis;
                _Axes = (Axes)(1 << _Axis);
                _Errors = 0;
                _TransmitMessage = transmitMessage;
                // An empty message counts as already sent: no ping is sent and no CRC bytes are
                // queued, so only the receive side runs.
                _MessageTransmitted = transmitMessage.Length == 0;
                _BytesToTransmit = transmitMessage.Length == 0 ? 0 : transmitMessage.Length + 2;
                _BytesTransmitted = 0;
                // Computed even for an empty message; in that case it is never sent.
                _TransmitCrc = calculateChecksum(transmitMessage, 0, transmitMessage.Length);
                // Without a requested response the receive side counts as done. An empty message
                // with no response makes execute return at once.
                _MessageReceived = !requestResponse;
                _BytesReceived = 0;
                _ReceiveIndex = 0;

                _PingState = PingState.Idle;
                if (_MessageTransmitted)
                {
                    _TxState = TxState.Idle;
                }
                else
                {
                    // The opening ping. Payload starts only once the scanner's ping reply arrives
                    // in the Start state.
                    incrementPing(hasError: false);
                    send(Command.AckNack, _PingData);
                    _PingState = PingState.Wait;
                    _TxState = TxState.Start;
                }

                execute(timeoutMilliseconds);

                // Drops the two CRC bytes. Max guards the case of no received message, which
                // yields an empty array.
                var message = new byte[Math.Max(0, _BytesReceived - 2)];
                // Copies from the message start in the ring and wraps at 32, just as
                // calculateChecksum reads it.
                for (int i = 0, j = _ReceiveIndex; i < message.Length; ++i, ++j)
                {
                    if (j >= _ReceiveData.Length)
                    {
                        j = 0;
                    }
                    message[i] = _ReceiveData[j];
                }
                return message;
            }
            finally
            {
                headInstance.Unlock();
            }
        }
    }
}
