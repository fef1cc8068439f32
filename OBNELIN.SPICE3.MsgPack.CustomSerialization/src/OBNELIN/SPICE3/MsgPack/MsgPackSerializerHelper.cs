using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using MsgPack;
using MsgPack.Serialization;

// ReSharper disable once CheckNamespace
namespace OBNELIN.SPICE3.MsgPack
{
// ReSharper disable once InconsistentNaming
    public static class MsgPackSerializerHelper
    {
        // ReSharper disable once MemberCanBePrivate.Global
        /// <summary>
        /// Read one datum and check whether was possible
        /// </summary>
        /// <returns>MessagePackObject from unpacker</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        // ReSharper disable once MemberCanBeInternal
        public static MessagePackObject Read(this Unpacker unpacker)
        {
            // Read advances to the next datum of any kind; a false return means the stream ended
            // before every member of the object was read, so a truncated message throws instead of
            // yielding half-filled objects.
            if (!unpacker.Read())
            {
                // ReSharper disable once PossibleNullReferenceException
                var method = new System.Diagnostics.StackFrame(0).GetMethod();
                var type = method.DeclaringType; 
                var name = method.Name;
                throw new SerializationException($"Unable to deserialize {type}. Read in {name} to deserialize one member was not possible");
            }
            // LastReadData holds the datum just read; for a collection header it is the element or
            // entry count.
            return unpacker.LastReadData;
        }
        
        /// <summary>
        /// Read one datum Int32 and check whether was possible
        /// </summary>
        /// <returns>Int</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int ReadInt32(this Unpacker unpacker)
        {
            // Fails when the stream has ended or when the next datum cannot be read as an Int32,
            // for example a string or nil.
            if(!unpacker.ReadInt32(out var data))
            {
                // ReSharper disable once PossibleNullReferenceException
                var method = new System.Diagnostics.StackFrame(0).GetMethod();
                var type = method.DeclaringType; 
                var name = method.Name;
                throw new SerializationException($"Unable to deserialize {type}. Read in {name} to deserialize one member was not possible");
            }
            return data;
        }
        
        /// <summary>
        /// Read one datum Uint32 and check whether was possible
        /// </summary>
        /// <returns>Uint32</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static uint ReadUInt32(this Unpacker unpacker)
        {
            // A negative or out-of-range integer makes this fail rather than wrap around to a
            // large unsigned value.
            if(!unpacker.ReadUInt32(out var data))
            {
                // ReSharper disable once PossibleNullReferenceException
                var method = new System.Diagnostics.StackFrame(0).GetMethod();
                var type = method.DeclaringType; 
                var name = method.Name;
                throw new SerializationException($"Unable to deserialize {type}. Read in {name} to deserialize one member was not possible");
            }
            return data;
        }
        
        /// <summary>
        /// Read one datum Int16 and check whether was possible
        /// </summary>
        /// <returns>short</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static short ReadInt16(this Unpacker unpacker)
        {
            if(!unpacker.ReadInt16(out var data))
            {
                // ReSharper disable once PossibleNullReferenceException
                var method = new System.Diagnostics.StackFrame(0).GetMethod();
                var type = method.DeclaringType; 
                var name = method.Name;
                throw new SerializationException($"Unable to deserialize {type}. Read in {name} to deserialize one member was not possible");
            }
            return data;
        }
        
        /// <summary>
        /// Read one datum UInt16 and check whether was possible
        /// </summary>
        /// <returns>ushort</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ushort ReadUInt16(this Unpacker unpacker)
        {
            if(!unpacker.ReadUInt16(out var data))
            {
                // ReSharper disable once PossibleNullReferenceException
                var method = new System.Diagnostics.StackFrame(0).GetMethod();
                var type = method.DeclaringType; 
                var name = method.Name;
                throw new SerializationException($"Unable to deserialize {type}. Read in {name} to deserialize one member was not possible");
            }
            return data;
        }
        
        /// <summary>
        /// Read one datum Int64 and check whether was possible
        /// </summary>
        /// <returns>long</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static long ReadInt64(this Unpacker unpacker)
        {
            if(!unpacker.ReadInt64(out var data))
            {
                // ReSharper disable once PossibleNullReferenceException
                var method = new System.Diagnostics.StackFrame(0).GetMethod();
                var type = method.DeclaringType; 
                var name = method.Name;
                throw new SerializationException($"Unable to deserialize {type}. Read in {name} to deserialize one member was not possible");
            }
            return data;
        }
        
        /// <summary>
        /// Read one datum UInt64 and check whether was possible
        /// </summary>
        /// <returns>ulong</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ulong ReadUInt64(this Unpacker unpacker)
        {
            if(!unpacker.ReadUInt64(out var data))
            {
                // ReSharper disable once PossibleNullReferenceException
                var method = new System.Diagnostics.StackFrame(0).GetMethod();
                var type = method.DeclaringType; 
                var name = method.Name;
                throw new SerializationException($"Unable to deserialize {type}. Read in {name} to deserialize one member was not possible");
            }
            return data;
        }
        
        /// <summary>
        /// Read one datum Byte and check whether was possible
        /// </summary>
        /// <returns>byte</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte ReadByte(this Unpacker unpacker)
        {
            if(!unpacker.ReadByte(out var data))
            {
                // ReSharper disable once PossibleNullReferenceException
                var method = new System.Diagnostics.StackFrame(0).GetMethod();
                var type = method.DeclaringType; 
                var name = method.Name;
                throw new SerializationException($"Unable to deserialize {type}. Read in {name} to deserialize one member was not possible");
            }
            return data;
        }
        
        /// <summary>
        /// Read one datum Boolean and check whether was possible
        /// </summary>
        /// <returns>bool</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool ReadBool(this Unpacker unpacker)
        {
            // Only a MessagePack boolean is accepted here.
            if(!unpacker.ReadBoolean(out bool data))
            {
                // ReSharper disable once PossibleNullReferenceException
                var method = new System.Diagnostics.StackFrame(0).GetMethod();
                var type = method.DeclaringType; 
                var name = method.Name;
                throw new SerializationException($"Unable to deserialize {type}. Read in {name} to deserialize one member was not possible");
            }
            return data;
        }
        
        /// <summary>
        /// Read one datum Double and check whether was possible
        /// </summary>
        /// <returns>double</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double ReadDouble(this Unpacker unpacker)
        {
            if(!unpacker.ReadDouble(out var data))
            {
                // ReSharper disable once PossibleNullReferenceException
                var method = new System.Diagnostics.StackFrame(0).GetMethod();
                var type = method.DeclaringType; 
                var name = method.Name;
                throw new SerializationException($"Unable to deserialize {type}. Read in {name} to deserialize one member was not possible");
            }
            return data;
        }
        
        /// <summary>
        /// Read next header of array and check whether was possible
        /// </summary>
        /// <returns>uint</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static uint ReadArrayHeader(this Unpacker unpacker)
        {
            // Both this and ReadMapHeader advance the unpacker past the header, so the entries
            // that follow are read with the scalar helpers, not a sub-unpacker.
            if (!unpacker.ReadArrayLength(out var data))
            {
                // ReSharper disable once PossibleNullReferenceException
                var method = new System.Diagnostics.StackFrame(0).GetMethod();
                var type = method.DeclaringType; 
                var name = method.Name;
                throw new SerializationException($"Unable to deserialize {type}. Read in {name} to deserialize one member was not possible");
            }
            // The cast to uint keeps the count type the same as ReadMapHeader so loops over either
            // can share an unsigned counter.
            return (uint) data;
        }
        
        /// <summary>
        /// Read next header of map and check whether was possible.
        /// </summary>
        /// <returns>uint</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static uint ReadMapHeader(this Unpacker unpacker)
        {
            // ReSharper disable once RedundantAssignment
            if (!unpacker.ReadMapLength(out var data))
            {
                // ReSharper disable once PossibleNullReferenceException
                var method = new System.Diagnostics.StackFrame(0).GetMethod();
                var type = method.DeclaringType; 
                var name = method.Name;
                throw new SerializationException($"Unable to deserialize {type}. Read in {name} to deserialize one member was not possible");
            }
            // The count is taken from LastReadData rather than from the out value, which is
            // discarded.
            return unpacker.LastReadData.AsUInt32();
        }
        
        /// <summary>
        /// Read next header of map and check whether was possible.
        /// Nullable as result
        /// </summary>
        /// <returns>uint?</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static uint? ReadMapHeaderOrNull(this Unpacker unpacker)
        {
            // A map header and nil are both legal here, so the generic Read is used and the datum
            // kind is checked afterwards.
            Read(unpacker);
            if (!unpacker.IsMapHeader)
            {
                if (unpacker.LastReadData.IsNil)
                {
                    // Nil stands for an absent map; callers must tell null apart from an empty
                    // map, which returns 0.
                    return null;
                }
                // ReSharper disable once PossibleNullReferenceException
                var method = new System.Diagnostics.StackFrame(0).GetMethod();
                var type = method.DeclaringType; 
                var name = method.Name;
                throw new SerializationException($"Unable to deserialize {type}. Read in {name} to deserialize one member was not possible");
            }
            return unpacker.LastReadData.AsUInt32();
        }
        
        /// <summary>
        /// Gets the array header.
        /// </summary>
        /// <returns>uint - array length</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static uint GetArrayHeader(this Unpacker unpacker)
        {
            // Unlike ReadArrayHeader this does not advance the unpacker; it checks the datum
            // already current, typically the root array header that MsgPack has read before
            // calling UnpackFromCore.
            if (!unpacker.IsArrayHeader)
            {
                // ReSharper disable once PossibleNullReferenceException
                var method = new System.Diagnostics.StackFrame(0).GetMethod();
                var type = method.DeclaringType; 
                var name = method.Name;
                throw new SerializationException($"Unable to deserialize {type}. Read in {name} to deserialize one member was not possible");
            }
            return unpacker.LastReadData.AsUInt32();
        }
        
        /// <summary>
        /// Set the version of the deserializing instance. 
        /// Checks if supplied version can be correctly deserialized.
        /// </summary>
        public static void SetAndVerifyConfigVersion(this ConfigBase instance, int version)
        {
            // ConfigVersion is looked up on the direct base class of the runtime type, so this
            // only works for configs that derive straight from the class declaring that property;
            // a deeper hierarchy yields null and throws.
            instance.GetType().BaseType.GetProperty("ConfigVersion", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).SetValue(instance, version);
            // VersionChecker runs after the version is set so that it validates the value just
            // read from the stream.
            instance.VersionChecker();
        }
        
    }
}
