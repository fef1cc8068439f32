/*
 * Name-keyed registry of invocable service methods, guarded by a private lock. AddToMethodMap
 * creates one instance of the service type, using a parameterless constructor or, when
 * extendedAccess is set, a constructor taking the RpcServer. It then adds every public instance
 * method marked with MsgPackRpcMethodAttribute under its plain name, all sharing that one
 * instance. Any failure is wrapped in NotSupportedException, and methods added before the failure
 * stay registered. Contains and Get look methods up by context.MethodName.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace OBNELIN.MsgPack.Rpc.Serialization
{
    internal sealed class MethodMap
    {
        private Dictionary<string, Method> _methodMap;

        internal MethodMap(IRpcConfiguration config)
        {
            _methodMap = new Dictionary<string, Method>();
        }

        internal void AddToMethodMap(Type type, bool extendedAccess, RpcServer server, global::MsgPack.Serialization.SerializationContext sc)
        {
            lock (_lock)
            {
                try
                {
                    object instance;
                    if (!extendedAccess)
                    {
                        instance = Activator.CreateInstance(type);
                    }
                    else
                    {
                        instance = Activator.CreateInstance(type, server);
                    }
                    // Inherited public methods are included. With IsDefined(..., true), a marker
                    // on an overridden base method also counts.
                    MethodInfo[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance);
                    foreach (MethodInfo method in methods)
                    {
                        if (method.IsDefined(typeof(MsgPackRpcMethodAttribute), true) && !method.IsStatic)
                        {
                            Method m = Method.Create(method, instance, sc);
                            if (method != null)
                            {
                                try
                                {
                                    // Keys are bare method names, so overloads, or the same name
                                    // in two services, make Add throw, and the error is reported
                                    // as NotSupportedException.
                                    _methodMap.Add(method.Name, m);
                                }
                                catch (Exception e)
                                {
                                    throw new NotSupportedException("Error serializing "+method.Name, e);
                                }
                            }
                        }
                    }
                    return;
                }
                catch (Exception e)
                {
                    throw new NotSupportedException("Unable to deserialize all methods inside the class.", e);
                }
            }
        }

        internal void Clear()
        {
            lock (_lock)
            {
                _methodMap.Clear();
            }
        }

        internal bool Contains(UnpackingContext context)
        {
            lock (_lock)
            {
                // A null MethodName makes the dictionary throw ArgumentNullException.
                return _methodMap.ContainsKey(context.MethodName);   
            }
        }

        internal Method Get(UnpackingContext context)
        {
            lock (_lock)
            {
                // Throws KeyNotFoundException for unknown names, so Dispatcher calls Contains
                // first.
                return _methodMap[context.MethodName];
            }
        }
        private readonly object _lock = new object();
    }
}
