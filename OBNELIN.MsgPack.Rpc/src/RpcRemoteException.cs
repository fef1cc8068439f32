/*
 * Carries a remote failure as MessagePack. PackToMessage writes a three-element array: the
 * message, a stack trace, and then the inner exception chain. Each link in the chain is an array
 * of assembly-qualified type name, message and an optional string-to-int data dictionary, followed
 * directly by that link's own inner exception, or nil at the end. UnpackFromMessage reads the same
 * shape and rebuilds the chain by reflection. The received stack trace is kept in _stackTrace and
 * returned by the StackTrace override.
 */
using System;
using System.Text;
using MsgPack;

namespace OBNELIN.MsgPack.Rpc
{
    [Serializable]
    public class RpcRemoteException : Exception, IPackable
    {

        public RpcRemoteException()
            : base()
        {
        }

        public RpcRemoteException(string message)
            : base(message)
        {
        }

        public RpcRemoteException(string message, Exception inner)
            : base (message, inner)
        {
        }

        public RpcRemoteException(string message, Exception inner, string stackTrace)
            : base(message, inner)
        {
            _stackTrace = stackTrace;
        }

        public override string StackTrace
        {
            get
            {
                if (_stackTrace == null)
                    return base.StackTrace;
                return _stackTrace;
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("RpcException!");
            sb.Append(base.ToString());
            sb.Append(StackTrace);
            return sb.ToString();
        }

        public static RpcRemoteException UnpackFromMessage(Unpacker unpacker)
        {
            if (unpacker.IsArrayHeader)
            {
                // The unpacker must already be on the array header, as RpcClient arranges before
                // calling this. Any shape other than a three-element array yields a generic
                // "Unable to deserialize exception" instance.
                if (unpacker.LastReadData.AsInt32() == 3)
                {
                    unpacker.Read();
                    string message = unpacker.LastReadData.AsString();
                    unpacker.Read();
                    string stackTrace = unpacker.LastReadData.AsString();
                    unpacker.Read();
                    // The unpacker is now on the third element, which is the inner chain's header
                    // or nil. Nil decodes to no inner exception.
                    Exception innerException = exceptionFromMessage(unpacker);
                    return new RpcRemoteException(message, innerException, stackTrace);
                }
            }
            return new RpcRemoteException("Unable to deserialize exception");
        }

        public void PackToMessage(Packer packer, PackingOptions options)
        {
            packer.PackArrayHeader(3);
            packer.PackString(Message);
            // When an inner exception exists, its stack trace is sent in place of this wrapper's
            // own.
            packer.PackString(InnerException != null ? InnerException.StackTrace : StackTrace);

            exceptionToMessage(InnerException, packer);
        }

        private void exceptionToMessage(Exception e, Packer packer)
        {
            if (e != null)
            {
                // A ThreadAbortException writes no entry of its own. Its inner exception is
                // written in that slot instead, so the receiver sees the next exception directly.
                if (e.GetType() != typeof(System.Threading.ThreadAbortException))
                {
                    // Four elements signal that a data dictionary sits between the message and the
                    // inner exception. The reader uses this count to decide whether to read the
                    // dictionary.
                    packer.PackArrayHeader(e.Data.Count > 0 ? 4 : 3);
                    packer.PackString(e.GetType().AssemblyQualifiedName);
                    packer.PackString(e.Message);
                    if (e.Data.Count > 0)
                    {
                        var dataDictionary = new System.Collections.Generic.Dictionary<string, int>();
                        foreach (var key in e.Data.Keys)
                        {
                            // Only entries with string keys and int values are sent. For example,
                            // Data {"code": 5, "note": "x"} sends only code = 5, and if nothing
                            // qualifies an empty dictionary is still packed.
                            if (key != null && key.GetType() == typeof(string) && e.Data[key].GetType() == typeof(int))
                            {
                                dataDictionary.Add((string)key, (int)e.Data[key]);
                            }
                        }

                        packer.PackDictionary(dataDictionary);
                    }
                }
                exceptionToMessage(e.InnerException, packer);
            }
            else
            {
                packer.Pack(MessagePackObject.Nil);
            }
        }

        private static Exception exceptionFromMessage(Unpacker unpacker)
        {
            if (unpacker.IsArrayHeader)
            {
                // An array shorter than three, or anything that is not an array header (such as
                // nil), decodes to null.
                uint arrayCount = unpacker.LastReadData.AsUInt32();

                if (arrayCount >= 3)
                {
                    unpacker.Read();
                    string exceptionType = unpacker.LastReadData.AsString();
                    unpacker.Read();
                    string errorMessage = unpacker.LastReadData.AsString();

                    // Moves to the third element, which is either the dictionary header
                    // (four-element form) or the inner exception's header.
                    unpacker.Read();
                    System.Collections.Generic.Dictionary<string, int> errorData = null;
                    if (arrayCount == 4)
                    {
                        errorData = new System.Collections.Generic.Dictionary<string, int>();
                        uint dataCount = unpacker.LastReadData.AsUInt32();
                        for (int i = 0; i < dataCount; i++)
                        {
                            unpacker.Read();
                            string key = unpacker.LastReadData.AsString();
                            unpacker.Read();
                            errorData.Add(key, unpacker.LastReadData.AsInt32());
                        }
                        // After the key-value pairs, this moves onto the inner exception's header.
                        unpacker.Read();
                    }
                    try
                    {
                        Type t;
                        try
                        {
                            // The name is first tried exactly as sent. This throws if the type
                            // cannot be found.
                            t = Type.GetType(exceptionType, true);
                        }
                        catch (Exception e1)
                        {
                            try
                            {
                                // Fallback for a full assembly-qualified name. It first keeps only
                                // the type name and assembly name, which drops later parts such as
                                // culture. If that still fails, it uses the bare type name. If
                                // neither resolves, the original lookup error is rethrown.
                                string[] parts = exceptionType.Split(',');
                                if (parts != null && parts.Length > 1)
                                {
                                    exceptionType = $"{parts[0]}, {parts[1]}";
                                    t = Type.GetType(exceptionType);
                                    if (t == null)
                                    {
                                        exceptionType = parts[0];
                                        t = Type.GetType(exceptionType, true);
                                    }
                                }
                                else
                                {
                                    throw e1;
                                }
                            }
                            catch (Exception)
                            {
                                throw e1;
                            }
                        }

                        // The inner exception is decoded before the outer one is built, so
                        // recursion depth follows the length of the chain.
                        Exception innerException = exceptionFromMessage(unpacker);
                        // This also rejects resolved types that are not exceptions, for example
                        // System.String.
                        if (t == null || !typeof(Exception).IsAssignableFrom(t))
                        {
                            throw new InvalidCastException($"Type '{exceptionType}' is not an exception type.");
                        }
                        Exception theExeption = null;
                        if (innerException != null)
                        {
                            // The type needs a public constructor taking (string, Exception), or
                            // (string) when there is no inner exception. Otherwise Activator
                            // throws, and the catch below returns that error.
                            theExeption = (Exception)System.Activator.CreateInstance(t, new object[] { errorMessage, innerException });
                        }
                        else
                        {
                            theExeption = (Exception)System.Activator.CreateInstance(t, new object[] { errorMessage });
                        }
                        if (errorData != null)
                        {
                            foreach (var keyValuePair in errorData)
                            {
                                theExeption.Data[keyValuePair.Key] = keyValuePair.Value;
                            }
                        }
                        return theExeption;
                    }
                    catch (Exception e)
                    {
                        // Failures in resolving or constructing are returned, not thrown, so the
                        // error itself becomes the inner exception of the rebuilt remote
                        // exception.
                        return e;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The stack trace received from the remote side. It is null for exceptions created locally
        /// without one, and then StackTrace falls back to the base value.
        /// </summary>
        private string _stackTrace;
    }
}
