/*
 * Holds a pen's settings as nullable values, where null means unset, and combines pens in three
 * ways: InheritValuesFrom fills unset values from another pen, CopyFrom overwrites values either
 * wholesale or under a mask, and CompareWith narrows a mask pen to the values two pens share.
 * Nearly every write goes through a property setter that calls ValidateProperty. That call rejects
 * null when MustHaveValue is set and runs the ramping check, whose return code only the four
 * ramping setters act on. InitializeDefault builds a fully set root pen. GetPropertyValue and
 * SetPropertyValue reach the same properties by name, and IsSame compares the backing fields.
 */
using GlmSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace OBNELIN.Marker.Common
{
    /// <summary>
    /// One pen's marking parameters. Every property is nullable, and null means the value is not
    /// set on this pen: it can be inherited from another pen, left alone by a mask, or cleared by a
    /// comparison. Every setter goes through ValidateProperty. List values are copied when stored.
    /// </summary>
    public class MarkerPen
    {
        /// <summary>
        /// Jump settings. These backing fields are written only by their property setters, with one
        /// exception in this class: InheritValuesFrom assigns _skyWritingLaserOnDelay directly.
        /// IsSame also reads all the fields directly, without going through the getters.
        /// </summary>
        private double? _jumpSpeed;
        private double? _jumpDelay;
        private bool? _variableJumpDelay;
        private double? _minJumpDelay;
        private double? _jumpLengthLimit;

        /// <summary>
        /// Mark, sky-writing and laser settings. Each method lists the properties in its own order.
        /// A new setting therefore has to be added by hand to IsAllDefault, both CopyFrom
        /// overloads, ResetToDefault, both InheritValuesFrom overloads, CompareWith,
        /// InitializeDefault, GetPropertyValue, SetPropertyValue and IsSame, or it will be skipped
        /// by whichever one is missed.
        /// </summary>
        private double? _markSpeed;
        private double? _markDelay;
        private bool? _variablePolyDelay;
        private double? _polyDelay;
        private SkyWritingMode? _skyWritingMode;
        private double? _skyWritingMinCoH;
        private double? _skyWritingAccelerationDelay;
        private double? _skyWritingDecelerationDelay;
        private double? _skyWritingExtensionTime;
        private double? _skyWritingMergedExtensionsMaxCoH;
        private double? _skyWritingLaserOnDelay;
        private double? _skyWritingLaserOffDelay;
        private double? _laserFrequency;
        private double? _lmWidth;
        private double? _laserOnDelay;
        private double? _laserOffDelay;
        /// <summary>
        /// Written only by the LaserPower setter, which is the one setter in this class with a
        /// range check (0 to 1 inclusive). Every value held here has therefore passed that check.
        /// </summary>
        private double? _laserPower;
        private bool? _velocityPowerCorrection;

        private bool? _dashedLine;
        /// <summary>
        /// Always holds a private copy or null; the setter never keeps the caller's instance.
        /// </summary>
        private IList<double> _dashedLinePattern;
        private double? _dashedLineOffset;

        private double? _zoomSpeed;
        private double? _zoomFactor;
        private bool? _zoomAsync;

        /// <summary>
        /// Wobble settings. The three dvec2 fields are GlmSharp two-component double vectors held
        /// as Nullable, so null means unset exactly as it does for the scalars. CompareWith
        /// compares them through dvec2's own Equals, and IsSame through its == operator.
        /// </summary>
        private WobbleMode? _wobbleMode;
        private dvec2? _wobbleAmplitude;
        private dvec2? _wobbleFrequency;
        private dvec2? _wobblePhase;

        private RampingMode? _rampingMode;
        /// <summary>
        /// The ramping lists hold (start, end) pairs. The setter only accepts lists whose first
        /// start is 0 and whose starts strictly increase.
        /// </summary>
        private IList<Tuple<double, double>> _rampingStartSegments;
        /// <summary>
        /// Each of these ramping lists is written only when ValidateRampingValue returns 0. A
        /// stored list has therefore passed the first-start-is-0 and strictly-increasing checks at
        /// the moment it was set.
        /// </summary>
        private IList<Tuple<double, double>> _rampingEndSegments;
        private IList<Tuple<double, double>> _secondaryRampingStartSegments;
        private IList<Tuple<double, double>> _secondaryRampingEndSegments;
        /// <summary>
        /// BeamProfileID and Waveform are ushort, so their range of 0 to 65535 comes from the type
        /// alone; no setter here checks it further.
        /// </summary>
        private ushort? _beamProfileID;
        private LaserOutputMode? _laserOutputMode;
        private ushort? _waveform;
        private double? _secondaryPower;

        private bool? _shouldMark;
        /// <summary>
        /// WPF media color, a value type, so it is held as a Nullable like the numeric settings.
        /// </summary>
        private System.Windows.Media.Color? _color;

        /// <summary>
        /// Null means not set. The empty string counts as set for IsAllDefault, inheritance and
        /// masking.
        /// </summary>
        private string _name;
        /// <summary>
        /// The only int setting. SetPropertyValue needs a boxed int for it, and the class keeps it
        /// independent of _opticalPulseWidth: each is set, inherited and compared on its own.
        /// </summary>
        private int? _opticalPulseWidthIndex;
        private double? _opticalPulseWidth;

        /// <summary>
        /// Pattern shared by the plain properties that follow: the getter returns the backing field
        /// unchanged, and the setter validates and then stores. InitializeDefault gives JumpSpeed
        /// 2.0 on the root pen. No range check applies, so 0 or a negative value is stored as
        /// given.
        /// </summary>
        public double? JumpSpeed
        {
            get => _jumpSpeed;
            set
            {
                // With MustHaveValue false, this call never throws for a double. The ramping check
                // inside only returns a code, so the value is stored on the next line whatever it
                // is.
                ValidateProperty(value);
                _jumpSpeed = value;
            }
        }

        /// <summary>
        /// InitializeDefault sets 100.0. Like the other delays, any double, including a negative
        /// one, passes the setter.
        /// </summary>
        public double? JumpDelay
        {
            get => _jumpDelay;
            set
            {
                ValidateProperty(value);
                _jumpDelay = value;
            }
        }

        /// <summary>
        /// Three states: true, false, or null for unset. InheritValuesFrom and CopyFrom with a mask
        /// test only for null, so a parent's false is inherited exactly like a true.
        /// </summary>
        public bool? VariableJumpDelay
        {
            get => _variableJumpDelay;
            set
            {
                ValidateProperty(value);
                _variableJumpDelay = value;
            }
        }

        public double? MinJumpDelay
        {
            get => _minJumpDelay;
            set
            {
                ValidateProperty(value);
                _minJumpDelay = value;
            }
        }

        public double? JumpLengthLimit
        {
            get => _jumpLengthLimit;
            set
            {
                ValidateProperty(value);
                _jumpLengthLimit = value;
            }
        }

        /// <summary>
        /// InitializeDefault sets 1.0 on the root pen. No range check is made, so zero or negative
        /// speeds are accepted.
        /// </summary>
        public double? MarkSpeed
        {
            get => _markSpeed;
            set
            {
                ValidateProperty(value);
                _markSpeed = value;
            }
        }

        public double? MarkDelay
        {
            get => _markDelay;
            set
            {
                ValidateProperty(value);
                _markDelay = value;
            }
        }

        public bool? VariablePolyDelay
        {
            get => _variablePolyDelay;
            set
            {
                ValidateProperty(value);
                _variablePolyDelay = value;
            }
        }

        /// <summary>
        /// Paired in use with VariablePolyDelay, but the class does not tie the two together; each
        /// one is inherited, masked and compared separately.
        /// </summary>
        public double? PolyDelay
        {
            get => _polyDelay;
            set
            {
                ValidateProperty(value);
                _polyDelay = value;
            }
        }

        /// <summary>
        /// Enum settings are held as Nullable as well. GetPropertyValue returns them boxed as the
        /// enum type, and SetPropertyValue unboxes the argument to SkyWritingMode?.
        /// </summary>
        public SkyWritingMode? SkyWritingMode
        {
            get => _skyWritingMode;
            set
            {
                ValidateProperty(value);
                _skyWritingMode = value;
            }
        }

        /// <summary>
        /// The one property whose null error under MustHaveValue uses a fixed text in
        /// ValidateProperty instead of the PascalCase split.
        /// </summary>
        public double? SkyWritingMinCoH
        {
            get => _skyWritingMinCoH;

            set
            {
                ValidateProperty(value);
                _skyWritingMinCoH = value;
            }
        }

        public double? SkyWritingAccelerationDelay
        {
            get => _skyWritingAccelerationDelay;
            set
            {
                ValidateProperty(value);
                _skyWritingAccelerationDelay = value;
            }
        }

        public double? SkyWritingDecelerationDelay
        {
            get => _skyWritingDecelerationDelay;
            set
            {
                ValidateProperty(value);
                _skyWritingDecelerationDelay = value;
            }
        }

        public double? SkyWritingExtensionTime
        {
            get => _skyWritingExtensionTime;
            set
            {
                ValidateProperty(value);
                _skyWritingExtensionTime = value;
            }
        }

        public double? SkyWritingMergedExtensionsMaxCoH
        {
            get => _skyWritingMergedExtensionsMaxCoH;
            set
            {
                ValidateProperty(value);
                _skyWritingMergedExtensionsMaxCoH = value;
            }
        }

        public double? SkyWritingLaserOnDelay
        {
            get => _skyWritingLaserOnDelay;
            set
            {
                ValidateProperty(value);
                _skyWritingLaserOnDelay = value;
            }
        }

        public double? SkyWritingLaserOffDelay
        {
            get => _skyWritingLaserOffDelay;
            set
            {
                ValidateProperty(value);
                _skyWritingLaserOffDelay = value;
            }
        }

        /// <summary>
        /// InitializeDefault sets 0.01. The setter accepts any double, with no range check.
        /// </summary>
        public double? LaserFrequency
        {
            get => _laserFrequency;
            set
            {
                ValidateProperty(value);
                _laserFrequency = value;
            }
        }

        public double? LmWidth
        {
            get => _lmWidth;
            set
            {
                ValidateProperty(value);
                _lmWidth = value;
            }
        }

        /// <summary>
        /// InitializeDefault starts the index at 0 and OpticalPulseWidth at 0.1; nothing in this
        /// class derives one from the other.
        /// </summary>
        public int? OpticalPulseWidthIndex
        {
            get => _opticalPulseWidthIndex;
            set
            {
                ValidateProperty(value);
                _opticalPulseWidthIndex = value;
            }
        }

        public double? OpticalPulseWidth
        {
            get => _opticalPulseWidth;
            set
            {
                ValidateProperty(value);
                _opticalPulseWidth = value;
            }
        }

        public double? LaserOnDelay
        {
            get => _laserOnDelay;
            set
            {
                ValidateProperty(value);
                _laserOnDelay = value;
            }
        }

        public double? LaserOffDelay
        {
            get => _laserOffDelay;
            set
            {
                ValidateProperty(value);
                _laserOffDelay = value;
            }
        }

        public double? LaserPower
        {
            get => _laserPower; set
            {
                // The range check runs before ValidateProperty, so an out-of-range value throws
                // even when MustHaveValue is false. A null value compares false on both sides and
                // passes this check.
                if (value < 0 || value > 1)
                    throw new ApplicationException("Invalid value. Laser power is a factor between 0 and 1.0.");
                // Example: 0.5 passes the range check and is then stored. 1.2 throws before this
                // line runs, and the previous LaserPower stays unchanged.
                ValidateProperty(value);
                _laserPower = value;
            }
        }

        public bool? VelocityPowerCorrection
        {
            get => _velocityPowerCorrection;
            set
            {
                ValidateProperty(value);
                _velocityPowerCorrection = value;
            }
        }

        /// <summary>
        /// Two-state flag plus null for unset. DashedLinePattern and DashedLineOffset are
        /// independent properties, and setting DashedLine does not require them to be set.
        /// </summary>
        public bool? DashedLine
        {
            get => _dashedLine;
            set
            {
                ValidateProperty(value);
                _dashedLine = value;
            }
        }

        /// <summary>
        /// The getter returns this pen's stored copy itself, so changes made to the returned list
        /// change this pen's pattern.
        /// </summary>
        public IList<double> DashedLinePattern
        {
            get => _dashedLinePattern;
            set
            {
                // The null check comes first. A pattern is never rejected for its contents,
                // because ValidateRampingValue only examines lists of double pairs and returns 0
                // for an IList<double>.
                ValidateProperty(value);
                // The pattern is copied into a new List, so the pen never shares the caller's list
                // instance. Null stays null.
                _dashedLinePattern = value == null ? null : new List<double>(value);
            }
        }

        public double? DashedLineOffset
        {
            get => _dashedLineOffset;
            set
            {
                ValidateProperty(value);
                _dashedLineOffset = value;
            }
        }

        /// <summary>
        /// InitializeDefault sets 500e-9. Like the other doubles here, any value is stored without
        /// a range check.
        /// </summary>
        public double? ZoomSpeed
        {
            get => _zoomSpeed;
            set
            {
                ValidateProperty(value);
                _zoomSpeed = value;
            }
        }

        /// <summary>
        /// InitializeDefault sets 1.0. Zero and negative factors are accepted by this setter.
        /// </summary>
        public double? ZoomFactor
        {
            get => _zoomFactor;

            set
            {
                ValidateProperty(value);
                _zoomFactor = value;
            }
        }

        public bool? ZoomAsync
        {
            get => _zoomAsync;
            set
            {
                ValidateProperty(value);
                _zoomAsync = value;
            }
        }

        /// <summary>
        /// InitializeDefault sets WobbleMode.None. Setting the mode does not require
        /// WobbleAmplitude, WobbleFrequency or WobblePhase to be set.
        /// </summary>
        public WobbleMode? WobbleMode
        {
            get => _wobbleMode;
            set
            {
                ValidateProperty(value);
                _wobbleMode = value;
            }
        }

        /// <summary>
        /// A dvec2 value boxes to a non-null object for ValidateProperty, so only a null vector can
        /// trigger the MustHaveValue error.
        /// </summary>
        public dvec2? WobbleAmplitude
        {
            get => _wobbleAmplitude;
            set
            {
                ValidateProperty(value);
                _wobbleAmplitude = value;
            }
        }

        public dvec2? WobbleFrequency
        {
            get => _wobbleFrequency;
            set
            {
                ValidateProperty(value);
                _wobbleFrequency = value;
            }
        }

        public dvec2? WobblePhase
        {
            get => _wobblePhase;
            set
            {
                ValidateProperty(value);
                _wobblePhase = value;
            }
        }

        /// <summary>
        /// A single enum value. In CompareWith it is compared like the scalars, separately from the
        /// four segment lists it sits next to.
        /// </summary>
        public RampingMode? RampingMode
        {
            get => _rampingMode;
            set
            {
                ValidateProperty(value);
                _rampingMode = value;
            }
        }

        /// <summary>
        /// The getter returns the stored list itself, so edits made through it are not checked
        /// again by ValidateRampingValue.
        /// </summary>
        public IList<Tuple<double, double>> RampingStartSegments
        {
            get => _rampingStartSegments;
            set
            {
                // ValidateProperty runs first. With MustHaveValue set, a null list throws before
                // the ramping check. Otherwise null reaches the next step, returns 0 and is stored
                // as unset.
                ValidateProperty(value);
                // Example: [(0, 1), (0.5, 1)] returns 0 and is stored as a copy. [(0.5, 1)]
                // returns -1 and [(0, 1), (0, 2)] returns -2, and in both cases the old list stays
                // in place.
                var validationResult = ValidateRampingValue(value);
                // The list is stored only when validation returns 0. On -1 or -2 the previous list
                // stays and no exception is raised. A null value stores null.
                if (validationResult == 0) _rampingStartSegments = value == null ? null : new List<Tuple<double, double>>(value);
            }
        }
        /// <summary>
        /// End segments follow the same start-at-0 and strictly-increasing rule as start segments.
        /// The check never compares one list with the other.
        /// </summary>
        public IList<Tuple<double, double>> RampingEndSegments
        {
            get => _rampingEndSegments;
            set
            {
                ValidateProperty(value);
                var validationResult = ValidateRampingValue(value);
                // Same rule as RampingStartSegments: an invalid list keeps the previous value, and
                // an accepted list is copied so later changes to the caller's list do not reach
                // this pen.
                if (validationResult == 0) _rampingEndSegments = value == null ? null : new List<Tuple<double, double>>(value);
            }
        }
        /// <summary>
        /// The secondary lists are validated alone. A secondary list can be accepted while the
        /// matching primary list is null, or the other way round.
        /// </summary>
        public IList<Tuple<double, double>> SecondaryRampingStartSegments
        {
            get => _secondaryRampingStartSegments;
            set
            {
                ValidateProperty(value);
                var validationResult = ValidateRampingValue(value);
                // Same validation and copy rule as the primary ramping start list.
                if (validationResult == 0) _secondaryRampingStartSegments = value == null ? null : new List<Tuple<double, double>>(value);
            }
        }
        public IList<Tuple<double, double>> SecondaryRampingEndSegments
        {
            get => _secondaryRampingEndSegments;
            set
            {
                ValidateProperty(value);
                var validationResult = ValidateRampingValue(value);
                // Same validation and copy rule as the primary ramping end list.
                if (validationResult == 0) _secondaryRampingEndSegments = value == null ? null : new List<Tuple<double, double>>(value);
            }
        }

        /// <summary>
        /// SetPropertyValue needs exactly a boxed ushort for this property. InitializeDefault sets
        /// 0.
        /// </summary>
        public ushort? BeamProfileID
        {
            get => _beamProfileID;
            set
            {
                ValidateProperty(value);
                _beamProfileID = value;
            }
        }

        public LaserOutputMode? LaserOutputMode
        {
            get => _laserOutputMode;
            set
            {
                ValidateProperty(value);
                _laserOutputMode = value;
            }
        }

        /// <summary>
        /// InitializeDefault assigns the constant 0, which converts implicitly to ushort.
        /// </summary>
        public ushort? Waveform
        {
            get => _waveform;
            set
            {
                ValidateProperty(value);
                _waveform = value;
            }
        }

        /// <summary>
        /// Unlike LaserPower, this setter makes no 0 to 1 check, so any double, including values
        /// above 1, is stored. InitializeDefault sets 0.
        /// </summary>
        public double? SecondaryPower
        {
            get => _secondaryPower;
            set
            {
                ValidateProperty(value);
                _secondaryPower = value;
            }
        }

        /// <summary>
        /// InitializeDefault sets true. A pen that inherits through a chain ending at that root
        /// ends up true unless it, or a pen earlier in the chain, sets false.
        /// </summary>
        public bool? ShouldMark
        {
            get => _shouldMark;
            set
            {
                ValidateProperty(value);
                _shouldMark = value;
            }
        }

        /// <summary>
        /// CompareWith compares this with Nullable Equals, and IsSame with ==. InitializeDefault
        /// sets Colors.Black.
        /// </summary>
        public System.Windows.Media.Color? Color
        {
            get => _color;
            set
            {
                ValidateProperty(value);
                _color = value;
            }
        }

        /// <summary>
        /// Name is a plain string reference, so null is its own unset marker and no Nullable
        /// wrapper is needed. The empty string is a distinct, set value.
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                // The string is passed to ValidateProperty as is. The ramping check returns 0 for
                // it, so only the MustHaveValue null rule can reject a Name.
                ValidateProperty(value);
                _name = value;
            }
        }

        /// <summary>
        /// When true, every setter rejects null with an ApplicationException naming the property.
        /// Changing this flag does not check the values already stored.
        /// </summary>
        public bool MustHaveValue { get; set; }

        /// <summary>
        /// True only when every property is null, meaning this pen defines nothing of its own and
        /// would take everything from inheritance. MustHaveValue is not checked. A pen made by
        /// InitializeDefault returns false, since even its Name is the empty string.
        /// </summary>
        public bool IsAllDefault()
        {
            // Each check goes through the getter and returns at the first non-null value, so a pen
            // with only JumpSpeed set fails here straight away. An empty list counts as set,
            // because only null is tested.
            if (JumpSpeed != null)
                return false;
            if (JumpDelay != null)
                return false;
            if (VariableJumpDelay != null)
                return false;
            if (MinJumpDelay != null)
                return false;
            if (JumpLengthLimit != null)
                return false;

            if (MarkSpeed != null)
                return false;
            if (MarkDelay != null)
                return false;
            if (VariablePolyDelay != null)
                return false;
            if (PolyDelay != null)
                return false;
            if (SkyWritingMode != null)
                return false;
            if (SkyWritingMinCoH != null)
                return false;
            if (SkyWritingAccelerationDelay != null)
                return false;
            if (SkyWritingDecelerationDelay != null)
                return false;
            if (SkyWritingExtensionTime != null)
                return false;
            if (SkyWritingLaserOnDelay != null)
                return false;
            if (SkyWritingLaserOffDelay != null)
                return false;
            if (SkyWritingMergedExtensionsMaxCoH != null)
                return false;
            if (LaserFrequency != null)
                return false;
            if (LmWidth != null)
                return false;
            if (OpticalPulseWidthIndex != null)
                return false;
            if (OpticalPulseWidth != null)
                return false;
            if (LaserOnDelay != null)
                return false;
            if (LaserOffDelay != null)
                return false;
            if (LaserPower != null)
                return false;
            if (VelocityPowerCorrection != null)
                return false;
            if (DashedLine != null)
                return false;
            if (DashedLinePattern != null)
                return false;
            if (DashedLineOffset != null)
                return false;
            if (ZoomSpeed != null)
                return false;
            if (ZoomFactor != null)
                return false;
            if (ZoomAsync != null)
                return false;
            if (WobbleMode != null)
                return false;
            if (WobbleAmplitude != null)
                return false;
            if (WobbleFrequency != null)
                return false;
            if (WobblePhase != null)
                return false;
            if (RampingMode != null)
                return false;
            if (RampingStartSegments != null)
                return false;
            if (RampingEndSegments != null)
                return false;
            if (SecondaryRampingStartSegments != null)
                return false;
            if (SecondaryRampingEndSegments != null)
                return false;
            if (BeamProfileID != null)
                return false;
            if (LaserOutputMode != null)
                return false;
            if (Waveform != null)
                return false;
            if (SecondaryPower != null)
                return false;
            if (ShouldMark != null)
                return false;
            if (Color != null)
                return false;
            if (Name != null)
                return false;
            // Reached only when every check above found null.
            return true;
        }

        /// <summary>
        /// Copies every property, including nulls, so this pen becomes an exact copy of the source
        /// apart from MustHaveValue. The setters run, so with MustHaveValue set, a null in the
        /// source throws part-way through and leaves the earlier properties already copied.
        /// </summary>
        public MarkerPen CopyFrom(MarkerPen markerPen)
        {
            // Name is copied first. With MustHaveValue set and a null source Name, the exception
            // comes before any other setting is touched.
            Name = markerPen.Name;

            JumpSpeed = markerPen.JumpSpeed;
            JumpDelay = markerPen.JumpDelay;
            VariableJumpDelay = markerPen.VariableJumpDelay;
            MinJumpDelay = markerPen.MinJumpDelay;
            JumpLengthLimit = markerPen.JumpLengthLimit;

            MarkSpeed = markerPen.MarkSpeed;
            MarkDelay = markerPen.MarkDelay;
            VariablePolyDelay = markerPen.VariablePolyDelay;
            PolyDelay = markerPen.PolyDelay;
            SkyWritingMode = markerPen.SkyWritingMode;
            SkyWritingMinCoH = markerPen.SkyWritingMinCoH;
            SkyWritingAccelerationDelay = markerPen.SkyWritingAccelerationDelay;
            SkyWritingDecelerationDelay = markerPen.SkyWritingDecelerationDelay;
            SkyWritingExtensionTime = markerPen.SkyWritingExtensionTime;
            SkyWritingLaserOnDelay = markerPen.SkyWritingLaserOnDelay;
            SkyWritingLaserOffDelay = markerPen.SkyWritingLaserOffDelay;
            SkyWritingMergedExtensionsMaxCoH = markerPen.SkyWritingMergedExtensionsMaxCoH;
            LaserFrequency = markerPen.LaserFrequency;
            LmWidth = markerPen.LmWidth;
            OpticalPulseWidthIndex = markerPen.OpticalPulseWidthIndex;
            OpticalPulseWidth = markerPen.OpticalPulseWidth;
            LaserOnDelay = markerPen.LaserOnDelay;
            LaserOffDelay = markerPen.LaserOffDelay;
            // The LaserPower setter checks the range again. A source value that passed its own
            // setter passes here too.
            LaserPower = markerPen.LaserPower;
            VelocityPowerCorrection = markerPen.VelocityPowerCorrection;

            DashedLine = markerPen.DashedLine;
            // The setter copies the list. After this call the two pens hold separate pattern lists
            // with equal contents, so changing one does not affect the other.
            DashedLinePattern = markerPen.DashedLinePattern;
            DashedLineOffset = markerPen.DashedLineOffset;

            ZoomSpeed = markerPen.ZoomSpeed;
            ZoomFactor = markerPen.ZoomFactor;
            ZoomAsync = markerPen.ZoomAsync;

            WobbleMode = markerPen.WobbleMode;
            WobbleAmplitude = markerPen.WobbleAmplitude;
            WobbleFrequency = markerPen.WobbleFrequency;
            WobblePhase = markerPen.WobblePhase;

            RampingMode = markerPen.RampingMode;
            // The ramping lists go through the ramping check again. If a source list has been
            // edited through its getter so that it fails, this pen keeps its previous list and the
            // copy is not exact for that property.
            RampingStartSegments = markerPen.RampingStartSegments;
            RampingEndSegments = markerPen.RampingEndSegments;
            SecondaryRampingStartSegments = markerPen.SecondaryRampingStartSegments;
            SecondaryRampingEndSegments = markerPen.SecondaryRampingEndSegments;
            BeamProfileID = markerPen.BeamProfileID;
            LaserOutputMode = markerPen.LaserOutputMode;
            Waveform = markerPen.Waveform;
            SecondaryPower = markerPen.SecondaryPower;

            ShouldMark = markerPen.ShouldMark;

            Color = markerPen.Color;
            // Returns this pen so calls can be chained, for example new
            // MarkerPen().CopyFrom(source).
            return this;
        }

        /// <summary>
        /// Copies only the properties that are non-null on maskingPen. The source value is copied
        /// even if it is null, so a masked property can be cleared. Unlike the other methods,
        /// Waveform is copied before LaserOutputMode here; each property is independent, so the
        /// order has no effect.
        /// </summary>
        public MarkerPen CopyFrom(MarkerPen markerPen, MarkerPen maskingPen)
        {
            // Example: if the mask has only MarkSpeed set and the source MarkSpeed is null, this
            // pen's MarkSpeed becomes null. If the mask's MarkSpeed is null, this pen's MarkSpeed
            // is left as it was.
            if (maskingPen.Name != null)
                Name = markerPen.Name;

            if (maskingPen.JumpSpeed != null)
                JumpSpeed = markerPen.JumpSpeed;
            if (maskingPen.JumpDelay != null)
                JumpDelay = markerPen.JumpDelay;
            if (maskingPen.VariableJumpDelay != null)
                VariableJumpDelay = markerPen.VariableJumpDelay;
            if (maskingPen.MinJumpDelay != null)
                MinJumpDelay = markerPen.MinJumpDelay;
            if (maskingPen.JumpLengthLimit != null)
                JumpLengthLimit = markerPen.JumpLengthLimit;

            if (maskingPen.MarkSpeed != null)
                MarkSpeed = markerPen.MarkSpeed;
            if (maskingPen.MarkDelay != null)
                MarkDelay = markerPen.MarkDelay;
            if (maskingPen.VariablePolyDelay != null)
                VariablePolyDelay = markerPen.VariablePolyDelay;
            if (maskingPen.PolyDelay != null)
                PolyDelay = markerPen.PolyDelay;
            if (maskingPen.SkyWritingMode != null)
                SkyWritingMode = markerPen.SkyWritingMode;
            if (maskingPen.SkyWritingMinCoH != null)
                SkyWritingMinCoH = markerPen.SkyWritingMinCoH;
            if (maskingPen.SkyWritingAccelerationDelay != null)
                SkyWritingAccelerationDelay = markerPen.SkyWritingAccelerationDelay;
            if (maskingPen.SkyWritingDecelerationDelay != null)
                SkyWritingDecelerationDelay = markerPen.SkyWritingDecelerationDelay;
            if (maskingPen.SkyWritingExtensionTime != null)
                SkyWritingExtensionTime = markerPen.SkyWritingExtensionTime;
            if (maskingPen.SkyWritingLaserOnDelay != null)
                SkyWritingLaserOnDelay = markerPen.SkyWritingLaserOnDelay;
            if (maskingPen.SkyWritingLaserOffDelay != null)
                SkyWritingLaserOffDelay = markerPen.SkyWritingLaserOffDelay;
            if (maskingPen.SkyWritingMergedExtensionsMaxCoH != null)
                SkyWritingMergedExtensionsMaxCoH = markerPen.SkyWritingMergedExtensionsMaxCoH;
            if (maskingPen.LaserFrequency != null)
                LaserFrequency = markerPen.LaserFrequency;
            if (maskingPen.LmWidth != null)
                LmWidth = markerPen.LmWidth;
            if (maskingPen.OpticalPulseWidthIndex != null)
                OpticalPulseWidthIndex = markerPen.OpticalPulseWidthIndex;
            if (maskingPen.OpticalPulseWidth != null)
                OpticalPulseWidth = markerPen.OpticalPulseWidth;
            if (maskingPen.LaserOnDelay != null)
                LaserOnDelay = markerPen.LaserOnDelay;
            if (maskingPen.LaserOffDelay != null)
                LaserOffDelay = markerPen.LaserOffDelay;
            if (maskingPen.LaserPower != null)
                LaserPower = markerPen.LaserPower;
            if (maskingPen.VelocityPowerCorrection != null)
                VelocityPowerCorrection = markerPen.VelocityPowerCorrection;

            if (maskingPen.DashedLine != null)
                DashedLine = markerPen.DashedLine;
            // A mask with an empty, non-null pattern still selects this property, since only null
            // is tested on the mask.
            if (maskingPen.DashedLinePattern != null)
                DashedLinePattern = markerPen.DashedLinePattern;
            if (maskingPen.DashedLineOffset != null)
                DashedLineOffset = markerPen.DashedLineOffset;

            if (maskingPen.ZoomSpeed != null)
                ZoomSpeed = markerPen.ZoomSpeed;
            if (maskingPen.ZoomFactor != null)
                ZoomFactor = markerPen.ZoomFactor;
            if (maskingPen.ZoomAsync != null)
                ZoomAsync = markerPen.ZoomAsync;

            if (maskingPen.WobbleMode != null)
                WobbleMode = markerPen.WobbleMode;
            if (maskingPen.WobbleAmplitude != null)
                WobbleAmplitude = markerPen.WobbleAmplitude;
            if (maskingPen.WobbleFrequency != null)
                WobbleFrequency = markerPen.WobbleFrequency;
            if (maskingPen.WobblePhase != null)
                WobblePhase = markerPen.WobblePhase;

            if (maskingPen.RampingMode != null)
                RampingMode = markerPen.RampingMode;
            // The ramping setter validates the source list here as well. A list that fails leaves
            // this pen's list unchanged even though the mask selected it.
            if (maskingPen.RampingStartSegments != null)
                RampingStartSegments = markerPen.RampingStartSegments;
            if (maskingPen.RampingEndSegments != null)
                RampingEndSegments = markerPen.RampingEndSegments;
            if (maskingPen.SecondaryRampingStartSegments != null)
                SecondaryRampingStartSegments = markerPen.SecondaryRampingStartSegments;
            if (maskingPen.SecondaryRampingEndSegments != null)
                SecondaryRampingEndSegments = markerPen.SecondaryRampingEndSegments;
            if (maskingPen.BeamProfileID != null)
                BeamProfileID = markerPen.BeamProfileID;
            if (maskingPen.Waveform != null)
                Waveform = markerPen.Waveform;
            if (maskingPen.LaserOutputMode != null)
                LaserOutputMode = markerPen.LaserOutputMode;
            if (maskingPen.SecondaryPower != null)
                SecondaryPower = markerPen.SecondaryPower;

            if (maskingPen.ShouldMark != null)
                ShouldMark = markerPen.ShouldMark;

            if (maskingPen.Color != null)
                Color = markerPen.Color;
            return this;
        }

        /// <summary>
        /// Sets every property to null, so afterwards IsAllDefault returns true. With MustHaveValue
        /// set, the first setter throws and nothing is cleared.
        /// </summary>
        public MarkerPen ResetToDefault()
        {
            // Each null also goes through ValidateRampingValue, which returns 0 for null, so the
            // ramping lists are cleared in the same way as the scalars.
            JumpSpeed = null;
            JumpDelay = null;
            VariableJumpDelay = null;
            MinJumpDelay = null;
            JumpLengthLimit = null;

            MarkSpeed = null;
            MarkDelay = null;
            VariablePolyDelay = null;
            PolyDelay = null;
            SkyWritingMode = null;
            SkyWritingMinCoH = null;
            SkyWritingAccelerationDelay = null;
            SkyWritingDecelerationDelay = null;
            SkyWritingExtensionTime = null;
            SkyWritingLaserOnDelay = null;
            SkyWritingLaserOffDelay = null;
            SkyWritingMergedExtensionsMaxCoH = null;
            LaserFrequency = null;
            LmWidth = null;
            OpticalPulseWidthIndex = null;
            OpticalPulseWidth = null;
            LaserOnDelay = null;
            LaserOffDelay = null;
            LaserPower = null;
            VelocityPowerCorrection = null;

            DashedLine = null;
            // Sets the field to null without allocating; the list previously stored is simply
            // released by this pen.
            DashedLinePattern = null;
            DashedLineOffset = null;

            ZoomSpeed = null;
            ZoomFactor = null;
            ZoomAsync = null;

            WobbleMode = null;
            WobbleAmplitude = null;
            WobbleFrequency = null;
            WobblePhase = null;

            RampingMode = null;
            RampingStartSegments = null;
            RampingEndSegments = null;
            SecondaryRampingStartSegments = null;
            SecondaryRampingEndSegments = null;
            BeamProfileID = null;
            LaserOutputMode = null;
            Waveform = null;
            SecondaryPower = null;

            ShouldMark = null;

            Color = null;
            // Name is cleared last here, while CopyFrom sets it first. With MustHaveValue false
            // the order makes no difference.
            Name = null;
            return this;
        }

        /// <summary>
        /// Fills only the properties that are still null on this pen, taking them from the given
        /// pen. Values already set are never overwritten, and null values in the source change
        /// nothing. Returns this pen so calls can be chained, for example walking from a pen up
        /// through its parents.
        /// </summary>
        public MarkerPen InheritValuesFrom(MarkerPen markerPen)
        {
            // Example: this JumpSpeed null and source 3 gives 3; this 2 and source 3 stays 2; this
            // null and source null stays null. Null source values are skipped, so the
            // MustHaveValue null check cannot fire from this method.
            if (JumpSpeed == null && markerPen.JumpSpeed != null)
                JumpSpeed = markerPen.JumpSpeed;
            if (JumpDelay == null && markerPen.JumpDelay != null)
                JumpDelay = markerPen.JumpDelay;
            if (VariableJumpDelay == null && markerPen.VariableJumpDelay != null)
                VariableJumpDelay = markerPen.VariableJumpDelay;
            if (MinJumpDelay == null && markerPen.MinJumpDelay != null)
                MinJumpDelay = markerPen.MinJumpDelay;
            if (JumpLengthLimit == null && markerPen.JumpLengthLimit != null)
                JumpLengthLimit = markerPen.JumpLengthLimit;

            if (MarkSpeed == null && markerPen.MarkSpeed != null)
                MarkSpeed = markerPen.MarkSpeed;
            if (MarkDelay == null && markerPen.MarkDelay != null)
                MarkDelay = markerPen.MarkDelay;
            if (VariablePolyDelay == null && markerPen.VariablePolyDelay != null)
                VariablePolyDelay = markerPen.VariablePolyDelay;
            if (PolyDelay == null && markerPen.PolyDelay != null)
                PolyDelay = markerPen.PolyDelay;
            if (SkyWritingMode == null && markerPen.SkyWritingMode != null)
                SkyWritingMode = markerPen.SkyWritingMode;
            if (SkyWritingMinCoH == null && markerPen.SkyWritingMinCoH != null)
                SkyWritingMinCoH = markerPen.SkyWritingMinCoH;
            if (SkyWritingAccelerationDelay == null && markerPen.SkyWritingAccelerationDelay != null)
                SkyWritingAccelerationDelay = markerPen.SkyWritingAccelerationDelay;
            if (SkyWritingDecelerationDelay == null && markerPen.SkyWritingDecelerationDelay != null)
                SkyWritingDecelerationDelay = markerPen.SkyWritingDecelerationDelay;
            if (SkyWritingExtensionTime == null && markerPen.SkyWritingExtensionTime != null)
                SkyWritingExtensionTime = markerPen.SkyWritingExtensionTime;
            // This one step reads and writes the backing fields directly. The
            // SkyWritingLaserOnDelay setter and its ValidateProperty call are not run for this
            // value, unlike every other property here.
            if (_skyWritingLaserOnDelay == null && markerPen._skyWritingLaserOnDelay != null)
                _skyWritingLaserOnDelay = markerPen._skyWritingLaserOnDelay;
            if (SkyWritingLaserOffDelay == null && markerPen.SkyWritingLaserOffDelay != null)
                SkyWritingLaserOffDelay = markerPen.SkyWritingLaserOffDelay;
            if (SkyWritingMergedExtensionsMaxCoH == null && markerPen.SkyWritingMergedExtensionsMaxCoH != null)
                SkyWritingMergedExtensionsMaxCoH = markerPen.SkyWritingMergedExtensionsMaxCoH;
            if (LaserFrequency == null && markerPen.LaserFrequency != null)
                LaserFrequency = markerPen.LaserFrequency;
            if (LmWidth == null && markerPen.LmWidth != null)
                LmWidth = markerPen.LmWidth;
            if (OpticalPulseWidthIndex == null && markerPen.OpticalPulseWidthIndex != null)
                OpticalPulseWidthIndex = markerPen.OpticalPulseWidthIndex;
            if (OpticalPulseWidth == null && markerPen.OpticalPulseWidth != null)
                OpticalPulseWidth = markerPen.OpticalPulseWidth;
            if (LaserOnDelay == null && markerPen.LaserOnDelay != null)
                LaserOnDelay = markerPen.LaserOnDelay;
            if (LaserOffDelay == null && markerPen.LaserOffDelay != null)
                LaserOffDelay = markerPen.LaserOffDelay;
            if (LaserPower == null && markerPen.LaserPower != null)
                LaserPower = markerPen.LaserPower;
            if (VelocityPowerCorrection == null && markerPen.VelocityPowerCorrection != null)
                VelocityPowerCorrection = markerPen.VelocityPowerCorrection;

            if (DashedLine == null && markerPen.DashedLine != null)
                DashedLine = markerPen.DashedLine;
            // The setter copies the parent's pattern, so later changes to either pen's list do not
            // reach the other.
            if (DashedLinePattern == null && markerPen.DashedLinePattern != null)
                DashedLinePattern = markerPen.DashedLinePattern;
            if (DashedLineOffset == null && markerPen.DashedLineOffset != null)
                DashedLineOffset = markerPen.DashedLineOffset;

            if (ZoomSpeed == null && markerPen.ZoomSpeed != null)
                ZoomSpeed = markerPen.ZoomSpeed;
            if (ZoomFactor == null && markerPen.ZoomFactor != null)
                ZoomFactor = markerPen.ZoomFactor;
            if (ZoomAsync == null && markerPen.ZoomAsync != null)
                ZoomAsync = markerPen.ZoomAsync;

            if (WobbleMode == null && markerPen.WobbleMode != null)
                WobbleMode = markerPen.WobbleMode;
            if (WobbleAmplitude == null && markerPen.WobbleAmplitude != null)
                WobbleAmplitude = markerPen.WobbleAmplitude;
            if (WobbleFrequency == null && markerPen.WobbleFrequency != null)
                WobbleFrequency = markerPen.WobbleFrequency;
            if (WobblePhase == null && markerPen.WobblePhase != null)
                WobblePhase = markerPen.WobblePhase;

            if (RampingMode == null && markerPen.RampingMode != null)
                RampingMode = markerPen.RampingMode;
            // If the parent's list fails the ramping check, the setter leaves this list null and
            // raises no error.
            if (RampingStartSegments == null && markerPen.RampingStartSegments != null)
                RampingStartSegments = markerPen.RampingStartSegments;
            if (RampingEndSegments == null && markerPen.RampingEndSegments != null)
                RampingEndSegments = markerPen.RampingEndSegments;
            if (SecondaryRampingStartSegments == null && markerPen.SecondaryRampingStartSegments != null)
                SecondaryRampingStartSegments = markerPen.SecondaryRampingStartSegments;
            if (SecondaryRampingEndSegments == null && markerPen.SecondaryRampingEndSegments != null)
                SecondaryRampingEndSegments = markerPen.SecondaryRampingEndSegments;
            if (BeamProfileID == null && markerPen.BeamProfileID != null)
                BeamProfileID = markerPen.BeamProfileID;
            if (LaserOutputMode == null && markerPen.LaserOutputMode != null)
                LaserOutputMode = markerPen.LaserOutputMode;
            if (Waveform == null && markerPen.Waveform != null)
                Waveform = markerPen.Waveform;
            if (SecondaryPower == null && markerPen.SecondaryPower != null)
                SecondaryPower = markerPen.SecondaryPower;

            if (ShouldMark == null && markerPen.ShouldMark != null)
                ShouldMark = markerPen.ShouldMark;

            if (Color == null && markerPen.Color != null)
                Color = markerPen.Color;

            // Name is inherited last. An empty-string Name on the parent, as InitializeDefault
            // gives, counts as set and is copied.
            if (Name == null && markerPen.Name != null)
                Name = markerPen.Name;
            // Returning this lets a chain run from the most specific pen to the root. For example,
            // A.InheritValuesFrom(B).InheritValuesFrom(root), with JumpSpeed null on A, 3 on B and
            // 2 on root, gives A the value 3.
            return this;
        }

        /// <summary>
        /// Like the one-argument overload, but any property that is non-null on maskingPen is left
        /// alone even if it is null here. The mask marks properties that must not be inherited.
        /// </summary>
        public MarkerPen InheritValuesFrom(MarkerPen markerPen, MarkerPen maskingPen)
        {
            // Example: mask JumpSpeed 1, this null and source 3 stays null, because the mask
            // blocks it. With mask JumpSpeed null, the step acts like the one-argument overload
            // and takes 3.
            if (maskingPen.JumpSpeed == null && JumpSpeed == null && markerPen.JumpSpeed != null)
                JumpSpeed = markerPen.JumpSpeed;
            if (maskingPen.JumpDelay == null && JumpDelay == null && markerPen.JumpDelay != null)
                JumpDelay = markerPen.JumpDelay;
            if (maskingPen.VariableJumpDelay == null && VariableJumpDelay == null && markerPen.VariableJumpDelay != null)
                VariableJumpDelay = markerPen.VariableJumpDelay;
            if (maskingPen.MinJumpDelay == null && MinJumpDelay == null && markerPen.MinJumpDelay != null)
                MinJumpDelay = markerPen.MinJumpDelay;
            if (maskingPen.JumpLengthLimit == null && JumpLengthLimit == null && markerPen.JumpLengthLimit != null)
                JumpLengthLimit = markerPen.JumpLengthLimit;

            if (maskingPen.MarkSpeed == null && MarkSpeed == null && markerPen.MarkSpeed != null)
                MarkSpeed = markerPen.MarkSpeed;
            if (maskingPen.MarkDelay == null && MarkDelay == null && markerPen.MarkDelay != null)
                MarkDelay = markerPen.MarkDelay;
            if (maskingPen.VariablePolyDelay == null && VariablePolyDelay == null && markerPen.VariablePolyDelay != null)
                VariablePolyDelay = markerPen.VariablePolyDelay;
            if (maskingPen.PolyDelay == null && PolyDelay == null && markerPen.PolyDelay != null)
                PolyDelay = markerPen.PolyDelay;
            if (maskingPen.SkyWritingMode == null && SkyWritingMode == null && markerPen.SkyWritingMode != null)
                SkyWritingMode = markerPen.SkyWritingMode;
            if (maskingPen.SkyWritingMinCoH == null && SkyWritingMinCoH == null && markerPen.SkyWritingMinCoH != null)
                SkyWritingMinCoH = markerPen.SkyWritingMinCoH;
            if (maskingPen.SkyWritingAccelerationDelay == null && SkyWritingAccelerationDelay == null && markerPen.SkyWritingAccelerationDelay != null)
                SkyWritingAccelerationDelay = markerPen.SkyWritingAccelerationDelay;
            if (maskingPen.SkyWritingDecelerationDelay == null && SkyWritingDecelerationDelay == null && markerPen.SkyWritingDecelerationDelay != null)
                SkyWritingDecelerationDelay = markerPen.SkyWritingDecelerationDelay;
            if (maskingPen.SkyWritingExtensionTime == null && SkyWritingExtensionTime == null && markerPen.SkyWritingExtensionTime != null)
                SkyWritingExtensionTime = markerPen.SkyWritingExtensionTime;
            // This overload reads and writes SkyWritingLaserOnDelay through the property, so its
            // setter and ValidateProperty run for this value as they do for the others.
            if (maskingPen.SkyWritingLaserOnDelay == null && SkyWritingLaserOnDelay == null && markerPen.SkyWritingLaserOnDelay != null)
                SkyWritingLaserOnDelay = markerPen.SkyWritingLaserOnDelay;
            if (maskingPen.SkyWritingLaserOffDelay == null && SkyWritingLaserOffDelay == null && markerPen.SkyWritingLaserOffDelay != null)
                SkyWritingLaserOffDelay = markerPen.SkyWritingLaserOffDelay;
            if (maskingPen.SkyWritingMergedExtensionsMaxCoH == null && SkyWritingMergedExtensionsMaxCoH == null && markerPen.SkyWritingMergedExtensionsMaxCoH != null)
                SkyWritingMergedExtensionsMaxCoH = markerPen.SkyWritingMergedExtensionsMaxCoH;
            if (maskingPen.LaserFrequency == null && LaserFrequency == null && markerPen.LaserFrequency != null)
                LaserFrequency = markerPen.LaserFrequency;
            if (maskingPen.LmWidth == null && LmWidth == null && markerPen.LmWidth != null)
                LmWidth = markerPen.LmWidth;
            if (maskingPen.OpticalPulseWidthIndex == null && OpticalPulseWidthIndex == null && markerPen.OpticalPulseWidthIndex != null)
                OpticalPulseWidthIndex = markerPen.OpticalPulseWidthIndex;
            if (maskingPen.OpticalPulseWidth == null && OpticalPulseWidth == null && markerPen.OpticalPulseWidth != null)
                OpticalPulseWidth = markerPen.OpticalPulseWidth;
            if (maskingPen.LaserOnDelay == null && LaserOnDelay == null && markerPen.LaserOnDelay != null)
                LaserOnDelay = markerPen.LaserOnDelay;
            if (maskingPen.LaserOffDelay == null && LaserOffDelay == null && markerPen.LaserOffDelay != null)
                LaserOffDelay = markerPen.LaserOffDelay;
            if (maskingPen.LaserPower == null && LaserPower == null && markerPen.LaserPower != null)
                LaserPower = markerPen.LaserPower;
            if (maskingPen.VelocityPowerCorrection == null && VelocityPowerCorrection == null && markerPen.VelocityPowerCorrection != null)
                VelocityPowerCorrection = markerPen.VelocityPowerCorrection;

            if (maskingPen.DashedLine == null && DashedLine == null && markerPen.DashedLine != null)
                DashedLine = markerPen.DashedLine;
            // The pattern is copied by the setter, the same as in the one-argument overload.
            if (maskingPen.DashedLinePattern == null && DashedLinePattern == null && markerPen.DashedLinePattern != null)
                DashedLinePattern = markerPen.DashedLinePattern;
            if (maskingPen.DashedLineOffset == null && DashedLineOffset == null && markerPen.DashedLineOffset != null)
                DashedLineOffset = markerPen.DashedLineOffset;

            if (maskingPen.ZoomSpeed == null && ZoomSpeed == null && markerPen.ZoomSpeed != null)
                ZoomSpeed = markerPen.ZoomSpeed;
            if (maskingPen.ZoomFactor == null && ZoomFactor == null && markerPen.ZoomFactor != null)
                ZoomFactor = markerPen.ZoomFactor;
            if (maskingPen.ZoomAsync == null && ZoomAsync == null && markerPen.ZoomAsync != null)
                ZoomAsync = markerPen.ZoomAsync;

            if (maskingPen.WobbleMode == null && WobbleMode == null && markerPen.WobbleMode != null)
                WobbleMode = markerPen.WobbleMode;
            if (maskingPen.WobbleAmplitude == null && WobbleAmplitude == null && markerPen.WobbleAmplitude != null)
                WobbleAmplitude = markerPen.WobbleAmplitude;
            if (maskingPen.WobbleFrequency == null && WobbleFrequency == null && markerPen.WobbleFrequency != null)
                WobbleFrequency = markerPen.WobbleFrequency;
            if (maskingPen.WobblePhase == null && WobblePhase == null && markerPen.WobblePhase != null)
                WobblePhase = markerPen.WobblePhase;

            if (maskingPen.RampingMode == null && RampingMode == null && markerPen.RampingMode != null)
                RampingMode = markerPen.RampingMode;
            if (maskingPen.RampingStartSegments == null && RampingStartSegments == null && markerPen.RampingStartSegments != null)
                RampingStartSegments = markerPen.RampingStartSegments;
            if (maskingPen.RampingEndSegments == null && RampingEndSegments == null && markerPen.RampingEndSegments != null)
                RampingEndSegments = markerPen.RampingEndSegments;
            if (maskingPen.SecondaryRampingStartSegments == null && SecondaryRampingStartSegments == null && markerPen.SecondaryRampingStartSegments != null)
                SecondaryRampingStartSegments = markerPen.SecondaryRampingStartSegments;
            if (maskingPen.SecondaryRampingEndSegments == null && SecondaryRampingEndSegments == null && markerPen.SecondaryRampingEndSegments != null)
                SecondaryRampingEndSegments = markerPen.SecondaryRampingEndSegments;
            if (maskingPen.BeamProfileID == null && BeamProfileID == null && markerPen.BeamProfileID != null)
                BeamProfileID = markerPen.BeamProfileID;
            if (maskingPen.LaserOutputMode == null && LaserOutputMode == null && markerPen.LaserOutputMode != null)
                LaserOutputMode = markerPen.LaserOutputMode;
            if (maskingPen.Waveform == null && Waveform == null && markerPen.Waveform != null)
                Waveform = markerPen.Waveform;
            if (maskingPen.SecondaryPower == null && SecondaryPower == null && markerPen.SecondaryPower != null)
                SecondaryPower = markerPen.SecondaryPower;

            if (maskingPen.ShouldMark == null && ShouldMark == null && markerPen.ShouldMark != null)
                ShouldMark = markerPen.ShouldMark;

            if (maskingPen.Color == null && Color == null && markerPen.Color != null)
                Color = markerPen.Color;

            // Name is checked last here too. A non-null Name on the mask stops the inheritance of
            // even an empty-string parent Name.
            if (maskingPen.Name == null && Name == null && markerPen.Name != null)
                Name = markerPen.Name;
            return this;
        }

        /// <summary>
        /// Narrows maskingPen to the properties on which this pen and markerPen agree. Every
        /// property that is non-null on the mask but differs between the two pens is set to null on
        /// the mask. Calling it once per pen against a shared mask leaves only the values common to
        /// all of them. The mask's values themselves are never compared, only its null or non-null
        /// state.
        /// </summary>
        public void CompareWith(MarkerPen markerPen, MarkerPen maskingPen)
        {
            // Nullable Equals is true when both are null, or both have values that are equal. So
            // two unset values count as equal, and one set and one unset value differ.
            if (maskingPen.JumpSpeed != null && !JumpSpeed.Equals(markerPen.JumpSpeed))
                maskingPen.JumpSpeed = null;
            // Example: this JumpDelay 100 and other 100 keeps the mask. Other 120 sets the mask's
            // JumpDelay to null. Clearing goes through the mask's setter, so a mask with
            // MustHaveValue set throws at the first property it has to clear.
            if (maskingPen.JumpDelay != null && !JumpDelay.Equals(markerPen.JumpDelay))
                maskingPen.JumpDelay = null;
            if (maskingPen.VariableJumpDelay != null && !VariableJumpDelay.Equals(markerPen.VariableJumpDelay))
                maskingPen.VariableJumpDelay = null;
            if (maskingPen.MinJumpDelay != null && !MinJumpDelay.Equals(markerPen.MinJumpDelay))
                maskingPen.MinJumpDelay = null;
            if (maskingPen.JumpLengthLimit != null && !JumpLengthLimit.Equals(markerPen.JumpLengthLimit))
                maskingPen.JumpLengthLimit = null;

            if (maskingPen.MarkSpeed != null && !MarkSpeed.Equals(markerPen.MarkSpeed))
                maskingPen.MarkSpeed = null;
            if (maskingPen.MarkDelay != null && !MarkDelay.Equals(markerPen.MarkDelay))
                maskingPen.MarkDelay = null;
            if (maskingPen.VariablePolyDelay != null && !VariablePolyDelay.Equals(markerPen.VariablePolyDelay))
                maskingPen.VariablePolyDelay = null;
            if (maskingPen.PolyDelay != null && !PolyDelay.Equals(markerPen.PolyDelay))
                maskingPen.PolyDelay = null;
            if (maskingPen.SkyWritingMode != null && !SkyWritingMode.Equals(markerPen.SkyWritingMode))
                maskingPen.SkyWritingMode = null;
            if (maskingPen.SkyWritingMinCoH != null && !SkyWritingMinCoH.Equals(markerPen.SkyWritingMinCoH))
                maskingPen.SkyWritingMinCoH = null;
            if (maskingPen.SkyWritingAccelerationDelay != null && !SkyWritingAccelerationDelay.Equals(markerPen.SkyWritingAccelerationDelay))
                maskingPen.SkyWritingAccelerationDelay = null;
            if (maskingPen.SkyWritingDecelerationDelay != null && !SkyWritingDecelerationDelay.Equals(markerPen.SkyWritingDecelerationDelay))
                maskingPen.SkyWritingDecelerationDelay = null;
            if (maskingPen.SkyWritingExtensionTime != null && !SkyWritingExtensionTime.Equals(markerPen.SkyWritingExtensionTime))
                maskingPen.SkyWritingExtensionTime = null;
            if (maskingPen.SkyWritingLaserOnDelay != null && !SkyWritingLaserOnDelay.Equals(markerPen.SkyWritingLaserOnDelay))
                maskingPen.SkyWritingLaserOnDelay = null;
            if (maskingPen.SkyWritingLaserOffDelay != null && !SkyWritingLaserOffDelay.Equals(markerPen.SkyWritingLaserOffDelay))
                maskingPen.SkyWritingLaserOffDelay = null;
            if (maskingPen.SkyWritingMergedExtensionsMaxCoH != null && !SkyWritingMergedExtensionsMaxCoH.Equals(markerPen.SkyWritingMergedExtensionsMaxCoH))
                maskingPen.SkyWritingMergedExtensionsMaxCoH = null;

            // The stored ramping lists are never shared between two different pens, because every
            // setter copies. That is why the list comparisons below go element by element instead
            // of stopping at reference equality.
            if (maskingPen.RampingMode != null && !RampingMode.Equals(markerPen.RampingMode))
                maskingPen.RampingMode = null;
            // A shared list instance or two null lists skip this block. Otherwise the mask is
            // cleared when only one side is null, the counts differ, or any pair differs by value.
            if (maskingPen.RampingStartSegments != null && !Equals(RampingStartSegments, markerPen.RampingStartSegments) &&
                (RampingStartSegments != null || markerPen.RampingStartSegments != null))
            {
                // Reached only when the lists are different instances and at least one is
                // non-null. Example: counts of 2 and 3 clear the mask at once, without looking at
                // any element.
                if ((RampingStartSegments == null || markerPen.RampingStartSegments == null) || !(RampingStartSegments.Count == markerPen.RampingStartSegments.Count))
                    maskingPen.RampingStartSegments = null;
                else
                {
                    // The counts are equal here, so indexing both lists with i stays in range. The
                    // first pair that differs clears the mask, and the break stops the loop.
                    for (int i = 0; i < RampingStartSegments.Count; i++)
                    {
                        // Tuple Equals compares both items by value. For example, (0, 0.5) equals
                        // a separate (0, 0.5) instance.
                        if (!Equals(RampingStartSegments[i], markerPen.RampingStartSegments[i]))
                        {
                            maskingPen.RampingStartSegments = null;
                            break;
                        }
                    }
                }
            }
            // Same element-wise list comparison as RampingStartSegments.
            if (maskingPen.RampingEndSegments != null && !Equals(RampingEndSegments, markerPen.RampingEndSegments) &&
                (RampingEndSegments != null || markerPen.RampingEndSegments != null))
            {
                if ((RampingEndSegments == null || markerPen.RampingEndSegments == null) ||
                    !(RampingEndSegments.Count == markerPen.RampingEndSegments.Count))
                    maskingPen.RampingEndSegments = null;
                else
                {
                    for (int i = 0; i < RampingEndSegments.Count; i++)
                    {
                        if (!Equals(RampingEndSegments[i], markerPen.RampingEndSegments[i]))
                        {
                            maskingPen.RampingEndSegments = null;
                            break;
                        }
                    }
                }
            }
            // Same element-wise list comparison as RampingStartSegments.
            if (maskingPen.SecondaryRampingStartSegments != null && !Equals(SecondaryRampingStartSegments, markerPen.SecondaryRampingStartSegments) &&
                (SecondaryRampingStartSegments != null || markerPen.SecondaryRampingStartSegments != null))
            {
                // The secondary lists are compared separately from the primary lists, so a mask
                // can keep one and lose the other.
                if ((SecondaryRampingStartSegments == null || markerPen.SecondaryRampingStartSegments == null) || !(SecondaryRampingStartSegments.Count == markerPen.SecondaryRampingStartSegments.Count))
                    maskingPen.SecondaryRampingStartSegments = null;
                else
                {
                    for (int i = 0; i < SecondaryRampingStartSegments.Count; i++)
                    {
                        if (!Equals(SecondaryRampingStartSegments[i], markerPen.SecondaryRampingStartSegments[i]))
                        {
                            maskingPen.SecondaryRampingStartSegments = null;
                            break;
                        }
                    }
                }
            }
            // Same element-wise list comparison as RampingStartSegments.
            if (maskingPen.SecondaryRampingEndSegments != null && !Equals(SecondaryRampingEndSegments, markerPen.SecondaryRampingEndSegments) &&
                (SecondaryRampingEndSegments != null || markerPen.SecondaryRampingEndSegments != null))
            {
                if ((SecondaryRampingEndSegments == null || markerPen.SecondaryRampingEndSegments == null) || !(SecondaryRampingEndSegments.Count == markerPen.SecondaryRampingEndSegments.Count))
                    maskingPen.SecondaryRampingEndSegments = null;
                else
                {
                    for (int i = 0; i < SecondaryRampingEndSegments.Count; i++)
                    {
                        if (!Equals(SecondaryRampingEndSegments[i], markerPen.SecondaryRampingEndSegments[i]))
                        {
                            maskingPen.SecondaryRampingEndSegments = null;
                            break;
                        }
                    }
                }
            }
            if (maskingPen.BeamProfileID != null && !BeamProfileID.Equals(markerPen.BeamProfileID))
                maskingPen.BeamProfileID = null;

            // Nullable Equals passes the other value, boxed, to dvec2's own Equals. An unset
            // vector matches only another unset vector.
            if (maskingPen.WobbleMode != null && !WobbleMode.Equals(markerPen.WobbleMode))
                maskingPen.WobbleMode = null;
            if (maskingPen.WobbleAmplitude != null && !WobbleAmplitude.Equals(markerPen.WobbleAmplitude))
                maskingPen.WobbleAmplitude = null;
            if (maskingPen.WobbleFrequency != null && !WobbleFrequency.Equals(markerPen.WobbleFrequency))
                maskingPen.WobbleFrequency = null;
            if (maskingPen.WobblePhase != null && !WobblePhase.Equals(markerPen.WobblePhase))
                maskingPen.WobblePhase = null;

            if (maskingPen.LaserFrequency != null && !LaserFrequency.Equals(markerPen.LaserFrequency))
                maskingPen.LaserFrequency = null;
            if (maskingPen.LmWidth != null && !LmWidth.Equals(markerPen.LmWidth))
                maskingPen.LmWidth = null;
            if (maskingPen.OpticalPulseWidthIndex != null && !OpticalPulseWidthIndex.Equals(markerPen.OpticalPulseWidthIndex))
                maskingPen.OpticalPulseWidthIndex = null;
            if (maskingPen.OpticalPulseWidth != null && !OpticalPulseWidth.Equals(markerPen.OpticalPulseWidth))
                maskingPen.OpticalPulseWidth = null;
            if (maskingPen.LaserOffDelay != null && !LaserOffDelay.Equals(markerPen.LaserOffDelay))
                maskingPen.LaserOffDelay = null;
            if (maskingPen.LaserOnDelay != null && !LaserOnDelay.Equals(markerPen.LaserOnDelay))
                maskingPen.LaserOnDelay = null;
            // Equality is exact. For example, 0.5 and 0.5000001 differ and clear the mask.
            if (maskingPen.LaserPower != null && !LaserPower.Equals(markerPen.LaserPower))
                maskingPen.LaserPower = null;
            if (maskingPen.VelocityPowerCorrection != null && !VelocityPowerCorrection.Equals(markerPen.VelocityPowerCorrection))
                maskingPen.VelocityPowerCorrection = null;

            if (maskingPen.DashedLine != null && !DashedLine.Equals(markerPen.DashedLine))
                maskingPen.DashedLine = null;
            // Reference equality alone would treat equal but separate lists as different. Because
            // the setters always copy lists, this element-wise check is what lets two pens with
            // equal patterns keep the mask.
            if (maskingPen.DashedLinePattern != null && !Equals(DashedLinePattern, markerPen.DashedLinePattern) &&
                (DashedLinePattern != null || markerPen.DashedLinePattern != null))
            {
                // A null on one side, or a different length, clears the mask. For example, an
                // empty pattern against [1, 2] differs by count.
                if ((DashedLinePattern == null || markerPen.DashedLinePattern == null) || !(DashedLinePattern.Count == markerPen.DashedLinePattern.Count))
                    maskingPen.DashedLinePattern = null;
                else
                {
                    for (int i = 0; i < DashedLinePattern.Count; i++)
                    {
                        // The static object Equals boxes each double, so NaN equals NaN here while
                        // 0.0 and -0.0 are still equal.
                        if (!Equals(DashedLinePattern[i], markerPen.DashedLinePattern[i]))
                        {
                            maskingPen.DashedLinePattern = null;
                            break;
                        }
                    }
                }
            }
            if (maskingPen.DashedLineOffset != null && !DashedLineOffset.Equals(markerPen.DashedLineOffset))
                maskingPen.DashedLineOffset = null;

            if (maskingPen.ZoomSpeed != null && !ZoomSpeed.Equals(markerPen.ZoomSpeed))
                maskingPen.ZoomSpeed = null;
            if (maskingPen.ZoomFactor != null && !ZoomFactor.Equals(markerPen.ZoomFactor))
                maskingPen.ZoomFactor = null;
            // Two-state flags compare the same way as the doubles: false against null differs and
            // clears the mask.
            if (maskingPen.ZoomAsync != null && !ZoomAsync.Equals(markerPen.ZoomAsync))
                maskingPen.ZoomAsync = null;

            if (maskingPen.LaserOutputMode != null && !LaserOutputMode.Equals(markerPen.LaserOutputMode))
                maskingPen.LaserOutputMode = null;

            if (maskingPen.Waveform != null && !Waveform.Equals(markerPen.Waveform))
                maskingPen.Waveform = null;

            if (maskingPen.SecondaryPower != null && !SecondaryPower.Equals(markerPen.SecondaryPower))
                maskingPen.SecondaryPower = null;

            if (maskingPen.ShouldMark != null && !ShouldMark.Equals(markerPen.ShouldMark))
                maskingPen.ShouldMark = null;

            // Nullable Equals boxes markerPen's color for the comparison, and null against Black
            // counts as different.
            if (maskingPen.Color != null && !Color.Equals(markerPen.Color))
                maskingPen.Color = null;
            // The static Equals is used because Name is a reference type and may be null on this
            // pen.
            if (maskingPen.Name != null && !Equals(Name, markerPen.Name))
                maskingPen.Name = null;
        }

        #region Debug
        /// <summary>
        /// Used in debug output only. A null Name prints as "Pen[]".
        /// </summary>
        public override string ToString()
        {
            // Name is concatenated as is. For example, a Name of "A" gives "Pen[A]".
            return "Pen[" + Name + "]";
        }
        #endregion

        /// <summary>
        /// Gives every property a concrete value so the pen can serve as the root that other pens
        /// inherit from. Lists start empty, which passes ramping validation, and Name is empty
        /// rather than null, so IsAllDefault is false afterwards.
        /// </summary>
        internal MarkerPen InitializeDefault()
        {
            // Every assignment goes through its setter, so the values also pass ValidateProperty.
            // None of them is null, so this works even with MustHaveValue set.
            JumpSpeed = 2.0;
            JumpDelay = 100.0;
            VariableJumpDelay = false;
            MinJumpDelay = 0.0;
            JumpLengthLimit = 0.0;

            MarkSpeed = 1.0;
            MarkDelay = 100.0;
            VariablePolyDelay = false;
            PolyDelay = 0.0;
            // The Common. prefix names the enum type explicitly, since this class also has a
            // property called SkyWritingMode. The same applies to the WobbleMode, RampingMode and
            // LaserOutputMode lines.
            SkyWritingMode = Common.SkyWritingMode.Disabled;
            SkyWritingMinCoH = 0.0;
            SkyWritingAccelerationDelay = 0.0;
            SkyWritingDecelerationDelay = 0.0;
            SkyWritingExtensionTime = 0.0;
            SkyWritingLaserOnDelay = 0.0;
            SkyWritingLaserOffDelay = 0.0;
            SkyWritingMergedExtensionsMaxCoH = 0.0;
            LaserFrequency = 0.01;
            LmWidth = 100.0;
            OpticalPulseWidthIndex = 0;
            OpticalPulseWidth = 0.1;
            LaserOnDelay = 0;
            LaserOffDelay = 0;
            // 1.0 is the top of the allowed 0 to 1 range checked in the LaserPower setter.
            LaserPower = 1.0;
            VelocityPowerCorrection = false;

            DashedLine = false;
            // An empty pattern rather than null, so pens that inherit from this root receive a set
            // but empty pattern, each as its own copy.
            DashedLinePattern = new List<double>();
            DashedLineOffset = 0.0;

            // Written as 500e-9, which is 0.0000005.
            ZoomSpeed = 500e-9;
            ZoomFactor = 1.0;
            ZoomAsync = false;

            WobbleMode = Common.WobbleMode.None;
            // Each dvec2 holds one value per axis; both axes start the same.
            WobbleAmplitude = new dvec2(500.0, 500.0);
            // 1e-3 is 0.001 on each axis. WobblePhase on the next line uses dvec2.Zero, which is
            // (0, 0).
            WobbleFrequency = new dvec2(1e-3, 1e-3);
            WobblePhase = dvec2.Zero;

            RampingMode = Common.RampingMode.None;
            // Empty lists rather than null, so inheriting pens get a set value and the ramping
            // check passes: an empty list returns 0.
            RampingStartSegments = new List<Tuple<double, double>>();
            RampingEndSegments = new List<Tuple<double, double>>();
            SecondaryRampingStartSegments = new List<Tuple<double, double>>();
            SecondaryRampingEndSegments = new List<Tuple<double, double>>();
            // BeamProfileID uses an explicit ushort cast, while Waveform = 0 further down relies
            // on the constant conversion. Both store ushort 0.
            BeamProfileID = (ushort)0;
            LaserOutputMode = Common.LaserOutputMode.Pulsed;
            Waveform = 0;
            SecondaryPower = 0;

            ShouldMark = true;

            // A predefined WPF color. Because it is non-null, it fills Color for any pen that
            // inherits from this root.
            Color = System.Windows.Media.Colors.Black;
            Name = string.Empty;
            return this;
        }

        /// <summary>
        /// Reads a property by its exact name. The case labels must match the property names,
        /// because callers and the null-check message both rely on them. Any other name, including
        /// a different letter case, throws ArgumentException. Nullable values come back boxed, and
        /// an unset value comes back as null.
        /// </summary>
        public object GetPropertyValue(string propertyName)
        {
            // The cases cover the same properties as SetPropertyValue. MustHaveValue has no case,
            // so asking for it by name throws.
            switch (propertyName)
            {
                case "JumpSpeed":
                    return JumpSpeed;
                case "JumpDelay":
                    return JumpDelay;
                case "VariableJumpDelay":
                    return VariableJumpDelay;
                case "MinJumpDelay":
                    return MinJumpDelay;
                case "JumpLengthLimit":
                    return JumpLengthLimit;
                case "MarkSpeed":
                    return MarkSpeed;
                case "MarkDelay":
                    return MarkDelay;
                case "VariablePolyDelay":
                    return VariablePolyDelay;
                case "PolyDelay":
                    return PolyDelay;
                case "SkyWritingMode":
                    return SkyWritingMode;
                case "SkyWritingMinCoH":
                    return SkyWritingMinCoH;
                case "SkyWritingAccelerationDelay":
                    return SkyWritingAccelerationDelay;
                case "SkyWritingDecelerationDelay":
                    return SkyWritingDecelerationDelay;
                case "SkyWritingExtensionTime":
                    return SkyWritingExtensionTime;
                case "SkyWritingLaserOnDelay":
                    return SkyWritingLaserOnDelay;
                case "SkyWritingLaserOffDelay":
                    return SkyWritingLaserOffDelay;
                case "SkyWritingMergedExtensionsMaxCoH":
                    return SkyWritingMergedExtensionsMaxCoH;
                case "RampingMode":
                    return RampingMode;
                case "RampingStartSegments":
                    // The lists come back as the pen's stored instances, not copies, so a caller
                    // that edits them changes this pen.
                    return RampingStartSegments;
                case "RampingEndSegments":
                    return RampingEndSegments;
                case "SecondaryRampingStartSegments":
                    return SecondaryRampingStartSegments;
                case "SecondaryRampingEndSegments":
                    return SecondaryRampingEndSegments;
                case "BeamProfileID":
                    return BeamProfileID;
                case "WobbleMode":
                    return WobbleMode;
                case "WobbleAmplitude":
                    return WobbleAmplitude;
                case "WobbleFrequency":
                    return WobbleFrequency;
                case "WobblePhase":
                    return WobblePhase;
                case "LaserFrequency":
                    return LaserFrequency;
                case "LmWidth":
                    return LmWidth;
                case "OpticalPulseWidthIndex":
                    return OpticalPulseWidthIndex;
                case "OpticalPulseWidth":
                    return OpticalPulseWidth;
                case "LaserOffDelay":
                    return LaserOffDelay;
                case "LaserOnDelay":
                    return LaserOnDelay;
                case "LaserPower":
                    return LaserPower;
                case "VelocityPowerCorrection":
                    return VelocityPowerCorrection;
                case "DashedLine":
                    return DashedLine;
                case "DashedLinePattern":
                    return DashedLinePattern;
                case "DashedLineOffset":
                    return DashedLineOffset;
                case "ZoomSpeed":
                    return ZoomSpeed;
                case "ZoomFactor":
                    return ZoomFactor;
                case "ZoomAsync":
                    return ZoomAsync;
                case "LaserOutputMode":
                    return LaserOutputMode;
                case "Waveform":
                    return Waveform;
                case "SecondaryPower":
                    return SecondaryPower;
                case "ShouldMark":
                    return ShouldMark;
                case "Color":
                    return Color;
                case "Name":
                    return Name;
                default:
                    // The message includes the unknown name, for example "Error getting pen value
                    // Foo".
                    throw new ArgumentException("Error getting pen value " + propertyName);
            }
        }

        /// <summary>
        /// Sets a property by name, running the same setter and validation as direct assignment.
        /// The casts are unboxing casts, so the boxed value must have exactly the property's type.
        /// For example, a boxed int passed for a double property throws InvalidCastException rather
        /// than converting. Null passes every cast.
        /// </summary>
        public void SetPropertyValue(string propertyName, object value)
        {
            // Example: SetPropertyValue("LaserPower", 0.4) unboxes to double? and runs the
            // setter's range check. SetPropertyValue("LaserPower", 2.0) throws
            // ApplicationException from that check.
            switch (propertyName)
            {
                case "JumpSpeed":
                    // A null value unboxes to a null double?, so with MustHaveValue false this
                    // clears the setting.
                    JumpSpeed = (double?)value;
                    break;
                case "JumpDelay":
                    JumpDelay = (double?)value;
                    break;
                case "VariableJumpDelay":
                    VariableJumpDelay = (bool?)value;
                    break;
                case "MinJumpDelay":
                    MinJumpDelay = (double?)value;
                    break;
                case "JumpLengthLimit":
                    JumpLengthLimit = (double?)value;
                    break;
                case "MarkSpeed":
                    MarkSpeed = (double?)value;
                    break;
                case "MarkDelay":
                    MarkDelay = (double?)value;
                    break;
                case "VariablePolyDelay":
                    VariablePolyDelay = (bool?)value;
                    break;
                case "PolyDelay":
                    PolyDelay = (double?)value;
                    break;
                case "SkyWritingMode":
                    SkyWritingMode = (SkyWritingMode?)value;
                    break;
                case "SkyWritingMinCoH":
                    SkyWritingMinCoH = (double?)value;
                    break;
                case "SkyWritingAccelerationDelay":
                    SkyWritingAccelerationDelay = (double?)value;
                    break;
                case "SkyWritingDecelerationDelay":
                    SkyWritingDecelerationDelay = (double?)value;
                    break;
                case "SkyWritingExtensionTime":
                    SkyWritingExtensionTime = (double?)value;
                    break;
                case "SkyWritingLaserOnDelay":
                    SkyWritingLaserOnDelay = (double?)value;
                    break;
                case "SkyWritingLaserOffDelay":
                    SkyWritingLaserOffDelay = (double?)value;
                    break;
                case "SkyWritingMergedExtensionsMaxCoH":
                    SkyWritingMergedExtensionsMaxCoH = (double?)value;
                    break;
                case "RampingMode":
                    RampingMode = (RampingMode?)value;
                    break;
                case "RampingStartSegments":
                    // A ramping list cast here still goes through the setter, so an invalid list
                    // is not stored.
                    RampingStartSegments = (IList<Tuple<double, double>>)value;
                    break;
                case "RampingEndSegments":
                    RampingEndSegments = (IList<Tuple<double, double>>)value;
                    break;
                case "SecondaryRampingStartSegments":
                    SecondaryRampingStartSegments = (IList<Tuple<double, double>>)value;
                    break;
                case "SecondaryRampingEndSegments":
                    SecondaryRampingEndSegments = (IList<Tuple<double, double>>)value;
                    break;
                case "BeamProfileID":
                    // BeamProfileID and Waveform are ushort. A boxed int with the same numeric
                    // value fails this cast.
                    BeamProfileID = (ushort?)value;
                    break;
                case "WobbleMode":
                    WobbleMode = (WobbleMode?)value;
                    break;
                case "WobbleAmplitude":
                    WobbleAmplitude = (dvec2?)value;
                    break;
                case "WobbleFrequency":
                    WobbleFrequency = (dvec2?)value;
                    break;
                case "WobblePhase":
                    WobblePhase = (dvec2?)value;
                    break;
                case "LaserFrequency":
                    LaserFrequency = (double?)value;
                    break;
                case "LmWidth":
                    LmWidth = (double?)value;
                    break;
                case "OpticalPulseWidthIndex":
                    // The one int property. A boxed long or short fails this unboxing cast.
                    OpticalPulseWidthIndex = (int?)value;
                    break;
                case "OpticalPulseWidth":
                    OpticalPulseWidth = (double?)value;
                    break;
                case "LaserOffDelay":
                    LaserOffDelay = (double?)value;
                    break;
                case "LaserOnDelay":
                    LaserOnDelay = (double?)value;
                    break;
                case "LaserPower":
                    LaserPower = (double?)value;
                    break;
                case "VelocityPowerCorrection":
                    VelocityPowerCorrection = (bool?)value;
                    break;
                case "DashedLine":
                    DashedLine = (bool?)value;
                    break;
                case "DashedLinePattern":
                    // The pattern setter copies the list, so the caller keeps sole use of the list
                    // it passed in.
                    DashedLinePattern = (IList<double>)value;
                    break;
                case "DashedLineOffset":
                    DashedLineOffset = (double?)value;
                    break;
                case "ZoomSpeed":
                    ZoomSpeed = (double?)value;
                    break;
                case "ZoomFactor":
                    ZoomFactor = (double?)value;
                    break;
                case "ZoomAsync":
                    ZoomAsync = (bool?)value;
                    break;
                case "LaserOutputMode":
                    LaserOutputMode = (LaserOutputMode?)value;
                    break;
                case "Waveform":
                    Waveform = (ushort?)value;
                    break;
                case "SecondaryPower":
                    SecondaryPower = (double?)value;
                    break;
                case "ShouldMark":
                    ShouldMark = (bool?)value;
                    break;
                case "Color":
                    Color = (System.Windows.Media.Color?)value;
                    break;
                case "Name":
                    // A value that is not a string throws InvalidCastException here; it is not
                    // converted with ToString.
                    Name = (string)value;
                    break;
                default:
                    // When the name is unknown, no property is changed before the throw.
                    throw new ArgumentException("Error setting pen value " + propertyName);
            }
        }

        /// <summary>
        /// Shared setter check. CallerMemberName supplies the property name, so the exception text
        /// names the property being set. The null check only applies when MustHaveValue is true.
        /// </summary>
        private void ValidateProperty(object value, [CallerMemberName] string propertyName = null)
        {
            // From a property setter the compiler fills in the property name, so propertyName is
            // null only when a caller passes null explicitly. The null rule therefore applies to
            // every setter.
            if (MustHaveValue && propertyName != null && value == null)
            {
                // The regex splits the PascalCase name before each capital except the first. For
                // example, "JumpLengthLimit" becomes "Jump Length Limit". SkyWritingMinCoH has its
                // own fixed text because splitting it would separate "Co" and "H".
                var msg = propertyName == "SkyWritingMinCoH" ? "SkyWritingMinCoH Writing Min CoH" : string.Join(" ", Regex.Split(propertyName, "(?<!^)(?=[A-Z])"));
                // With the split, a null Name under MustHaveValue gives "Name cannot be null", and
                // a null BeamProfileID gives "Beam Profile I D cannot be null", since each capital
                // starts a new word.
                throw new ApplicationException(msg + " cannot be null");
            }

            // The return code is ignored here. Only the four ramping setters act on it, and for
            // every other property the value is not a tuple list, so the call returns 0.
            ValidateRampingValue(value);
        }

        /// <summary>
        /// Checks a ramping segment list. It returns 0 if the list is acceptable, -1 if the first
        /// segment does not start at 0, and -2 if the start values are not strictly increasing. Any
        /// value that is not a list of double pairs, including null, returns 0.
        /// </summary>
        private int ValidateRampingValue(object value)
        {
            // Null returns 0, so a ramping setter stores null whenever MustHaveValue is false.
            if (value != null)
            {
                // The as cast gives null for any other type, such as a boxed double or an
                // IList<double>, which then falls through to return 0.
                var list = value as IList<Tuple<double, double>>;
                // The first segment must start at 0. An empty list skips this check and the loop
                // below, so it counts as valid.
                if (list != null && list.Any() && list.First().Item1 != 0)
                    return -1;

                if (list != null)
                {
                    // The seed of -1 lets a first start of 0 pass. For example, starts 0, 0.5, 2
                    // return 0; starts 0, 2, 2 return -2 because the second 2 is not greater than
                    // the last.
                    double last = -1;
                    // Only Item1 (start) is checked for ordering. Item2 (end) is deconstructed but
                    // never compared.
                    foreach (var (start, end) in list)
                    {
                        // Example: starts 0, 1, 0.5 fail at 0.5 because 0.5 <= 1, and return -2.
                        if (start <= last)
                            return -2;
                        last = start;
                    }
                }
            }

            // Reached for null, for values that are not lists of double pairs, for empty lists,
            // and for lists whose starts begin at 0 and strictly increase.
            return 0;
        }

        /// <summary>
        /// Compares backing fields directly, without the getters. Nullable == is true when both
        /// sides are null, or both have values that are equal. For the five lists, two nulls are
        /// equal, one null differs, and otherwise SequenceEqual compares elements in order; an empty
        /// list is not equal to a one-element list. MustHaveValue is not compared.
        /// </summary>
        public bool IsSame(MarkerPen pen) =>
            _jumpSpeed == pen._jumpSpeed &&
            _jumpDelay == pen._jumpDelay &&
            _variableJumpDelay == pen._variableJumpDelay &&
            _minJumpDelay == pen._minJumpDelay &&
            _jumpLengthLimit == pen._jumpLengthLimit &&
            _markSpeed == pen._markSpeed &&
            _markDelay == pen._markDelay &&
            _variablePolyDelay == pen._variablePolyDelay &&
            _polyDelay == pen._polyDelay &&
            _skyWritingMode == pen._skyWritingMode &&
            _skyWritingMinCoH == pen._skyWritingMinCoH &&
            _skyWritingAccelerationDelay == pen._skyWritingAccelerationDelay &&
            _skyWritingDecelerationDelay == pen._skyWritingDecelerationDelay &&
            _skyWritingExtensionTime == pen._skyWritingExtensionTime &&
            _skyWritingLaserOnDelay == pen._skyWritingLaserOnDelay &&
            _skyWritingLaserOffDelay == pen._skyWritingLaserOffDelay &&
            _skyWritingMergedExtensionsMaxCoH == pen._skyWritingMergedExtensionsMaxCoH &&
            _laserFrequency == pen._laserFrequency &&
            _lmWidth == pen._lmWidth &&
            _opticalPulseWidthIndex == pen._opticalPulseWidthIndex &&
            _opticalPulseWidth == pen._opticalPulseWidth &&
            _laserOnDelay == pen._laserOnDelay &&
            _laserOffDelay == pen._laserOffDelay &&
            _laserPower == pen._laserPower &&
            _velocityPowerCorrection == pen._velocityPowerCorrection &&
            _dashedLine == pen._dashedLine &&
            (_dashedLinePattern == pen._dashedLinePattern || (_dashedLinePattern != null && pen._dashedLinePattern != null && _dashedLinePattern.SequenceEqual(pen._dashedLinePattern))) &&
            _dashedLineOffset == pen._dashedLineOffset &&
            _zoomSpeed == pen._zoomSpeed &&
            _zoomFactor == pen._zoomFactor &&
            _zoomAsync == pen._zoomAsync &&
            _wobbleMode == pen._wobbleMode &&
            _wobbleAmplitude == pen._wobbleAmplitude &&
            _wobbleFrequency == pen._wobbleFrequency &&
            _wobblePhase == pen._wobblePhase &&
            _rampingMode == pen._rampingMode &&
            (_rampingStartSegments == pen._rampingStartSegments || (_rampingStartSegments != null && pen._rampingStartSegments != null && _rampingStartSegments.SequenceEqual(pen._rampingStartSegments))) &&
            (_rampingEndSegments == pen._rampingEndSegments || (_rampingEndSegments != null && pen._rampingEndSegments != null && _rampingEndSegments.SequenceEqual(pen._rampingEndSegments))) &&
            (_secondaryRampingStartSegments == pen._secondaryRampingStartSegments || (_secondaryRampingStartSegments != null && pen._secondaryRampingStartSegments != null && _secondaryRampingStartSegments.SequenceEqual(pen._secondaryRampingStartSegments))) &&
            (_secondaryRampingEndSegments == pen._secondaryRampingEndSegments || (_secondaryRampingEndSegments != null && pen._secondaryRampingEndSegments != null && _secondaryRampingEndSegments.SequenceEqual(pen._secondaryRampingEndSegments))) &&
            _beamProfileID == pen._beamProfileID &&
            _laserOutputMode == pen._laserOutputMode &&
            _waveform == pen._waveform &&
            _secondaryPower == pen._secondaryPower &&
            _shouldMark == pen._shouldMark &&
            _color == pen._color &&
            _name == pen._name;
    }
}
