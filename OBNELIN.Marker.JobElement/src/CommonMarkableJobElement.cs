using System;
using GlmSharp;
using OBNELIN.Marker.DependencyFactory;

namespace OBNELIN.Marker.JobElement
{
    /// <summary>
    /// The transformations shared by markable elements, flows and holders: each one changes the
    /// model matrix of the given configuration.
    /// </summary>
    public class CommonMarkableJobElement
    {
        public MarkableConfiguration MarkableConfiguration { get; set; }

        public CommonMarkableJobElement()
        {
            MarkableConfiguration = InstanceResolver.Create<MarkableConfiguration>();
        }

        /// <summary>
        /// Applies the matrix after the current transformation (in the parent's coordinates).
        /// </summary>
        public void Transform(dmat4 transformationMatrix) => Update(transformationMatrix * MarkableConfiguration.ModelMatrix);

        public void CenterToOrigin() => MoveTo(dvec3.Zero);

        /// <summary>
        /// Scales in the element's own coordinates, so its position stays.
        /// </summary>
        public void Scale(double uniformScale) => Scale(new dvec3(uniformScale));

        public void Scale(dvec3 scale) => Update(MarkableConfiguration.ModelMatrix * dmat4.Scale(scale));

        /// <summary>
        /// Scales in the parent's coordinates, so the position is scaled too.
        /// </summary>
        public void ScalePrepend(double uniformScale) => ScalePrepend(new dvec3(uniformScale));

        public void ScalePrepend(dvec3 scale) => Update(dmat4.Scale(scale) * MarkableConfiguration.ModelMatrix);

        /// <summary>
        /// Rotates by the angle in radians around the axis through the element's position.
        /// </summary>
        public void Rotate(double angle, dvec3 axis) => Update(MarkableConfiguration.ModelMatrix * RotationMatrix(angle, axis));

        public void Translate(dvec3 translation) => Update(dmat4.Translate(translation) * MarkableConfiguration.ModelMatrix);

        /// <summary>
        /// Mirrors the flagged axes around the pivot, given in the element's coordinates when
        /// isRelative is set, else in the parent's.
        /// </summary>
        public void Flip(bvec3 axesFlag, bool isRelative, dvec3 pivot)
        {
            var mirror = dmat4.Translate(pivot) * dmat4.Scale(axesFlag.x ? -1 : 1, axesFlag.y ? -1 : 1, axesFlag.z ? -1 : 1) * dmat4.Translate(-pivot);
            var flippedAxes = MarkableConfiguration.FlippedAxes;
            Update(isRelative ? MarkableConfiguration.ModelMatrix * mirror : mirror * MarkableConfiguration.ModelMatrix);
            MarkableConfiguration.FlippedAxes = new bvec3(flippedAxes.x ^ axesFlag.x, flippedAxes.y ^ axesFlag.y, flippedAxes.z ^ axesFlag.z);
        }

        /// <summary>
        /// Places the element's origin at the offset.
        /// </summary>
        public void MoveTo(dvec3 offset)
        {
            MarkableConfiguration.Offset = offset;
            MarkableConfiguration.IsDirty = true;
        }

        /// <summary>
        /// True when the point is the element's origin.
        /// </summary>
        public bool HasPoint(dvec3 point) => MarkableConfiguration.Offset == point;

        private void Update(dmat4 modelMatrix)
        {
            MarkableConfiguration.ModelMatrix = modelMatrix;
            MarkableConfiguration.IsDirty = true;
        }

        private static dmat4 RotationMatrix(double angle, dvec3 axis)
        {
            var a = axis.Normalized;
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            // Column-major, counter-clockwise around the axis (Rodrigues' formula).
            return new dmat4(
                t * a.x * a.x + c, t * a.x * a.y + s * a.z, t * a.x * a.z - s * a.y, 0,
                t * a.x * a.y - s * a.z, t * a.y * a.y + c, t * a.y * a.z + s * a.x, 0,
                t * a.x * a.z + s * a.y, t * a.y * a.z - s * a.x, t * a.z * a.z + c, 0,
                0, 0, 0, 1);
        }
    }
}
