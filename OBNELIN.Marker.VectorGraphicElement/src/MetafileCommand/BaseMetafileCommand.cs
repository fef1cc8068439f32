using OBNELIN.Marker.Common;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.VectorGraphicElement.GUI;
using System;
using System.Collections.Generic;

namespace OBNELIN.Marker.VectorGraphicElement.MetafileCommand
{
    /// <summary>
    /// Base for all drawing segments; each segment keeps its own start and end point in
    /// SegmentEndPointPair, and subclasses derive the geometry from them.
    /// </summary>
    public abstract class BaseMetafileCommand
    {
        private bool _suspendCommandChanged = false;

        /// <summary>
        /// Tolerance for scale and coordinate comparisons.
        /// </summary>
        protected const double ScaleDelta = 5e-7;
        protected const double Delta = 5e2;     // for 0.1 mm accuracy
        /// <summary>
        /// Used both as a radian tolerance and as a relative tolerance for scale ratios.
        /// </summary>
        protected const double AngleDelta = 0.01;

        public abstract string Label { get; }

        public abstract GlmSharp.dvec3 this[int index] { get; set; }

        protected abstract void DoCopyFrom(BaseMetafileCommand source);
        protected abstract void DoTransform(GlmSharp.dmat4 transformation);
        protected abstract void DoInvert();
        protected abstract GlmSharp.dvec3 DoUpdateEndPoint(GlmSharp.dvec3 startingPoint);

        public bool IsGeometric { get; protected set; }
        protected Func<Type, BaseMetafileCommand> MetafileCommandFactory { get; private set; }
        public (GlmSharp.dvec3 startPoint, GlmSharp.dvec3 endPoint) SegmentEndPointPair { get; set; }
        internal string CommandType { get; }

        public virtual double? Length { get => null; }
        public virtual int PointCount { get => 0; } 

        public event Action<BaseMetafileCommand> CommandChanged;

        protected BaseMetafileCommand()
        {
            IsGeometric = true;
            // Starts at origin-origin until UpdateEndPoint or the caller sets real points.
            SegmentEndPointPair = (GlmSharp.dvec3.Zero, GlmSharp.dvec3.Zero);
            InjectDependencies();
            CommandType = GetType().FullName; // Type with namespace.
        }

        private void InjectDependencies()
        {
            // Subclasses create sibling segment types through this factory instead of constructing
            // them directly.
            MetafileCommandFactory = InstanceResolver.Create<Func<Type, BaseMetafileCommand>>();
        }

        /// <summary>
        /// Generates the supportive control points used in the GUI interface.
        /// </summary>
        /// <returns>A list of support control points, can be empty. </returns>
        public virtual IList<GlmSharp.dvec3> GenerateCommandPoints()
        {
            return new List<GlmSharp.dvec3>();
        }

        /// <summary>
        /// One change event is raised after the subclass copies, whatever it changed.
        /// </summary>
        public BaseMetafileCommand CopyFrom(BaseMetafileCommand source)
        {
            DoCopyFrom(source);
            InvokeCommandChanged();
            return this;
        }

        /// <remarks>Compares properties that has to be reflected to the <see cref="PropertyMask"/>.</remarks>
        public virtual void CompareWith(BaseMetafileCommand other, PropertyMask dirtyStatusMask)
        {
            if (other is null)
                throw new ApplicationException("Parameter \"other\" cannot be null");
            DoCompareWith(other, dirtyStatusMask);
        }
        /// <remarks>Compares properties that has to be reflected to the <see cref="PropertyMask"/>.</remarks>
        protected virtual void DoCompareWith(BaseMetafileCommand other, PropertyMask dirtyStatusMask) { }

        public BaseMetafileCommandView ShowUI(string id)
            => ShowUI(id, null);
        /// <remarks>Adds primitive properties by which this command is editable in command settings window.
        /// There should be corresponding fields in the <see cref="BaseMetafileCommandView"/> for these primitives.
        /// When <paramref name="dirtyStatusMask"/> is not null, <see cref="PropertyMask.PropertyMap"/> should contains
        /// same properties found in this object and it should be used instead.</remarks>
        public virtual BaseMetafileCommandView ShowUI(string id, PropertyMask dirtyStatusMask)
            => null;

        /// <summary>This method get invoked right after command settings window has been closed. (Unless it's closed with cancel.)</summary>
        public virtual void ShowUICallback(BaseMetafileCommandView settingsView) { }

        protected virtual void InvokeCommandChanged()
        {
            if (!_suspendCommandChanged)
                DoInvokeCommandChanged();
        }
        protected void DoInvokeCommandChanged()
        {
            CommandChanged?.Invoke(this);
        }

        private static GlmSharp.dvec3 TransformPoint(GlmSharp.dvec3 point, GlmSharp.dmat4 transformation)
        {
            return Utils.TransformPoint(point, transformation, true);
        }

        internal void Transform(GlmSharp.dmat4 transformation)
        {
            // To reduce the number of CommandChanged events, update position (SegmentEndPointPair), because it uses geometric attributes.
            _suspendCommandChanged = true;
            DoTransform(transformation);
            _suspendCommandChanged = false;
            var oldStart = SegmentEndPointPair.Item1;
            var newStart = TransformPoint(oldStart, transformation);
            var oldEnd = SegmentEndPointPair.Item2;
            var newEnd = TransformPoint(oldEnd, transformation);
            // End points are transformed on their own, not recomputed from the new geometry.
            SegmentEndPointPair = (newStart, newEnd);
        }

        internal void Invert()
        {
            // To reduce the number of CommandChanged events, we directly swap the segment end points in the base class.
            _suspendCommandChanged = true;
            DoInvert();
            _suspendCommandChanged = false;
            SegmentEndPointPair = (SegmentEndPointPair.Item2, SegmentEndPointPair.Item1);
        }
        public virtual double? GetTransformedLength(GlmSharp.dmat4 transformation)
        {
            return null;
        }
        /// <summary>
        /// The start is stored before DoUpdateEndPoint runs, because subclasses may read
        /// SegmentEndPointPair.Item1 while computing the end.
        /// </summary>
        public virtual GlmSharp.dvec3 UpdateEndPoint(GlmSharp.dvec3 startingPoint)
        {
            SegmentEndPointPair = (startingPoint, SegmentEndPointPair.Item2);
            var endPoint = DoUpdateEndPoint(startingPoint);
            SegmentEndPointPair = (SegmentEndPointPair.Item1, endPoint);
            return endPoint;
        }

        public static bool AreVecsEqual(GlmSharp.dvec3 p1, GlmSharp.dvec3 p2, double d) =>
            Math.Abs(p1.x - p2.x) < d &&
            Math.Abs(p1.y - p2.y) < d &&
            Math.Abs(p1.z - p2.z) < d;

        public virtual bool IsEqual(object obj, double delta = Delta)
        {
            // Casting throws for a non-command obj; null is not checked.
            var arcMO = (BaseMetafileCommand)obj;
            var isEqual = AreVecsEqual(SegmentEndPointPair.Item1, arcMO.SegmentEndPointPair.Item1, delta);
            isEqual = isEqual && AreVecsEqual(SegmentEndPointPair.Item2, arcMO.SegmentEndPointPair.Item2, delta);
            return isEqual;
        }
        public virtual PolyLineMetafileCommand CreatePolyline(int numOfPoints = 500, double delta = 100)
        {
            return null;
        }
        public virtual List<QuadraticCurveToMetafileCommand> CreateQuadraticCurves()
        {
            return null;
        }
        public virtual List<CubicCurveToMetafileCommand> CreateCubicCurves()
        {
            return null;
        }
        public virtual ArcToMetafileCommand CreateArc(int startIdx = -1, int numberOfPoints = 0, double delta = 100)
        {
            return null;
        }

        public virtual EllipseToMetafileCommand CreateEllipse()
        {
            return null;
        }
        public virtual void SetZCoordsToZero()
        {
            var pnts = this.SegmentEndPointPair;
            var start = pnts.Item1;
            var end = pnts.Item2;
            start.z = end.z = 0.0;
            this.SegmentEndPointPair = (start, end);
        }
        public virtual List<BaseMetafileCommand> SplitIntoTwo()
        {
            return new List<BaseMetafileCommand>();
        }
        public (BaseMetafileCommand leftPart, BaseMetafileCommand rightPart) SplitByLength(double length, GlmSharp.dmat4 transformation)
        {
            var l = GetTransformedLength(transformation);
            // A null length reads as 0, so any length >= 0 returns the whole command unsplit; the
            // same happens when the split length reaches or exceeds the full length.
            if (!IsGeometric || length >= l.GetValueOrDefault())
                return (this, null);
            return DoSplitByLength(length, transformation);
        }
        protected virtual (BaseMetafileCommand leftPart, BaseMetafileCommand rightPart) DoSplitByLength(double length, GlmSharp.dmat4 transformation)
        {
            return (this, null);
        }
    }
}
