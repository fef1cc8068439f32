/*
 * Wraps an RPC client so typed SP-ICE-3 calls can be made over one TCP connection, with optional
 * text logging of every request and reply. Connect resolves the host, builds the MessagePack
 * serialization context and client configuration, then starts the client. After that the Call
 * overloads check the connection, log a TX line, invoke the remote method and log either the RX
 * result or the exception. Unsolicited notifications arrive through NotificationEvent, which turns
 * them into typed event args on the shared ListEvents object. Disconnect disposes the client,
 * turns logging off and clears the cached firmware version and serial number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading;
using MsgPack;
using MsgPack.Serialization;
using OBNELIN.MsgPack.Rpc;
using AL = OBNELIN.MsgPack.Rpc.RpcClientConfiguration;
using OBNELIN.SPICE3.MsgPack.CustomSerialization;

namespace OBNELIN.SPICE3.ClientLib
{

    /// <summary>
    /// A RPC message based adapter class for client-server communication.
    /// </summary>
    internal class ClientAdapter
    {
        /// <summary>
        /// Created once in the constructor and bound to the owning ClientAPI; NotificationEvent
        /// pushes every incoming notification into it.
        /// </summary>
        internal ListEvents _Events { get; }

        /// <summary>
        /// Shared empty argument array, so the no-argument Call overloads can forward to the params
        /// overloads without allocating a new array on each call.
        /// </summary>
        private readonly object[] _zeroArgs = new object[0];
        /// <summary>
        /// Guards _Writer and _ownsHandle across EnableLog, DisableLog and Log; all three can run
        /// on different threads while calls are in flight.
        /// </summary>
        private readonly object _Lock = new object();
        private const int MaximumLogLength = 510;
        private readonly AutoResetEvent _ResponseEvent = new AutoResetEvent(false);

        /// <summary>
        /// Null before the first Connect, after a failed Connect and after Disconnect; Connected
        /// and Timeout both check for null before using it.
        /// </summary>
        private RpcClient _rpcClient;

        private TextWriter _Writer;
        private int _truncateArgumentLength = -1;

        /// <summary>
        /// Decides whether DisableLog closes and disposes the writer or only flushes it.
        /// </summary>
        private bool _ownsHandle;

        /// <summary>
        /// Whether the Adapter is connected to the SP-ICE 3 Card.
        /// </summary>
        internal bool Connected
        {
            get => (null != _rpcClient) ? _rpcClient.Connected : false;
        }

        internal string _firmwareVersion;

        /// <summary>
        /// Gets or sets the firmware version of the card the client is connected to.
        /// </summary>
        /// <value>
        /// The firmware version.
        /// </value>
        internal string FirmwareVersion
        {
            get { return _firmwareVersion; }
            set
            {
                // The card version is pushed to the remote point only while a client exists and
                // the value is non-null, so Disconnect setting null never touches the remote side.
                if (this.Connected) {
                    var remotePoint = this._rpcClient.GetRemotePoint();
                    if (remotePoint != null && value != null) {
                        // Only the part before the first hyphen is parsed, e.g. "2.5.1-rc" becomes
                        // Version 2.5.1; a value without a hyphen is parsed whole, and new Version
                        // throws FormatException on text it cannot parse.
                        var hyphenIndex = value.IndexOf('-');
                        remotePoint.ClientInfo = new Version(hyphenIndex == -1 ? value : value.Substring(0, hyphenIndex));
                    }
                }

                // Stored even when not connected, so the getter always returns the last value
                // assigned.
                _firmwareVersion = value;
            }
        }

        /// <summary>
        /// Gets or sets the card serial number of the card the client is connected to.
        /// </summary>
        internal string CardSerialNumber { get; set; }

        /// <summary>
        /// Gets or sets a timeout in milliseconds.
        /// </summary>
        internal int Timeout
        {
            // Reads the live receive timeout while a client object exists, otherwise the cached
            // value that the next Connect will use.
            get { return (_rpcClient != null) ? _rpcClient.Config.ReceiveTimeoutMs : _Timeout; }
            set
            {
                if (null != _rpcClient) {
                    _rpcClient.Config.ReceiveTimeoutMs = value;
                }
                // Always cached, so a timeout set before connecting is copied into the client
                // configuration built by Connect.
                _Timeout = value;
            }
        }

        /// <summary>
        /// Default receive timeout of 10000 ms, i.e. 10 seconds.
        /// </summary>
        private int _Timeout = 10000;

        /// <summary>
        /// Gets the IP address the client is connected to.
        /// </summary>
        /// <value>
        /// The current IP address.
        /// </value>
        internal IPAddress Address { get; private set; }

        /// <summary>
        /// Gets the Port number the client is connected to.
        /// </summary>
        /// <value>
        /// The port number.
        /// </value>
        internal int Port { get; private set; }

        /// <summary>
        /// True exactly while a writer is assigned; the call paths test this to skip building log
        /// text when logging is off.
        /// </summary>
        internal bool IsLogging { get => (null != _Writer); }

        #region Construction and Endpoint handling
        internal ClientAdapter(ClientAPI client)
        {
            _Events = new ListEvents(client);
        }

        internal void EnableLog(TextWriter writer, int truncateArgumentLength, bool ownsWriter)
        {
            // The lock is re-entrant, so DisableLog can take it again here; "Logging disabled"
            // goes to the previous writer before it is replaced.
            lock (_Lock) {
                //first disable log
                DisableLog();
                //disabling cannot disable ownership
                _ownsHandle = ownsWriter;
                _Writer = writer;
            }
            Log(string.Format("Logging enabled: Client Version={0} Firmware Version={1}, Card Serial Number={2}",
                Assembly.GetExecutingAssembly().GetName().Version.ToString(), FirmwareVersion, CardSerialNumber));

            // Set after the enable message is written, but Log never truncates, so this only
            // affects later argument formatting in logArgument.
            _truncateArgumentLength = truncateArgumentLength;
        }

        internal void DisableLog()
        {
            // Written before the writer is cleared so the closing message still reaches the old
            // writer; when logging is already off it is dropped.
            Log("Logging disabled");
            lock (_Lock) {
                if (null != _Writer) {
                    _Writer.Flush();
                    // Writers passed with ownsWriter false are only flushed and stay usable by the
                    // caller.
                    if (_ownsHandle) {
                        _Writer.Close();
                        _Writer.Dispose();
                    }
                }
                _Writer = null;
            }
        }

        internal void Log(string info)
        {
            lock (_Lock) {
                //still may be null if changed during lock
                if (!IsLogging) {
                    return;
                }
                // Each line is local time with milliseconds, the managed thread id right-aligned
                // to width 6, a tab and the text; thread 12 appears as four spaces followed by 12.
                var timestamp = System.DateTime.Now;
                _Writer.WriteLine(
                    string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}{1,6}\t{2}",
                    timestamp, Thread.CurrentThread.ManagedThreadId, info));
                // Flushed after every line so the file holds everything written so far even if the
                // process stops.
                _Writer.Flush();
            }
        }

        /// <summary>
        /// Formats one argument recursively: null becomes null, strings are quoted, other
        /// enumerables become bracketed lists, and anything that is not primitive, enum,
        /// CommandList or RawCommand is wrapped in braces around its Convert.ToString text.
        /// </summary>
        private void logArgument(StringBuilder sb, object arg)
        {
            string str;
            if (arg == null)
            {
                sb.Append("null");
                return;
            }
            // The argument's type decides how it is written.
            var type = arg.GetType();
            if (typeof(string).IsAssignableFrom(type))
            {
                str = Convert.ToString(arg, CultureInfo.InvariantCulture);
                if (str == null)
                {
                    sb.Append("null");
                    return;
                }
                // With a truncation length of 3, the string abcdef is written as
                // "abc"...[truncated]; a negative length disables truncation and 0 leaves an empty
                // quoted string.
                if (_truncateArgumentLength >= 0 && _truncateArgumentLength < str.Length)
                {
                    sb.AppendFormat("\"{0}\"...[truncated]", str.Substring(0, _truncateArgumentLength));
                    return;
                }                
                sb.Append("\"" + str + "\"");
                return;
            }
            // A CommandList is never expanded item by item even if it is enumerable; it falls
            // through to the Convert.ToString path below.
            var isCommandList = typeof(CommandList).IsAssignableFrom(type);

            // Strings were handled above, so they are not split into characters here; an int array
            // {1, 2} prints as [ 1, 2 ] and an empty one as [  ].
            if (!isCommandList && typeof(System.Collections.IEnumerable).IsAssignableFrom(type))
            {
                var first = true;
                sb.Append("[ ");
                foreach (var x in (System.Collections.IEnumerable)arg)
                {
                    if (!first)
                        sb.Append(", ");
                    first = false;
                    logArgument(sb, x);
                }
                sb.Append(" ]");
                return;
            }

            // Types such as DateTime or decimal are not primitive, so they also get braces, e.g. {
            // 3.5 } for a decimal.
            var isComplexObject = !(type.IsPrimitive || type.IsEnum || isCommandList) &&
                !typeof(RawCommand).IsAssignableFrom(type);

            if (isComplexObject) {
                sb.Append("{ ");
            }

            str = Convert.ToString(arg, CultureInfo.InvariantCulture);
            if (str == null)
            {
                sb.Append("(null)");
            } else if (_truncateArgumentLength >= 0 && _truncateArgumentLength < str.Length)
            {
                sb.AppendFormat("{0}...[truncated]", str.Substring(0, _truncateArgumentLength));
            } else
            {
                sb.Append(str);
            }

            if (isComplexObject) {
                sb.Append(" }");
            }
        }

        /// <summary>
        /// Builds one line such as TX: EnableAdapterBoard( &lt;port text&gt;, True ) with arguments
        /// separated by commas, then hands it to Log.
        /// </summary>
        private void log(string txrx, string method, params object[] arguments)
        {
            var sb = new StringBuilder();
            sb.AppendFormat("{0}: {1}( ", txrx, method);
            var first = true;
            foreach (var arg in arguments)
            {
                if (!first)
                    sb.Append(", ");
                first = false;
                logArgument(sb, arg);
            }
            sb.Append(" )");
            Log(sb.ToString());
        }

        /// <summary>
        /// Throws InvalidOperationException with a message such as "Cannot send command: Not
        /// connected" before anything is logged or sent.
        /// </summary>
        private void checkConnected(string action)
        {
            if (!Connected)
            {
                throw new System.InvalidOperationException(string.Format("Cannot {0}: Not connected", action));
            }
        }

        internal void Connect(IPAddress address, int port)
        {
            // Logged before the already-connected check, so rejected attempts also appear in the
            // log.
            Log(string.Format("Connecting to {0} port {1}...", address, port));
            if (this.Connected) {
                throw new InvalidOperationException(string.Format("Cannot connect to {0} port {1}: Already connected", address, port));
            }

            try {
                // Set before the client is built, so ToString and the Disconnect log line show the
                // endpoint even when the connection attempt fails.
                Address = address;
                Port = port;

                // These options fix how every enum and DateTime argument or result is encoded on
                // the wire: enums as their numeric value and DateTime in the library's native
                // form.
                var context = new SerializationContext(PackerCompatibilityOptions.None);
                context.EnumSerializationOptions.SerializationMethod = EnumSerializationMethod.ByUnderlyingValue;
                context.DefaultDateTimeConversionMethod = DateTimeConversionMethod.Native;

                // The timeout comes from the Timeout property, and NotificationEvent is registered
                // here so unsolicited messages from the card reach the event dispatcher.
                var clientConfiguration = new AL()
                {
                    ReceiveTimeoutMs = this.Timeout,
                    EndPoint = new IPEndPoint(address, port),
                    NotificationEvent = this.NotificationEvent,
                };

                _rpcClient = new RpcClient(clientConfiguration, context);
                // Serializers are registered on the context after the client exists and before
                // Start, so every later call can use them.
                SerializerRegistration.RegisterAll(context, _rpcClient);

                _rpcClient.Start();
            } catch (Exception ex) {
                // A partly built client is disposed and cleared so Connected stays false; the
                // original error is kept as the inner exception.
                if (_rpcClient != null) {
                    _rpcClient.Dispose();
                    _rpcClient = null;
                }
                throw new ApplicationException(string.Format("Error: Cannot open connection to {0}/{1}", address, port), ex);
            }
        }

        internal void Connect(string hostNameOrAddress, int port)
        {
            // If GetHostAddresses yields nothing, GetHostEntry is tried; only the first resolved
            // address is used, whichever address family the resolver lists first.
            var addresses = Dns.GetHostAddresses(hostNameOrAddress);
            if (addresses == null || addresses.Length == 0) {
                // Try again to resolve this with hostentry
                addresses = Dns.GetHostEntry(hostNameOrAddress).AddressList;
                if (addresses == null || addresses.Length == 0) {
                    throw new ArgumentException(string.Format("Cannot resolve host '{0}'", hostNameOrAddress));
                }
            }
            this.Connect(addresses[0], port);
        }

        internal void Disconnect()
        {
            Log(string.Format("Disconnecting from {0} port {1}...", Address, Port));
            try {
                if (_rpcClient != null) {
                    // The empty using block only disposes the client; any exception from disposal
                    // is swallowed so the cleanup below still runs.
                    using (_rpcClient) {
                    }
                    _rpcClient = null;
                }
            } catch (Exception) {
                //ignore if something goes wrong here
            } finally {
                // Logging always ends on disconnect, even for a writer the caller kept ownership
                // of, so it must be enabled again after the next connect.
                DisableLog();
            }

            // Runs after _rpcClient is null, so the FirmwareVersion setter skips the remote-point
            // update and only clears the cached value.
            FirmwareVersion = null;
            CardSerialNumber = null;
        }

        /// <summary>
        /// Callback for unintentional incoming events.
        /// </summary>
        /// <param name="clientEvent">The client event.</param>
        /// <exception cref="System.ArgumentException">Invalid event!</exception>
        /// <exception cref="ArgumentException">Invalid event!</exception>
        private void NotificationEvent(RpcClientEvent clientEvent)
        {
            // The event id is cast without validation; ids that are not handled in the switch fall
            // into the error branch.
            RpcEventType eventType = (RpcEventType)clientEvent.EventID;
            if (this.IsLogging) {
                this.Log(string.Format("RX: EventType {0} {1}", eventType, clientEvent));
            }

            try {

                switch (eventType)
                {
                    case RpcEventType.ListIdle:
                        // Each known event reads its first argument as Int32; HomeDone and
                        // MoveDone cast it to MotorAxis.
                        _Events.ListIdleEvent.AddAndInvoke(new RpcListIdleEventArgs(clientEvent.Args[0].AsInt32()));
                        break;

                    case RpcEventType.ListDone:
                        _Events.ListDoneEvent.AddAndInvoke(new RpcListDoneEventArgs(clientEvent.Args[0].AsInt32()));
                        break;

                    case RpcEventType.Progress:
                        _Events.ProgressEvent.AddAndInvoke(new RpcProgressEventArgs(clientEvent.Args[0].AsInt32()));
                        break;

                    case RpcEventType.HomeDone:
                        _Events.HomeDoneEvent.AddAndInvoke(new RpcHomeDoneEventArgs((MotorAxis)clientEvent.Args[0].AsInt32()));
                        break;

                    case RpcEventType.MoveDone:
                        _Events.MoveDoneEvent.AddAndInvoke(new RpcMoveDoneEventArgs((MotorAxis)clientEvent.Args[0].AsInt32()));
                        break;

                    default:
                        // Unknown ids become error events, carrying the first argument as an Int32
                        // code when one exists and otherwise only the error payload.
                        this._Events.AddAndInvoke(clientEvent.Args.Count > 0 ? new RpcErrorEventArgs(clientEvent.Args[0].AsInt32(), clientEvent.Error) : new RpcErrorEventArgs(clientEvent.Error));
                        break;
                }
            } catch (Exception ex) {
                // A missing first argument or a non-integer value is rethrown as
                // ArgumentException, with the original exception kept as the inner one.
                throw new ArgumentException($"Invalid event!", ex);
            }

            return;
        }

        /// <summary>
        /// Calls the method with specified arguments, and returns a result of generic type.
        /// </summary>
        /// <typeparam name="T">Excpected return type.</typeparam>
        /// <param name="method">Method name.</param>
        /// <param name="args">Arguments</param>
        /// <returns>The result</returns>
        internal T Call<T>(string method, params object[] args)
        {
            // Fails before the TX line is written when there is no connection.
            checkConnected("send command");
            if (this.IsLogging) {
                this.log("TX", method, args);
            }

            try {
                // RPC or deserialization failures are logged in full and then rethrown unchanged
                // with the original stack trace.
                var rc = _rpcClient.Call<T>(method, args);
                if (this.IsLogging) {
                    this.log("RX", method, rc);
                }
                return rc;
            } catch (Exception ex) {
                if (this.IsLogging) {
                    Log(string.Format("RX: Calling {0} resulted in the following exception: {1}", method, ex));
                }
                throw;
            }
        }

        /// <summary>
        /// Calls the method with the specified arguments.
        /// </summary>
        /// <param name="method">Method name.</param>
        /// <param name="args">Arguments</param>
        internal void Call(string method, params object[] args)
        {
            checkConnected("send command");
            if (this.IsLogging) {
                this.log("TX", method, args);
            }

            try {
                // The reply is read as a raw MessagePackObject: nil means the void call succeeded,
                // and any other value raises FormatException, which the catch logs and rethrows.
                MessagePackObject rc = _rpcClient.Call<MessagePackObject>(method, args);
                if (this.IsLogging) {
                    // Written before the nil check, so a void-style RX line can appear just before
                    // the mismatch exception is logged.
                    this.Log(string.Format("RX: {0}( void )", method));
                }

                if (rc.IsNil) {
                    return;
                } else {
                    throw new System.FormatException(string.Format("Expected return type void when calling {0}.", method));
                }
            } catch (Exception ex) {
                if (this.IsLogging) {
                    Log(string.Format("RX: Calling {0} resulted in the following exception: {1}", method, ex));
                }

                throw;
            }
        }

        /// <summary>
        /// Calls the method with the specified arguments, and returns a result of generic type.
        /// </summary>
        /// <typeparam name="T">Excpected return type.</typeparam>
        /// <param name="method">Method name.</param>
        /// <returns></returns>
        internal T Call<T>(string method)
        {
            // Reuses the shared empty array so the params overload sees zero arguments and logs an
            // empty argument list.
            return this.Call<T>(method, _zeroArgs);
        }

        /// <summary>
        /// Calls the method with no arguments.
        /// </summary>
        /// <param name="method">Method name.</param>
        internal void Call(string method)
        {
            this.Call(method, _zeroArgs);
        }

        public override string ToString()
        {
            if (this.Connected) {
                // The serial number is always shown as unknown here; CardSerialNumber is not read.
                return $"Connected: IP={Address}/{Port} SN=unknown";
            } else {
                return $"Not Connected";
            }
        }
        #endregion
    }
}
