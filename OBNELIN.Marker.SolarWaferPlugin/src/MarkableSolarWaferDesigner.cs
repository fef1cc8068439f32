/*
 * Generates a solar wafer line pattern as vector paths: horizontal lines across a square of side
 * Size, spaced so that TotalLines fit, drawn in alternating directions. Bands of lines that cross
 * bus bars are split into segments that skip each bus bar. BuildContent walks the bands from
 * bottom to top and shares one step counter, so each line's y and direction follow from its index.
 * Every line starts through AddPathWithTrajectory, which with LimitJerk on adds a deceleration, a
 * jerk-limited jump and an acceleration run-up as micro-vectors, and otherwise adds plain paths
 * for a skywriting pen. BuildContent relies on the mark speed and extension length set in
 * AlterPenSetPreBuild, and AlterPenSetPostBuild then fills the master and trajectory pens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.SolarWaferPlugin.Resources;
using OBNELIN.Shared;
using OBNELIN.Trajectory.JerkLimiter;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
namespace OBNELIN.Marker.SolarWaferPlugin
{
    /// <summary>
    /// Special generator for creating dashed wafer pattern.
    /// </summary>
    [PluginMetadata("Solar wafer designer",
                    "Special generator for creating dashed wafer pattern.")]
    public class MarkableSolarWaferDesigner : BaseMarkableVectorGraphic
    {
        #region Parameters and constants
        private bool mLimitJerk;
        private AccelerationPartParameter mAccelerationPart;
        private double mMarkSpeed; // Mark speed taken from the master pen
        private double mDashBackwardShift;
        private double mDashForwardShift;

        /// <summary>
        /// The IMax and Jm setters enforce only the upper bounds; the lower bounds are only handed
        /// to the settings view.
        /// </summary>
        private const double IMaxMin = 0.001;
        private const double IMaxMax = 1000;
        private const double JmMin = 5E-13;
        private const double JmMax = 1;

        /// <summary>
        /// Effect ids passed to SetData: the first carries the value put on the last path when jerk
        /// limiting is off, the second carries each path's dash pattern offset.
        /// </summary>
        private const SetDataMetafileCommandCode CoHEffectId = (SetDataMetafileCommandCode)12;
        private const SetDataMetafileCommandCode DashOffsetEffectId = (SetDataMetafileCommandCode)102;
        #endregion

        #region Computed Parameter and constants
        /// <summary>
        /// Tolerance used when comparing the master pen's mark and jump speeds in
        /// AlterPenSetPreBuild.
        /// </summary>
        protected double Delta => 1.0E-06;
        /// <summary>
        /// A new layer is created on each BuildContent call, and every path helper below appends to
        /// it.
        /// </summary>
        protected VectorGraphicLayer Layer { get; private set; }
        protected MarkerPen MasterPen { get; set; }
        protected int MasterPenNumber { get; set; }
        /// <summary>
        /// Pen slot for the first path's jump segment and, after the build, for the trajectory pen;
        /// it sits two above the master pen.
        /// </summary>
        protected int FirstJumpPenNumber => MasterPenNumber + 2;
        #endregion
        #region Public properties
        public double Size
        {
            get => mSize;
            set => UpdateField(ref mSize, value);
        }

        public int TotalLines
        {
            get => mTotalLines;
            set => UpdateField(ref mTotalLines, value);
        }
        /// <summary>
        /// Spacing that puts the first and last lines on the square's edges; the defaults give
        /// 208800 / (175 - 1) = 1200.
        /// </summary>
        public double LinePitch => Size / (TotalLines - 1);
        public dvec2 BusBarMargin
        {
            get => mBusBarMargin;
            set => UpdateField(ref mBusBarMargin, value);
        }
        public dvec2 BusBarSize
        {
            get => mBusBarSize;
            set => UpdateField(ref mBusBarSize, value);
        }
        public int BusBarColumns
        {
            get => mBusBarColumns;
            set => UpdateField(ref mBusBarColumns, value);
        }
        public int BusBarRows
        {
            get => mBusBarRows;
            set => UpdateField(ref mBusBarRows, value);
        }

        public List<double> DashPattern
        {
            get => mDashPattern;
            set => UpdateField(ref mDashPattern, value);
        }

        public double DashForwardShift
        {
            get => mDashForwardShift;
            set => UpdateField(ref mDashForwardShift, value);
        }

        public double DashBackwardShift
        {
            get => mDashBackwardShift;
            set => UpdateField(ref mDashBackwardShift, value);
        }

        /// <summary>
        /// The setter also mirrors the value into IsJerkLimited, which every build step checks.
        /// </summary>
        public bool LimitJerk
        {
            get => mLimitJerk;
            set
            {
                UpdateField(ref mLimitJerk, value);
                IsJerkLimited = value;
            }
        }

        /// <summary>
        /// Whether the paths are joined by jerk-limited trajectories (set through LimitJerk).
        /// </summary>
        protected bool IsJerkLimited { get; private set; }

        public double Theta1
        {
            get => mTheta1;
            set => UpdateField(ref mTheta1, value);
        }

        /// <summary>
        /// Throws above IMaxMax before storing; any value at or below it is accepted, including
        /// values under IMaxMin.
        /// </summary>
        public double IMax
        {
            get => mIMax;
            set
            {
                if (value > IMaxMax)
                {
                    throw new ArgumentException(string.Format(CTextIds.MessageErrorValueTooBigStr, IMaxMax));
                }
                UpdateField(ref mIMax, value);
            }
        }

        /// <summary>
        /// Throws above JmMax before storing; values under JmMin are not rejected here.
        /// </summary>
        public double Jm
        {
            get => mJm;
            set
            {
                if (value > JmMax)
                {
                    throw new ArgumentException(string.Format(CTextIds.MessageErrorValueTooBigStr, JmMax));
                }
                UpdateField(ref mJm, value);
            }
        }

        public double ExtensionTime
        {
            get => mExtensionTime;
            set => UpdateField(ref mExtensionTime, value);
        }

        /// <summary>
        /// The run-up length to reach mark speed is recomputed in DetermineParameters when jerk
        /// limiting is on; the extension length is set to mark speed times ExtensionTime in
        /// AlterPenSetPreBuild.
        /// </summary>
        private double mAccelerationVectorLength = 1;
        private double mExtensionVectorLength = 1E3;
        /// <summary>
        /// Derived from the scan field width in DetermineParameters, then used by every trajectory
        /// helper and by the jump pen speed.
        /// </summary>
        private double mDistanceToLaser = 1;

        /// <summary>
        /// Replaced by the scan controller's step period when jerk limiting is on.
        /// </summary>
        private double mSampleTime = 10.0;
        private double mIMax = 5;
        private double mJm = 1E-9;
        private List<double> mDashPattern = new List<double>();
        private int mBusBarRows = 8; // number of rows that crosses the busbar, number for 8 busbar on M2
        private int mBusBarColumns = 12; // number of colons that crosses the busbar, number for 8 busbar on M2
        private dvec2 mBusBarSize = new dvec2(3100, 11000);
        private dvec2 mBusBarMargin = new dvec2(6500, 12000);
        private int mTotalLines = 175;
        private double mSize = 208800;
        private double mTheta1 = 3.7E-8;
        private double mExtensionTime = 10;
        #endregion

        #region Constructors
        public MarkableSolarWaferDesigner()
        {
            // Initialize base class. (Need to be done in constructors of derived classes)
            IsFillable = false;
        }
        #endregion

        #region Implementation level.Override
        // Not from Base class but for internal purposes

        public override void Initialize()
        {
        }

        /// <summary>
        /// Needs at least one scan controller, uses the first and throws otherwise. The
        /// jerk-limited values use mMarkSpeed, so they reflect the pen seen in the last
        /// AlterPenSetPreBuild call.
        /// </summary>
        private void DetermineParameters()
        {
            if (!AvailableScanControllers.Any())
            {
                throw new ApplicationException(CTextIds.ApplicationExceptionNeedScanController);
            }

            var sc = AvailableScanControllers.First();

            mDistanceToLaser = 22.5 * Math.PI / (180.0 * sc.FieldSize.x);

            // Without jerk limiting only mDistanceToLaser is updated; the acceleration fields keep
            // their earlier values.
            if (!IsJerkLimited)
            {
                return;
            }

            mSampleTime = sc.StepPeriod;

            mAccelerationPart = new AccelerationPartParameter { Dt = mSampleTime, Theta1 = Theta1, IMax = IMax, Jm = Jm };

            // Run-up length for a unit x direction at mark speed; this one length is then used for
            // every line direction.
            mAccelerationVectorLength = TrajectoryVelocityTransition.GetAccelerationVector(
                new dvec2(1, 0),
                mMarkSpeed,
                mAccelerationPart,
                mDistanceToLaser).Length;
        }

        /// <summary>
        /// Called last in BuildContent to end the layer by heading back to the start of the first
        /// path.
        /// </summary>
        private void GenerateDashFirstPath()
        {
            if (!IsJerkLimited)
            {
                // Without jerk limiting, the last line gets the effect value 1000, and a path is
                // added at the first path's location.
                Layer.Paths.LastOrDefault()?.SetData(CoHEffectId, CTextIds.EffectDLODefault, new List<double> { 1000 });
                Layer.AddPath(Layer.Paths[0].Location);
                return;
            }

            VectorGraphicPath firstPath = Layer.Paths[0];
            // The first path's direction comes from its first micro-vector point; if its first
            // command is not a micro-vector, +x is assumed.
            dvec3 direction = firstPath.Commands[0] is MicroVectorMetafileCommand firstMicroCommand
                ? (firstMicroCommand.Points[0] - firstPath.Location).Normalized
                : new dvec3(1, 0, 0);

            // In jerk mode the first path starts one run-up plus extension length before the first
            // line, so adding that length back gives the line's start. With firstTrajectory false
            // this yields a deceleration and a jump back to the first path's location, with no
            // acceleration.
            dvec3 lastStartPosition = Layer.Paths.First().Location + direction * (mAccelerationVectorLength + mExtensionVectorLength);
            AddPathWithTrajectory(lastStartPosition, direction, firstTrajectory: false);
        }

        protected override void BuildContent()
        {
            DetermineParameters();

            // How many valid drawing steps are within the marker area in vertical direction (not counting the first (index: 0) and last step (index: totalSteps)
            int stepWindowBorder = (int)Math.Round(BusBarMargin.y / LinePitch);
            // With the defaults the margin band is 12000 / 1200 = 10 lines, a bus bar band is
            // 11000 / 1200 ≈ 9.17 → 9 lines, and a finger band is (208800 - 24000 - 88000) / 7 /
            // 1200 ≈ 11.52 → 12 lines.
            int busShortSegment = (int)Math.Round(BusBarSize.y / LinePitch);
            int fingerLongSegment =
                (int)Math.Round(
                    (Size - 2.0 *
                     BusBarMargin.y -
                     BusBarRows * BusBarSize.y)
                    / (BusBarRows - 1) /
                    LinePitch);

            // Shared by all band calls, so y and the alternating direction carry on from one band
            // to the next.
            int stepCount = 0;

            Layer = VectorGraphicEngine.AddLayer();

            // cahce values to increment/decrement before subsequent usages
            double dashForwardShift = DashForwardShift;
            // A positive forward shift is moved down one pattern length and a negative backward
            // shift up one, so for shifts within one pattern length both offsets used later are
            // non-negative. For example, pattern {800, 200} with forward shift 300 gives -700,
            // which is used as offset 700.
            if (dashForwardShift > 0)
            {
                dashForwardShift -= DashPattern.Sum();
            }

            double dashBackwardShift = DashBackwardShift;
            if (dashBackwardShift < 0)
            {
                dashBackwardShift += DashPattern.Sum();
            }

            // Band order: bottom margin, first bus bar row, then a finger band and a bus bar band
            // for each further row, then the top margin.
            DrawParallelMarkerLines(
                stepWindowBorder,
                ref stepCount,
                dashForwardShift,
                dashBackwardShift,
                out VectorGraphicPath currentPath);
            DrawParallelMarkerLinesWithBusBar(
                busShortSegment,
                ref stepCount,
                dashForwardShift,
                dashBackwardShift,
                ref currentPath);
            // Starts at 1 because the first bus bar band is already drawn above.
            for (int busbarIndex = 1; busbarIndex < BusBarRows; busbarIndex++)
            {
                DrawParallelMarkerLines(
                    fingerLongSegment,
                    ref stepCount,
                    dashForwardShift,
                    dashBackwardShift,
                    out currentPath);
                DrawParallelMarkerLinesWithBusBar(
                    busShortSegment,
                    ref stepCount,
                    dashForwardShift,
                    dashBackwardShift,
                    ref currentPath);
            }

            DrawParallelMarkerLines(
                stepWindowBorder,
                ref stepCount,
                dashForwardShift,
                dashBackwardShift,
                out currentPath);

            GenerateDashFirstPath();
        }

        private bool AreMarkerSegmentsDashed()
        {
            // A pattern needs at least a dash and a gap; with fewer entries the lines stay solid
            // and no offsets are set.
            return DashPattern.Count >= 2;
        }

        /// <summary>
        /// Adds path for specified iteration index
        /// </summary>
        /// <param name="location"></param>
        /// <param name="direction"></param>
        /// <param name="firstTrajectory">For curves only: whether or not to accelerate before the first command</param>
        /// <returns></returns>
        private VectorGraphicPath AddPathWithTrajectory(dvec3 location, dvec3 direction, bool firstTrajectory = true)
        {
            // If jerk is off we still need to move away from srPCA to enable CoH.
            if (!IsJerkLimited)
            {
                // Only the very first path of the layer goes through AddJumpSegment and gets the
                // jump pen; later ones are plain paths.
                var jumpPath = Layer.Paths.Any()
                    ? Layer.AddPath(location)
                    : AddJumpSegment(location);
                return jumpPath;
            }


            dvec3 extendedDirection = direction * (mAccelerationVectorLength + mExtensionVectorLength);
            // The start point lies one run-up plus extension length behind location along the line
            // direction, so the acceleration built over extendedDirection ends at location.
            dvec3 controlledStartPoint = location - extendedDirection;

            // Build curve
            List<double> speedChanges = new List<double>(capacity: 1) { 0 };
            // speedChanges and points each start with one entry and are extended together by the
            // trajectory helpers.
            List<dvec2> points;

            VectorGraphicPath currentPath = Layer.Paths.LastOrDefault();
            if (currentPath == null)
            {
                // The layer's first trajectory starts directly at the controlled start point, with
                // no deceleration or jump.
                currentPath = AddJumpSegment(controlledStartPoint);
                points = new List<dvec2>(capacity: 1) { controlledStartPoint.xy };
            }
            else
            {
                // jump because we do not want to scan on the srPCA: direction -1
                // scanning after it does not bother anyone: direction 1
                dvec3 exitDirection = (currentPath.EndPoint - currentPath.Location).Normalized;
                // The new path begins one extension length past the previous path's end along its
                // direction, so the previous line overruns before deceleration starts.
                currentPath = Layer.AddPath(currentPath.EndPoint + exitDirection * mExtensionVectorLength);
                points = new List<dvec2>(capacity: 1) { currentPath.EndPoint.xy };

                // Deceleration starts from mark speed along the previous line's direction.
                TrajectoryVelocityTransition.AppendDecelerationExt(
                    speedChanges,
                    points,
                    mAccelerationPart,
                    mDistanceToLaser,
                    0,
                    mMarkSpeed * exitDirection.xy);


                // The jump target is relative to the last deceleration point.
                dvec2 targetPoint = controlledStartPoint.xy - points.Last();
                Jump.AppendJerkLimitedJmpRel(
                    speedChanges,
                    points,
                    targetPoint,
                    mMarkSpeed,
                    mAccelerationPart,
                    mDistanceToLaser);
            }

            if (firstTrajectory)
            {
                TrajectoryVelocityTransition.AppendAccelerationExt(
                    speedChanges,
                    points,
                    extendedDirection.xy,
                    mMarkSpeed,
                    mAccelerationPart,
                    mDistanceToLaser,
                    0);
            }

            // Build path
            currentPath.MicroVectorTo(points.Skip(1).Select(point => new dvec3(point, 0)), MicroVectorType.Jump);

            if (firstTrajectory)
            {
                // The line itself gets its own path at location; when there is no acceleration,
                // the trajectory path is returned.
                currentPath = Layer.AddPath(location);
            }

            return currentPath;
        }

        public override void AlterPenSetPreBuild(PenSet penSet)
        {
            // Set up the pen for drawing the background horizontal lines
            MasterPenNumber = ExecutionSequences.FirstOrDefault()?.OutlinePenNumber ?? 1;
            MasterPen = penSet.PenMap[MasterPenNumber];
            if (Math.Abs(MasterPen.MarkSpeed.Value - MasterPen.JumpSpeed.Value) > Delta)
            {
                throw new ApplicationException("Mark- and jump-speeds need to be the same for the pen");
            }

            // The pen's own dash offset is zeroed; each path's offset comes from
            // SetDashPatternOffset instead.
            MasterPen.DashedLine = AreMarkerSegmentsDashed();
            MasterPen.DashedLinePattern = DashPattern;
            MasterPen.DashedLineOffset = 0;
            MasterPen.JumpDelay = 0;
            MasterPen.MarkDelay = 0;
            MasterPen.PolyDelay = 0;

            if (IsJerkLimited)
            {
                // Flags the element dirty when the mark speed changed, because the trajectories
                // depend on it.
                if (mMarkSpeed != MasterPen.MarkSpeed.Value)
                {
                    IsDirty = true; // used for updating effects
                }

                mMarkSpeed = MasterPen.MarkSpeed.Value;
                // For example, mark speed s with the default ExtensionTime of 10 gives an
                // extension length of 10·s.
                mExtensionVectorLength = mMarkSpeed * ExtensionTime;
                MasterPen.SkyWritingMode = SkyWritingMode.Off;
            }
            else
            {
                // Jump type will have some Block delay turned on
                MasterPen.SkyWritingMode = SkyWritingMode.BlockMaxCornerExclusion;
                // Without jerk limiting, cornering is left to skywriting, with a minimum CoH of
                // π/8.
                MasterPen.SkyWritingMinCoH = Math.PI / 8;
            }
        }

        public override void AlterPenSetPostBuild(PenSet penSet)
        {
            // Skips when nothing was built or when no pen was registered in the trajectory slot.
            if (VectorGraphicEngine.IsEmpty() || !penSet.PenMap.ContainsKey(FirstJumpPenNumber))
            {
                return;
            }
            penSet[MasterPenNumber].CopyFrom(MasterPen, penSet.DefaultPen);

            // Setting up the trajectory pen.
            var trajectoryMarkerPen = new MarkerPen().CopyFrom(penSet.DefaultPen);
            trajectoryMarkerPen.JumpSpeed = null;
            trajectoryMarkerPen.JumpDelay = null;

            penSet[FirstJumpPenNumber].CopyFrom(MasterPen, trajectoryMarkerPen);
        }
        #endregion
        #region User-interface related
        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id)
        {
            // The view gets copies of the values; an empty dash pattern is shown as {800, 200}.
            var settingsView = new MarkableSolarWaferDesignerSettingsView
            {
                Size = Size,
                TotalLines = TotalLines,
                BusBarColumns = BusBarColumns,
                BusBarMargin = BusBarMargin.ToBindablePoint(),
                BusBarRows = BusBarRows,
                BusBarSize = BusBarSize.ToBindablePoint(),
                DashForwardShift = DashForwardShift,
                DashBackwardShift = DashBackwardShift,
                DashPattern = DashPattern.Count > 0 ? mDashPattern.ToList() : new List<double>(capacity: 2) { 800, 200 },
                ShowJerk = true,
                IMax = IMax,
                IMaxMin = IMaxMin,
                IMaxMax = IMaxMax,
                JerkMax = Jm,
                JerkMaxMin = JmMin,
                JerkMaxMax = JmMax,
                LimitJerk = LimitJerk,
                ExtensionTime = ExtensionTime
            };

            return settingsView;
        }

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
            // Any other view type leaves every property unchanged.
            var markableWaferSettings = settingsView.CustomSettingsView as MarkableSolarWaferDesignerSettingsView;
            if (markableWaferSettings is null)
            {
                return;
            }

            Size = markableWaferSettings.Size;
            TotalLines = markableWaferSettings.TotalLines;
            BusBarColumns = markableWaferSettings.BusBarColumns;
            BusBarMargin = markableWaferSettings.BusBarMargin.ToDvec2();
            BusBarRows = markableWaferSettings.BusBarRows;
            BusBarSize = markableWaferSettings.BusBarSize.ToDvec2();
            DashForwardShift = markableWaferSettings.DashForwardShift;
            DashBackwardShift = markableWaferSettings.DashBackwardShift;
            DashPattern = markableWaferSettings.DashPattern.ToList();
            // If IMax or Jm exceeds its maximum, the setter throws and the properties assigned
            // after it keep their old values.
            IMax = markableWaferSettings.IMax;
            Jm = markableWaferSettings.JerkMax;
            LimitJerk = markableWaferSettings.LimitJerk;
            ExtensionTime = markableWaferSettings.ExtensionTime;
        }
        #endregion

        /// <summary>
        /// Adjust the wrapping of a value cyclically. This allows us to place several dashes in one path so we save
        /// ourselves from creating too many paths (of flawfull geometry: (gap, too long dash, ...)).
        /// </summary>
        /// <param name="value"></param>
        /// <param name="dashForwardShift">can be positive or negative</param>
        /// <param name="dashBackwardShift">shouldbe positive or negative</param>
        /// <returns></returns>
        private double ValueWrapper(
            double value,
            double dashForwardShift,
            double dashBackwardShift)
        {
            // The C# % operator keeps the dividend's sign, so the loop lifts negative values up:
            // -700 % 1000 = -700, which becomes 300. The result lies in [0, sum).
            double totalPatternLength = DashPattern.Sum();
            value %= totalPatternLength;
            while (value < 0)
            {
                value += totalPatternLength;
            }

            return value;
        }

        /// <summary>
        /// Draws lineCount full-width lines with one path each; currentPath ends as the last one,
        /// or null if lineCount ≤ 0.
        /// </summary>
        private void DrawParallelMarkerLines(
            int lineCount,
            ref int stepCount,
            double dashForwardShift,
            double dashBackwardShift,
            out VectorGraphicPath currentPath)
        {
            currentPath = null;
            // Decrementing before the test makes the loop run exactly lineCount times.
            while ((lineCount = lineCount - 1) >= 0)
            {
                // Even steps run from -Size/2 to +Size/2, and odd steps run back.
                bool isTurning = (stepCount & 1) == 0;
                double x = Size * (isTurning ? -0.5 : 0.5);
                double x2 = -1.0 * x;
                // Step 0 lies at -Size/2; with the defaults step 1 lies at -103200.
                double y = stepCount * LinePitch - 0.5 * Size;
                dvec3 start = new dvec3(x, y, 0);
                dvec3 end = new dvec3(x2, y, 0);

                stepCount++;

                currentPath = AddPathWithTrajectory(start, (end - start).Normalized); // (start) to form polygon with edge control
                if (AreMarkerSegmentsDashed())
                {
                    // Here the offset is not wrapped, unlike in the bus bar bands.
                    double dashOffset = isTurning ? -dashForwardShift : dashBackwardShift;
                    SetDashPatternOffset(dashOffset, currentPath);
                }

                currentPath.LineTo(end);
            }
        }

        private void DrawParallelMarkerLinesWithBusBar(
            int lineCount,
            ref int stepCount,
            double dashForwardShift,
            double dashBackwardShift,
            ref VectorGraphicPath currentPath)
        {
            // Left edge of the first bus bar; the defaults give -104400 + 6500 = -97900.
            var xOrigin = -0.5 * Size + BusBarMargin.x;
            // Pitch between bus bar left edges, so the last bus bar ends at Size/2 - margin.x; the
            // defaults give (208800 - 13000 - 3100) / 11 ≈ 17518.
            var xDelta = (Size - 2.0 * BusBarMargin.x - BusBarSize.x) / (BusBarColumns - 1);

            while ((lineCount = lineCount - 1) >= 0)
            {
                bool isTurning = (stepCount & 1) == 0;
                // Every x is multiplied by direction, so odd steps run right to left with the same
                // gaps mirrored.
                double direction = isTurning ? 1 : -1;

                double x = -0.5 * Size;
                double x2 = -1.0 * x;
                double y = stepCount * LinePitch - 0.5 * Size;
                dvec3 start = new dvec3(direction * x, y, 0);
                dvec3 end = new dvec3(direction * x2, y, 0);

                stepCount++;

                currentPath = AddPathWithTrajectory(start, (end - start).Normalized); // (start) to form polygon with edge control

                // lastPathX stays unmirrored; lastPathX - x is the distance from the line start to
                // where the current segment began, so the dash phase continues as if the line were
                // unbroken.
                double lastPathX = x;
                for (var columnIndex = 0; columnIndex < BusBarColumns; columnIndex++)
                {
                    if (AreMarkerSegmentsDashed())
                    {
                        double dashOffset = lastPathX - x;
                        dashOffset += isTurning ? -dashForwardShift : dashBackwardShift;
                        dashOffset = ValueWrapper(dashOffset, dashForwardShift, dashBackwardShift);
                        SetDashPatternOffset(dashOffset, currentPath);
                    }
                    lastPathX = xOrigin + columnIndex * xDelta;
                    var segmentStart = new dvec3(direction * lastPathX, y, 0);
                    // The line is drawn up to the bus bar, and the next path starts after it, so
                    // the bus bar width is skipped.
                    currentPath.LineTo(segmentStart);

                    lastPathX += BusBarSize.x;
                    var segmentEnd = new dvec3(direction * lastPathX, y, 0);
                    currentPath = Layer.AddPath(segmentEnd);
                }


                if (AreMarkerSegmentsDashed())
                {
                    // The final segment runs from the last bus bar to the line end, with its phase
                    // computed the same way.
                    double dashOffset = lastPathX - x;
                    dashOffset += isTurning ? -dashForwardShift : dashBackwardShift;
                    dashOffset = ValueWrapper(dashOffset, dashForwardShift, dashBackwardShift);
                    // Still feels like a hacky way of dealing with the same direction shifting of the pattern
                    SetDashPatternOffset(dashOffset, currentPath);
                }
                currentPath.LineTo(end);
            }
        }

        private void SetDashPatternOffset(double offset, VectorGraphicPath path)
        {
            // Stores the offset as effect data on the path.
            path.SetData(DashOffsetEffectId, CTextIds.EffectDLODefault, new List<double> { offset });
        }

        private VectorGraphicPath AddJumpSegment(dvec3 start)
        {
            // Used only for the layer's first path. It registers a pen in the profile's pen set
            // under FirstJumpPenNumber, with a jump delay of 1000 and a jump speed inversely
            // proportional to mDistanceToLaser.
            double jumpSpeed = 1.5E-05 / mDistanceToLaser;
            var trajectoryMarkerPen = new MarkerPen
            {
                JumpSpeed = jumpSpeed,
                JumpDelay = 1000
            };

            VectorGraphicPath currentPath = Layer.AddPath(start);
            MarkableConfiguration.MarkerProfile.PenSet.AddPen(FirstJumpPenNumber, trajectoryMarkerPen);
            currentPath.PenNumber = FirstJumpPenNumber;

            return currentPath;
        }
    }
}
