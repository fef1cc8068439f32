// Stand-in for MsgPack.Cli's generated serializers: built by reflection for types that have no
// registered serializer. Primitives, strings, byte[], enums, DateTime, Nullable, arrays,
// collections, dictionaries, IPackable/IUnpackable types and classes (the [DataMember] members of
// a [DataContract] class, else its public read-write fields and properties), the latter packed as
// an array of members ordered by DataMember.Order, then by name.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using MsgPack;

namespace MsgPack.Serialization
{
    internal sealed class ReflectionSerializer<T> : MessagePackSerializer<T>
    {
        private static readonly DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly ConcurrentDictionary<Type, MemberInfo[]> _members = new ConcurrentDictionary<Type, MemberInfo[]>();

        public ReflectionSerializer(SerializationContext ownerContext)
            : base(ownerContext)
        {
        }

        protected override void PackToCore(Packer packer, T objectTree) => Pack(packer, typeof(T), objectTree);

        protected override T UnpackFromCore(Unpacker unpacker) => (T)Unpack(unpacker, typeof(T));

        private void Pack(Packer packer, Type type, object value)
        {
            Type underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null) type = underlying;

            if (type == typeof(MessagePackObject)) packer.Pack((MessagePackObject)value);
            else if (type.IsEnum)
            {
                if (OwnerContext.EnumSerializationOptions.SerializationMethod == EnumSerializationMethod.ByName) packer.PackString(value.ToString());
                else if (Enum.GetUnderlyingType(type) == typeof(ulong)) packer.Pack(Convert.ToUInt64(value));
                else packer.Pack(Convert.ToInt64(value));
            }
            else if (value is string s) packer.PackString(s);
            else if (value is byte[] bytes) packer.PackBinary(bytes);
            else if (value is bool b) packer.Pack(b);
            else if (value is float f) packer.Pack(f);
            else if (value is double d) packer.Pack(d);
            else if (value is ulong ul) packer.Pack(ul);
            else if (type.IsPrimitive) packer.Pack(Convert.ToInt64(value));
            else if (value is DateTime dt)
            {
                if (OwnerContext.DefaultDateTimeConversionMethod == DateTimeConversionMethod.Native) packer.Pack(dt.ToBinary());
                else packer.Pack((long)(dt.ToUniversalTime() - _epoch).TotalMilliseconds);
            }
            else if (value is IPackable packable) packable.PackToMessage(packer, new PackingOptions());
            else if (DictionaryTypes(type, out Type keyType, out Type valueType))
            {
                var entries = ((IEnumerable)value).Cast<object>().ToList();
                packer.PackMapHeader(entries.Count);
                foreach (object entry in entries)
                {
                    Type entryType = entry.GetType();
                    OwnerContext.GetSerializer(keyType).PackTo(packer, entryType.GetProperty("Key").GetValue(entry, null));
                    OwnerContext.GetSerializer(valueType).PackTo(packer, entryType.GetProperty("Value").GetValue(entry, null));
                }
            }
            else if (ElementType(type, out Type elementType))
            {
                var items = ((IEnumerable)value).Cast<object>().ToList();
                packer.PackArrayHeader(items.Count);
                MessagePackSerializer serializer = OwnerContext.GetSerializer(elementType);
                foreach (object item in items) serializer.PackTo(packer, item);
            }
            else
            {
                // Objects are always packed as arrays here. MsgPack.Cli can also pack them as maps
                // keyed by member name when the context selects SerializationMethod.Map.
                MemberInfo[] members = Members(type);
                packer.PackArrayHeader(members.Length);
                foreach (MemberInfo member in members)
                {
                    object memberValue = member is FieldInfo field ? field.GetValue(value) : ((PropertyInfo)member).GetValue(value, null);
                    OwnerContext.GetSerializer(MemberType(member)).PackTo(packer, memberValue);
                }
            }
        }

        private object Unpack(Unpacker unpacker, Type type)
        {
            Type underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null) return OwnerContext.GetSerializer(underlying).UnpackFrom(unpacker);

            MessagePackObject data = unpacker.LastReadData;
            if (type == typeof(MessagePackObject)) return unpacker.ReadTree();
            if (type.IsEnum)
            {
                if (data.IsRaw) return Enum.Parse(type, data.AsString());
                return Enum.GetUnderlyingType(type) == typeof(ulong) ? Enum.ToObject(type, data.AsUInt64()) : Enum.ToObject(type, data.AsInt64());
            }
            if (type == typeof(string)) return data.AsString();
            if (type == typeof(byte[])) return data.AsBinary();
            if (type == typeof(bool)) return data.AsBoolean();
            if (type == typeof(float)) return data.AsSingle();
            if (type == typeof(double)) return data.AsDouble();
            if (type == typeof(ulong)) return data.AsUInt64();
            if (type == typeof(long)) return data.AsInt64();
            if (type == typeof(int)) return data.AsInt32();
            if (type == typeof(uint)) return data.AsUInt32();
            if (type == typeof(short)) return data.AsInt16();
            if (type == typeof(ushort)) return data.AsUInt16();
            if (type == typeof(byte)) return data.AsByte();
            if (type == typeof(sbyte)) return data.AsSByte();
            if (type == typeof(DateTime))
            {
                return OwnerContext.DefaultDateTimeConversionMethod == DateTimeConversionMethod.Native
                    ? DateTime.FromBinary(data.AsInt64()) : _epoch.AddMilliseconds(data.AsInt64());
            }
            if (typeof(IUnpackable).IsAssignableFrom(type))
            {
                var unpackable = (IUnpackable)Activator.CreateInstance(type, true);
                unpackable.UnpackFromMessage(unpacker);
                return unpackable;
            }
            if (DictionaryTypes(type, out Type keyType, out Type valueType))
            {
                long count = Header(unpacker, false, type);
                object dictionary = Activator.CreateInstance(type.IsInterface ? typeof(Dictionary<,>).MakeGenericType(keyType, valueType) : type, true);
                MethodInfo add = dictionary.GetType().GetMethod("Add", new[] { keyType, valueType });
                for (long i = 0; i < count; i++)
                {
                    object key = Next(unpacker, keyType);
                    add.Invoke(dictionary, new[] { key, Next(unpacker, valueType) });
                }
                return dictionary;
            }
            if (ElementType(type, out Type elementType))
            {
                long count = Header(unpacker, true, type);
                if (type.IsArray)
                {
                    Array array = Array.CreateInstance(elementType, count);
                    for (long i = 0; i < count; i++) array.SetValue(Next(unpacker, elementType), i);
                    return array;
                }
                object collection = Activator.CreateInstance(type.IsInterface ? typeof(List<>).MakeGenericType(elementType) : type, true);
                MethodInfo add = collection.GetType().GetMethod("Add", new[] { elementType });
                for (long i = 0; i < count; i++) add.Invoke(collection, new[] { Next(unpacker, elementType) });
                return collection;
            }

            MemberInfo[] members = Members(type);
            long memberCount = Header(unpacker, true, type);
            object result = Activator.CreateInstance(type, true);
            for (long i = 0; i < memberCount; i++)
            {
                if (i >= members.Length)
                {
                    Next(unpacker, typeof(MessagePackObject));
                    continue;
                }
                MemberInfo member = members[i];
                object memberValue = Next(unpacker, MemberType(member));
                if (member is FieldInfo field) field.SetValue(result, memberValue);
                else if (((PropertyInfo)member).CanWrite) ((PropertyInfo)member).SetValue(result, memberValue, null);
            }
            return result;
        }

        private object Next(Unpacker unpacker, Type type)
        {
            if (!unpacker.Read()) throw new SerializationException($"Stream ended while unpacking {type}.");
            return OwnerContext.GetSerializer(type).UnpackFrom(unpacker);
        }

        private static long Header(Unpacker unpacker, bool array, Type type)
        {
            if (array ? !unpacker.IsArrayHeader : !unpacker.IsMapHeader)
                throw new SerializationException($"Expected {(array ? "an array" : "a map")} for {type}, found {unpacker.LastReadData}.");
            return unpacker.LastReadData.AsInt64();
        }

        private static bool DictionaryTypes(Type type, out Type keyType, out Type valueType)
        {
            Type dictionary = new[] { type }.Concat(type.GetInterfaces())
                .FirstOrDefault(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IDictionary<,>));
            keyType = dictionary?.GetGenericArguments()[0];
            valueType = dictionary?.GetGenericArguments()[1];
            return dictionary != null;
        }

        private static bool ElementType(Type type, out Type elementType)
        {
            elementType = type.IsArray ? type.GetElementType() : new[] { type }.Concat(type.GetInterfaces())
                .FirstOrDefault(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0];
            return elementType != null;
        }

        private static Type MemberType(MemberInfo member) =>
            member is FieldInfo field ? field.FieldType : ((PropertyInfo)member).PropertyType;

        /// <summary>
        /// Only DataContract with DataMember, or public read-write members, decide what is packed
        /// here. MsgPack.Cli also honours its own MessagePackMember and MessagePackIgnore
        /// attributes, which this stub never reads.
        /// </summary>
        private static MemberInfo[] Members(Type type) => _members.GetOrAdd(type, t =>
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            var members = new List<MemberInfo>();
            bool contract = t.IsDefined(typeof(DataContractAttribute), false);
            for (Type level = t; level != null && level != typeof(object); level = level.BaseType)
            {
                foreach (MemberInfo member in level.GetFields(all).Cast<MemberInfo>().Concat(level.GetProperties(all)))
                {
                    if (contract ? member.IsDefined(typeof(DataMemberAttribute), true) : IsPublicReadWrite(member))
                        members.Add(member);
                }
            }
            return members
                .OrderBy(m => m.GetCustomAttributes(typeof(DataMemberAttribute), true).Cast<DataMemberAttribute>().FirstOrDefault()?.Order ?? -1)
                .ThenBy(m => m.Name, StringComparer.Ordinal)
                .ToArray();
        });

        private static bool IsPublicReadWrite(MemberInfo member)
        {
            if (member.IsDefined(typeof(IgnoreDataMemberAttribute), true) || member.IsDefined(typeof(NonSerializedAttribute), true)) return false;
            if (member is FieldInfo field) return field.IsPublic && !field.IsInitOnly;
            var property = (PropertyInfo)member;
            return property.GetIndexParameters().Length == 0 && property.GetGetMethod() != null && property.GetSetMethod() != null;
        }
    }
}
