using System.Runtime.Serialization;
using System.Text;
using System;
using GlmSharp;
using System.Globalization;

namespace OBNELIN.ScanfieldManager
{
    /// <summary>
    /// Represents the transform to apply to each point in a field.
    /// Is represented by a matrix and an offset. Implements an affine linear transformation, i.e.
    /// </summary>
    ///
    /// <remarks>
    /// ( y_x ) = ( A_xx  A_xy ) ( x_x )  +  ( b_x )
    /// ( y_y ) = ( A_yx  A_yy ) ( x_y )     ( b_y )
    /// </remarks>
    [Serializable]
    [DataContract]
    public class Transform2D : IEquatable<Transform2D>
    {
        /// <returns>The identity transform.</returns>
        public static Transform2D Identity => new Transform2D();

        /// <summary>
        /// The matrix A.
        /// </summary>
        [DataMember]
        public dmat2 Matrix
        {
            get => _matrix;
            set => _matrix = value;
        }

        /// <summary>
        /// The offset b.
        /// </summary>
        [DataMember]
        public dvec2 Offset
        {
            get => _offset;
            set => _offset = value;
        }

        /// <summary>
        /// Determinant of A.
        /// </summary>
        public double Determinant => _matrix.Determinant;

        /// <summary>
        /// Returns a matrix element: this[row, column] corresponds to A_ij
        /// </summary>
        public double this[int row, int column]
        {
            // GlmSharp indexes matrices as [column, row], so the arguments are swapped to give
            // this[row, column] = A_row,column. Example: this[0, 1] is A_xy.
            get => _matrix[column, row];
            set => _matrix[column, row] = value;
        }

        /// <summary>
        /// Returns offset element:
        /// this[0 / 1] corresponds to b_x / b_y
        /// </summary>
        public double this[int index]
        {
            get => _offset[index];
            set => _offset[index] = value;
        }

        /// <summary>
        /// Creates an identity transform.
        /// </summary>
        public Transform2D()
        {
            SetIdentity();
        }

        /// <summary>
        /// Copies the values of other transform to this one.
        /// </summary>
        public void CopyFrom(Transform2D other)
        {
            _matrix = other.Matrix;
            _offset = other.Offset;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // An object of any other type becomes null here and compares unequal.
            return Equals(obj as Transform2D);
        }

        public bool Equals(Transform2D rhs)
        {
            // Reference comparison, because == is not overloaded for this class.
            if (this == rhs)
            {
                return true;
            }

            // If parameter is null, return false.
            if (rhs == null)
            {
                return false;
            }

            // compare matrices
            const double eps = 1.0E-12;
            // All four matrix elements and both offsets must match within an absolute 1e-12. The
            // flat index r*2+c visits each element once whatever the storage order.
            for (int r = 0; r < 2; r++)
            {
                if (Math.Abs(_offset[r] - rhs._offset[r]) > eps)
                {
                    return false;
                }
                for (int c = 0; c < 2; c++)
                {
                    if (Math.Abs(_matrix[r*2+c] - rhs._matrix[r*2+c]) > eps)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            int hash = 0;
            for (int r = 0; r < 2; r++)
            {
                hash ^= _offset[r].GetHashCode();
                for (int c = 0; c < 2; c++)
                {
                    hash ^= _matrix[r * 2 + c].GetHashCode();
                }
            }


            return hash;
        }

        /// <summary>
        /// Sets the transform to identity i.e. A = 1 and b = 0.
        /// </summary>
        public void SetIdentity()
        {
            for (int r = 0; r < 2; r++)
            {
                _offset[r] = 0f;
                for (int c = 0; c < 2; c++)
                {
                    // Flat indices 0 and 3 are the diagonal in either storage order, so the result
                    // is the identity.
                    _matrix[r * 2 + c] = (r == c) ? 1.0 : 0.0;
                }
            }
        }

        /// <summary>
        /// Appends a matrix to this transform.
        /// </summary>
        /// <remarks>
        /// After this operation, A and b have the following values:
        ///    A = matrix * A_old
        ///    b = matrix * b_old
        /// </remarks>
        private void Append(dmat2 matrix)
        {
            // Left multiplication applies the new matrix after the existing transform: M(Ax + b) =
            // MAx + Mb, so the offset is rotated or scaled as well.
            _matrix = matrix * _matrix;
            _offset = matrix * _offset;
        }

        /// <summary>
        /// Rotates the transform by the given angle in radians in the x/y plane.
        /// </summary>
        /// <remarks>
        /// After this operation, A and b have the following values:
        ///    A = RotationMatrix * A_old
        ///    b = RotationMatrix * b_old
        /// </remarks>
        public void Rotate(double radians)
        {
            double sin = Math.Sin(radians);
            double cos = Math.Cos(radians);
            dmat2 rotMat = new dmat2() { };
            // With GlmSharp's [column, row] indexing this builds A = (cos -sin; sin cos), a
            // counter-clockwise rotation. Example: radians = π/2 maps (1, 0) to (0, 1).
            rotMat[0, 0] = cos;
            rotMat[0, 1] = sin;
            rotMat[1, 0] = -sin;
            rotMat[1, 1] = cos;
            Append(rotMat);
        }

        /// <summary>
        /// Scale the transform in all x/y plane.
        /// </summary>
        /// <remarks>
        /// After this operation, A and b have the following values:
        ///    A = DiagonalMatrix(scale) * A_old
        ///    b = DiagonalMatrix(scale) * b_old
        /// </remarks>
        public void Scale(dvec2 scale)
        {
            // Order matters. Scale (2, 3) applied after Translate((1, 1)) gives b = (2, 3);
            // applied before it, b stays (1, 1).
            dmat2 scaleMat = new dmat2(scale.x, 0, 0, scale.y);
            Append(scaleMat);
        }

        /// <summary>
        /// Translates the transform by the given offset.
        /// </summary>
        /// <remarks>
        /// After this operation, b has the following value:
        ///    b = b_old + offset
        /// </remarks>
        public void Translate(dvec2 offset) => _offset += offset;

        /// <summary>
        /// Applies the transform to a point.
        /// </summary>
        /// <remarks>
        /// After this operation, point has the following value:
        ///    point = A * point_old + b
        /// </remarks>
        public void Transform(ref dvec2 point)
        {
            point = _matrix * point + _offset;
        }

        /// <summary>
        /// Applies the transform to a point.
        /// </summary>
        /// <returns>
        /// The transformed point: A * point + b
        /// </returns>
        public dvec2 Transform(dvec2 point) => _matrix * point + _offset;

        /// <summary>
        /// Transforms a point without applying the translation offset.
        /// </summary>
        /// <remarks>
        /// After this operation, point has the following value:
        ///    point = A * point_old
        /// </remarks>
        public void TransformWithoutTranslation(ref dvec2 point)
        {
            point = _matrix * point;
        }

        /// <summary>
        /// Transforms a point without applying the translation offset.
        /// </summary>
        /// <returns>
        /// The transformed point: A * point
        /// </returns>
        public dvec2 TransformWithoutTranslation(dvec2 point) => _matrix*point;

        /// <summary>
        /// Calculates the inverse transform.
        /// </summary>
        /// <exception cref="ArithmeticException">
        /// If the transform has a zero determinant.
        /// This means the transform cannot be inverted.
        /// </exception>
        public Transform2D Inverse()
        {
            // The threshold is absolute. A uniform scale of 0.0009 (determinant 8.1e-7) already
            // throws.
            if (Math.Abs(Determinant) < 1.0E-6)
            {
                throw new ArithmeticException("Unable to calculate the inverse!");
            }

            Transform2D invTrans = new Transform2D { _matrix = _matrix.Inverse };
            // b' = -A⁻¹ b. Example: A = 2I, b = (2, 4) gives A⁻¹ = 0.5I and b' = (-1, -2).
            invTrans._offset =  -1.0 * invTrans._matrix * _offset;
            return invTrans;
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("A = ( ");
            for (int r = 0; r < 2; r++)
            {
                builder.AppendFormat("{0}( ", (r > 0 ? "; " : ""));
                for (int c = 0; c < 2; c++)
                {
                    // Flat index r + 2*c is row r, column c in GlmSharp's column-major storage, so
                    // rows print in order. Identity prints as "A = ( ( 1 / 0 ); ( 0 / 1 ) ); b = (
                    // 0 / 0 )". Invariant culture keeps "." as the decimal separator in any
                    // locale.
                    builder.AppendFormat(
                        CultureInfo.InvariantCulture,
                        "{0}{1}",
                        (c > 0 ? " / " : ""),
                        _matrix[r + 2 * c].ToString(CultureInfo.InvariantCulture));
                }
                builder.Append(" )");
            }
            builder.Append(" ); b = ( ");
            for (int r = 0; r < 2; r++)
            {
                builder.AppendFormat(
                    CultureInfo.InvariantCulture,
                    "{0}{1}",
                    (r > 0 ? " / " : ""),
                    _offset[r].ToString(CultureInfo.InvariantCulture));
            }
            builder.Append(" )");

            return builder.ToString();
        }

        // --------------------------------------------------
        // Private
        // --------------------------------------------------
        private dmat2 _matrix = new dmat2();
        private dvec2 _offset = new dvec2();
    }
}
