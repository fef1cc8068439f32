/*
 * Converts between the SPICE3 point and transform types and GlmSharp double vectors and matrices,
 * and adds three services over commands: a text dump of a command list, a comparison of two
 * commands with a numeric tolerance, and an MD5 fingerprint of a whole list. For the fingerprint,
 * Md5Hash streams every command through the private iterator ToByteArray(Command), which walks
 * each value with a CommandValueReader and hands point values to the per-type ToByteArray helpers.
 * Those helpers round floating values before taking their bytes, so tiny numeric noise does not
 * change the hash. All members are static and share no state, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using GlmSharp;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3.Utils;
using Point2D = OBNELIN.SPICE3.Utils.Point2D;
using Point3D = OBNELIN.SPICE3.Utils.Point3D;
using Point4D = OBNELIN.SPICE3.Utils.Point4D;

namespace OBNELIN.MarkerPlugin
{
    public static class SPICE3Extensions
    {
        public static Point2D ToRPoint2D(this dvec2 value) => new Point2D(value.x, value.y);

        /// <summary>
        /// Builds a GlmSharp column-major matrix from the transform. The first index of the
        /// transform runs down each column, so value[1, 0] lands in row 1 of Column0. The offset
        /// becomes the translation column, and the bottom row is fixed at 0, 0, 0, 1, which makes
        /// the result an affine matrix.
        /// </summary>
        public static dmat4 ToDmat4(this Transform3D value)
        {
            var mat = new dmat4
            {
                Column0 = new dvec4(value[0, 0], value[1, 0], value[2, 0], 0.0),
                Column1 = new dvec4(value[0, 1], value[1, 1], value[2, 1], 0.0),
                Column2 = new dvec4(value[0, 2], value[1, 2], value[2, 2], 0.0),
                Column3 = new dvec4(value.Offset[0], value.Offset[1], value.Offset[2], 1.0)
            };
            return mat;
        }

        public static Point3D ToRPoint3D(this dvec3 value) => new Point3D(value.x, value.y, value.z);

        /// <summary>
        /// Rounds each component to the given number of decimals, with midpoints going away from
        /// zero rather than to even. For example, with digits = 2, 0.125 gives 0.13 and -0.125
        /// gives -0.13.
        /// </summary>
        public static Point3D ToRPoint3D(this dvec3 value, int digits) 
            => new Point3D(Math.Round(value.x, digits, MidpointRounding.AwayFromZero), 
                Math.Round(value.y, digits, MidpointRounding.AwayFromZero), 
                Math.Round(value.z, digits, MidpointRounding.AwayFromZero));

        public static dvec3 ToDvec3(this Point3D value) => new dvec3(value.X, value.Y, value.Z);

        public static dvec4 ToDvec4(this Point4D value) => new dvec4(value.X, value.Y, value.Z, value.M);

        public static dvec2 ToDvec2(this Point2D value) => new dvec2(value.X, value.Y);

        /// <summary>
        /// The missing Z is filled with 0.0, so a 2D point maps onto the plane z = 0.
        /// </summary>
        public static dvec3 ToDvec3(this Point2D value) => new dvec3(value.X, value.Y, 0.0);

        public static void Dump(this CommandList list, string path) => Dump(list, path, Array.Empty<CommandCode>());

        /// <summary>
        /// A call with only a list and a path binds to the public two-argument overload, because
        /// that overload needs no defaults filled in. This overload is therefore reached only when
        /// an ID argument is written out.
        /// </summary>
        internal static void Dump(this CommandList list, string path, int? ID = null) 
            => Dump(list, path, Array.Empty<CommandCode>(), ID);

        public static void Dump(this CommandList list, string path, IEnumerable<CommandCode> filter) 
            => Dump(list, path, filter, null);

        /// <summary>
        /// Writes a header line and then one line per selected command, and WriteAllLines replaces
        /// any existing file at the path. An empty filter selects every command; otherwise only
        /// commands whose code is in the filter are written, in list order.
        /// </summary>
        internal static void Dump(this CommandList list, string path, IEnumerable<CommandCode> filter, int? ID = null)
        {
            // The header uses local time with milliseconds, and the ID is appended only when one
            // was given.
            var head = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}";
            if (ID != null)
                head += $", ID: {ID.Value}";
            var v = new List<string>() { head };
            // Each command's ToString text loses its first two and last two characters, so a
            // string shorter than four characters would make Substring throw.
            v.AddRange(list.Where(x => !filter.Any() || filter.Contains(x.CmdCode))
              .Select(x => { var y = x.ToString(); return y.Substring(2, y.Length - 4); }));
            var lines = v.ToArray();
            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// Returns false as soon as the command codes differ. Otherwise it reads both commands
        /// through separate readers, but only the type peeked from the left reader selects the
        /// comparison, so both commands are expected to carry the same value types. The switch runs
        /// once, so the result depends on the first value of each command.
        /// </summary>
        public static bool Equals(this Command lhs, Command rhs, double delta)
        {
            if (lhs.CmdCode != rhs.CmdCode) return false;

            var lr = new CommandValueReader();
            var rr = new CommandValueReader();
            lr.SetCommand(lhs);
            rr.SetCommand(rhs);

            switch (lr.PeekType)
            {
                // A command with no value has nothing more to compare, so matching codes alone
                // count as equal.
                case CommandValueType.Empty:
                    return true;
                case CommandValueType.Bool:
                    if (lr.AsBool != rr.AsBool) return false;
                    break;
                case CommandValueType.Byte:
                    if (lr.AsByte != rr.AsByte) return false;
                    break;
                case CommandValueType.Int16:
                    if (lr.AsInt16 != rr.AsInt16) return false;
                    break;
                case CommandValueType.UInt16:
                    if (lr.AsUInt16 != rr.AsUInt16) return false;
                    break;
                case CommandValueType.Int32:
                    if (lr.AsInt32 != rr.AsInt32) return false;
                    break;
                case CommandValueType.UInt32:
                    if (lr.AsUInt32 != rr.AsUInt32) return false;
                    break;
                case CommandValueType.Int64:
                    if (lr.AsInt64 != rr.AsInt64) return false;
                    break;
                case CommandValueType.UInt64:
                    if (lr.AsUInt64 != rr.AsUInt64) return false;
                    break;
                case CommandValueType.Double:
                    // The tolerance is inclusive: with delta = 0.5, the values 1.0 and 1.5 differ
                    // by exactly 0.5 and still count as equal.
                    if (Math.Abs(lr.AsDouble - rr.AsDouble) > delta) return false;
                    break;
                case CommandValueType.Point2D:
                    // The check is per component: the points are equal only if every absolute
                    // coordinate difference is at most delta, and one axis over the limit fails
                    // the whole comparison.
                    if (GlmSharp.dvec2.Abs(lr.AsPoint2D.ToDvec2() - rr.AsPoint2D.ToDvec2()).Any(x => x > delta)) return false;
                    break;
                case CommandValueType.Point3D:
                    if (GlmSharp.dvec3.Abs(lr.AsPoint3D.ToDvec3() - rr.AsPoint3D.ToDvec3()).Any(x => x > delta)) return false;
                    break;
                case CommandValueType.Point4D:
                    if (GlmSharp.dvec4.Abs(lr.AsPoint4D.ToDvec4() - rr.AsPoint4D.ToDvec4()).Any(x => x > delta)) return false;
                    break;
                case CommandValueType.Point2DInt:
                    // Integer points are compared exactly with their own inequality operator, and
                    // delta is ignored.
                    if (lr.AsPoint2DInt != rr.AsPoint2DInt) return false;
                    break;
                case CommandValueType.Point3DInt:
                    if (lr.AsPoint3DInt != rr.AsPoint3DInt) return false;
                    break;
                case CommandValueType.Point4DInt:
                    if (lr.AsPoint4DInt != rr.AsPoint4DInt) return false;
                    break;
                case CommandValueType.ByteArray:
                    // SequenceEqual requires the same length and the same elements in the same
                    // order, with no tolerance.
                    if (!lr.AsArray.AsByteArray.SequenceEqual(rr.AsArray.AsByteArray)) return false;
                    break;
                case CommandValueType.Point2DIntArray:
                    if (!lr.AsArray.AsPoint2DIntArray.SequenceEqual(rr.AsArray.AsPoint2DIntArray)) return false;
                    break;
                case CommandValueType.Point3DIntArray:
                    if (!lr.AsArray.AsPoint3DIntArray.SequenceEqual(rr.AsArray.AsPoint3DIntArray)) return false;
                    break;
                case CommandValueType.UInt16Array:
                    if (!lr.AsArray.AsUInt16Array.SequenceEqual(rr.AsArray.AsUInt16Array)) return false;
                    break;
                case CommandValueType.DoubleArray:
                    var arrlhs = lr.AsArray.AsDoubleArray;
                    var arrrhs = rr.AsArray.AsDoubleArray;
                    // The length is checked first so that the loop below can index both arrays
                    // safely.
                    if (arrlhs.Length != arrrhs.Length) return false;
                    for (var i = 0; i < arrlhs.Length; i++)
                        if (Math.Abs(arrlhs[i] - arrrhs[i]) > delta) return false;
                    break;
                case CommandValueType.Point2DArray:
                    var arr2dlhs = lr.AsArray.AsPoint2DArray;
                    var arr2drhs = rr.AsArray.AsPoint2DArray;
                    if (arr2dlhs.Length != arr2drhs.Length) return false;
                    for (var i = 0; i < arr2dlhs.Length; i++)
                        if (GlmSharp.dvec2.Abs(arr2dlhs[i].ToDvec2() - arr2drhs[i].ToDvec2()).Any(x => x > delta)) return false;
                    break;
                case CommandValueType.Point3DArray:
                    var arr3dlhs = lr.AsArray.AsPoint3DArray;
                    var arr3drhs = rr.AsArray.AsPoint3DArray;
                    if (arr3dlhs.Length != arr3drhs.Length) return false;
                    for (var i = 0; i < arr3dlhs.Length; i++)
                        if (GlmSharp.dvec3.Abs(arr3dlhs[i].ToDvec3() - arr3drhs[i].ToDvec3()).Any(x => x > delta)) return false;
                    break;
                case CommandValueType.CommandList:
                case CommandValueType.MailBox:
                    // Nested lists and mailboxes are not compared by content. They pass only when
                    // both readers return the same object from AsArray.
                    if (!ReferenceEquals(lr.AsArray, rr.AsArray)) return false;
                    break;
                default:
                    // Value types without a case here stop the comparison with an exception
                    // instead of returning false.
                    throw new ArgumentException("Unknown command");
            }

            return true;
        }

        /// <summary>
        /// Hashes the byte stream of all commands except PointEndCoding entries, so two lists
        /// differing only in those entries give the same hash. The order of the commands affects
        /// the result. The digest is 16 bytes; BitConverter.ToString writes it as dash-separated
        /// uppercase hex, and removing the dashes and lowercasing gives a 32-character string.
        /// </summary>
        public static string Md5Hash(this CommandList commandList)
        {
            using (var md5 = MD5.Create())
            {
                // SelectMany pulls bytes lazily from the iterator, and ToArray forces the whole
                // list to be serialized before hashing.
                var arr = commandList.Where(c => c.CmdCode != CommandCode.PointEndCoding)
                    .SelectMany(ToByteArray).ToArray();
                var hash = md5.ComputeHash(arr);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Emits the command code as one byte, followed by the bytes of each value in reader order.
        /// Values are concatenated with no length prefixes, and the code byte is the only marker
        /// between commands. BitConverter uses the machine's byte order, so the bytes depend on
        /// that order.
        /// </summary>
        private static IEnumerable<byte> ToByteArray(Command command)
        {
            yield return (byte) command.CmdCode;
            var r = new CommandValueReader(command);

            while (r.HasNext)
            {
                byte[] arr;
                switch (r.PeekType)
                {
                    case CommandValueType.Bool: arr = new[] {r.AsBool ? (byte) 1 : (byte) 0}; break;
                    case CommandValueType.Byte: arr = new[] {r.AsByte}; break;
                    case CommandValueType.Int16: arr = BitConverter.GetBytes(r.AsInt16); break;
                    case CommandValueType.UInt16: arr = BitConverter.GetBytes(r.AsUInt16); break;
                    case CommandValueType.Int32: arr = BitConverter.GetBytes(r.AsInt32); break;
                    case CommandValueType.UInt32: arr = BitConverter.GetBytes(r.AsUInt32); break;
                    case CommandValueType.Int64: arr = BitConverter.GetBytes(r.AsInt64); break;
                    case CommandValueType.UInt64: arr = BitConverter.GetBytes(r.AsUInt64); break;
                    // Plain doubles are rounded to 3 decimals before their bytes are taken, so
                    // 2.71828 and 2.7183 both contribute the bytes of 2.718.
                    case CommandValueType.Double: arr = BitConverter.GetBytes(Math.Round(r.AsDouble, 3)); break;
                    case CommandValueType.Point2D: arr = ToByteArray(r.AsPoint2D); break;
                    case CommandValueType.Point3D: arr = ToByteArray(r.AsPoint3D); break;
                    case CommandValueType.Point4D: arr = ToByteArray(r.AsPoint4D); break;
                    case CommandValueType.Point2DInt: arr = ToByteArray(r.AsPoint2DInt); break;
                    case CommandValueType.Point3DInt: arr = ToByteArray(r.AsPoint3DInt); break;
                    case CommandValueType.Point4DInt: arr = ToByteArray(r.AsPoint4DInt); break;
                    // The byte array is passed through unchanged, as the raw bytes of the value.
                    case CommandValueType.ByteArray: arr = r.AsArray.AsByteArray; break;
                    case CommandValueType.UInt16Array: arr = r.AsArray.AsUInt16Array.SelectMany(BitConverter.GetBytes).ToArray(); break;
                    // Each element is rounded to 3 decimals like a single double, and the 8-byte
                    // results are concatenated in array order.
                    case CommandValueType.DoubleArray: arr = r.AsArray.AsDoubleArray.SelectMany(d => BitConverter.GetBytes(Math.Round(d, 3))).ToArray(); break;
                    case CommandValueType.Point2DArray: arr = r.AsArray.AsPoint2DArray.SelectMany(ToByteArray).ToArray(); break;
                    case CommandValueType.Point3DArray: arr = r.AsArray.AsPoint3DArray.SelectMany(ToByteArray).ToArray(); break;
                    case CommandValueType.Point2DIntArray: arr = r.AsArray.AsPoint2DIntArray.SelectMany(ToByteArray).ToArray(); break;
                    case CommandValueType.Point3DIntArray: arr = r.AsArray.AsPoint3DIntArray.SelectMany(ToByteArray).ToArray(); break;
                    // Any other value type, including nested command lists and mailboxes, makes
                    // hashing throw.
                    default: throw new ArgumentOutOfRangeException();
                }

                foreach (var b in arr)
                    yield return b;
            }
        }

        /// <summary>
        /// Produces 16 bytes: X then Y, each rounded to 2 decimals and written as an 8-byte double.
        /// This is coarser than the 3 decimals used for plain doubles. The j counter tracks where
        /// the next component is written in the combined buffer.
        /// </summary>
        internal static byte[] ToByteArray(Point2D value)
        {
            var arr0 = BitConverter.GetBytes(Math.Round(value.X, 2));
            var arr1 = BitConverter.GetBytes(Math.Round(value.Y, 2));
            var j = 0;
            var arr = new byte[arr0.Length + arr1.Length];
            var a0 = new ReadOnlySpan<byte>(arr0);
            a0.CopyTo(new Span<byte>(arr).Slice(j, a0.Length));
            j += a0.Length;
            var a1 = new ReadOnlySpan<byte>(arr1);
            a1.CopyTo(new Span<byte>(arr).Slice(j, a1.Length));
            j += a1.Length;
            return arr;
        }

        /// <summary>
        /// Same layout as the 2D form with Z appended, giving 24 bytes. For example, X = 1.234 is
        /// written as the bytes of 1.23.
        /// </summary>
        internal static byte[] ToByteArray(Point3D value)
        {
            var arr0 = BitConverter.GetBytes(Math.Round(value.X, 2));
            var arr1 = BitConverter.GetBytes(Math.Round(value.Y, 2));
            var arr2 = BitConverter.GetBytes(Math.Round(value.Z, 2));
            var j = 0;
            var arr = new byte[arr0.Length + arr1.Length + arr2.Length];
            var a0 = new ReadOnlySpan<byte>(arr0);
            a0.CopyTo(new Span<byte>(arr).Slice(j, a0.Length));
            j += a0.Length;
            var a1 = new ReadOnlySpan<byte>(arr1);
            a1.CopyTo(new Span<byte>(arr).Slice(j, a1.Length));
            j += a1.Length;
            var a2 = new ReadOnlySpan<byte>(arr2);
            a2.CopyTo(new Span<byte>(arr).Slice(j, a2.Length));
            j += a2.Length;
            return arr;
        }

        /// <summary>
        /// Gives the same bytes as the span-based helpers, built with a list instead: X, Y, Z and
        /// M, each rounded to 2 decimals, 32 bytes in all.
        /// </summary>
        internal static byte[] ToByteArray(Point4D value)
        {
            var arr = new List<byte>();
            arr.AddRange(BitConverter.GetBytes(Math.Round(value.X, 2)));
            arr.AddRange(BitConverter.GetBytes(Math.Round(value.Y, 2)));
            arr.AddRange(BitConverter.GetBytes(Math.Round(value.Z, 2)));
            arr.AddRange(BitConverter.GetBytes(Math.Round(value.M, 2)));
            return arr.ToArray();
        }

        /// <summary>
        /// Integer coordinates are written without rounding, X first and then Y. Their width is
        /// whatever BitConverter.GetBytes produces for the coordinate type.
        /// </summary>
        internal static byte[] ToByteArray(Point2DInt value)
        {
            var arr0 = BitConverter.GetBytes(value.X);
            var arr1 = BitConverter.GetBytes(value.Y);
            var j = 0;
            var arr = new byte[arr0.Length + arr1.Length];
            var a0 = new ReadOnlySpan<byte>(arr0);
            a0.CopyTo(new Span<byte>(arr).Slice(j, a0.Length));
            j += a0.Length;
            var a1 = new ReadOnlySpan<byte>(arr1);
            a1.CopyTo(new Span<byte>(arr).Slice(j, a1.Length));
            j += a1.Length;
            return arr;
        }

        /// <summary>
        /// Same layout as the 2D integer form with Z appended after Y.
        /// </summary>
        internal static byte[] ToByteArray(Point3DInt value)
        {
            var arr0 = BitConverter.GetBytes(value.X);
            var arr1 = BitConverter.GetBytes(value.Y);
            var arr2 = BitConverter.GetBytes(value.Z);
            var j = 0;
            var arr = new byte[arr0.Length + arr1.Length + arr2.Length];
            var a0 = new ReadOnlySpan<byte>(arr0);
            a0.CopyTo(new Span<byte>(arr).Slice(j, a0.Length));
            j += a0.Length;
            var a1 = new ReadOnlySpan<byte>(arr1);
            a1.CopyTo(new Span<byte>(arr).Slice(j, a1.Length));
            j += a1.Length;
            var a2 = new ReadOnlySpan<byte>(arr2);
            a2.CopyTo(new Span<byte>(arr).Slice(j, a2.Length));
            j += a2.Length;
            return arr;
        }

        /// <summary>
        /// Writes X, Y, Z and M in that order, unrounded, through a list.
        /// </summary>
        internal static byte[] ToByteArray(Point4DInt value)
        {
            var arr = new List<byte>();
            arr.AddRange(BitConverter.GetBytes(value.X));
            arr.AddRange(BitConverter.GetBytes(value.Y));
            arr.AddRange(BitConverter.GetBytes(value.Z));
            arr.AddRange(BitConverter.GetBytes(value.M));
            return arr.ToArray();
        }
    }

}
