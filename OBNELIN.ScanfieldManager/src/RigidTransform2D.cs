/*
 * Represents a 2D rigid motion mapping a point p to R·p + Offset, where R rotates counterclockwise
 * by Rotation radians. Only the angle and offset are serialized; the matrix is a cache that the
 * Rotation setter clears and the Matrix getter rebuilds. Rotate and Translate compose onto the
 * existing motion.
 */
using System;
using System.Runtime.Serialization;

using GlmSharp;

namespace OBNELIN.ScanfieldManager
{
    [Serializable]
    [DataContract]
    public class RigidTransform2D : IEquatable<RigidTransform2D>
    {
        public static RigidTransform2D Identity => new();

        private dmat2? _matrix = dmat2.Identity;
        private dmat2 Matrix
        {
            get
            {
                // Also rebuilds when deserialization left the field unset, since field
                // initializers do not run then.
                if (_matrix == null)
                    BuildMatrix(Rotation);

                return _matrix.Value;
            }
        }

        [DataMember]
        public double Rotation
        {
            get { return _rotation; }
            set { _rotation = value; _matrix = null; }
        }

        [DataMember]
        public dvec2 Offset { get => _offset; set => _offset = value; }

        private double _rotation = 0;
        private dvec2 _offset = new();

        /// <summary>
        /// Passes column first to the matrix indexer, so callers give row then column.
        /// </summary>
        public double this[int row, int column] => Matrix[column, row];

        /// <summary>
        /// Index 0 is the offset's x, 1 its y.
        /// </summary>
        public double this[int index] { get => _offset[index]; set => _offset[index] = value; }

        public override bool Equals(object? obj)
        {
            if (obj == null)
                return false;

            RigidTransform2D? rigidTransform2D = obj as RigidTransform2D;
            return Equals(rigidTransform2D);
        }

        public bool Equals(RigidTransform2D? rhs)
        {
            if (ReferenceEquals(this, rhs))
                return true;

            if (rhs == null)
                return false;

            // Each value may differ by up to 1e-12; angles a full turn apart count as unequal.
            return Math.Abs(Offset.x - rhs.Offset.x) <= 1e-12 && Math.Abs(Offset.y - rhs.Offset.y) <= 1e-12 && Math.Abs(Rotation - rhs.Rotation) <= 1e-12;
        }

        public override int GetHashCode()
        {
            int hashCode = Rotation.GetHashCode();
            for (int n = 0; n < 2; n++)
                hashCode ^= _offset[n].GetHashCode();

            return hashCode;
        }

        public void SetIdentity()
        {
            _matrix = dmat2.Identity;
            Rotation = 0;
            Offset = dvec2.Zero;
        }

        public RigidTransform2D Inverse()
        {
            RigidTransform2D transform = new();
            transform.Rotation = -Rotation;
            // Inverting p -> R·p + t gives R⁻¹·p - R⁻¹·t, and R⁻¹ is the new transform's matrix;
            // rotation π/2 with offset (1,0) inverts to -π/2 with offset (0,1).
            transform.Offset = -1 * transform.Matrix * Offset;

            return transform;
        }

        private void BuildMatrix(double radians)
        {
            double s = Math.Sin(radians);
            double c = Math.Cos(radians);

            // Arguments are column-major, giving [[c, -s], [s, c]], a counterclockwise rotation.
            _matrix = new dmat2(c, s, -s, c);
        }

        public void Rotate(double radians, dvec2 center)
        {
            // Loads the cache with only the added angle to rotate the offset about center; the
            // later Rotation update clears it so reads use the total angle. Offset (1,0) turned
            // π/2 about the origin becomes (0,1).
            BuildMatrix(radians);

            _offset = Matrix * (_offset - center) + center;

            Rotation += radians;
        }

        public void Rotate(double radians) => Rotate(radians, dvec2.Zero);

        public void Translate(dvec2 offset)
        {
            _offset += offset;
        }

        public dvec2 Transform(dvec2 point)
        {
            return Matrix * point + _offset;
        }

        public dvec2 TransformWithoutTranslation(dvec2 point)
        {
            return Matrix * point;
        }

        /// <summary>
        /// Convert to a more generic 2D transform.
        /// </summary>
        public Transform2D ToTransform2D()
        {
            Transform2D transform = new();
            transform.Rotate(Rotation);
            transform.Translate(Offset);

            return transform;
        }

        public override string ToString()
        {
            return string.Format("Rotation={0}, Offset=({1} / {2})", Rotation, Offset.x, Offset.y);
        }
    }
}
