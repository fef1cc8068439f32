/*
 * Treats four Point4D fields as the rows of a 4x4 matrix and inverts its upper-left 2x2 block, its
 * 3x3 block or the whole matrix. Each method forms the adjugate from cofactors and divides by the
 * determinant. The result starts from default, so entries outside the inverted block stay zero. No
 * method checks the determinant: a singular matrix gives infinite or NaN entries rather than an
 * exception.
 */
using OBNELIN.SPICE3.Utils;
using System.Runtime.CompilerServices;
using static OBNELIN.SPICE3.CorrectionTable;

namespace OBNELIN.SPICE3 {

    // Used by inverse correction
    internal struct Matrix4x4 {
        /// <summary>
        /// X, Y, Z and M are rows, and their components are columns. For example, X.Y is row X,
        /// column Y.
        /// </summary>
        internal Point4D X, Y, Z, M;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal Matrix4x4 Invert2x2() {
            double det = X.X * Y.Y - X.Y * Y.X;
            var id = 1 / det;
            Matrix4x4 inverse = default;
            inverse.X.X = id * Y.Y;
            inverse.X.Y = id * -X.Y;
            inverse.Y.X = id * -Y.X;
            inverse.Y.Y = id * X.X;
            return inverse;
        }

        /// <summary>
        /// Compute inverse of an invertible 3x3 matrix
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal Matrix4x4 Invert3x3() {
            // Store cofactors
            double cof11 = Y.Y * Z.Z - Z.Y * Y.Z;
            // cofRC is the signed cofactor of row R and column C. For example, cof12 = -(Y.X*Z.Z -
            // Y.Z*Z.X).
            double cof12 = Z.X * Y.Z - Y.X * Z.Z;
            double cof13 = Y.X * Z.Y - Z.X * Y.Y;
            double cof21 = Z.Y * X.Z - X.Y * Z.Z;
            double cof22 = X.X * Z.Z - Z.X * X.Z;
            double cof23 = Z.X * X.Y - X.X * Z.Y;
            double cof31 = X.Y * Y.Z - Y.Y * X.Z;
            double cof32 = Y.X * X.Z - X.X * Y.Z;
            double cof33 = X.X * Y.Y - Y.X * X.Y;
            // Store determinant
            double det = X.X * cof11 + Y.X * cof21 + Z.X * cof31;
            // Compute inverse as transpose of cofactor matrix divided by determinant
            var id = 1 / det;
            // Storing cofRC at row C, column R below transposes the cofactors into the adjugate.
            // The determinant above is an expansion along the first column.
            Matrix4x4 inverse = default;
            inverse.X.X = cof11 * id;
            inverse.Y.X = cof12 * id;
            inverse.Z.X = cof13 * id;
            inverse.X.Y = cof21 * id;
            inverse.Y.Y = cof22 * id;
            inverse.Z.Y = cof23 * id;
            inverse.X.Z = cof31 * id;
            inverse.Y.Z = cof32 * id;
            inverse.Z.Z = cof33 * id;
            return inverse;
        }

        /// <summary>
        /// Compute inverse of an invertible 4x4 matrix
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal Matrix4x4 Invert4x4() {
            // Each entry is written as the already-transposed signed cofactor. For example,
            // inv.X.Y is the negated minor left after deleting row Y and column X, so inv is the
            // adjugate before scaling.
            Matrix4x4 inv = default;

            inv.X.X =
            Y.Y * Z.Z * M.M -
            Y.Y * Z.M * M.Z -
            Y.Z * Z.Y * M.M +
            Y.Z * Z.M * M.Y +
            Y.M * Z.Y * M.Z -
            Y.M * Z.Z * M.Y;
            inv.X.Y = -(
            X.Y * Z.Z * M.M -
            X.Y * Z.M * M.Z -
            X.Z * Z.Y * M.M +
            X.Z * Z.M * M.Y +
            X.M * Z.Y * M.Z -
            X.M * Z.Z * M.Y);
            inv.X.Z =
            X.Y * Y.Z * M.M -
            X.Y * Y.M * M.Z -
            X.Z * Y.Y * M.M +
            X.Z * Y.M * M.Y +
            X.M * Y.Y * M.Z -
            X.M * Y.Z * M.Y;
            inv.X.M = -(
            X.Y * Y.Z * Z.M -
            X.Y * Y.M * Z.Z -
            X.Z * Y.Y * Z.M +
            X.Z * Y.M * Z.Y +
            X.M * Y.Y * Z.Z -
            X.M * Y.Z * Z.Y);
            inv.Y.X = -(
            Y.X * Z.Z * M.M -
            Y.X * Z.M * M.Z -
            Y.Z * Z.X * M.M +
            Y.Z * Z.M * M.X +
            Y.M * Z.X * M.Z -
            Y.M * Z.Z * M.X);
            inv.Y.Y =
            X.X * Z.Z * M.M -
            X.X * Z.M * M.Z -
            X.Z * Z.X * M.M +
            X.Z * Z.M * M.X +
            X.M * Z.X * M.Z -
            X.M * Z.Z * M.X;
            inv.Y.Z = -(
            X.X * Y.Z * M.M -
            X.X * Y.M * M.Z -
            X.Z * Y.X * M.M +
            X.Z * Y.M * M.X +
            X.M * Y.X * M.Z -
            X.M * Y.Z * M.X);
            inv.Y.M =
            X.X * Y.Z * Z.M -
            X.X * Y.M * Z.Z -
            X.Z * Y.X * Z.M +
            X.Z * Y.M * Z.X +
            X.M * Y.X * Z.Z -
            X.M * Y.Z * Z.X;
            inv.Z.X =
            Y.X * Z.Y * M.M -
            Y.X * Z.M * M.Y -
            Y.Y * Z.X * M.M +
            Y.Y * Z.M * M.X +
            Y.M * Z.X * M.Y -
            Y.M * Z.Y * M.X;
            inv.Z.Y = -(
            X.X * Z.Y * M.M -
            X.X * Z.M * M.Y -
            X.Y * Z.X * M.M +
            X.Y * Z.M * M.X +
            X.M * Z.X * M.Y -
            X.M * Z.Y * M.X);
            inv.Z.Z =
            X.X * Y.Y * M.M -
            X.X * Y.M * M.Y -
            X.Y * Y.X * M.M +
            X.Y * Y.M * M.X +
            X.M * Y.X * M.Y -
            X.M * Y.Y * M.X;
            inv.Z.M = -(
            X.X * Y.Y * Z.M -
            X.X * Y.M * Z.Y -
            X.Y * Y.X * Z.M +
            X.Y * Y.M * Z.X +
            X.M * Y.X * Z.Y -
            X.M * Y.Y * Z.X);
            inv.M.X = -(
            Y.X * Z.Y * M.Z -
            Y.X * Z.Z * M.Y -
            Y.Y * Z.X * M.Z +
            Y.Y * Z.Z * M.X +
            Y.Z * Z.X * M.Y -
            Y.Z * Z.Y * M.X);
            inv.M.Y =
            X.X * Z.Y * M.Z -
            X.X * Z.Z * M.Y -
            X.Y * Z.X * M.Z +
            X.Y * Z.Z * M.X +
            X.Z * Z.X * M.Y -
            X.Z * Z.Y * M.X;
            inv.M.Z = -(
            X.X * Y.Y * M.Z -
            X.X * Y.Z * M.Y -
            X.Y * Y.X * M.Z +
            X.Y * Y.Z * M.X +
            X.Z * Y.X * M.Y -
            X.Z * Y.Y * M.X);
            inv.M.M =
            X.X * Y.Y * Z.Z -
            X.X * Y.Z * Z.Y -
            X.Y * Y.X * Z.Z +
            X.Y * Y.Z * Z.X +
            X.Z * Y.X * Z.Y -
            X.Z * Y.Y * Z.X;

            // Expands the determinant along the first column, reusing the first adjugate row as
            // its cofactors. A zero det makes id infinite, so the scaled entries turn infinite or
            // NaN.
            double det = X.X * inv.X.X + Y.X * inv.X.Y + Z.X * inv.X.Z + M.X * inv.X.M;
            var id = 1 / det;
            // Scales each row of the adjugate by 1/det to finish the inverse.
            inv.X *= id;
            inv.Y *= id;
            inv.Z *= id;
            inv.M *= id;
            return inv;
        }
    }
}
