/*
 * Per-connection decoder implemented as a chain of steps. Each step stores the next one in
 * packet.NextProcess and calls it directly. Unpack chooses unpackMethodName for requests, while
 * notifications go straight to dispatch. unpackArgumentsHeader reads the argument count and moves
 * onto the first argument, and dispatch runs the call and resets NextProcess to Unpack for the
 * next packet. The return value is true when a request reached dispatchMessage, even if the
 * invoked method failed, and false on a decoding error or for a notification.
 */
using System;
using OBNELIN.MsgPack.Rpc.Communication;
using MsgPack;
using MsgPack.Serialization;
using NLog;

namespace OBNELIN.MsgPack.Rpc.Serialization
{
    internal sealed class Dispatcher
    {
        private MethodMap _methodMap;
        private readonly ClientConnection _connection;
        private readonly PackingOptions _options = new PackingOptions();

        internal Dispatcher(MethodMap methodMap, ClientConnection connection)
        {
            _methodMap = methodMap;
            _connection = connection;
        }

        internal bool Unpack(UnpackingContext packet)
        {
            if (packet.Message.IsNotification)
            {
                // Notifications are sent straight to dispatch, which rejects them.
                packet.NextProcess = dispatch;
            }
            else
            {
                packet.NextProcess = unpackMethodName;
            }
            return packet.NextProcess(packet);
        }

        private bool unpackMethodName(UnpackingContext packet)
        {
            bool result;
            // Read returns false when no further data is available, which is logged as an
            // undecodable name.
            if (packet.Message.Message.Read())
            {
                try
                {
                    packet.MethodName = packet.Message.Message.LastReadData.AsString();
                    packet.NextProcess = unpackArgumentsHeader;
                    result = packet.NextProcess(packet);
                }
                catch (Exception exception)
                {
                    _log.Error(exception, "Unable to de-serialize Method name.");
                    result = false;
                }
            }
            else
            {
                _log.Error("Unable to de-serialize Method name.");
                return false;
            }
            return result;
        }

        private bool unpackArgumentsHeader(UnpackingContext packet)
        {
            if (packet.Message.Message.Read()
                && packet.Message.Message.IsArrayHeader)
            {
                // This count is later compared with the method's parameter count in Method.Invoke.
                packet.ArgumentsCount = packet.Message.Message.LastReadData.AsUInt32();
                // Move to the member/argument
                packet.Message.Message.Read();
                packet.NextProcess = dispatch;

                return packet.NextProcess(packet);
            }
            _log.Error("Unable to de-serialize arguments header.");
            // The name is cleared so a failed packet leaves no stale method name in the context.
            packet.MethodName = null;
            return false;
        }

        private bool dispatch(UnpackingContext packet)
        {
            try
            {
                if (packet.Message.IsNotification)
                {
                    // The exception is caught just below and logged, no Result is set, and false
                    // is returned.
                    throw new NotSupportedException("Notifications from client to server are not yet supported!");
                }
                dispatchMessage(packet);
                packet.NextProcess = Unpack;
                return true;
            }
            catch (Exception exception)
            {
                _log.Error(exception, "Unable to de-serialize arguments header.");
            }
            packet.NextProcess = Unpack;
            return false;
        }

        private void dispatchMessage(UnpackingContext context)
        {
            try
            {
                if (_methodMap.Contains(context))
                {
                    Method m = _methodMap.Get(context);
                    // This lock is on the map object, not on MethodMap's private lock. It
                    // serializes invocations between dispatchers that share this map without
                    // blocking the Contains and Get lookups.
                    lock (_methodMap)
                    {
                        try
                        {
                            // The connection is marked active only while the service method runs,
                            // and the finally block clears it even when the method throws.
                            _connection.SetActive();
                            object result = m.Invoke(context);
                            // The response is created only after Invoke returns. An exception
                            // therefore skips it and reaches the outer catch, which builds an
                            // error response instead.
                            context.Result = OutputPacket.CreateResponse(context.Message, null);

                            if (m.ReturnType != null)
                                m.ReturnType.SerializerInstance.PackTo(
                                                                    context.Result.Message,
                                                                    result
                                                                 );
                            else
                                MessagePackObject.Nil.PackToMessage(context.Result.Message, _options);
                        }
                        finally
                        {
                            _connection.SetInActive();
                        }
                    }
                }
                else
                {
                    // An unknown name becomes a MissingMethodException, and that exception is sent
                    // back as an error response.
                    throw new MissingMethodException($"Nothing to invoke for method {context.MethodName}");
                }
            }
            catch (Exception e)
            {
                _log.Error(e, context.MethodName);
                // Every failure, including argument-count mismatches and service exceptions, ends
                // up as an error response carried in context.Result.
                context.Result = OutputPacket.CreateResponse(context.Message, e);
            }
        }

        private static readonly Logger _log = LogManager.GetCurrentClassLogger();
    }
}
