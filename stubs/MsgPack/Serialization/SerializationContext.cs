// Stand-in for MsgPack.Cli's SerializationContext: holds the serializers of one side of a
// connection, registered ones and those built by reflection on first use.
// Defaults follow what the parts set explicitly (enums by value, DateTime native), so both ends
// agree even where a part keeps the defaults.
using System;
using System.Collections.Generic;
using MsgPack;

namespace MsgPack.Serialization
{
    public enum EnumSerializationMethod
    {
        ByName,
        ByUnderlyingValue,
    }

    public enum DateTimeConversionMethod
    {
        /// <summary>DateTime.ToBinary() as a 64-bit integer (keeps the Kind).</summary>
        Native,
        /// <summary>Milliseconds since 1970-01-01 UTC.</summary>
        UnixEpoc,
    }

    public sealed class EnumSerializationOptions
    {
        public EnumSerializationMethod SerializationMethod { get; set; } = EnumSerializationMethod.ByUnderlyingValue;
    }

    public sealed class SerializationContext
    {
        private static SerializationContext _default = new SerializationContext();

        public static SerializationContext Default
        {
            get { return _default; }
            set { _default = value ?? throw new ArgumentNullException(nameof(value)); }
        }

        public SerializationContext()
            : this(PackerCompatibilityOptions.None)
        {
        }

        public SerializationContext(PackerCompatibilityOptions packerCompatibilityOptions)
        {
            PackerCompatibilityOptions = packerCompatibilityOptions;
            Serializers = new SerializerRepository();
        }

        internal PackerCompatibilityOptions PackerCompatibilityOptions { get; }

        public SerializerRepository Serializers { get; }

        public EnumSerializationOptions EnumSerializationOptions { get; } = new EnumSerializationOptions();

        public DateTimeConversionMethod DefaultDateTimeConversionMethod { get; set; } = DateTimeConversionMethod.Native;

        public MessagePackSerializer<T> GetSerializer<T>() => (MessagePackSerializer<T>)GetSerializer(typeof(T));

        public MessagePackSerializer GetSerializer(Type targetType) =>
            Serializers.GetOrAdd(targetType, () => (MessagePackSerializer)Activator.CreateInstance(
                typeof(ReflectionSerializer<>).MakeGenericType(targetType), this));
    }

    public sealed class SerializerRepository
    {
        private readonly Dictionary<Type, MessagePackSerializer> _serializers = new Dictionary<Type, MessagePackSerializer>();

        /// <summary>False when the type already has a serializer (registered or built before).</summary>
        public bool Register<T>(MessagePackSerializer<T> serializer)
        {
            lock (_serializers)
            {
                if (_serializers.ContainsKey(typeof(T))) return false;
                _serializers.Add(typeof(T), serializer);
                return true;
            }
        }

        /// <summary>The serializer registered for T, or null.</summary>
        public MessagePackSerializer<T> Get<T>(SerializationContext context)
        {
            lock (_serializers)
            {
                _serializers.TryGetValue(typeof(T), out MessagePackSerializer serializer);
                return (MessagePackSerializer<T>)serializer;
            }
        }

        internal MessagePackSerializer GetOrAdd(Type type, Func<MessagePackSerializer> create)
        {
            lock (_serializers)
            {
                if (!_serializers.TryGetValue(type, out MessagePackSerializer serializer))
                {
                    serializer = create();
                    _serializers.Add(type, serializer);
                }
                return serializer;
            }
        }
    }
}
