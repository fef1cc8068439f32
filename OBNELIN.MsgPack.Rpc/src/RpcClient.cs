/*
 * Synchronous MsgPack-RPC client built on ClientTransport. Start, Stop and Connected lock the
 * transport object, while Call locks _lock, so only one request is in flight per client. Call
 * packs the method name and arguments into a request with an incrementing message ID and writes
 * it. It then reads the reply with that ID within ReceiveTimeoutMs and either throws the remote
 * error or unpacks the result as T. The void and zero-argument overloads all route through the
 * generic Call.
 */
using System;
using System.IO;
using System.Net.Sockets;
using OBNELIN.MsgPack.Rpc.Communication;
using OBNELIN.MsgPack.Rpc.Serialization;
using MsgPack;
using MsgPack.Serialization;

namespace OBNELIN.MsgPack.Rpc
{
    public sealed class RpcClient : Rpc, IDisposable
    {
        private readonly ClientTransport _clientTransport;
        /// <summary>
        /// Reset to 0 on every Start. Because it is pre-incremented, the first request of a session
        /// carries ID 1.
        /// </summary>
        private uint _messageID;

        /// <summary>
        /// Typed view of the base configuration. The cast holds because both constructors accept
        /// only an RpcClientConfiguration.
        /// </summary>
        public RpcClientConfiguration Config => (RpcClientConfiguration)base.Config;

        private SerializationContext Context { get; }

        private readonly object _lock = new object();

        #region --- Construction/Destruction ---

        /// <summary>
        /// The context supplies the serializers for every argument and for every return type.
        /// </summary>
        public RpcClient(RpcClientConfiguration config, SerializationContext context)
            : base(config)
        {
            this.Context = context;
            _clientTransport = new ClientTransport(config);
        }

        public RpcClient(RpcClientConfiguration config)
            : this (config,  SerializationContext.Default)
        {
        }

        #endregion --- Construction/Destruction ---

        #region --- Start/Stop ---

        public override void Start()
        {
            lock (_clientTransport)
            {
                // A second Start while running throws. After Stop the client can start again, and
                // the message IDs restart.
                if (_active)
                    throw new InvalidOperationException("Client is already running!");
                _clientTransport.Start();
                _messageID = 0;
                _active = true;
            }
        }

        public override void Stop()
        {
            lock (_clientTransport)
            {
                if (_active)
                {
                    _clientTransport.Stop();
                    _active = false;
                }
            }
        }

        public bool Connected
        {
            get
            {
                lock (_clientTransport)
                {
                    return _active && _clientTransport.Connected;
                }
            }
        }

        public override void Dispose()
        {
            Stop();
        }

        #endregion --- Start/Stop ---

        #region --- Call ---

        public T Call<T>(string method,params object[] args)
        {
            lock (_lock)
            {
                // This checks the transport's own connection state, not the Connected property,
                // and it does not look at _active.
                if (!_clientTransport.Connected)
                    throw new SocketException((int)SocketError.NotConnected);

                // A null args array, as in Call<T>("m", null), is sent as an empty argument list.
                int argsCount = args == null ? 0 : args.Length;

                // For example, after two calls _messageID is 2, so this request is sent with ID 3
                // and the read below waits for reply 3.
                var request = OutputPacket.CreateRequest(++_messageID);
                request.Message.Pack(method, Context);
                request.Message.PackArrayHeader(argsCount);
                for (int i = 0; i < argsCount; i++)
                {
                    // A null argument has no runtime type to choose a serializer, so it is packed
                    // as nil. Non-null arguments use their runtime type, so a string passed as
                    // object still gets the string serializer.
                    if (args[i] == null)
                        request.Message.PackNull();
                    else
                        Context.GetSerializer(args[i].GetType()).PackTo(request.Message, args[i]);
                }
                // Close yields the packed stream, which is written in full before the packet is
                // released.
                _clientTransport.Write((MemoryStream)request.Close());
                request.Release();

                // Only a reply whose ID matches this request is accepted. The using block disposes
                // the input packet after the result has been unpacked.
                using (InputPacket message = _clientTransport.Read(_messageID, TimeSpan.FromMilliseconds(Config.ReceiveTimeoutMs)))
                {
                    // Moves the unpacker onto the first payload element before IsError is checked
                    // and before either the error or the result is decoded.
                    message.Message.Read();

                    // An error reply is rebuilt into an RpcRemoteException that carries the remote
                    // message, stack trace and inner exceptions.
                    if (message.IsError)
                        throw RpcRemoteException.UnpackFromMessage(message.Message);

                    var serializer = Context.GetSerializer<T>();
                    return serializer.UnpackFrom(message.Message);
                }
            }
        }

        public void Call(string method,params object[] args)
        {
            // A void call expects nil. Any other value means the remote method returned something,
            // which is reported as a FormatException.
            MessagePackObject ret = Call<MessagePackObject>(method, args);
            if (!ret.IsNil)
            {
                throw new FormatException(string.Format("Expected returntype void when calling {0}.", method));
            }
        }

        public T Call<T>(string method)
        {
            return Call<T>(method, _zeroArgs);
        }

        public void Call(string method)
        {
            Call(method, _zeroArgs);
        }

        /// <summary>
        /// One shared empty array serves every zero-argument call.
        /// </summary>
        private static readonly object[] _zeroArgs = new object[0];

        #endregion --- Call ---

        public override RemotePoint GetRemotePoint()
        {
            return _clientTransport.GetRemotePoint();
        }
    }
}
