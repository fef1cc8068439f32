using System;

namespace OBNELIN.SPICE3.Utils
{
    /// <summary>
    /// Affine 3D transform: p' = A * p + b. _A is the 3x3 matrix stored row by row ([row, column]
    /// indexer), _b the translation (single-index indexer and Offset). A new transform is the
    /// identity. Scale, RotateZ and RotateAround apply after what the transform already does.
    /// </summary>
    [Serializable]
    public class Transform3D
    {
        public double[] _A = new double[9];
        public double[] _b = new double[3];

        public Transform3D()
        {
            SetIdentity();
        }

        /// <summary>
        /// Holds no resource; the legacy command list disposes what it contains.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// A new identity transform on each read, so changing it changes no shared value.
        /// </summary>
        public static Transform3D Identity => new Transform3D();

        public double this[int row, int column]
        {
            get { return _A[row * 3 + column]; }
            set { _A[row * 3 + column] = value; }
        }

        public double this[int index]
        {
            get { return _b[index]; }
            set { _b[index] = value; }
        }

        public Point3D Offset
        {
            get { return new Point3D(_b[0], _b[1], _b[2]); }
            set
            {
                _b[0] = value.X;
                _b[1] = value.Y;
                _b[2] = value.Z;
            }
        }

        public void SetIdentity()
        {
            for (int i = 0; i < 9; i++)
                _A[i] = i % 4 == 0 ? 1.0 : 0.0;
            _b[0] = _b[1] = _b[2] = 0.0;
        }

        public Point3D Transform(Point3D p)
        {
            return TransformWithoutTranslation(p) + Offset;
        }

        public Point3D TransformWithoutTranslation(Point3D p)
        {
            return new Point3D(
                _A[0] * p.X + _A[1] * p.Y + _A[2] * p.Z,
                _A[3] * p.X + _A[4] * p.Y + _A[5] * p.Z,
                _A[6] * p.X + _A[7] * p.Y + _A[8] * p.Z);
        }

        public void TransformWithoutTranslation(ref Point3D p)
        {
            p = TransformWithoutTranslation(p);
        }

        /// <summary>
        /// The inverse transform: A^-1 and -A^-1 * b. A singular matrix gives infinite or NaN
        /// entries.
        /// </summary>
        public Transform3D Inverse()
        {
            double[] a = _A;
            double c00 = a[4] * a[8] - a[5] * a[7];
            double c01 = a[5] * a[6] - a[3] * a[8];
            double c02 = a[3] * a[7] - a[4] * a[6];
            double invDet = 1.0 / (a[0] * c00 + a[1] * c01 + a[2] * c02);
            var inv = new Transform3D();
            inv._A = new double[9]
            {
                c00 * invDet, (a[2] * a[7] - a[1] * a[8]) * invDet, (a[1] * a[5] - a[2] * a[4]) * invDet,
                c01 * invDet, (a[0] * a[8] - a[2] * a[6]) * invDet, (a[2] * a[3] - a[0] * a[5]) * invDet,
                c02 * invDet, (a[1] * a[6] - a[0] * a[7]) * invDet, (a[0] * a[4] - a[1] * a[3]) * invDet,
            };
            inv.Offset = -inv.TransformWithoutTranslation(Offset);
            return inv;
        }

        /// <summary>
        /// Applies m (row by row) after this transform: A = m * A, b = m * b.
        /// </summary>
        void PreMultiply(double[] m)
        {
            var a = new double[9];
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    a[r * 3 + c] = m[r * 3] * _A[c] + m[r * 3 + 1] * _A[3 + c] + m[r * 3 + 2] * _A[6 + c];
            _A = a;
            var t = new Transform3D { _A = m };
            Offset = t.TransformWithoutTranslation(Offset);
        }

        public void Scale(double x, double y, double z = 1.0)
        {
            PreMultiply(new double[] { x, 0, 0, 0, y, 0, 0, 0, z });
        }

        public void Scale(Point2D scale)
        {
            Scale(scale.X, scale.Y);
        }

        public void RotateZ(double radians)
        {
            double c = Math.Cos(radians), s = Math.Sin(radians);
            PreMultiply(new double[] { c, -s, 0, s, c, 0, 0, 0, 1 });
        }

        /// <summary>
        /// Rotates by radians around the axis through the origin (right hand rule) and returns
        /// this transform.
        /// </summary>
        public Transform3D RotateAround(Point3D axis, double radians)
        {
            Point3D u = axis.Normalize();
            double c = Math.Cos(radians), s = Math.Sin(radians), t = 1 - c;
            PreMultiply(new double[]
            {
                t * u.X * u.X + c, t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y,
                t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z - s * u.X,
                t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c,
            });
            return this;
        }
    }
}
