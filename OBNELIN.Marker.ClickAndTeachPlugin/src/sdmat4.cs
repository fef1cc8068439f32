using GlmSharp;

namespace OBNELIN.Marker.ClickAndTeachPlugin
{
    /// <summary>
    /// A 4x4 matrix of doubles in row-column notation (Mrc: row r, column c; the translation stands
    /// in M14, M24, M34), as the process transformation is edited cell by cell. It converts to and
    /// from GlmSharp's column-major dmat4, where Mrc is column c-1, row r-1.
    /// </summary>
    public struct sdmat4
    {
        public double M11, M12, M13, M14;
        public double M21, M22, M23, M24;
        public double M31, M32, M33, M34;
        public double M41, M42, M43, M44;

        public static sdmat4 Identity => new sdmat4 { M11 = 1, M22 = 1, M33 = 1, M44 = 1 };

        public static implicit operator dmat4(sdmat4 m) => new dmat4(
            m.M11, m.M21, m.M31, m.M41,
            m.M12, m.M22, m.M32, m.M42,
            m.M13, m.M23, m.M33, m.M43,
            m.M14, m.M24, m.M34, m.M44);

        public static implicit operator sdmat4(dmat4 m) => new sdmat4
        {
            M11 = m.m00, M12 = m.m10, M13 = m.m20, M14 = m.m30,
            M21 = m.m01, M22 = m.m11, M23 = m.m21, M24 = m.m31,
            M31 = m.m02, M32 = m.m12, M33 = m.m22, M34 = m.m32,
            M41 = m.m03, M42 = m.m13, M43 = m.m23, M44 = m.m33
        };
    }
}
