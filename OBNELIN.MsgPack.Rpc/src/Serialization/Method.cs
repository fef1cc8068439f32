/*
 * Binds one public instance service method, and the object it runs on, to MsgPack serializers.
 * Create returns null for constructors. It throws NotSupportedException for generic, static or
 * abstract methods, out parameters, and parameter types refused by checkForValidType. Otherwise it
 * records one serializer per parameter position, plus one for the return type, which is null for
 * void. Invoke, called by Dispatcher with the unpacker on the first argument, requires the sent
 * argument count to equal ParameterCount. It then unpacks each argument in order, calls the method
 * by reflection and returns the result, logging request and response at debug level.
 */
using System;
using System.Reflection;
using System.Text;
using MsgPack;
using MsgPack.Serialization;
using NLog;

namespace OBNELIN.MsgPack.Rpc.Serialization
{
    internal sealed class Method
    {
        internal MethodInfo _method;
        /// <summary>
        /// 0 for parameterless methods. Parameters then stays null, and the loops in Invoke run
        /// zero times.
        /// </summary>
        internal int ParameterCount;
        internal TypeSerializer[] Parameters;
        internal TypeSerializer ReturnType;
        private object _instance;

        private Method(MethodInfo handle, object instance)
        {
            _method = handle;
            _instance = instance;
        }

        internal static Method Create(MethodInfo handle, object instance, SerializationContext sc)
        {
            Method m = new Method(handle, instance);
            if (m.parseMethod(sc))
            {
                return m;
            }
            return null;
        }

        private bool parseMethod(SerializationContext sc)
        {
            if (_method.IsConstructor)
            {
                return false;
            }
            if (_method.IsGenericMethod
                || _method.IsStatic
                || _method.IsGenericMethodDefinition
                || _method.IsAbstract)
            {
                throw new NotSupportedException($"Method {_method.Name} is not supported.");
            }

            ParameterInfo[] methodParams = _method.GetParameters();
            if (methodParams != null && methodParams.Length > 0)
            {
                ParameterCount = methodParams.Length;
                Parameters = new TypeSerializer[ParameterCount];
                foreach (ParameterInfo param in methodParams)
                {
                    // ref parameters pass this check, but checkForValidType rejects them because
                    // their type is by-ref.
                    if (param.IsOut)
                    {
                        throw new NotSupportedException("out parameters are not supported.");
                    }
                    checkForValidType(param.ParameterType);
                    // Slots are filled by declared position, so Invoke unpacks the arguments in
                    // the order the method declares them.
                    Parameters[param.Position] = (TypeSerializer)param.ParameterType;
                    Parameters[param.Position].SerializerInstance = sc.GetSerializer(param.ParameterType);
                }
            }
            else
            {
                ParameterCount = 0;
            }

            ParameterInfo returnType = _method.ReturnParameter;
            if (returnType.ParameterType != typeof(void))
            {
                ReturnType = (TypeSerializer)returnType.ParameterType;
                ReturnType.SerializerInstance = sc.GetSerializer(returnType.ParameterType);
            }
            else
            {
                ReturnType = null;
            }

            return true;
        }

        internal object Invoke(UnpackingContext context)
        {
            object theResult;
            // For example, a two-parameter method called with three arguments throws
            // NotSupportedException here, which Dispatcher turns into an error response.
            if ((uint)ParameterCount == context.ArgumentsCount)
            {
                try
                {
                    object[] args = new object[ParameterCount];
                    StringBuilder sb = null;
                    if (_log.IsDebugEnabled)
                    {
                        sb = new StringBuilder();
                        // With a single parameter the log stays on one line, for example "Request:
                        // Add{ Int32: { 5 } }". With several parameters, each argument goes on its
                        // own tab-indented line inside braces.
                        sb.AppendFormat("Request: {0}{1}{{{1}", _method.Name, (ParameterCount > 1 ? Environment.NewLine : ""));
                    }
                    for (int i = 0; i < ParameterCount; i++)
                    {
                        args[i] = Parameters[i].SerializerInstance.UnpackFrom(context.Message.Message);
                        if (_log.IsDebugEnabled)
                        {
                            if (args[i] != null)
                            {
                                sb.AppendFormat("{2}{0}: {{ {1} }}{3}", args[i].GetType().Name, args[i], ParameterCount > 1 ? '\t' : ' ', (ParameterCount > 1 ? Environment.NewLine : " "));
                            }
                            else
                            {
                                sb.AppendFormat("{0}null{1}", ParameterCount > 1 ? '\t' : ' ', ParameterCount > 1 ? Environment.NewLine : " ");
                            }
                        }
                        // Advances the unpacker to the next argument after each one is unpacked.
                        context.Message.Message.Read();
                    }
                    if (_log.IsDebugEnabled)
                    {
                        sb.Append("}");
                        _log.Debug("{0}", sb);
                    }
                    object result = _method.Invoke(_instance, args);

                    if (_log.IsDebugEnabled)
                    {
                        if (result != null)
                        {
                            _log.Debug("Response: {0} {{ {1}: {2} }}", _method.Name, result.GetType().Name, result);
                        }
                        else
                        {
                            _log.Debug("Response: {0} {{ null }}", _method.Name);
                        }
                    }

                    theResult = result;
                }
                catch (TargetInvocationException e)
                {
                    if (e.InnerException != null)
                    {
                        _log.Error(e.InnerException);
                        // Rethrows the service method's own exception with its original stack
                        // trace, so callers see that exception rather than
                        // TargetInvocationException.
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    }
                    throw;
                }
            }
            else
            {
                throw new NotSupportedException($"Unable to invoke '{_method.Name}'.");
            }
            return theResult;
        }

        private void checkForValidType(Type t)
        {
            if (t == typeof(void) ||
                t == typeof(Missing))
                throw new NotSupportedException($"Type '{t.Name}' is not supported.");
            if (t.IsByRef)
            {
                throw new NotSupportedException($"Parameter '{t.Name}' is invalid. Managed pointer ('byref') is not supported.");
            }
            if (t.IsPointer)
            {
                throw new NotSupportedException($"Parameter '{t.Name}' is invalid. Unmanaged pointer is not supported.");
            }
            // Jagged arrays such as int[][] have rank 1 and are allowed, while multidimensional
            // int[,] is rejected.
            if (t.IsArray && t.GetArrayRank() > 1)
            {
                throw new NotSupportedException($"Parameter '{t.Name}' is invalid. Non vector array is not supported.");
            }
        }

        private static readonly Logger _log = LogManager.GetCurrentClassLogger();
    }
}
