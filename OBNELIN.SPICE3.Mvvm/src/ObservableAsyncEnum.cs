/*
 * An observable enum value whose current value lives in an int or long backing field, so it can be
 * swapped atomically with Interlocked.Exchange, which has no overload for a generic enum. The
 * underlying type is detected once per enum type. ExchangeValue widens the enum into the backing
 * field and Current narrows it back. Each write also goes through the base TrySet, which keeps the
 * base field in step and raises the change notifications.
 */
using System;
using System.Threading;
#nullable enable

namespace OBNELIN.SPICE3.Mvvm
{
    /// <summary>
    /// Property mutable class. Supports INotifyPropertyChanged, Dispatcher, Async.
    /// Most cases, it supports ViewModelBase
    /// </summary>
    public class ObservableAsyncEnum<T> : ObservableAsyncValue<T> where T : Enum
    {
        #region member

        public override T Current
        {
            get
            {
                if (IsUnderlyingInt)
                    return FromInt(this._CurrentInt);

                else if (IsUnderlyingUint)
                    return FromUint(this._CurrentInt);

                else if (IsUnderlyingLong)
                    return FromLong(this._CurrentLong);

                else if (IsUnderlyingUlong)
                    return FromUlong(this._CurrentLong);

                else if (IsUnderlyingShort)
                    return FromShort(this._CurrentInt);

                else if (IsUnderlyingUshort)
                    return FromUshort(this._CurrentInt);

                else if (IsUnderlyingSbyte)
                    return FromSbyte(this._CurrentInt);

                else if (IsUnderlyingByte)
                    return FromByte(this._CurrentInt);

                else
                    return ThrowInvalidUnderlyingType();
            }
            set => this.Exchange(value);
        }

        /// <summary>
        /// Computed once for each closed enum type; for an enum declared in C#, exactly one of the
        /// flags below is true.
        /// </summary>
        public static Type UnderlyingType { get; } = Enum.GetUnderlyingType(typeof(T));

        private static bool IsUnderlyingSbyte { get; } = UnderlyingType == typeof(sbyte);
        private static bool IsUnderlyingByte { get; } = UnderlyingType == typeof(byte);
        private static bool IsUnderlyingShort { get; } = UnderlyingType == typeof(short);
        private static bool IsUnderlyingUshort { get; } = UnderlyingType == typeof(ushort);
        private static bool IsUnderlyingInt { get; } = UnderlyingType == typeof(int);
        private static bool IsUnderlyingUint { get; } = UnderlyingType == typeof(uint);
        private static bool IsUnderlyingLong { get; } = UnderlyingType == typeof(long);
        private static bool IsUnderlyingUlong { get; } = UnderlyingType == typeof(ulong);


        /// <summary>
        /// Holds the 8, 16 and 32-bit underlying types, while _CurrentLong holds the 64-bit ones.
        /// Both start at zero, so the parameterless constructor reports the value 0 whether or not
        /// the enum defines such a member.
        /// </summary>
        private int _CurrentInt = default!;
        private long _CurrentLong = default!;
        #endregion

        #region init

        public ObservableAsyncEnum()
        { }

        /// <summary>
        /// Seeds the base field through the base constructor and the backing field here, without
        /// raising notifications.
        /// </summary>
        public ObservableAsyncEnum(T initial) : base(initial)
        {
            this.ExchangeValue(initial);
        }
        #endregion

        #region methods

        public override bool TrySet(T value)
        {
            // The swap happens before the comparison, so the new value is stored either way. An
            // equal previous value means nothing changed, and no notification is raised.
            if (ExchangeValue(value).Equals(value))
                return false;

            base.TrySet(value); // raise value changed
            return true;
        }

        /// <summary>
        /// Unlike TrySet, this always forwards to the base TrySet, which notifies only when the
        /// base field differs, and returns the previous value.
        /// </summary>
        public T Exchange(T value)
        {
            var prev = ExchangeValue(value);
            base.TrySet(value);
            return prev;
        }

        private T FromInt(int value) => (T)Enum.ToObject(typeof(T), value);

        private T FromUint(uint value) => (T)Enum.ToObject(typeof(T), value);
        private T FromUint(int value) => FromUint((uint)value);

        private T FromLong(long value) => (T)Enum.ToObject(typeof(T), value);

        private T FromUlong(ulong value) => (T)Enum.ToObject(typeof(T), value);
        private T FromUlong(long value) => FromUlong((ulong)value);

        private T FromShort(short value) => (T)Enum.ToObject(typeof(T), value);
        private T FromShort(int value) => FromShort((short)value);

        private T FromUshort(ushort value) => (T)Enum.ToObject(typeof(T), value);
        private T FromUshort(int value) => FromUshort((ushort)value);


        private T FromSbyte(sbyte value) => (T)Enum.ToObject(typeof(T), value);
        private T FromSbyte(int value) => FromSbyte((sbyte)value);

        private T FromByte(byte value) => (T)Enum.ToObject(typeof(T), value);
        private T FromByte(int value) => FromByte((byte)value);

        private T ExchangeValue(T value)
        {
            if (IsUnderlyingInt)
            {
                var next = Convert.ToInt32(value);
                var prev = Interlocked.Exchange(ref this._CurrentInt, next);
                return FromInt(prev);

            }
            else if (IsUnderlyingUint)
            {
                // Unsigned values are stored bit for bit in the signed field: 4294967295 becomes
                // -1 here, and FromUint casts it back to 4294967295.
                var next = (int)Convert.ToUInt32(value); // casting value to int1
                var prev = Interlocked.Exchange(ref this._CurrentInt, next); // swap and return prev
                return FromUint(prev);  // convert int1 to enum
            }
            else if (IsUnderlyingLong)
            {
                var next = Convert.ToInt64(value);
                var prev = Interlocked.Exchange(ref this._CurrentLong, next);
                return FromLong(prev);

            }
            else if (IsUnderlyingUlong)
            {
                // The same reinterpretation for 64 bits: values above long.MaxValue are stored as
                // negative longs and FromUlong restores them.
                var next = (long)Convert.ToUInt64(value);
                var prev = Interlocked.Exchange(ref this._CurrentLong, next);
                return FromUlong(prev);
            }
            else if (IsUnderlyingShort || IsUnderlyingUshort || IsUnderlyingSbyte || IsUnderlyingByte)
            {
                // The smaller types all fit in an int, so they are widened, and Enum.ToObject
                // converts the stored int back to T.
                var next = Convert.ToInt32(value);
                var prev = Interlocked.Exchange(ref this._CurrentInt, next);
                return (T)Enum.ToObject(typeof(T), prev);
            }
            return ThrowInvalidUnderlyingType();
        }
        #endregion

        #region throw
        /// <summary>
        /// Declared to return T only so it can stand in expression positions; it always throws.
        /// </summary>
        private T ThrowInvalidUnderlyingType() => throw new InvalidCastException($"{typeof(T)}'s underlying type ({UnderlyingType}) is not supported");
        #endregion
    }
}
