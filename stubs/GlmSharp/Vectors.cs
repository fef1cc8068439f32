// Stand-in for the GlmSharp package (not served by the registry): the vector types the
// project calls, with real component-wise maths. Generated once by a small script; edited by hand since.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace GlmSharp
{
    /// <summary>Vector of 2 double components (x, y).</summary>
    [Serializable]
    public struct dvec2 : IReadOnlyList<double>, IEquatable<dvec2>
    {
        public double x;
        public double y;

        public dvec2(double x, double y) { this.x = x; this.y = y; }
        public dvec2(double v) { x = v; y = v; }
        public dvec2(dvec3 v) { x = v.x; y = v.y; }
        public dvec2(dvec4 v) { x = v.x; y = v.y; }
        public dvec2(dvec2 v) { x = v.x; y = v.y; }
        public dvec2(IEnumerable<double> v) : this(v.ToArray()) { }
        public dvec2(double[] v) { x = v.Length > 0 ? v[0] : default(double); y = v.Length > 1 ? v[1] : default(double); }

        public double this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public int Count => 2;
        public double[] Values => new[] { x, y };
        public double[] ToArray() => Values;
        public IEnumerator<double> GetEnumerator() { yield return x; yield return y; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public dvec2 xy { get => new dvec2(x, y); set { x = value.x; y = value.y; } }
        public dvec2 rg { get => new dvec2(x, y); set { x = value.x; y = value.y; } }
        public double LengthSqr => x * x + y * y;
        public double Length => (double)Math.Sqrt(x * x + y * y);
        public double Norm2 => Length;
        public dvec2 Normalized => this / Length;
        /// <summary>Angle to the x axis in radians.</summary>
        public double Angle => Math.Atan2(y, x);
        /// <summary>Rotated counter-clockwise by the angle in radians.</summary>
        public dvec2 Rotated(double angleInRad) { var c = Math.Cos(angleInRad); var s = Math.Sin(angleInRad); return new dvec2(c * x - s * y, s * x + c * y); }

        public static dvec2 Zero => new dvec2(0);
        public static dvec2 Ones => new dvec2(1);
        public static dvec2 UnitX => new dvec2(1, 0);
        public static dvec2 UnitY => new dvec2(0, 1);
        public static dvec2 NaN => new dvec2(double.NaN);
        public static dvec2 MinValue => new dvec2(double.MinValue);
        public static dvec2 MaxValue => new dvec2(double.MaxValue);
        public static double Dot(dvec2 a, dvec2 b) => a.x * b.x + a.y * b.y;
        public static double Distance(dvec2 a, dvec2 b) => (a - b).Length;
        public static double DistanceSqr(dvec2 a, dvec2 b) => (a - b).LengthSqr;
        /// <summary>z component of the 3D cross product.</summary>
        public static double Cross(dvec2 a, dvec2 b) => a.x * b.y - a.y * b.x;
        public static dvec2 Min(dvec2 a, dvec2 b) => new dvec2(Math.Min(a.x, b.x), Math.Min(a.y, b.y));
        public static dvec2 Max(dvec2 a, dvec2 b) => new dvec2(Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        public static dvec2 Abs(dvec2 v) => new dvec2(Math.Abs(v.x), Math.Abs(v.y));
        public static bvec2 LesserThanEqual(dvec2 a, dvec2 b) => new bvec2(a.x <= b.x, a.y <= b.y);
        public static dvec2 Round(dvec2 v) => new dvec2((double)Math.Round(v.x), (double)Math.Round(v.y));
        /// <summary>True when every component differs by at most eps.</summary>
        public static bool ApproxEqual(dvec2 a, dvec2 b, double eps = 0.1f) => Math.Abs(a.x - b.x) <= eps && Math.Abs(a.y - b.y) <= eps;

        public static dvec2 operator +(dvec2 a, dvec2 b) => new dvec2(a.x + b.x, a.y + b.y);
        public static dvec2 operator +(dvec2 a, double s) => new dvec2(a.x + s, a.y + s);
        public static dvec2 operator +(double s, dvec2 a) => new dvec2(s + a.x, s + a.y);
        public static dvec2 operator -(dvec2 a, dvec2 b) => new dvec2(a.x - b.x, a.y - b.y);
        public static dvec2 operator -(dvec2 a, double s) => new dvec2(a.x - s, a.y - s);
        public static dvec2 operator -(double s, dvec2 a) => new dvec2(s - a.x, s - a.y);
        public static dvec2 operator *(dvec2 a, dvec2 b) => new dvec2(a.x * b.x, a.y * b.y);
        public static dvec2 operator *(dvec2 a, double s) => new dvec2(a.x * s, a.y * s);
        public static dvec2 operator *(double s, dvec2 a) => new dvec2(s * a.x, s * a.y);
        public static dvec2 operator /(dvec2 a, dvec2 b) => new dvec2(a.x / b.x, a.y / b.y);
        public static dvec2 operator /(dvec2 a, double s) => new dvec2(a.x / s, a.y / s);
        public static dvec2 operator /(double s, dvec2 a) => new dvec2(s / a.x, s / a.y);
        public static dvec2 operator %(dvec2 a, dvec2 b) => new dvec2(a.x % b.x, a.y % b.y);
        public static dvec2 operator %(dvec2 a, double s) => new dvec2(a.x % s, a.y % s);
        public static dvec2 operator %(double s, dvec2 a) => new dvec2(s % a.x, s % a.y);
        public static dvec2 operator -(dvec2 a) => new dvec2(-a.x, -a.y);
        public static dvec2 operator +(dvec2 a) => a;
        public static bool operator ==(dvec2 a, dvec2 b) => a.Equals(b);
        public static bool operator !=(dvec2 a, dvec2 b) => !a.Equals(b);
        public static bvec2 operator >=(dvec2 a, dvec2 b) => new bvec2(a.x >= b.x, a.y >= b.y);
        public static bvec2 operator <=(dvec2 a, dvec2 b) => new bvec2(a.x <= b.x, a.y <= b.y);
        public static explicit operator ivec2(dvec2 v) => new ivec2((int)v.x, (int)v.y);
        public static explicit operator lvec2(dvec2 v) => new lvec2((long)v.x, (long)v.y);
        public static explicit operator vec2(dvec2 v) => new vec2((float)v.x, (float)v.y);
        public bool Equals(dvec2 o) => x.Equals(o.x) && y.Equals(o.y);
        public override bool Equals(object obj) => obj is dvec2 o && Equals(o);
        public override int GetHashCode() { unchecked { int h = 17; h = h * 397 ^ x.GetHashCode(); h = h * 397 ^ y.GetHashCode(); return h; } }
        public override string ToString() => ToString(", ");
        public string ToString(string sep) => string.Join(sep, Values);
        public string ToString(string sep, string format) => string.Join(sep, Array.ConvertAll(Values, v => v.ToString(format)));
        public string ToString(string sep, IFormatProvider provider) => string.Join(sep, Array.ConvertAll(Values, v => v.ToString(provider)));
    }

    /// <summary>Vector of 3 double components (x, y, z).</summary>
    [Serializable]
    public struct dvec3 : IReadOnlyList<double>, IEquatable<dvec3>
    {
        public double x;
        public double y;
        public double z;

        public dvec3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public dvec3(double v) { x = v; y = v; z = v; }
        public dvec3(dvec2 v, double z) { x = v.x; y = v.y; this.z = z; }
        public dvec3(dvec2 v) { x = v.x; y = v.y; z = 0; }
        public dvec3(dvec4 v) { x = v.x; y = v.y; z = v.z; }
        public dvec3(dvec3 v) { x = v.x; y = v.y; z = v.z; }
        public dvec3(IEnumerable<double> v) : this(v.ToArray()) { }
        public dvec3(double[] v) { x = v.Length > 0 ? v[0] : default(double); y = v.Length > 1 ? v[1] : default(double); z = v.Length > 2 ? v[2] : default(double); }

        public double this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public int Count => 3;
        public double[] Values => new[] { x, y, z };
        public double[] ToArray() => Values;
        public IEnumerator<double> GetEnumerator() { yield return x; yield return y; yield return z; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public dvec2 xy { get => new dvec2(x, y); set { x = value.x; y = value.y; } }
        public dvec2 xz { get => new dvec2(x, z); set { x = value.x; z = value.y; } }
        public dvec3 xyz { get => new dvec3(x, y, z); set { x = value.x; y = value.y; z = value.z; } }
        public dvec2 rg { get => new dvec2(x, y); set { x = value.x; y = value.y; } }
        public double LengthSqr => x * x + y * y + z * z;
        public double Length => (double)Math.Sqrt(x * x + y * y + z * z);
        public double Norm2 => Length;
        public dvec3 Normalized => this / Length;

        public static dvec3 Zero => new dvec3(0);
        public static dvec3 Ones => new dvec3(1);
        public static dvec3 UnitX => new dvec3(1, 0, 0);
        public static dvec3 UnitY => new dvec3(0, 1, 0);
        public static dvec3 UnitZ => new dvec3(0, 0, 1);
        public static dvec3 NaN => new dvec3(double.NaN);
        public static dvec3 MinValue => new dvec3(double.MinValue);
        public static dvec3 MaxValue => new dvec3(double.MaxValue);
        public static double Dot(dvec3 a, dvec3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static double Distance(dvec3 a, dvec3 b) => (a - b).Length;
        public static double DistanceSqr(dvec3 a, dvec3 b) => (a - b).LengthSqr;
        public static dvec3 Cross(dvec3 a, dvec3 b) => new dvec3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static dvec3 Min(dvec3 a, dvec3 b) => new dvec3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static dvec3 Max(dvec3 a, dvec3 b) => new dvec3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static dvec3 Abs(dvec3 v) => new dvec3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        public static bvec3 LesserThanEqual(dvec3 a, dvec3 b) => new bvec3(a.x <= b.x, a.y <= b.y, a.z <= b.z);
        public static dvec3 Round(dvec3 v) => new dvec3((double)Math.Round(v.x), (double)Math.Round(v.y), (double)Math.Round(v.z));
        /// <summary>True when every component differs by at most eps.</summary>
        public static bool ApproxEqual(dvec3 a, dvec3 b, double eps = 0.1f) => Math.Abs(a.x - b.x) <= eps && Math.Abs(a.y - b.y) <= eps && Math.Abs(a.z - b.z) <= eps;

        public static dvec3 operator +(dvec3 a, dvec3 b) => new dvec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static dvec3 operator +(dvec3 a, double s) => new dvec3(a.x + s, a.y + s, a.z + s);
        public static dvec3 operator +(double s, dvec3 a) => new dvec3(s + a.x, s + a.y, s + a.z);
        public static dvec3 operator -(dvec3 a, dvec3 b) => new dvec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static dvec3 operator -(dvec3 a, double s) => new dvec3(a.x - s, a.y - s, a.z - s);
        public static dvec3 operator -(double s, dvec3 a) => new dvec3(s - a.x, s - a.y, s - a.z);
        public static dvec3 operator *(dvec3 a, dvec3 b) => new dvec3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static dvec3 operator *(dvec3 a, double s) => new dvec3(a.x * s, a.y * s, a.z * s);
        public static dvec3 operator *(double s, dvec3 a) => new dvec3(s * a.x, s * a.y, s * a.z);
        public static dvec3 operator /(dvec3 a, dvec3 b) => new dvec3(a.x / b.x, a.y / b.y, a.z / b.z);
        public static dvec3 operator /(dvec3 a, double s) => new dvec3(a.x / s, a.y / s, a.z / s);
        public static dvec3 operator /(double s, dvec3 a) => new dvec3(s / a.x, s / a.y, s / a.z);
        public static dvec3 operator %(dvec3 a, dvec3 b) => new dvec3(a.x % b.x, a.y % b.y, a.z % b.z);
        public static dvec3 operator %(dvec3 a, double s) => new dvec3(a.x % s, a.y % s, a.z % s);
        public static dvec3 operator %(double s, dvec3 a) => new dvec3(s % a.x, s % a.y, s % a.z);
        public static dvec3 operator -(dvec3 a) => new dvec3(-a.x, -a.y, -a.z);
        public static dvec3 operator +(dvec3 a) => a;
        public static bool operator ==(dvec3 a, dvec3 b) => a.Equals(b);
        public static bool operator !=(dvec3 a, dvec3 b) => !a.Equals(b);
        public static bvec3 operator >=(dvec3 a, dvec3 b) => new bvec3(a.x >= b.x, a.y >= b.y, a.z >= b.z);
        public static bvec3 operator <=(dvec3 a, dvec3 b) => new bvec3(a.x <= b.x, a.y <= b.y, a.z <= b.z);
        public static explicit operator dvec2(dvec3 v) => new dvec2(v.x, v.y);
        public static explicit operator ivec3(dvec3 v) => new ivec3((int)v.x, (int)v.y, (int)v.z);
        public bool Equals(dvec3 o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z);
        public override bool Equals(object obj) => obj is dvec3 o && Equals(o);
        public override int GetHashCode() { unchecked { int h = 17; h = h * 397 ^ x.GetHashCode(); h = h * 397 ^ y.GetHashCode(); h = h * 397 ^ z.GetHashCode(); return h; } }
        public override string ToString() => ToString(", ");
        public string ToString(string sep) => string.Join(sep, Values);
        public string ToString(string sep, string format) => string.Join(sep, Array.ConvertAll(Values, v => v.ToString(format)));
        public string ToString(string sep, IFormatProvider provider) => string.Join(sep, Array.ConvertAll(Values, v => v.ToString(provider)));
        public string ToString(string sep, string format, IFormatProvider provider) => string.Join(sep, Array.ConvertAll(Values, v => v.ToString(format, provider)));
    }

    /// <summary>Vector of 4 double components (x, y, z, w).</summary>
    [Serializable]
    public struct dvec4 : IReadOnlyList<double>, IEquatable<dvec4>
    {
        public double x;
        public double y;
        public double z;
        public double w;

        public dvec4(double x, double y, double z, double w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public dvec4(double v) { x = v; y = v; z = v; w = v; }
        public dvec4(dvec2 v, double z, double w) { x = v.x; y = v.y; this.z = z; this.w = w; }
        public dvec4(dvec2 v) { x = v.x; y = v.y; z = 0; w = 0; }
        public dvec4(dvec2 v, double z) { x = v.x; y = v.y; this.z = z; w = 0; }
        public dvec4(dvec3 v, double w) { x = v.x; y = v.y; z = v.z; this.w = w; }
        public dvec4(dvec3 v) { x = v.x; y = v.y; z = v.z; w = 0; }
        public dvec4(dvec4 v) { x = v.x; y = v.y; z = v.z; w = v.w; }
        public dvec4(IEnumerable<double> v) : this(v.ToArray()) { }
        public dvec4(double[] v) { x = v.Length > 0 ? v[0] : default(double); y = v.Length > 1 ? v[1] : default(double); z = v.Length > 2 ? v[2] : default(double); w = v.Length > 3 ? v[3] : default(double); }

        public double this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; case 3: return w; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; case 3: w = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public int Count => 4;
        public double[] Values => new[] { x, y, z, w };
        public double[] ToArray() => Values;
        public IEnumerator<double> GetEnumerator() { yield return x; yield return y; yield return z; yield return w; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public dvec2 xy { get => new dvec2(x, y); set { x = value.x; y = value.y; } }
        public dvec2 xz { get => new dvec2(x, z); set { x = value.x; z = value.y; } }
        public dvec3 xyz { get => new dvec3(x, y, z); set { x = value.x; y = value.y; z = value.z; } }
        public dvec2 rg { get => new dvec2(x, y); set { x = value.x; y = value.y; } }
        public double LengthSqr => x * x + y * y + z * z + w * w;
        public double Length => (double)Math.Sqrt(x * x + y * y + z * z + w * w);
        public double Norm2 => Length;
        public dvec4 Normalized => this / Length;

        public static dvec4 Zero => new dvec4(0);
        public static dvec4 Ones => new dvec4(1);
        public static dvec4 UnitX => new dvec4(1, 0, 0, 0);
        public static dvec4 UnitY => new dvec4(0, 1, 0, 0);
        public static dvec4 UnitZ => new dvec4(0, 0, 1, 0);
        public static dvec4 UnitW => new dvec4(0, 0, 0, 1);
        public static dvec4 NaN => new dvec4(double.NaN);
        public static dvec4 MinValue => new dvec4(double.MinValue);
        public static dvec4 MaxValue => new dvec4(double.MaxValue);
        public static double Dot(dvec4 a, dvec4 b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static double Distance(dvec4 a, dvec4 b) => (a - b).Length;
        public static double DistanceSqr(dvec4 a, dvec4 b) => (a - b).LengthSqr;
        public static dvec4 Min(dvec4 a, dvec4 b) => new dvec4(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z), Math.Min(a.w, b.w));
        public static dvec4 Max(dvec4 a, dvec4 b) => new dvec4(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z), Math.Max(a.w, b.w));
        public static dvec4 Abs(dvec4 v) => new dvec4(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z), Math.Abs(v.w));
        public static dvec4 Round(dvec4 v) => new dvec4((double)Math.Round(v.x), (double)Math.Round(v.y), (double)Math.Round(v.z), (double)Math.Round(v.w));
        /// <summary>True when every component differs by at most eps.</summary>
        public static bool ApproxEqual(dvec4 a, dvec4 b, double eps = 0.1f) => Math.Abs(a.x - b.x) <= eps && Math.Abs(a.y - b.y) <= eps && Math.Abs(a.z - b.z) <= eps && Math.Abs(a.w - b.w) <= eps;

        public static dvec4 operator +(dvec4 a, dvec4 b) => new dvec4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static dvec4 operator +(dvec4 a, double s) => new dvec4(a.x + s, a.y + s, a.z + s, a.w + s);
        public static dvec4 operator +(double s, dvec4 a) => new dvec4(s + a.x, s + a.y, s + a.z, s + a.w);
        public static dvec4 operator -(dvec4 a, dvec4 b) => new dvec4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
        public static dvec4 operator -(dvec4 a, double s) => new dvec4(a.x - s, a.y - s, a.z - s, a.w - s);
        public static dvec4 operator -(double s, dvec4 a) => new dvec4(s - a.x, s - a.y, s - a.z, s - a.w);
        public static dvec4 operator *(dvec4 a, dvec4 b) => new dvec4(a.x * b.x, a.y * b.y, a.z * b.z, a.w * b.w);
        public static dvec4 operator *(dvec4 a, double s) => new dvec4(a.x * s, a.y * s, a.z * s, a.w * s);
        public static dvec4 operator *(double s, dvec4 a) => new dvec4(s * a.x, s * a.y, s * a.z, s * a.w);
        public static dvec4 operator /(dvec4 a, dvec4 b) => new dvec4(a.x / b.x, a.y / b.y, a.z / b.z, a.w / b.w);
        public static dvec4 operator /(dvec4 a, double s) => new dvec4(a.x / s, a.y / s, a.z / s, a.w / s);
        public static dvec4 operator /(double s, dvec4 a) => new dvec4(s / a.x, s / a.y, s / a.z, s / a.w);
        public static dvec4 operator %(dvec4 a, dvec4 b) => new dvec4(a.x % b.x, a.y % b.y, a.z % b.z, a.w % b.w);
        public static dvec4 operator %(dvec4 a, double s) => new dvec4(a.x % s, a.y % s, a.z % s, a.w % s);
        public static dvec4 operator %(double s, dvec4 a) => new dvec4(s % a.x, s % a.y, s % a.z, s % a.w);
        public static dvec4 operator -(dvec4 a) => new dvec4(-a.x, -a.y, -a.z, -a.w);
        public static dvec4 operator +(dvec4 a) => a;
        public static bool operator ==(dvec4 a, dvec4 b) => a.Equals(b);
        public static bool operator !=(dvec4 a, dvec4 b) => !a.Equals(b);
        public static explicit operator dvec2(dvec4 v) => new dvec2(v.x, v.y);
        public static explicit operator dvec3(dvec4 v) => new dvec3(v.x, v.y, v.z);
        public static explicit operator ivec4(dvec4 v) => new ivec4((int)v.x, (int)v.y, (int)v.z, (int)v.w);
        public bool Equals(dvec4 o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z) && w.Equals(o.w);
        public override bool Equals(object obj) => obj is dvec4 o && Equals(o);
        public override int GetHashCode() { unchecked { int h = 17; h = h * 397 ^ x.GetHashCode(); h = h * 397 ^ y.GetHashCode(); h = h * 397 ^ z.GetHashCode(); h = h * 397 ^ w.GetHashCode(); return h; } }
        public override string ToString() => ToString(", ");
        public string ToString(string sep) => string.Join(sep, Values);
        public string ToString(string sep, string format) => string.Join(sep, Array.ConvertAll(Values, v => v.ToString(format)));
        public string ToString(string sep, IFormatProvider provider) => string.Join(sep, Array.ConvertAll(Values, v => v.ToString(provider)));
    }

    /// <summary>Vector of 2 int components (x, y).</summary>
    [Serializable]
    public struct ivec2 : IReadOnlyList<int>, IEquatable<ivec2>
    {
        public int x;
        public int y;

        public ivec2(int x, int y) { this.x = x; this.y = y; }
        public ivec2(int v) { x = v; y = v; }
        public ivec2(ivec3 v) { x = v.x; y = v.y; }
        public ivec2(ivec4 v) { x = v.x; y = v.y; }
        public ivec2(ivec2 v) { x = v.x; y = v.y; }
        public ivec2(IEnumerable<int> v) : this(v.ToArray()) { }
        public ivec2(int[] v) { x = v.Length > 0 ? v[0] : default(int); y = v.Length > 1 ? v[1] : default(int); }

        public int this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public int Count => 2;
        public int[] Values => new[] { x, y };
        public int[] ToArray() => Values;
        public IEnumerator<int> GetEnumerator() { yield return x; yield return y; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public ivec2 xy { get => new ivec2(x, y); set { x = value.x; y = value.y; } }
        public double LengthSqr => x * x + y * y;
        public double Length => Math.Sqrt(x * x + y * y);

        public static ivec2 Zero => new ivec2(0);
        public static ivec2 Ones => new ivec2(1);
        public static ivec2 UnitX => new ivec2(1, 0);
        public static ivec2 UnitY => new ivec2(0, 1);
        public static ivec2 MinValue => new ivec2(int.MinValue);
        public static ivec2 MaxValue => new ivec2(int.MaxValue);
        public static int Dot(ivec2 a, ivec2 b) => a.x * b.x + a.y * b.y;
        public static ivec2 Min(ivec2 a, ivec2 b) => new ivec2(Math.Min(a.x, b.x), Math.Min(a.y, b.y));
        public static ivec2 Max(ivec2 a, ivec2 b) => new ivec2(Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        public static ivec2 Abs(ivec2 v) => new ivec2(Math.Abs(v.x), Math.Abs(v.y));

        public static ivec2 operator +(ivec2 a, ivec2 b) => new ivec2(a.x + b.x, a.y + b.y);
        public static ivec2 operator +(ivec2 a, int s) => new ivec2(a.x + s, a.y + s);
        public static ivec2 operator +(int s, ivec2 a) => new ivec2(s + a.x, s + a.y);
        public static ivec2 operator -(ivec2 a, ivec2 b) => new ivec2(a.x - b.x, a.y - b.y);
        public static ivec2 operator -(ivec2 a, int s) => new ivec2(a.x - s, a.y - s);
        public static ivec2 operator -(int s, ivec2 a) => new ivec2(s - a.x, s - a.y);
        public static ivec2 operator *(ivec2 a, ivec2 b) => new ivec2(a.x * b.x, a.y * b.y);
        public static ivec2 operator *(ivec2 a, int s) => new ivec2(a.x * s, a.y * s);
        public static ivec2 operator *(int s, ivec2 a) => new ivec2(s * a.x, s * a.y);
        public static ivec2 operator /(ivec2 a, ivec2 b) => new ivec2(a.x / b.x, a.y / b.y);
        public static ivec2 operator /(ivec2 a, int s) => new ivec2(a.x / s, a.y / s);
        public static ivec2 operator /(int s, ivec2 a) => new ivec2(s / a.x, s / a.y);
        public static ivec2 operator %(ivec2 a, ivec2 b) => new ivec2(a.x % b.x, a.y % b.y);
        public static ivec2 operator %(ivec2 a, int s) => new ivec2(a.x % s, a.y % s);
        public static ivec2 operator %(int s, ivec2 a) => new ivec2(s % a.x, s % a.y);
        public static ivec2 operator -(ivec2 a) => new ivec2(-a.x, -a.y);
        public static ivec2 operator +(ivec2 a) => a;
        public static ivec2 operator >>(ivec2 a, int s) => new ivec2(a.x >> s, a.y >> s);
        public static ivec2 operator <<(ivec2 a, int s) => new ivec2(a.x << s, a.y << s);
        public static bool operator ==(ivec2 a, ivec2 b) => a.Equals(b);
        public static bool operator !=(ivec2 a, ivec2 b) => !a.Equals(b);
        public static bvec2 operator >=(ivec2 a, ivec2 b) => new bvec2(a.x >= b.x, a.y >= b.y);
        public static bvec2 operator <=(ivec2 a, ivec2 b) => new bvec2(a.x <= b.x, a.y <= b.y);
        public static implicit operator dvec2(ivec2 v) => new dvec2((double)v.x, (double)v.y);
        public static implicit operator lvec2(ivec2 v) => new lvec2((long)v.x, (long)v.y);
        public static implicit operator vec2(ivec2 v) => new vec2((float)v.x, (float)v.y);
        public bool Equals(ivec2 o) => x.Equals(o.x) && y.Equals(o.y);
        public override bool Equals(object obj) => obj is ivec2 o && Equals(o);
        public override int GetHashCode() { unchecked { int h = 17; h = h * 397 ^ x.GetHashCode(); h = h * 397 ^ y.GetHashCode(); return h; } }
        public override string ToString() => ToString(", ");
        public string ToString(string sep) => string.Join(sep, Values);
    }

    /// <summary>Vector of 3 int components (x, y, z).</summary>
    [Serializable]
    public struct ivec3 : IReadOnlyList<int>, IEquatable<ivec3>
    {
        public int x;
        public int y;
        public int z;

        public ivec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public ivec3(int v) { x = v; y = v; z = v; }
        public ivec3(ivec2 v, int z) { x = v.x; y = v.y; this.z = z; }
        public ivec3(ivec2 v) { x = v.x; y = v.y; z = 0; }
        public ivec3(ivec4 v) { x = v.x; y = v.y; z = v.z; }
        public ivec3(ivec3 v) { x = v.x; y = v.y; z = v.z; }
        public ivec3(IEnumerable<int> v) : this(v.ToArray()) { }
        public ivec3(int[] v) { x = v.Length > 0 ? v[0] : default(int); y = v.Length > 1 ? v[1] : default(int); z = v.Length > 2 ? v[2] : default(int); }

        public int this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public int Count => 3;
        public int[] Values => new[] { x, y, z };
        public int[] ToArray() => Values;
        public IEnumerator<int> GetEnumerator() { yield return x; yield return y; yield return z; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public ivec2 xy { get => new ivec2(x, y); set { x = value.x; y = value.y; } }
        public ivec2 xz { get => new ivec2(x, z); set { x = value.x; z = value.y; } }
        public ivec3 xyz { get => new ivec3(x, y, z); set { x = value.x; y = value.y; z = value.z; } }
        public double LengthSqr => x * x + y * y + z * z;
        public double Length => Math.Sqrt(x * x + y * y + z * z);

        public static ivec3 Zero => new ivec3(0);
        public static ivec3 Ones => new ivec3(1);
        public static ivec3 UnitX => new ivec3(1, 0, 0);
        public static ivec3 UnitY => new ivec3(0, 1, 0);
        public static ivec3 UnitZ => new ivec3(0, 0, 1);
        public static ivec3 MinValue => new ivec3(int.MinValue);
        public static ivec3 MaxValue => new ivec3(int.MaxValue);
        public static int Dot(ivec3 a, ivec3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static ivec3 Min(ivec3 a, ivec3 b) => new ivec3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static ivec3 Max(ivec3 a, ivec3 b) => new ivec3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static ivec3 Abs(ivec3 v) => new ivec3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        public static ivec3 operator +(ivec3 a, ivec3 b) => new ivec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static ivec3 operator +(ivec3 a, int s) => new ivec3(a.x + s, a.y + s, a.z + s);
        public static ivec3 operator +(int s, ivec3 a) => new ivec3(s + a.x, s + a.y, s + a.z);
        public static ivec3 operator -(ivec3 a, ivec3 b) => new ivec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static ivec3 operator -(ivec3 a, int s) => new ivec3(a.x - s, a.y - s, a.z - s);
        public static ivec3 operator -(int s, ivec3 a) => new ivec3(s - a.x, s - a.y, s - a.z);
        public static ivec3 operator *(ivec3 a, ivec3 b) => new ivec3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static ivec3 operator *(ivec3 a, int s) => new ivec3(a.x * s, a.y * s, a.z * s);
        public static ivec3 operator *(int s, ivec3 a) => new ivec3(s * a.x, s * a.y, s * a.z);
        public static ivec3 operator /(ivec3 a, ivec3 b) => new ivec3(a.x / b.x, a.y / b.y, a.z / b.z);
        public static ivec3 operator /(ivec3 a, int s) => new ivec3(a.x / s, a.y / s, a.z / s);
        public static ivec3 operator /(int s, ivec3 a) => new ivec3(s / a.x, s / a.y, s / a.z);
        public static ivec3 operator %(ivec3 a, ivec3 b) => new ivec3(a.x % b.x, a.y % b.y, a.z % b.z);
        public static ivec3 operator %(ivec3 a, int s) => new ivec3(a.x % s, a.y % s, a.z % s);
        public static ivec3 operator %(int s, ivec3 a) => new ivec3(s % a.x, s % a.y, s % a.z);
        public static ivec3 operator -(ivec3 a) => new ivec3(-a.x, -a.y, -a.z);
        public static ivec3 operator +(ivec3 a) => a;
        public static ivec3 operator >>(ivec3 a, int s) => new ivec3(a.x >> s, a.y >> s, a.z >> s);
        public static ivec3 operator <<(ivec3 a, int s) => new ivec3(a.x << s, a.y << s, a.z << s);
        public static bool operator ==(ivec3 a, ivec3 b) => a.Equals(b);
        public static bool operator !=(ivec3 a, ivec3 b) => !a.Equals(b);
        public static bvec3 operator >=(ivec3 a, ivec3 b) => new bvec3(a.x >= b.x, a.y >= b.y, a.z >= b.z);
        public static bvec3 operator <=(ivec3 a, ivec3 b) => new bvec3(a.x <= b.x, a.y <= b.y, a.z <= b.z);
        public static explicit operator ivec2(ivec3 v) => new ivec2(v.x, v.y);
        public static implicit operator dvec3(ivec3 v) => new dvec3((double)v.x, (double)v.y, (double)v.z);
        public bool Equals(ivec3 o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z);
        public override bool Equals(object obj) => obj is ivec3 o && Equals(o);
        public override int GetHashCode() { unchecked { int h = 17; h = h * 397 ^ x.GetHashCode(); h = h * 397 ^ y.GetHashCode(); h = h * 397 ^ z.GetHashCode(); return h; } }
        public override string ToString() => ToString(", ");
        public string ToString(string sep) => string.Join(sep, Values);
    }

    /// <summary>Vector of 4 int components (x, y, z, w).</summary>
    [Serializable]
    public struct ivec4 : IReadOnlyList<int>, IEquatable<ivec4>
    {
        public int x;
        public int y;
        public int z;
        public int w;

        public ivec4(int x, int y, int z, int w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public ivec4(int v) { x = v; y = v; z = v; w = v; }
        public ivec4(ivec2 v, int z, int w) { x = v.x; y = v.y; this.z = z; this.w = w; }
        public ivec4(ivec2 v) { x = v.x; y = v.y; z = 0; w = 0; }
        public ivec4(ivec2 v, int z) { x = v.x; y = v.y; this.z = z; w = 0; }
        public ivec4(ivec3 v, int w) { x = v.x; y = v.y; z = v.z; this.w = w; }
        public ivec4(ivec3 v) { x = v.x; y = v.y; z = v.z; w = 0; }
        public ivec4(ivec4 v) { x = v.x; y = v.y; z = v.z; w = v.w; }
        public ivec4(IEnumerable<int> v) : this(v.ToArray()) { }
        public ivec4(int[] v) { x = v.Length > 0 ? v[0] : default(int); y = v.Length > 1 ? v[1] : default(int); z = v.Length > 2 ? v[2] : default(int); w = v.Length > 3 ? v[3] : default(int); }

        public int this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; case 3: return w; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; case 3: w = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public int Count => 4;
        public int[] Values => new[] { x, y, z, w };
        public int[] ToArray() => Values;
        public IEnumerator<int> GetEnumerator() { yield return x; yield return y; yield return z; yield return w; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public ivec2 xy { get => new ivec2(x, y); set { x = value.x; y = value.y; } }
        public ivec2 xz { get => new ivec2(x, z); set { x = value.x; z = value.y; } }
        public ivec3 xyz { get => new ivec3(x, y, z); set { x = value.x; y = value.y; z = value.z; } }
        public double LengthSqr => x * x + y * y + z * z + w * w;
        public double Length => Math.Sqrt(x * x + y * y + z * z + w * w);

        public static ivec4 Zero => new ivec4(0);
        public static ivec4 Ones => new ivec4(1);
        public static ivec4 UnitX => new ivec4(1, 0, 0, 0);
        public static ivec4 UnitY => new ivec4(0, 1, 0, 0);
        public static ivec4 UnitZ => new ivec4(0, 0, 1, 0);
        public static ivec4 UnitW => new ivec4(0, 0, 0, 1);
        public static ivec4 MinValue => new ivec4(int.MinValue);
        public static ivec4 MaxValue => new ivec4(int.MaxValue);
        public static int Dot(ivec4 a, ivec4 b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static ivec4 Min(ivec4 a, ivec4 b) => new ivec4(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z), Math.Min(a.w, b.w));
        public static ivec4 Max(ivec4 a, ivec4 b) => new ivec4(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z), Math.Max(a.w, b.w));
        public static ivec4 Abs(ivec4 v) => new ivec4(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z), Math.Abs(v.w));

        public static ivec4 operator +(ivec4 a, ivec4 b) => new ivec4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static ivec4 operator +(ivec4 a, int s) => new ivec4(a.x + s, a.y + s, a.z + s, a.w + s);
        public static ivec4 operator +(int s, ivec4 a) => new ivec4(s + a.x, s + a.y, s + a.z, s + a.w);
        public static ivec4 operator -(ivec4 a, ivec4 b) => new ivec4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
        public static ivec4 operator -(ivec4 a, int s) => new ivec4(a.x - s, a.y - s, a.z - s, a.w - s);
        public static ivec4 operator -(int s, ivec4 a) => new ivec4(s - a.x, s - a.y, s - a.z, s - a.w);
        public static ivec4 operator *(ivec4 a, ivec4 b) => new ivec4(a.x * b.x, a.y * b.y, a.z * b.z, a.w * b.w);
        public static ivec4 operator *(ivec4 a, int s) => new ivec4(a.x * s, a.y * s, a.z * s, a.w * s);
        public static ivec4 operator *(int s, ivec4 a) => new ivec4(s * a.x, s * a.y, s * a.z, s * a.w);
        public static ivec4 operator /(ivec4 a, ivec4 b) => new ivec4(a.x / b.x, a.y / b.y, a.z / b.z, a.w / b.w);
        public static ivec4 operator /(ivec4 a, int s) => new ivec4(a.x / s, a.y / s, a.z / s, a.w / s);
        public static ivec4 operator /(int s, ivec4 a) => new ivec4(s / a.x, s / a.y, s / a.z, s / a.w);
        public static ivec4 operator %(ivec4 a, ivec4 b) => new ivec4(a.x % b.x, a.y % b.y, a.z % b.z, a.w % b.w);
        public static ivec4 operator %(ivec4 a, int s) => new ivec4(a.x % s, a.y % s, a.z % s, a.w % s);
        public static ivec4 operator %(int s, ivec4 a) => new ivec4(s % a.x, s % a.y, s % a.z, s % a.w);
        public static ivec4 operator -(ivec4 a) => new ivec4(-a.x, -a.y, -a.z, -a.w);
        public static ivec4 operator +(ivec4 a) => a;
        public static ivec4 operator >>(ivec4 a, int s) => new ivec4(a.x >> s, a.y >> s, a.z >> s, a.w >> s);
        public static ivec4 operator <<(ivec4 a, int s) => new ivec4(a.x << s, a.y << s, a.z << s, a.w << s);
        public static bool operator ==(ivec4 a, ivec4 b) => a.Equals(b);
        public static bool operator !=(ivec4 a, ivec4 b) => !a.Equals(b);
        public static explicit operator ivec2(ivec4 v) => new ivec2(v.x, v.y);
        public static explicit operator ivec3(ivec4 v) => new ivec3(v.x, v.y, v.z);
        public static implicit operator dvec4(ivec4 v) => new dvec4((double)v.x, (double)v.y, (double)v.z, (double)v.w);
        public bool Equals(ivec4 o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z) && w.Equals(o.w);
        public override bool Equals(object obj) => obj is ivec4 o && Equals(o);
        public override int GetHashCode() { unchecked { int h = 17; h = h * 397 ^ x.GetHashCode(); h = h * 397 ^ y.GetHashCode(); h = h * 397 ^ z.GetHashCode(); h = h * 397 ^ w.GetHashCode(); return h; } }
        public override string ToString() => ToString(", ");
        public string ToString(string sep) => string.Join(sep, Values);
    }

    /// <summary>Vector of 2 long components (x, y).</summary>
    [Serializable]
    public struct lvec2 : IReadOnlyList<long>, IEquatable<lvec2>
    {
        public long x;
        public long y;

        public lvec2(long x, long y) { this.x = x; this.y = y; }
        public lvec2(long v) { x = v; y = v; }
        public lvec2(lvec2 v) { x = v.x; y = v.y; }
        public lvec2(IEnumerable<long> v) : this(v.ToArray()) { }
        public lvec2(long[] v) { x = v.Length > 0 ? v[0] : default(long); y = v.Length > 1 ? v[1] : default(long); }

        public long this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public int Count => 2;
        public long[] Values => new[] { x, y };
        public long[] ToArray() => Values;
        public IEnumerator<long> GetEnumerator() { yield return x; yield return y; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public lvec2 xy { get => new lvec2(x, y); set { x = value.x; y = value.y; } }
        public double LengthSqr => x * x + y * y;
        public double Length => Math.Sqrt(x * x + y * y);

        public static lvec2 Zero => new lvec2(0);
        public static lvec2 Ones => new lvec2(1);
        public static lvec2 UnitX => new lvec2(1, 0);
        public static lvec2 UnitY => new lvec2(0, 1);
        public static lvec2 MinValue => new lvec2(long.MinValue);
        public static lvec2 MaxValue => new lvec2(long.MaxValue);
        public static long Dot(lvec2 a, lvec2 b) => a.x * b.x + a.y * b.y;
        public static lvec2 Min(lvec2 a, lvec2 b) => new lvec2(Math.Min(a.x, b.x), Math.Min(a.y, b.y));
        public static lvec2 Max(lvec2 a, lvec2 b) => new lvec2(Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        public static lvec2 Abs(lvec2 v) => new lvec2(Math.Abs(v.x), Math.Abs(v.y));

        public static lvec2 operator +(lvec2 a, lvec2 b) => new lvec2(a.x + b.x, a.y + b.y);
        public static lvec2 operator +(lvec2 a, long s) => new lvec2(a.x + s, a.y + s);
        public static lvec2 operator +(long s, lvec2 a) => new lvec2(s + a.x, s + a.y);
        public static lvec2 operator -(lvec2 a, lvec2 b) => new lvec2(a.x - b.x, a.y - b.y);
        public static lvec2 operator -(lvec2 a, long s) => new lvec2(a.x - s, a.y - s);
        public static lvec2 operator -(long s, lvec2 a) => new lvec2(s - a.x, s - a.y);
        public static lvec2 operator *(lvec2 a, lvec2 b) => new lvec2(a.x * b.x, a.y * b.y);
        public static lvec2 operator *(lvec2 a, long s) => new lvec2(a.x * s, a.y * s);
        public static lvec2 operator *(long s, lvec2 a) => new lvec2(s * a.x, s * a.y);
        public static lvec2 operator /(lvec2 a, lvec2 b) => new lvec2(a.x / b.x, a.y / b.y);
        public static lvec2 operator /(lvec2 a, long s) => new lvec2(a.x / s, a.y / s);
        public static lvec2 operator /(long s, lvec2 a) => new lvec2(s / a.x, s / a.y);
        public static lvec2 operator %(lvec2 a, lvec2 b) => new lvec2(a.x % b.x, a.y % b.y);
        public static lvec2 operator %(lvec2 a, long s) => new lvec2(a.x % s, a.y % s);
        public static lvec2 operator %(long s, lvec2 a) => new lvec2(s % a.x, s % a.y);
        public static lvec2 operator -(lvec2 a) => new lvec2(-a.x, -a.y);
        public static lvec2 operator +(lvec2 a) => a;
        public static lvec2 operator >>(lvec2 a, int s) => new lvec2(a.x >> s, a.y >> s);
        public static lvec2 operator <<(lvec2 a, int s) => new lvec2(a.x << s, a.y << s);
        public static bool operator ==(lvec2 a, lvec2 b) => a.Equals(b);
        public static bool operator !=(lvec2 a, lvec2 b) => !a.Equals(b);
        public static bvec2 operator >=(lvec2 a, lvec2 b) => new bvec2(a.x >= b.x, a.y >= b.y);
        public static bvec2 operator <=(lvec2 a, lvec2 b) => new bvec2(a.x <= b.x, a.y <= b.y);
        public static implicit operator dvec2(lvec2 v) => new dvec2((double)v.x, (double)v.y);
        public static explicit operator ivec2(lvec2 v) => new ivec2((int)v.x, (int)v.y);
        public static implicit operator vec2(lvec2 v) => new vec2((float)v.x, (float)v.y);
        public bool Equals(lvec2 o) => x.Equals(o.x) && y.Equals(o.y);
        public override bool Equals(object obj) => obj is lvec2 o && Equals(o);
        public override int GetHashCode() { unchecked { int h = 17; h = h * 397 ^ x.GetHashCode(); h = h * 397 ^ y.GetHashCode(); return h; } }
        public override string ToString() => ToString(", ");
        public string ToString(string sep) => string.Join(sep, Values);
    }

    /// <summary>Vector of 2 float components (x, y).</summary>
    [Serializable]
    public struct vec2 : IReadOnlyList<float>, IEquatable<vec2>
    {
        public float x;
        public float y;

        public vec2(float x, float y) { this.x = x; this.y = y; }
        public vec2(float v) { x = v; y = v; }
        public vec2(vec2 v) { x = v.x; y = v.y; }
        public vec2(IEnumerable<float> v) : this(v.ToArray()) { }
        public vec2(float[] v) { x = v.Length > 0 ? v[0] : default(float); y = v.Length > 1 ? v[1] : default(float); }

        public float this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }
        public int Count => 2;
        public float[] Values => new[] { x, y };
        public float[] ToArray() => Values;
        public IEnumerator<float> GetEnumerator() { yield return x; yield return y; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public vec2 xy { get => new vec2(x, y); set { x = value.x; y = value.y; } }
        public float LengthSqr => x * x + y * y;
        public float Length => (float)Math.Sqrt(x * x + y * y);
        public float Norm2 => Length;
        public vec2 Normalized => this / Length;

        public static vec2 Zero => new vec2(0);
        public static vec2 Ones => new vec2(1);
        public static vec2 UnitX => new vec2(1, 0);
        public static vec2 UnitY => new vec2(0, 1);
        public static vec2 NaN => new vec2(float.NaN);
        public static vec2 MinValue => new vec2(float.MinValue);
        public static vec2 MaxValue => new vec2(float.MaxValue);
        public static float Dot(vec2 a, vec2 b) => a.x * b.x + a.y * b.y;
        public static float Distance(vec2 a, vec2 b) => (a - b).Length;
        public static float DistanceSqr(vec2 a, vec2 b) => (a - b).LengthSqr;
        /// <summary>z component of the 3D cross product.</summary>
        public static float Cross(vec2 a, vec2 b) => a.x * b.y - a.y * b.x;
        public static vec2 Min(vec2 a, vec2 b) => new vec2(Math.Min(a.x, b.x), Math.Min(a.y, b.y));
        public static vec2 Max(vec2 a, vec2 b) => new vec2(Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        public static vec2 Abs(vec2 v) => new vec2(Math.Abs(v.x), Math.Abs(v.y));
        public static bvec2 LesserThanEqual(vec2 a, vec2 b) => new bvec2(a.x <= b.x, a.y <= b.y);
        public static vec2 Round(vec2 v) => new vec2((float)Math.Round(v.x), (float)Math.Round(v.y));
        /// <summary>True when every component differs by at most eps.</summary>
        public static bool ApproxEqual(vec2 a, vec2 b, float eps = 0.1f) => Math.Abs(a.x - b.x) <= eps && Math.Abs(a.y - b.y) <= eps;

        public static vec2 operator +(vec2 a, vec2 b) => new vec2(a.x + b.x, a.y + b.y);
        public static vec2 operator +(vec2 a, float s) => new vec2(a.x + s, a.y + s);
        public static vec2 operator +(float s, vec2 a) => new vec2(s + a.x, s + a.y);
        public static vec2 operator -(vec2 a, vec2 b) => new vec2(a.x - b.x, a.y - b.y);
        public static vec2 operator -(vec2 a, float s) => new vec2(a.x - s, a.y - s);
        public static vec2 operator -(float s, vec2 a) => new vec2(s - a.x, s - a.y);
        public static vec2 operator *(vec2 a, vec2 b) => new vec2(a.x * b.x, a.y * b.y);
        public static vec2 operator *(vec2 a, float s) => new vec2(a.x * s, a.y * s);
        public static vec2 operator *(float s, vec2 a) => new vec2(s * a.x, s * a.y);
        public static vec2 operator /(vec2 a, vec2 b) => new vec2(a.x / b.x, a.y / b.y);
        public static vec2 operator /(vec2 a, float s) => new vec2(a.x / s, a.y / s);
        public static vec2 operator /(float s, vec2 a) => new vec2(s / a.x, s / a.y);
        public static vec2 operator %(vec2 a, vec2 b) => new vec2(a.x % b.x, a.y % b.y);
        public static vec2 operator %(vec2 a, float s) => new vec2(a.x % s, a.y % s);
        public static vec2 operator %(float s, vec2 a) => new vec2(s % a.x, s % a.y);
        public static vec2 operator -(vec2 a) => new vec2(-a.x, -a.y);
        public static vec2 operator +(vec2 a) => a;
        public static bool operator ==(vec2 a, vec2 b) => a.Equals(b);
        public static bool operator !=(vec2 a, vec2 b) => !a.Equals(b);
        public static bvec2 operator >=(vec2 a, vec2 b) => new bvec2(a.x >= b.x, a.y >= b.y);
        public static bvec2 operator <=(vec2 a, vec2 b) => new bvec2(a.x <= b.x, a.y <= b.y);
        public static implicit operator dvec2(vec2 v) => new dvec2((double)v.x, (double)v.y);
        public static explicit operator ivec2(vec2 v) => new ivec2((int)v.x, (int)v.y);
        public static explicit operator lvec2(vec2 v) => new lvec2((long)v.x, (long)v.y);
        public bool Equals(vec2 o) => x.Equals(o.x) && y.Equals(o.y);
        public override bool Equals(object obj) => obj is vec2 o && Equals(o);
        public override int GetHashCode() { unchecked { int h = 17; h = h * 397 ^ x.GetHashCode(); h = h * 397 ^ y.GetHashCode(); return h; } }
        public override string ToString() => ToString(", ");
        public string ToString(string sep) => string.Join(sep, Values);
    }

    /// <summary>Vector of 2 bool components.</summary>
    [Serializable]
    public struct bvec2 : IReadOnlyList<bool>, IEquatable<bvec2>
    {
        public bool x;
        public bool y;
        public bvec2(bool x, bool y) { this.x = x; this.y = y; }
        public bvec2(bool v) { x = v; y = v; }
        public bvec2(IEnumerable<bool> v) { var a = v.ToArray(); x = a.Length > 0 && a[0]; y = a.Length > 1 && a[1]; }
        /// <summary>
        /// The indexer here can only be read, unlike GlmSharp's bvec2, whose indexer can also be
        /// set. Writing a component by index will not compile, so set x or y directly.
        /// </summary>
        public bool this[int index] => index switch { 0 => x, 1 => y, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
        public int Count => 2;
        public bool All => x && y;
        public bool Any => x || y;
        public static bvec2 Zero => new bvec2(false);
        public IEnumerator<bool> GetEnumerator() { yield return x; yield return y; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public static bvec2 operator !(bvec2 a) => new bvec2(!a.x, !a.y);
        public static bool operator ==(bvec2 a, bvec2 b) => a.Equals(b);
        public static bool operator !=(bvec2 a, bvec2 b) => !a.Equals(b);
        public bool Equals(bvec2 o) => x == o.x && y == o.y;
        public override bool Equals(object obj) => obj is bvec2 o && Equals(o);
        public override int GetHashCode() => x.GetHashCode() << 0 ^ y.GetHashCode() << 1;
        public override string ToString() => string.Join(", ", this);
    }

    /// <summary>Vector of 3 bool components.</summary>
    [Serializable]
    public struct bvec3 : IReadOnlyList<bool>, IEquatable<bvec3>
    {
        public bool x;
        public bool y;
        public bool z;
        public bvec3(bool x, bool y, bool z) { this.x = x; this.y = y; this.z = z; }
        public bvec3(bool v) { x = v; y = v; z = v; }
        public bvec3(IEnumerable<bool> v) { var a = v.ToArray(); x = a.Length > 0 && a[0]; y = a.Length > 1 && a[1]; z = a.Length > 2 && a[2]; }
        /// <summary>
        /// The indexer here can only be read, unlike GlmSharp's bvec3, whose indexer can also be
        /// set. Writing a component by index will not compile, so set x, y or z directly.
        /// </summary>
        public bool this[int index] => index switch { 0 => x, 1 => y, 2 => z, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
        public int Count => 3;
        public bool All => x && y && z;
        public bool Any => x || y || z;
        public static bvec3 Zero => new bvec3(false);
        public IEnumerator<bool> GetEnumerator() { yield return x; yield return y; yield return z; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public static bvec3 operator !(bvec3 a) => new bvec3(!a.x, !a.y, !a.z);
        public static bool operator ==(bvec3 a, bvec3 b) => a.Equals(b);
        public static bool operator !=(bvec3 a, bvec3 b) => !a.Equals(b);
        public bool Equals(bvec3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object obj) => obj is bvec3 o && Equals(o);
        public override int GetHashCode() => x.GetHashCode() << 0 ^ y.GetHashCode() << 1 ^ z.GetHashCode() << 2;
        public override string ToString() => string.Join(", ", this);
    }

    /// <summary>Free functions of the library.</summary>
    public static class glm
    {
        public static double Dot(dvec2 a, dvec2 b) => dvec2.Dot(a, b);
        public static double Dot(dvec3 a, dvec3 b) => dvec3.Dot(a, b);
    }
}
