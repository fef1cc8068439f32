// Stand-in for the GlmSharp package (not served by the registry): the matrix types the
// project calls, column-major like the original, with real maths. Generated once by a small script.
using System;
using System.Collections;
using System.Collections.Generic;

namespace GlmSharp
{
    /// <summary>2x2 double matrix, stored by columns: m[column][row], flat index = column * 2 + row.</summary>
    [Serializable]
    public struct dmat2 : IReadOnlyList<double>, IEquatable<dmat2>
    {
        public double m00, m01;
        public double m10, m11;

        /// <summary>Elements in column order (m00, m01, ...).</summary>
        public dmat2(double m00, double m01, double m10, double m11) { this.m00 = m00; this.m01 = m01; this.m10 = m10; this.m11 = m11; }
        public dmat2(dvec2 c0, dvec2 c1) { m00 = c0.x; m01 = c0.y; m10 = c1.x; m11 = c1.y; }
        public dmat2(dmat2 m) { m00 = m.m00; m01 = m.m01; m10 = m.m10; m11 = m.m11; }
        /// <summary>Copies the common upper-left block; the rest is taken from the identity.</summary>
        public dmat2(dmat3 m) { this = Identity; m00 = m.m00; m01 = m.m01; m10 = m.m10; m11 = m.m11; }
        /// <summary>Copies the common upper-left block; the rest is taken from the identity.</summary>
        public dmat2(dmat4 m) { this = Identity; m00 = m.m00; m01 = m.m01; m10 = m.m10; m11 = m.m11; }

        public double this[int fieldIndex]
        {
            get { switch (fieldIndex) { case 0: return m00; case 1: return m01; case 2: return m10; case 3: return m11; default: throw new ArgumentOutOfRangeException(nameof(fieldIndex)); } }
            set { switch (fieldIndex) { case 0: m00 = value; break; case 1: m01 = value; break; case 2: m10 = value; break; case 3: m11 = value; break; default: throw new ArgumentOutOfRangeException(nameof(fieldIndex)); } }
        }
        public double this[int col, int row] { get => this[col * 2 + row]; set => this[col * 2 + row] = value; }
        public int Count => 4;
        public double[,] Values => new double[,] { { m00, m01 }, { m10, m11 } };
        public double[] Values1D => new[] { m00, m01, m10, m11 };
        public double[] ToArray() => Values1D;
        public IEnumerator<double> GetEnumerator() { yield return m00; yield return m01; yield return m10; yield return m11; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public dvec2 Column0 { get => new dvec2(m00, m01); set { m00 = value.x; m01 = value.y; } }
        public dvec2 Column1 { get => new dvec2(m10, m11); set { m10 = value.x; m11 = value.y; } }
        public dvec2 Row0 { get => new dvec2(m00, m10); set { m00 = value.x; m10 = value.y; } }
        public dvec2 Row1 { get => new dvec2(m01, m11); set { m01 = value.x; m11 = value.y; } }
        public dmat2 Transposed => new dmat2(m00, m10, m01, m11);
        public double Determinant => MatrixMath.Determinant(Values);
        /// <summary>The inverse; a singular matrix gives NaN or infinite elements.</summary>
        public dmat2 Inverse { get { var a = MatrixMath.Inverse(Values); return new dmat2(a[0, 0], a[0, 1], a[1, 0], a[1, 1]); } }

        public static dmat2 Zero => new dmat2();
        public static dmat2 Ones => new dmat2(1, 1, 1, 1);
        public static dmat2 Identity => new dmat2(1, 0, 0, 1);
        public static dmat2 AllNaN => new dmat2(double.NaN, double.NaN, double.NaN, double.NaN);

        public static dmat2 operator *(dmat2 a, dmat2 b) => new dmat2(a.m00 * b.m00 + a.m10 * b.m01, a.m01 * b.m00 + a.m11 * b.m01, a.m00 * b.m10 + a.m10 * b.m11, a.m01 * b.m10 + a.m11 * b.m11);
        public static dvec2 operator *(dmat2 m, dvec2 v) => new dvec2(m.m00 * v.x + m.m10 * v.y, m.m01 * v.x + m.m11 * v.y);
        public static dmat2 operator *(dmat2 m, double s) => new dmat2(m.m00 * s, m.m01 * s, m.m10 * s, m.m11 * s);
        public static dmat2 operator *(double s, dmat2 m) => m * s;
        public static dmat2 operator +(dmat2 a, dmat2 b) => new dmat2(a.m00 + b.m00, a.m01 + b.m01, a.m10 + b.m10, a.m11 + b.m11);
        public static dmat2 operator -(dmat2 a, dmat2 b) => new dmat2(a.m00 - b.m00, a.m01 - b.m01, a.m10 - b.m10, a.m11 - b.m11);
        public static bool operator ==(dmat2 a, dmat2 b) => a.Equals(b);
        public static bool operator !=(dmat2 a, dmat2 b) => !a.Equals(b);
        public bool Equals(dmat2 o) => m00.Equals(o.m00) && m01.Equals(o.m01) && m10.Equals(o.m10) && m11.Equals(o.m11);
        public override bool Equals(object obj) => obj is dmat2 o && Equals(o);
        /// <summary>
        /// The hash starts from 17 and folds in every element as (h * 397) ^ hash. GlmSharp starts
        /// from the first element's hash instead, so the values differ from GlmSharp's, though
        /// equal matrices still hash alike.
        /// </summary>
        public override int GetHashCode() { unchecked { int h = 17; foreach (var d in this) h = h * 397 ^ d.GetHashCode(); return h; } }
        public override string ToString() => string.Join(", ", this);
    }

    /// <summary>3x3 double matrix, stored by columns: m[column][row], flat index = column * 3 + row.</summary>
    [Serializable]
    public struct dmat3 : IReadOnlyList<double>, IEquatable<dmat3>
    {
        public double m00, m01, m02;
        public double m10, m11, m12;
        public double m20, m21, m22;

        /// <summary>Elements in column order (m00, m01, ...).</summary>
        public dmat3(double m00, double m01, double m02, double m10, double m11, double m12, double m20, double m21, double m22) { this.m00 = m00; this.m01 = m01; this.m02 = m02; this.m10 = m10; this.m11 = m11; this.m12 = m12; this.m20 = m20; this.m21 = m21; this.m22 = m22; }
        public dmat3(dvec3 c0, dvec3 c1, dvec3 c2) { m00 = c0.x; m01 = c0.y; m02 = c0.z; m10 = c1.x; m11 = c1.y; m12 = c1.z; m20 = c2.x; m21 = c2.y; m22 = c2.z; }
        public dmat3(dmat3 m) { m00 = m.m00; m01 = m.m01; m02 = m.m02; m10 = m.m10; m11 = m.m11; m12 = m.m12; m20 = m.m20; m21 = m.m21; m22 = m.m22; }
        /// <summary>Copies the common upper-left block; the rest is taken from the identity.</summary>
        public dmat3(dmat2 m) { this = Identity; m00 = m.m00; m01 = m.m01; m10 = m.m10; m11 = m.m11; }
        /// <summary>Copies the common upper-left block; the rest is taken from the identity.</summary>
        public dmat3(dmat4 m) { this = Identity; m00 = m.m00; m01 = m.m01; m02 = m.m02; m10 = m.m10; m11 = m.m11; m12 = m.m12; m20 = m.m20; m21 = m.m21; m22 = m.m22; }

        public double this[int fieldIndex]
        {
            get { switch (fieldIndex) { case 0: return m00; case 1: return m01; case 2: return m02; case 3: return m10; case 4: return m11; case 5: return m12; case 6: return m20; case 7: return m21; case 8: return m22; default: throw new ArgumentOutOfRangeException(nameof(fieldIndex)); } }
            set { switch (fieldIndex) { case 0: m00 = value; break; case 1: m01 = value; break; case 2: m02 = value; break; case 3: m10 = value; break; case 4: m11 = value; break; case 5: m12 = value; break; case 6: m20 = value; break; case 7: m21 = value; break; case 8: m22 = value; break; default: throw new ArgumentOutOfRangeException(nameof(fieldIndex)); } }
        }
        public double this[int col, int row] { get => this[col * 3 + row]; set => this[col * 3 + row] = value; }
        public int Count => 9;
        public double[,] Values => new double[,] { { m00, m01, m02 }, { m10, m11, m12 }, { m20, m21, m22 } };
        public double[] Values1D => new[] { m00, m01, m02, m10, m11, m12, m20, m21, m22 };
        public double[] ToArray() => Values1D;
        public IEnumerator<double> GetEnumerator() { yield return m00; yield return m01; yield return m02; yield return m10; yield return m11; yield return m12; yield return m20; yield return m21; yield return m22; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public dvec3 Column0 { get => new dvec3(m00, m01, m02); set { m00 = value.x; m01 = value.y; m02 = value.z; } }
        public dvec3 Column1 { get => new dvec3(m10, m11, m12); set { m10 = value.x; m11 = value.y; m12 = value.z; } }
        public dvec3 Column2 { get => new dvec3(m20, m21, m22); set { m20 = value.x; m21 = value.y; m22 = value.z; } }
        public dvec3 Row0 { get => new dvec3(m00, m10, m20); set { m00 = value.x; m10 = value.y; m20 = value.z; } }
        public dvec3 Row1 { get => new dvec3(m01, m11, m21); set { m01 = value.x; m11 = value.y; m21 = value.z; } }
        public dvec3 Row2 { get => new dvec3(m02, m12, m22); set { m02 = value.x; m12 = value.y; m22 = value.z; } }
        public dmat3 Transposed => new dmat3(m00, m10, m20, m01, m11, m21, m02, m12, m22);
        public double Determinant => MatrixMath.Determinant(Values);
        /// <summary>The inverse; a singular matrix gives NaN or infinite elements.</summary>
        public dmat3 Inverse { get { var a = MatrixMath.Inverse(Values); return new dmat3(a[0, 0], a[0, 1], a[0, 2], a[1, 0], a[1, 1], a[1, 2], a[2, 0], a[2, 1], a[2, 2]); } }

        public static dmat3 Zero => new dmat3();
        public static dmat3 Ones => new dmat3(1, 1, 1, 1, 1, 1, 1, 1, 1);
        public static dmat3 Identity => new dmat3(1, 0, 0, 0, 1, 0, 0, 0, 1);
        public static dmat3 AllNaN => new dmat3(double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN);

        public static dmat3 operator *(dmat3 a, dmat3 b) => new dmat3(a.m00 * b.m00 + a.m10 * b.m01 + a.m20 * b.m02, a.m01 * b.m00 + a.m11 * b.m01 + a.m21 * b.m02, a.m02 * b.m00 + a.m12 * b.m01 + a.m22 * b.m02, a.m00 * b.m10 + a.m10 * b.m11 + a.m20 * b.m12, a.m01 * b.m10 + a.m11 * b.m11 + a.m21 * b.m12, a.m02 * b.m10 + a.m12 * b.m11 + a.m22 * b.m12, a.m00 * b.m20 + a.m10 * b.m21 + a.m20 * b.m22, a.m01 * b.m20 + a.m11 * b.m21 + a.m21 * b.m22, a.m02 * b.m20 + a.m12 * b.m21 + a.m22 * b.m22);
        public static dvec3 operator *(dmat3 m, dvec3 v) => new dvec3(m.m00 * v.x + m.m10 * v.y + m.m20 * v.z, m.m01 * v.x + m.m11 * v.y + m.m21 * v.z, m.m02 * v.x + m.m12 * v.y + m.m22 * v.z);
        public static dmat3 operator *(dmat3 m, double s) => new dmat3(m.m00 * s, m.m01 * s, m.m02 * s, m.m10 * s, m.m11 * s, m.m12 * s, m.m20 * s, m.m21 * s, m.m22 * s);
        public static dmat3 operator *(double s, dmat3 m) => m * s;
        public static dmat3 operator +(dmat3 a, dmat3 b) => new dmat3(a.m00 + b.m00, a.m01 + b.m01, a.m02 + b.m02, a.m10 + b.m10, a.m11 + b.m11, a.m12 + b.m12, a.m20 + b.m20, a.m21 + b.m21, a.m22 + b.m22);
        public static dmat3 operator -(dmat3 a, dmat3 b) => new dmat3(a.m00 - b.m00, a.m01 - b.m01, a.m02 - b.m02, a.m10 - b.m10, a.m11 - b.m11, a.m12 - b.m12, a.m20 - b.m20, a.m21 - b.m21, a.m22 - b.m22);
        public static bool operator ==(dmat3 a, dmat3 b) => a.Equals(b);
        public static bool operator !=(dmat3 a, dmat3 b) => !a.Equals(b);
        public bool Equals(dmat3 o) => m00.Equals(o.m00) && m01.Equals(o.m01) && m02.Equals(o.m02) && m10.Equals(o.m10) && m11.Equals(o.m11) && m12.Equals(o.m12) && m20.Equals(o.m20) && m21.Equals(o.m21) && m22.Equals(o.m22);
        public override bool Equals(object obj) => obj is dmat3 o && Equals(o);
        /// <summary>
        /// This uses the same 17-seeded fold as dmat2, so the hash values differ from GlmSharp's.
        /// </summary>
        public override int GetHashCode() { unchecked { int h = 17; foreach (var d in this) h = h * 397 ^ d.GetHashCode(); return h; } }
        public override string ToString() => string.Join(", ", this);
    }

    /// <summary>4x4 double matrix, stored by columns: m[column][row], flat index = column * 4 + row.</summary>
    [Serializable]
    public struct dmat4 : IReadOnlyList<double>, IEquatable<dmat4>
    {
        public double m00, m01, m02, m03;
        public double m10, m11, m12, m13;
        public double m20, m21, m22, m23;
        public double m30, m31, m32, m33;

        /// <summary>Elements in column order (m00, m01, ...).</summary>
        public dmat4(double m00, double m01, double m02, double m03, double m10, double m11, double m12, double m13, double m20, double m21, double m22, double m23, double m30, double m31, double m32, double m33) { this.m00 = m00; this.m01 = m01; this.m02 = m02; this.m03 = m03; this.m10 = m10; this.m11 = m11; this.m12 = m12; this.m13 = m13; this.m20 = m20; this.m21 = m21; this.m22 = m22; this.m23 = m23; this.m30 = m30; this.m31 = m31; this.m32 = m32; this.m33 = m33; }
        public dmat4(dvec4 c0, dvec4 c1, dvec4 c2, dvec4 c3) { m00 = c0.x; m01 = c0.y; m02 = c0.z; m03 = c0.w; m10 = c1.x; m11 = c1.y; m12 = c1.z; m13 = c1.w; m20 = c2.x; m21 = c2.y; m22 = c2.z; m23 = c2.w; m30 = c3.x; m31 = c3.y; m32 = c3.z; m33 = c3.w; }
        /// <summary>Elements in column order, as enumerated (so a matrix read back from JSON).</summary>
        public dmat4(IEnumerable<double> v) { var a = System.Linq.Enumerable.ToArray(v); m00 = a[0]; m01 = a[1]; m02 = a[2]; m03 = a[3]; m10 = a[4]; m11 = a[5]; m12 = a[6]; m13 = a[7]; m20 = a[8]; m21 = a[9]; m22 = a[10]; m23 = a[11]; m30 = a[12]; m31 = a[13]; m32 = a[14]; m33 = a[15]; }
        public dmat4(dmat4 m) { m00 = m.m00; m01 = m.m01; m02 = m.m02; m03 = m.m03; m10 = m.m10; m11 = m.m11; m12 = m.m12; m13 = m.m13; m20 = m.m20; m21 = m.m21; m22 = m.m22; m23 = m.m23; m30 = m.m30; m31 = m.m31; m32 = m.m32; m33 = m.m33; }
        /// <summary>Copies the common upper-left block; the rest is taken from the identity.</summary>
        public dmat4(dmat2 m) { this = Identity; m00 = m.m00; m01 = m.m01; m10 = m.m10; m11 = m.m11; }
        /// <summary>Copies the common upper-left block; the rest is taken from the identity.</summary>
        public dmat4(dmat3 m) { this = Identity; m00 = m.m00; m01 = m.m01; m02 = m.m02; m10 = m.m10; m11 = m.m11; m12 = m.m12; m20 = m.m20; m21 = m.m21; m22 = m.m22; }

        public double this[int fieldIndex]
        {
            get { switch (fieldIndex) { case 0: return m00; case 1: return m01; case 2: return m02; case 3: return m03; case 4: return m10; case 5: return m11; case 6: return m12; case 7: return m13; case 8: return m20; case 9: return m21; case 10: return m22; case 11: return m23; case 12: return m30; case 13: return m31; case 14: return m32; case 15: return m33; default: throw new ArgumentOutOfRangeException(nameof(fieldIndex)); } }
            set { switch (fieldIndex) { case 0: m00 = value; break; case 1: m01 = value; break; case 2: m02 = value; break; case 3: m03 = value; break; case 4: m10 = value; break; case 5: m11 = value; break; case 6: m12 = value; break; case 7: m13 = value; break; case 8: m20 = value; break; case 9: m21 = value; break; case 10: m22 = value; break; case 11: m23 = value; break; case 12: m30 = value; break; case 13: m31 = value; break; case 14: m32 = value; break; case 15: m33 = value; break; default: throw new ArgumentOutOfRangeException(nameof(fieldIndex)); } }
        }
        public double this[int col, int row] { get => this[col * 4 + row]; set => this[col * 4 + row] = value; }
        public int Count => 16;
        public double[,] Values => new double[,] { { m00, m01, m02, m03 }, { m10, m11, m12, m13 }, { m20, m21, m22, m23 }, { m30, m31, m32, m33 } };
        public double[] Values1D => new[] { m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33 };
        public double[] ToArray() => Values1D;
        public IEnumerator<double> GetEnumerator() { yield return m00; yield return m01; yield return m02; yield return m03; yield return m10; yield return m11; yield return m12; yield return m13; yield return m20; yield return m21; yield return m22; yield return m23; yield return m30; yield return m31; yield return m32; yield return m33; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public dvec4 Column0 { get => new dvec4(m00, m01, m02, m03); set { m00 = value.x; m01 = value.y; m02 = value.z; m03 = value.w; } }
        public dvec4 Column1 { get => new dvec4(m10, m11, m12, m13); set { m10 = value.x; m11 = value.y; m12 = value.z; m13 = value.w; } }
        public dvec4 Column2 { get => new dvec4(m20, m21, m22, m23); set { m20 = value.x; m21 = value.y; m22 = value.z; m23 = value.w; } }
        public dvec4 Column3 { get => new dvec4(m30, m31, m32, m33); set { m30 = value.x; m31 = value.y; m32 = value.z; m33 = value.w; } }
        public dvec4 Row0 { get => new dvec4(m00, m10, m20, m30); set { m00 = value.x; m10 = value.y; m20 = value.z; m30 = value.w; } }
        public dvec4 Row1 { get => new dvec4(m01, m11, m21, m31); set { m01 = value.x; m11 = value.y; m21 = value.z; m31 = value.w; } }
        public dvec4 Row2 { get => new dvec4(m02, m12, m22, m32); set { m02 = value.x; m12 = value.y; m22 = value.z; m32 = value.w; } }
        public dvec4 Row3 { get => new dvec4(m03, m13, m23, m33); set { m03 = value.x; m13 = value.y; m23 = value.z; m33 = value.w; } }
        public dmat4 Transposed => new dmat4(m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33);
        public double Determinant => MatrixMath.Determinant(Values);
        /// <summary>The inverse; a singular matrix gives NaN or infinite elements.</summary>
        public dmat4 Inverse { get { var a = MatrixMath.Inverse(Values); return new dmat4(a[0, 0], a[0, 1], a[0, 2], a[0, 3], a[1, 0], a[1, 1], a[1, 2], a[1, 3], a[2, 0], a[2, 1], a[2, 2], a[2, 3], a[3, 0], a[3, 1], a[3, 2], a[3, 3]); } }

        public static dmat4 Zero => new dmat4();
        public static dmat4 Ones => new dmat4(1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1);
        public static dmat4 Identity => new dmat4(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);
        public static dmat4 AllNaN => new dmat4(double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN);

        public static dmat4 operator *(dmat4 a, dmat4 b) => new dmat4(a.m00 * b.m00 + a.m10 * b.m01 + a.m20 * b.m02 + a.m30 * b.m03, a.m01 * b.m00 + a.m11 * b.m01 + a.m21 * b.m02 + a.m31 * b.m03, a.m02 * b.m00 + a.m12 * b.m01 + a.m22 * b.m02 + a.m32 * b.m03, a.m03 * b.m00 + a.m13 * b.m01 + a.m23 * b.m02 + a.m33 * b.m03, a.m00 * b.m10 + a.m10 * b.m11 + a.m20 * b.m12 + a.m30 * b.m13, a.m01 * b.m10 + a.m11 * b.m11 + a.m21 * b.m12 + a.m31 * b.m13, a.m02 * b.m10 + a.m12 * b.m11 + a.m22 * b.m12 + a.m32 * b.m13, a.m03 * b.m10 + a.m13 * b.m11 + a.m23 * b.m12 + a.m33 * b.m13, a.m00 * b.m20 + a.m10 * b.m21 + a.m20 * b.m22 + a.m30 * b.m23, a.m01 * b.m20 + a.m11 * b.m21 + a.m21 * b.m22 + a.m31 * b.m23, a.m02 * b.m20 + a.m12 * b.m21 + a.m22 * b.m22 + a.m32 * b.m23, a.m03 * b.m20 + a.m13 * b.m21 + a.m23 * b.m22 + a.m33 * b.m23, a.m00 * b.m30 + a.m10 * b.m31 + a.m20 * b.m32 + a.m30 * b.m33, a.m01 * b.m30 + a.m11 * b.m31 + a.m21 * b.m32 + a.m31 * b.m33, a.m02 * b.m30 + a.m12 * b.m31 + a.m22 * b.m32 + a.m32 * b.m33, a.m03 * b.m30 + a.m13 * b.m31 + a.m23 * b.m32 + a.m33 * b.m33);
        public static dvec4 operator *(dmat4 m, dvec4 v) => new dvec4(m.m00 * v.x + m.m10 * v.y + m.m20 * v.z + m.m30 * v.w, m.m01 * v.x + m.m11 * v.y + m.m21 * v.z + m.m31 * v.w, m.m02 * v.x + m.m12 * v.y + m.m22 * v.z + m.m32 * v.w, m.m03 * v.x + m.m13 * v.y + m.m23 * v.z + m.m33 * v.w);
        public static dmat4 operator *(dmat4 m, double s) => new dmat4(m.m00 * s, m.m01 * s, m.m02 * s, m.m03 * s, m.m10 * s, m.m11 * s, m.m12 * s, m.m13 * s, m.m20 * s, m.m21 * s, m.m22 * s, m.m23 * s, m.m30 * s, m.m31 * s, m.m32 * s, m.m33 * s);
        public static dmat4 operator *(double s, dmat4 m) => m * s;
        public static dmat4 operator +(dmat4 a, dmat4 b) => new dmat4(a.m00 + b.m00, a.m01 + b.m01, a.m02 + b.m02, a.m03 + b.m03, a.m10 + b.m10, a.m11 + b.m11, a.m12 + b.m12, a.m13 + b.m13, a.m20 + b.m20, a.m21 + b.m21, a.m22 + b.m22, a.m23 + b.m23, a.m30 + b.m30, a.m31 + b.m31, a.m32 + b.m32, a.m33 + b.m33);
        public static dmat4 operator -(dmat4 a, dmat4 b) => new dmat4(a.m00 - b.m00, a.m01 - b.m01, a.m02 - b.m02, a.m03 - b.m03, a.m10 - b.m10, a.m11 - b.m11, a.m12 - b.m12, a.m13 - b.m13, a.m20 - b.m20, a.m21 - b.m21, a.m22 - b.m22, a.m23 - b.m23, a.m30 - b.m30, a.m31 - b.m31, a.m32 - b.m32, a.m33 - b.m33);
        public static bool operator ==(dmat4 a, dmat4 b) => a.Equals(b);
        public static bool operator !=(dmat4 a, dmat4 b) => !a.Equals(b);
        public bool Equals(dmat4 o) => m00.Equals(o.m00) && m01.Equals(o.m01) && m02.Equals(o.m02) && m03.Equals(o.m03) && m10.Equals(o.m10) && m11.Equals(o.m11) && m12.Equals(o.m12) && m13.Equals(o.m13) && m20.Equals(o.m20) && m21.Equals(o.m21) && m22.Equals(o.m22) && m23.Equals(o.m23) && m30.Equals(o.m30) && m31.Equals(o.m31) && m32.Equals(o.m32) && m33.Equals(o.m33);
        public override bool Equals(object obj) => obj is dmat4 o && Equals(o);
        /// <summary>
        /// This uses the same 17-seeded fold as dmat2, so the hash values differ from GlmSharp's.
        /// </summary>
        public override int GetHashCode() { unchecked { int h = 17; foreach (var d in this) h = h * 397 ^ d.GetHashCode(); return h; } }
        public override string ToString() => string.Join(", ", this);

        public static dmat4 Translate(double x, double y, double z) { var m = Identity; m.m30 = x; m.m31 = y; m.m32 = z; return m; }
        public static dmat4 Translate(dvec3 v) => Translate(v.x, v.y, v.z);
        public static dmat4 Scale(double x, double y, double z) { var m = Identity; m.m00 = x; m.m11 = y; m.m22 = z; return m; }
        public static dmat4 Scale(dvec3 v) => Scale(v.x, v.y, v.z);
        public static dmat4 Scale(double s) => Scale(s, s, s);
        /// <summary>Rotation about the z axis, counter-clockwise by the angle in radians.</summary>
        public static dmat4 RotateZ(double angleInRad) { var m = Identity; var c = Math.Cos(angleInRad); var s = Math.Sin(angleInRad); m.m00 = c; m.m01 = s; m.m10 = -s; m.m11 = c; return m; }
    }

    /// <summary>Determinant and inverse of small square matrices by Gaussian elimination.</summary>
    internal static class MatrixMath
    {
        /// <summary>
        /// The pivoted elimination here rounds differently from GlmSharp, which writes the cofactor
        /// expansion out in full. Results can therefore differ from GlmSharp's in the last bits, so
        /// a matrix GlmSharp finds exactly singular may get a tiny nonzero determinant here, or the
        /// reverse.
        /// </summary>
        public static double Determinant(double[,] m)
        {
            int n = m.GetLength(0);
            var a = (double[,])m.Clone();
            double det = 1;
            for (int i = 0; i < n; i++)
            {
                int p = i;
                for (int k = i + 1; k < n; k++)
                    if (Math.Abs(a[k, i]) > Math.Abs(a[p, i])) p = k;
                if (a[p, i] == 0) return 0;
                if (p != i) { Swap(a, p, i); det = -det; }
                det *= a[i, i];
                for (int k = i + 1; k < n; k++)
                {
                    double f = a[k, i] / a[i, i];
                    for (int j = i; j < n; j++) a[k, j] -= f * a[i, j];
                }
            }
            return det;
        }

        /// <summary>
        /// Gauss-Jordan elimination rounds differently from GlmSharp's adjugate-over-determinant
        /// inverse, so elements can differ from GlmSharp's in the last bits.
        /// </summary>
        public static double[,] Inverse(double[,] m)
        {
            int n = m.GetLength(0);
            var a = (double[,])m.Clone();
            var inv = new double[n, n];
            for (int i = 0; i < n; i++) inv[i, i] = 1;
            for (int i = 0; i < n; i++)
            {
                int p = i;
                for (int k = i + 1; k < n; k++)
                    if (Math.Abs(a[k, i]) > Math.Abs(a[p, i])) p = k;
                Swap(a, p, i);
                Swap(inv, p, i);
                double d = a[i, i];
                for (int j = 0; j < n; j++) { a[i, j] /= d; inv[i, j] /= d; }
                for (int k = 0; k < n; k++)
                {
                    if (k == i) continue;
                    double f = a[k, i];
                    for (int j = 0; j < n; j++) { a[k, j] -= f * a[i, j]; inv[k, j] -= f * inv[i, j]; }
                }
            }
            return inv;
        }

        private static void Swap(double[,] a, int r1, int r2)
        {
            if (r1 == r2) return;
            for (int j = 0; j < a.GetLength(1); j++) { var t = a[r1, j]; a[r1, j] = a[r2, j]; a[r2, j] = t; }
        }
    }
}
