/*
 * Registers every custom MsgPack serializer in a fresh context and checks each one against its
 * type. The types are found by reflection as the type argument of each class's closed generic base
 * type, keeping only those the context has a serializer for, and exactly 42 are expected. Each
 * type is built, filled by reflection with values counted from a seed, packed, unpacked and packed
 * again, and the two byte arrays must match. An instance filled from another seed must pack
 * differently.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MsgPack;
using MsgPack.Serialization;
using Xunit;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization.Tests
{
    public class SerializerRegistrationTests
    {
        [Fact]
        public void EveryRegisteredSerializer_RoundTripsItsType()
        {
            var context = new SerializationContext(PackerCompatibilityOptions.None);
            SerializerRegistration.RegisterAll(context, null);
            // Get is called for each candidate; types without a serializer give null and are
            // dropped.
            Type[] types = typeof(SerializerRegistration).Assembly.GetTypes()
                .Select(t => t.BaseType)
                .Where(b => b != null && b.IsGenericType && !b.ContainsGenericParameters)
                .Select(b => b.GetGenericArguments()[0])
                .Where(t => Get(context, t) != null)
                .Distinct().ToArray();
            // The message lists the names found, so a changed count shows which type came or went.
            Assert.True(types.Length == 42, string.Join(", ", types.Select(t => t.Name)));

            foreach (Type type in types)
            {
                // Font and IOPinMapping get hand-built values; every other type needs a public
                // parameterless constructor.
                Func<object> create = () => type == typeof(Font) ? NewFont()
                    : type == typeof(IOPinMapping) ? new IOPinMapping { Functions = new[] { "a", "b", "c", "d" } } : Activator.CreateInstance(type);
                object value = Fill(create(), 1, 3, out _);
                byte[] packed = Pack(context, type, value);
                // The numbered trace buffer serializers only pack; TraceBufferConfig reads their part.
                if (type.Name.StartsWith("TraceBufferConfig") && type != typeof(TraceBufferConfig)) continue;
                // Reader has already read the first item, so the unpacker stands on the value that
                // UnpackFrom reads.
                object back = Get(context, type).UnpackFrom(Reader(packed));
                Assert.True(packed.SequenceEqual(Pack(context, type, back)), type.Name + " changed in a round trip");
                if (type != typeof(Font) && type != typeof(TimeZone))
                    Assert.False(packed.SequenceEqual(Pack(context, type, Fill(create(), 2, 3, out _))), type.Name + " sent none of the values set");
            }
        }

        private static Font NewFont()
        {
            var font = new Font(3);
            var command = new Command(CommandCode.SLEEP);
            command.Add(7);
            font.AddChar('A', new List<Command> { command });
            return font;
        }

        private static MessagePackSerializer Get(SerializationContext context, Type type) =>
            (MessagePackSerializer)typeof(SerializerRepository).GetMethod("Get").MakeGenericMethod(type).Invoke(context.Serializers, new object[] { context });

        private static byte[] Pack(SerializationContext context, Type type, object value)
        {
            var stream = new MemoryStream();
            Get(context, type).PackTo(Packer.Create(stream), value);
            return stream.ToArray();
        }

        private static Unpacker Reader(byte[] packed)
        {
            Unpacker unpacker = Unpacker.Create(new MemoryStream(packed));
            unpacker.Read();
            return unpacker;
        }

        private static object New(Type type)
        {
            if (!type.IsArray)
                return type.Namespace != null && type.Namespace.StartsWith("OBNELIN") && type.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(type) : null;
            Array array = Array.CreateInstance(type.GetElementType(), 2);
            // Arrays get two elements, each created the same way or, when that gives null, by
            // Activator with the element type.
            for (int i = 0; i < array.Length; i++) array.SetValue(New(type.GetElementType()) ?? Activator.CreateInstance(type.GetElementType()), i);
            return array;
        }

        private static object Fill(object target, int seed, int depth, out int next)
        {
            next = Fill(target, seed, depth);
            return target;
        }

        /// <summary>Sets each settable member to a value of its own (numbers count up from seed), members' members too.</summary>
        private static int Fill(object target, int seed, int depth)
        {
            // The test's depth of 3 reaches the target, its members and their members. At 0, or on
            // null, the seed comes back unchanged.
            if (target == null || depth == 0) return seed;
            if (target is IDictionary dictionary)
            {
                Type[] keyAndValue = target.GetType().GetGenericArguments();
                // An empty dictionary keyed by an enum gets one entry under the enum's last value,
                // so its value type is filled and packed too.
                if (dictionary.Count == 0 && keyAndValue[0].IsEnum)
                    dictionary.Add(Enum.GetValues(keyAndValue[0]).Cast<object>().Last(), Activator.CreateInstance(keyAndValue[1]));
                foreach (object item in dictionary.Values) seed = Fill(item, seed, depth - 1);
                return seed;
            }
            if (target is IEnumerable items && !(target is string))
            {
                foreach (object item in items) seed = Fill(item, seed, depth - 1);
                return seed;
            }
            const BindingFlags members = BindingFlags.Public | BindingFlags.Instance;
            // Indexers and write-only properties are skipped, as are readonly fields.
            foreach (MemberInfo member in target.GetType().GetProperties(members).Where(p => p.GetIndexParameters().Length == 0 && p.GetGetMethod() != null)
                .Concat<MemberInfo>(target.GetType().GetFields(members).Where(f => !f.IsInitOnly)))
            {
                var property = member as PropertyInfo;
                var field = member as FieldInfo;
                Type t = property?.PropertyType ?? field.FieldType;
                try
                {
                    object current = property != null ? property.GetValue(target) : field.GetValue(target);
                    // Numbers cycle through 1 to 3, so seed 4 gives 4 % 3 + 1 = 2. Doubles get
                    // seed + 0.25, bools are true on even seeds, and enums get their last value;
                    // every other type gives null here.
                    object value = t == typeof(double) ? seed + 0.25 : t == typeof(int) || t == typeof(uint) || t == typeof(ushort) ? Convert.ChangeType(seed % 3 + 1, t)
                        : t == typeof(bool) ? seed % 2 == 0 : t.IsEnum ? Enum.GetValues(t).Cast<object>().Last() : null;
                    // The seed rises once per member, so starting at seed 1, an int, a bool and a
                    // double get 2, true and 3.25.
                    seed++;
                    // A null member gets a new instance and a struct gets a filled copy; both are
                    // then written back. The seed continues from where the recursion stopped.
                    if (value == null && (current == null || t.IsValueType) && (value = current ?? New(t)) != null) value = Fill(value, seed, depth - 1, out seed);
                    // A non-null reference member is filled in place and is not reassigned.
                    if (value == null) seed = Fill(current, seed, depth - 1);
                    else if (field != null) field.SetValue(target, value);
                    else if (property.GetSetMethod() != null) property.SetValue(target, value);
                }
                catch (TargetInvocationException)
                {
                    // A member that refuses the value keeps its default.
                }
            }
            return seed;
        }
    }
}
