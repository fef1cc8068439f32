/*
 * Holds the GUI's saved settings as plain values plus a tree of section objects, each of which is
 * a small property bag with defaults set by initializers. The constructor also builds two logger
 * configurations with filled-in defaults. CopyFrom moves values from another instance into the
 * sections this instance already owns, and leaves some properties untouched. Only a few values are
 * shared by reference instead of copied: strings, Monitoring.Actions, a FocusTester pen taken over
 * when the target's is null, and whatever the nested CopyFrom and ApplySettings calls keep.
 * PenPropertyConfig offers a full Clone and a static Copy, and two sections clone themselves with
 * MemberwiseClone.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.UndoRedo;

namespace OBNELIN.Marker.GUI.Common
{
    /// <summary>
    /// Persisted GUI settings. Nested sections are get-only and created once, so CopyFrom writes
    /// into them instead of replacing them.
    /// </summary>
    public class GuiConfiguration
    {
        /// <summary>
        /// The two layouts differ only in field order: notifications put the message before the
        /// level, sensor logs put the level first.
        /// </summary>
        private const string NotificationLogLayout = "${longdate:universalTime=false}\t${message}\t${level}";
        /// <summary>
        /// Both layouts separate their three fields with tab characters, and universalTime=false
        /// asks for the date in local time.
        /// </summary>
        private const string SensorLogLayout = "${longdate:universalTime=false}\t${level}\t${message}";

        /// <summary>
        /// Every instance, including one about to be overwritten by CopyFrom, starts with both
        /// logger configurations already built. They have private setters, so this constructor is
        /// the only place in the class that assigns them.
        /// </summary>
        public GuiConfiguration()
        {
            // CopyFrom calls ApplySettings on this object without a null check, so it must be
            // created here before any copy takes place.
            NotificationLoggerConfiguration = InitializeNotificationLogger();
            // CopyFrom never touches the sensor logger, so the defaults built here stay in place
            // after a copy.
            SensorLoggerConfiguration = InitializeSensorLogger();
        }

        /// <summary>
        /// Copies the settings onto this instance and returns it so calls can be chained.
        /// Properties left out are kept as they are: LastUsedBitmapPath, the font and import lists,
        /// StandAloneConfigurations, AutoConnectionMap, SensorLoggerConfiguration, the diagnostics
        /// delays, pulse, zoom and beam fields, and the Pen fields marked MarkTimings, JumpTimings,
        /// LaserData, MainData and VelocityPowerCorrection.
        /// </summary>
        public GuiConfiguration CopyFrom(GuiConfiguration source)
        {
            // The source must not be null. Its first property read would throw before anything on
            // this instance changes.
            DisableDeviceLoadingOnStartup = source.DisableDeviceLoadingOnStartup;
            ArmLaserOnStart = source.ArmLaserOnStart;
            ResetProcessTransformation = source.ResetProcessTransformation;
            ResetPowerScale = source.ResetPowerScale;
            ResetSpeedScale = source.ResetSpeedScale;
            // Strings are immutable, so sharing these path references with the source cannot lead
            // to later cross-effects.
            LastUsedJobPath = source.LastUsedJobPath;
            LastUsedBackgroundPath = source.LastUsedBackgroundPath;
            DisplayThickness = source.DisplayThickness;
            JumpVectorLimit = source.JumpVectorLimit;
            VectorTipLimit = source.VectorTipLimit;
            SharpCornerThreshold = source.SharpCornerThreshold;
            ShowJumpVectors = source.ShowJumpVectors;
            ShowVectorTips = source.ShowVectorTips;
            ShowGrid = source.ShowGrid;
            ShowGuideLines = source.ShowGuideLines;
            // Enum-typed settings such as EditMode, Dimension and CommandCenterMode are copied as
            // plain values, with no check that they are defined members.
            EditMode = source.EditMode;
            BlankMarksAsSpaces = source.BlankMarksAsSpaces;
            ShowSharpCorners = source.ShowSharpCorners;
            LockWorkspace = source.LockWorkspace;
            ShowActualCoordinates = source.ShowActualCoordinates;
            HideNonEditJobElements = source.HideNonEditJobElements;
            HideNonEditLayers = source.HideNonEditLayers;
            AdornerCircleRadius = source.AdornerCircleRadius;
            Dimension = source.Dimension;
            DecimalPlaces = source.DecimalPlaces;
            CommandCenterMode = source.CommandCenterMode;
            JumpVectorInPenColor = source.JumpVectorInPenColor;
            KeyboardNudge = source.KeyboardNudge;
            MagneticRange = source.MagneticRange;
            // Copied like the other scalars. The value is an enum from the UndoRedo namespace, so
            // the copy carries no shared state.
            UndoRedoStackPermissionType = source.UndoRedoStackPermissionType;
            BackgroundOpacity = source.BackgroundOpacity;
            PreviewIgnoreBinning = source.PreviewIgnoreBinning;
            PreviewSpeed = source.PreviewSpeed;
            PreviewSpeedMin = source.PreviewSpeedMin;
            PreviewSpeedMax = source.PreviewSpeedMax;
            PreviewSpeedLinear = source.PreviewSpeedLinear;
            DisableLogInRendering = source.DisableLogInRendering;
            RestoreSession = source.RestoreSession;
            // Copied into a new list so later edits to the source do not affect this instance; a
            // null source list throws.
            SessionJobs = source.SessionJobs.ToList();
            IsFirstRun = source.IsFirstRun;

            // The window geometry is written into this instance's own ShellConfig. Code holding a
            // reference to this.Shell therefore sees the new size and position without rebinding.
            Shell.WindowState = source.Shell.WindowState;
            Shell.Width = source.Shell.Width;
            Shell.Height = source.Shell.Height;
            Shell.Top = source.Shell.Top;
            Shell.Left = source.Shell.Left;

            // All three transformation steps are copied, so the defaults in TransformationConfig
            // survive only if the source still has them.
            ProcessTransformation.OffsetDelta = source.ProcessTransformation.OffsetDelta;
            ProcessTransformation.RotationDelta = source.ProcessTransformation.RotationDelta;
            ProcessTransformation.ScaleFactor = source.ProcessTransformation.ScaleFactor;

            // All six job overview flags are copied, HideAll included. Nothing here relates
            // HideAll to the other five flags, so each one keeps its own value.
            Visibility.JobOverview.Cards = source.Visibility.JobOverview.Cards;
            Visibility.JobOverview.Executions = source.Visibility.JobOverview.Executions;
            Visibility.JobOverview.HideAll = source.Visibility.JobOverview.HideAll;
            Visibility.JobOverview.Motf = source.Visibility.JobOverview.Motf;
            Visibility.JobOverview.WorkspaceConfiguration = source.Visibility.JobOverview.WorkspaceConfiguration;
            Visibility.JobOverview.PenSet = source.Visibility.JobOverview.PenSet;

            // These writes go into this instance's current ProcessMonitor object, even though that
            // property is settable. The source's ProcessMonitor reference is never taken over.
            Visibility.ProcessMonitor.Job = source.Visibility.ProcessMonitor.Job;
            Visibility.ProcessMonitor.Progress = source.Visibility.ProcessMonitor.Progress;
            Visibility.ProcessMonitor.Expected = source.Visibility.ProcessMonitor.Expected;
            Visibility.ProcessMonitor.Actual = source.Visibility.ProcessMonitor.Actual;
            Visibility.ProcessMonitor.Cycle = source.Visibility.ProcessMonitor.Cycle;
            Visibility.ProcessMonitor.Target = source.Visibility.ProcessMonitor.Target;
            Visibility.ProcessMonitor.CurrentObject = source.Visibility.ProcessMonitor.CurrentObject;
            Visibility.ProcessMonitor.Passes = source.Visibility.ProcessMonitor.Passes;

            Visibility.MenuBar = source.Visibility.MenuBar;
            Visibility.StatusBar = source.Visibility.StatusBar;
            Visibility.ToolBar = source.Visibility.ToolBar;

            // Each line copies one pen visibility flag. A nullable flag carries a null from the
            // source across unchanged.
            Visibility.Pen.SecondaryPower = source.Visibility.Pen.SecondaryPower;
            Visibility.Pen.Waveform = source.Visibility.Pen.Waveform;
            Visibility.Pen.OpticalPulseWidthIndex = source.Visibility.Pen.OpticalPulseWidthIndex;
            Visibility.Pen.OpticalPulseWidth = source.Visibility.Pen.OpticalPulseWidth;            
            Visibility.Pen.BeamProfileID = source.Visibility.Pen.BeamProfileID;
            Visibility.Pen.LaserMode = source.Visibility.Pen.LaserMode;
            Visibility.Pen.LmWidth = source.Visibility.Pen.LmWidth;
            Visibility.Pen.Ramping = source.Visibility.Pen.Ramping;
            Visibility.Pen.Wobble = source.Visibility.Pen.Wobble;
            Visibility.Pen.Magnification = source.Visibility.Pen.Magnification;
            Visibility.Pen.Skywriting = source.Visibility.Pen.Skywriting;
            Visibility.Pen.DashedLine = source.Visibility.Pen.DashedLine;

            // All three job element settings flags are copied.
            Visibility.JobElementSettings.Pens = source.Visibility.JobElementSettings.Pens;
            Visibility.JobElementSettings.Transformation = source.Visibility.JobElementSettings.Transformation;
            Visibility.JobElementSettings.BoundingBox = source.Visibility.JobElementSettings.BoundingBox;
            
            // The four scale bounds are copied as given. Nothing in this method compares a minimum
            // with its maximum.
            Limits.MaxPowerScale = source.Limits.MaxPowerScale;
            Limits.MaxSpeedScale = source.Limits.MaxSpeedScale;
            Limits.MinPowerScale = source.Limits.MinPowerScale;
            Limits.MinSpeedScale = source.Limits.MinSpeedScale;

            // Of this section, only position, power, frequency, waveform, simmer power and output
            // mode are copied. ScanControllerLabel, LmWidth and VelocityPowerCorrection also keep
            // this instance's values.
            LaserDiagnostics.X = source.LaserDiagnostics.X;
            LaserDiagnostics.Y = source.LaserDiagnostics.Y;
            LaserDiagnostics.Z = source.LaserDiagnostics.Z;
            LaserDiagnostics.Power = source.LaserDiagnostics.Power;
            LaserDiagnostics.Frequency = source.LaserDiagnostics.Frequency;
            LaserDiagnostics.Waveform = source.LaserDiagnostics.Waveform;
            LaserDiagnostics.SimmerPower = source.LaserDiagnostics.SimmerPower;
            LaserDiagnostics.LaserOutputMode = source.LaserDiagnostics.LaserOutputMode;

            // The focus tester's pen number and its pen are separate properties, and both are
            // copied. Unlike LaserDiagnostics, this section also copies ScanControllerLabel.
            FocusTester.PenNumber = source.FocusTester.PenNumber;
            // A null pen on this side takes over the source pen; otherwise the source pen is
            // copied into the existing one.
            if (FocusTester.Pen == null)
                FocusTester.Pen = source.FocusTester.Pen;
            else
                FocusTester.Pen.CopyFrom(source.FocusTester.Pen);
            // Line geometry and the Z position and range are copied one by one. Nothing here
            // checks NumberOfLines or LineSeparation for zero or negative values.
            FocusTester.LineLength = source.FocusTester.LineLength;
            FocusTester.LineSeparation = source.FocusTester.LineSeparation;
            FocusTester.XPosition = source.FocusTester.XPosition;
            FocusTester.YPosition = source.FocusTester.YPosition;
            FocusTester.ZPosition = source.FocusTester.ZPosition;
            FocusTester.ZRange = source.FocusTester.ZRange;
            FocusTester.NumberOfLines = source.FocusTester.NumberOfLines;
            FocusTester.ScanControllerLabel = source.FocusTester.ScanControllerLabel;

            // The toolbar delegates to its own CopyFrom, so ToolbarConfig decides what moves and
            // whether references are shared.
            Toolbar.CopyFrom(source.Toolbar);
            // NumOfPoints is the only Tolerances value this method copies.
            Tolerances.NumOfPoints = source.Tolerances.NumOfPoints;
            // The units section includes MaxPowerMigrated, so a migration marker on the source is
            // carried across with the units themselves.
            Units.Speed = source.Units.Speed;
            Units.Power = source.Units.Power;
            Units.MaxPower = source.Units.MaxPower;
            Units.MaxPowerMigrated = source.Units.MaxPowerMigrated;
            Units.Magnification = source.Units.Magnification;
            // Both lock flags are copied into the existing, get-only LockTransformationRatio
            // object.
            LockTransformationRatio.JobElement = source.LockTransformationRatio.JobElement;
            LockTransformationRatio.TransformationPanel = source.LockTransformationRatio.TransformationPanel;

            // The two PenSet flags are copied as values. The Properties list below gets a fresh
            // copy, so the two configurations do not share it.
            PenSet.EnumAsIndex = source.PenSet.EnumAsIndex;
            PenSet.ShortHeader = source.PenSet.ShortHeader;
            // Copied into a new list, the same way as SessionJobs.
            PenSet.Properties = source.PenSet.Properties.ToList();

            // IOConfig and SerialConfig are never replaced; only their fields are written. Each
            // ErrorAction is updated through its own CopyFrom, into the object this instance
            // already has.
            ErrorHandling.UseAffectedScanController = source.ErrorHandling.UseAffectedScanController;
            ErrorHandling.IOConfig.Enabled = source.ErrorHandling.IOConfig.Enabled;
            ErrorHandling.IOConfig.IOController = source.ErrorHandling.IOConfig.IOController;
            ErrorHandling.IOConfig.Port = source.ErrorHandling.IOConfig.Port;
            ErrorHandling.IOConfig.PulseWidth = source.ErrorHandling.IOConfig.PulseWidth;
            ErrorHandling.IOConfig.SetupTime = source.ErrorHandling.IOConfig.SetupTime;
            ErrorHandling.IOConfig.UseStateMode = source.ErrorHandling.IOConfig.UseStateMode;
            // A null ErrorAction on either side would throw here, after all the earlier fields
            // have already been written.
            ErrorHandling.IOConfig.ErrorAction.CopyFrom(source.ErrorHandling.IOConfig.ErrorAction);
            ErrorHandling.SerialConfig.Enabled = source.ErrorHandling.SerialConfig.Enabled;
            ErrorHandling.SerialConfig.SerialController = source.ErrorHandling.SerialConfig.SerialController;
            ErrorHandling.SerialConfig.Port = source.ErrorHandling.SerialConfig.Port;
            ErrorHandling.SerialConfig.ErrorAction.CopyFrom(source.ErrorHandling.SerialConfig.ErrorAction);

            // Assigns the reference, so both configurations then share the same Actions object.
            Monitoring.Actions = source.Monitoring.Actions;
            // Settings are applied onto the existing logger object rather than swapping in the
            // source instance.
            NotificationLoggerConfiguration.ApplySettings(source.NotificationLoggerConfiguration);

            // Idle monitoring and login fields come last. A failure earlier in the method leaves
            // this instance partly updated, with no rollback.
            ShowJobDescriptionPopup = source.ShowJobDescriptionPopup;
            LastLoginLocalUsername = source.LastLoginLocalUsername;
            IdleThreshold = source.IdleThreshold;
            IsIdleMonitorEnabled = source.IsIdleMonitorEnabled;
            // Returning this allows new GuiConfiguration().CopyFrom(loaded). In that case the
            // fresh FocusTester.Pen starts out null, so the new instance ends up sharing the
            // loaded pen object.
            return this;
        }

        /// <summary>
        /// This path and the background path have no initializer, so both start out null.
        /// </summary>
        public string LastUsedJobPath { get; set; }
        public string LastUsedBitmapPath { get; set; }
        public string LastUsedBackgroundPath { get; set; }
        /// <summary>
        /// A new instance starts with thickness 1 and limits of 10000 jump vectors and 20000 vector
        /// tips.
        /// </summary>
        public double DisplayThickness { get; set; } = 1;
        public int JumpVectorLimit { get; set; } = 10000;
        public int VectorTipLimit { get; set; } = 20000;
        public bool ShowJumpVectors { get; set; }
        public bool ShowVectorTips { get; set; }
        public bool ShowGrid { get; set; }
        public bool ShowGuideLines { get; set; }
        public RenderEditMode EditMode { get; set; }
        /// <summary>Blank marks of text elements are rendered as spaces.</summary>
        public bool BlankMarksAsSpaces { get; set; } = true;
        public bool ShowSharpCorners { get; set; }
        /// <summary>
        /// Angle in radians; PI / 2 is 90 degrees.
        /// </summary>
        public double SharpCornerThreshold { get; set; } = System.Math.PI / 2;
        public bool LockWorkspace { get; set; }
        /// <summary>
        /// All three reset settings default to ResetMode.Startup, and CopyFrom copies each one on
        /// its own.
        /// </summary>
        public ResetMode ResetProcessTransformation { get; set; } = ResetMode.Startup;
        public ResetMode ResetPowerScale { get; set; } = ResetMode.Startup;
        public ResetMode ResetSpeedScale { get; set; } = ResetMode.Startup;
        public bool ArmLaserOnStart { get; set; }
        /// <summary>
        /// Shown by default, unlike most other Show flags in this class, which start out false.
        /// </summary>
        public bool ShowActualCoordinates { get; set; } = true;
        public bool HideNonEditJobElements { get; set; }
        public bool HideNonEditLayers { get; set; }
        /// <summary>
        /// KeyboardNudge, MagneticRange and AdornerCircleRadius are plain defaults. Nothing in this
        /// class constrains their range.
        /// </summary>
        public double KeyboardNudge { get; set; } = 1000d;
        public double MagneticRange { get; set; } = 15d;
        public int AdornerCircleRadius { get; set; } = 5;
        /// <summary>
        /// Default of 3 decimal places. Nothing here rejects a negative value.
        /// </summary>
        public int DecimalPlaces { get; set; } = 3;
        public DimensionMode Dimension { get; set; } = DimensionMode.Auto;
        public CenterMode CommandCenterMode { get; set; } = CenterMode.IfNotInViewport;
        public bool JumpVectorInPenColor { get; set; }
        /// <summary>
        /// Get-only, so it survives CopyFrom, which writes its two flags in place.
        /// </summary>
        public LockTransformationRatio LockTransformationRatio { get; } = new LockTransformationRatio();
        public double BackgroundOpacity { get; set; } = 0.8;
        public bool PreviewIgnoreBinning { get; set; }
        /// <summary>
        /// The default speed of 5 lies between the defaults 0.005 and 10. Nothing here keeps
        /// PreviewSpeed within Min and Max after a change.
        /// </summary>
        public double PreviewSpeed { get; set; } = 5d;
        public double PreviewSpeedMin { get; set; } = 0.005d;
        public double PreviewSpeedMax { get; set; } = 10d;
        public bool PreviewSpeedLinear { get; set; }
        public bool DisableDeviceLoadingOnStartup { get; set; }
        public bool DisableLogInRendering { get; set; } = true;
        /// <summary>
        /// Get-only and not part of CopyFrom, so its entries stay as they are when settings are
        /// copied in.
        /// </summary>
        public IDictionary<string, StandAloneCardSettings> StandAloneConfigurations { get; } = 
            new Dictionary<string, StandAloneCardSettings>();
        /// <summary>
        /// The diagnostics, focus tester and toolbar sections are created once per instance and
        /// updated in place by CopyFrom.
        /// </summary>
        public LaserDiagnosticsConfig LaserDiagnostics { get; } = new LaserDiagnosticsConfig();
        public FocusTesterConfig FocusTester { get; } = new FocusTesterConfig();
        public ToolbarConfig Toolbar { get; } = new ToolbarConfig();

        public Tolerances Tolerances { get; } = new Tolerances();

        /// <summary>
        /// The private setter and its absence from CopyFrom mean the entries of this instance's own
        /// dictionary are the only ones that ever count.
        /// </summary>
        public IDictionary<string, bool> AutoConnectionMap { get; private set; } = new Dictionary<string, bool>();
        public Units Units { get; } = new Units();
        public StackPermissionType UndoRedoStackPermissionType { get; set; }
        public PenSetConfig PenSet { get; } = new PenSetConfig();
        public ErrorHandlingConfig ErrorHandling { get; } = new ErrorHandlingConfig();
        /// <summary>
        /// Monitoring itself stays fixed, but CopyFrom replaces its Actions reference with the
        /// source's.
        /// </summary>
        public MonitoringConfig Monitoring { get; } = new MonitoringConfig();
        /// <summary>
        /// Both loggers are assigned only in the constructor, because of their private setters.
        /// </summary>
        public LoggerConfiguration NotificationLoggerConfiguration { get; private set; }
        public LoggerConfiguration SensorLoggerConfiguration { get; private set; }
        public bool ShowJobDescriptionPopup { get; set; }
        public string LastLoginLocalUsername { get; set; } = string.Empty;
        public bool IsIdleMonitorEnabled { get; set; }
        /// <summary>
        /// Default of 30 for the idle threshold. CopyFrom copies it along with the
        /// IsIdleMonitorEnabled flag.
        /// </summary>
        public int IdleThreshold { get; set; } = 30;
        public bool RestoreSession { get; set; }
        /// <summary>
        /// CopyFrom replaces this list with a new List holding the source's entries. A reference
        /// taken from here before a copy keeps showing the old entries.
        /// </summary>
        public IList<string> SessionJobs { get; set; } = new List<string>();
        public bool IsFirstRun { get; set; }
        /// <summary>
        /// These three recent-item lists are not touched by CopyFrom, so they keep this instance's
        /// entries.
        /// </summary>
        public List<string> LastUsedTrueTypeFonts { get; set; } = new List<string>();
        public List<string> LastUsedStrokeFonts { get; set; } = new List<string>();
        public List<string> LastUsedParameterFinderImports { get; set; } = new List<string>();
        
        /// <summary>
        /// Created once per instance and updated field by field by CopyFrom.
        /// </summary>
        public ShellConfig Shell { get; } = new ShellConfig();
        public TransformationConfig ProcessTransformation { get; } = new TransformationConfig();
        public VisibilityConfig Visibility { get; } = new VisibilityConfig();
        public LimitsConfig Limits { get; } = new LimitsConfig();


        /// <summary>
        /// Fills in notification logger defaults only where the new configuration has none, so the
        /// defaults set by the LoggerConfiguration constructor win.
        /// </summary>
        private static LoggerConfiguration InitializeNotificationLogger()
        {
            // The checks below fill a value only when this fresh object lacks one, so any default
            // that the LoggerConfiguration constructor sets is kept.
            var loggerConfiguration = new LoggerConfiguration();

            // The three levels are added only when the list is empty, so no level is added twice.
            if (loggerConfiguration.Levels.Count == 0)
            {
                loggerConfiguration.Levels.Add(LoggerLevel.Warning);
                loggerConfiguration.Levels.Add(LoggerLevel.Normal);
                loggerConfiguration.Levels.Add(LoggerLevel.Error);
            }

            if (string.IsNullOrWhiteSpace(loggerConfiguration.FileName))
            {
                // GetEntryAssembly can return null, and the fallback name below handles that case.
                var entryAssembly = Assembly.GetEntryAssembly();
                // The log is named after the entry assembly, for example an assembly named
                // "Marker" gives "Marker_Notifications.log". Without an entry assembly, such as
                // some hosted or test processes, the name is "LogFile_Notifications.log".
                var baseFileName = entryAssembly != null ? entryAssembly.GetName().Name ?? "" : "LogFile";

                // If the assembly name itself is null, the base name is empty, and the file
                // becomes "_Notifications.log".
                loggerConfiguration.FileName = (baseFileName ?? "") + "_Notifications.log";
            }

            // The ??= operator assigns only when the property is null. A value already set by the
            // LoggerConfiguration constructor is therefore left alone.
            loggerConfiguration.ArchiveOldFileOnStartup ??= true;
            loggerConfiguration.DeleteOldFileOnStartup ??= false;
            loggerConfiguration.MaxArchiveFiles ??= 10;
            // Archive size limit in bytes; 10000000 is about 10 MB.
            loggerConfiguration.ArchiveAboveSize ??= 10000000;

            // The layout is always overwritten, even if the configuration already had one.
            loggerConfiguration.Layout = new EscapedText() { Text = NotificationLogLayout };

            // The caller stores this object once, in the constructor.
            return loggerConfiguration;
        }

        /// <summary>
        /// Same default pattern as the notification logger, but also logs Debug and uses a fixed
        /// file name.
        /// </summary>
        private static LoggerConfiguration InitializeSensorLogger()
        {
            // A fresh LoggerConfiguration again, so the two loggers share no objects.
            var loggerConfiguration = new LoggerConfiguration();

            // Debug is added here as well as the three notification levels, so this logger takes
            // four levels.
            if (loggerConfiguration.Levels.Count == 0)
            {
                loggerConfiguration.Levels.Add(LoggerLevel.Debug);
                loggerConfiguration.Levels.Add(LoggerLevel.Warning);
                loggerConfiguration.Levels.Add(LoggerLevel.Normal);
                loggerConfiguration.Levels.Add(LoggerLevel.Error);
            }

            if (string.IsNullOrWhiteSpace(loggerConfiguration.FileName))
            {
                // Unlike the notification log, this name does not depend on the entry assembly, so
                // every host process uses the same file name.
                loggerConfiguration.FileName = "OBNELIN_Sensor.log";
            }

            // The archive defaults are the same as the notification logger's: archive on startup,
            // no delete, at most 10 archives, and a limit of 10000000 bytes.
            loggerConfiguration.ArchiveOldFileOnStartup ??= true;
            loggerConfiguration.DeleteOldFileOnStartup ??= false;
            loggerConfiguration.MaxArchiveFiles ??= 10;
            loggerConfiguration.ArchiveAboveSize ??= 10000000;

            // Any existing layout is overwritten, as with the notification logger.
            loggerConfiguration.Layout = new EscapedText() { Text = SensorLogLayout };

            // The caller stores this object once, in the constructor. CopyFrom never replaces or
            // changes it.
            return loggerConfiguration;
        }
    }

    /// <summary>
    /// Main window placement. It starts maximized at 1700 by 1000, with Top and Left at 0.
    /// </summary>
    public class ShellConfig
    {
        public double Top { get; set; }
        public double Left { get; set; }
        public WindowState WindowState { get; set; } = WindowState.Maximized;
        public double Width { get; set; } = 1700;
        public double Height { get; set; } = 1000;
    }

    /// <summary>
    /// Default steps for changing the process transformation. CopyFrom copies all three.
    /// </summary>
    public class TransformationConfig
    {
        /// <summary>
        /// The default offset step is 10000, in whatever units the consumer applies.
        /// </summary>
        public double OffsetDelta { get; set; } = 10000d;
        public double ScaleFactor { get; set; } = 1.2;
        /// <summary>
        /// Rotation step in radians; PI / 18 is 10 degrees.
        /// </summary>
        public double RotationDelta { get; set; } = System.Math.PI / 18;
    }

    /// <summary>
    /// Groups the visibility flags for the GUI's bars and panels. The three bars are shown by
    /// default.
    /// </summary>
    public class VisibilityConfig
    {
        public bool ToolBar { get; set; } = true;
        public bool MenuBar { get; set; } = true;
        public bool StatusBar { get; set; } = true;
        public PenPropertyConfig Pen { get; } = new PenPropertyConfig();
        public JobElementSettingsConfig JobElementSettings { get; } = new JobElementSettingsConfig();
        public JobOverviewConfig JobOverview { get; } = new JobOverviewConfig();
        /// <summary>
        /// Settable unlike the other sections, so a caller can swap in a new instance and any
        /// reference held to the old one stops reflecting changes.
        /// </summary>
        public ProcessMonitorConfig ProcessMonitor { get; set; } = new ProcessMonitorConfig();
    }

    /// <summary>
    /// The default power scale range is 0 to 2.0, and the default speed scale range is 0.01 to 2.0.
    /// </summary>
    public class LimitsConfig
    {
        public double MinPowerScale { get; set; }
        public double MaxPowerScale { get; set; } = 2.0;
        public double MaxSpeedScale { get; set; } = 2.0;
        public double MinSpeedScale { get; set; } = 0.01;
    }

    /// <summary>
    /// All three job element panels are visible by default.
    /// </summary>
    public class JobElementSettingsConfig
    {
        public bool Pens { get; set; } = true;
        public bool BoundingBox { get; set; } = true;
        public bool Transformation { get; set; } = true;
    }

    /// <summary>
    /// One visibility flag per pen setting. Clone and Copy move all 17 of them, and
    /// GuiConfiguration.CopyFrom moves 12.
    /// </summary>
    public class PenPropertyConfig
    {
        /// <summary>
        /// Nullable entries have a third state besides shown and hidden, left for the consumer to
        /// interpret.
        /// </summary>
        public bool? SecondaryPower { get; set; }
        public bool? Waveform { get; set; }
        public bool? LaserMode { get; set; }
        public bool? LmWidth { get; set; }
        public bool? OpticalPulseWidthIndex { get; set; }
        public bool? OpticalPulseWidth { get; set; }
        public bool? BeamProfileID { get; set; }
        public bool Ramping { get; set; } = true;
        public bool Wobble { get; set; } = true;
        public bool? Magnification { get; set; }
        public bool Skywriting { get; set; } = true;
        public bool DashedLine { get; set; } = true;
        /// <summary>
        /// MarkTimings and JumpTimings are nullable but default to true, unlike the other nullable
        /// flags, which start out null.
        /// </summary>
        public bool? MarkTimings { get; set; } = true;
        public bool? JumpTimings { get; set; } = true;
        public bool LaserData { get; set; } = true;
        public bool MainData { get; set; } = true;
        public bool VelocityPowerCorrection { get; set; } = true;
        /// <summary>
        /// Builds a new instance with all 17 values set. The result matches calling Copy(this, new
        /// PenPropertyConfig()).
        /// </summary>
        public PenPropertyConfig Clone()
        {
            var clone = new PenPropertyConfig()
            {
                SecondaryPower = SecondaryPower,
                Waveform = Waveform,
                LaserMode = LaserMode,
                LmWidth = LmWidth,
                OpticalPulseWidthIndex = OpticalPulseWidthIndex,
                OpticalPulseWidth = OpticalPulseWidth,
                BeamProfileID = BeamProfileID,
                Ramping = Ramping,
                Wobble = Wobble,
                Magnification = Magnification,
                Skywriting = Skywriting,
                DashedLine = DashedLine,
                MarkTimings = MarkTimings,
                JumpTimings = JumpTimings,
                LaserData = LaserData,
                MainData = MainData,
                VelocityPowerCorrection = VelocityPowerCorrection
            };
            // The clone holds only bool and bool? values, so it shares no state with the original.
            return clone;
        }

        /// <summary>
        /// Copies every property, including the ones that GuiConfiguration.CopyFrom leaves out.
        /// </summary>
        public static void Copy(PenPropertyConfig src, PenPropertyConfig dst)
        {
            // Both arguments must be non-null. A null src or dst throws on this first line, before
            // any field changes.
            dst.SecondaryPower = src.SecondaryPower;
            dst.Waveform = src.Waveform;
            dst.LaserMode = src.LaserMode;
            dst.LmWidth = src.LmWidth;
            dst.OpticalPulseWidthIndex = src.OpticalPulseWidthIndex;
            dst.OpticalPulseWidth = src.OpticalPulseWidth;
            dst.BeamProfileID = src.BeamProfileID;
            dst.Ramping = src.Ramping;
            dst.Wobble = src.Wobble;
            dst.Magnification = src.Magnification;
            dst.Skywriting = src.Skywriting;
            dst.DashedLine = src.DashedLine;
            dst.MarkTimings = src.MarkTimings;
            dst.JumpTimings = src.JumpTimings;
            dst.LaserData = src.LaserData;
            dst.MainData = src.MainData;
            dst.VelocityPowerCorrection = src.VelocityPowerCorrection;
        }
    }

    /// <summary>
    /// HideAll starts out false, while the five individual overview flags start out true.
    /// </summary>
    public class JobOverviewConfig
    {
        public bool HideAll { get; set; }
        public bool Executions { get; set; } = true;
        public bool Motf { get; set; } = true;
        public bool WorkspaceConfiguration { get; set; } = true;
        public bool PenSet { get; set; } = true;
        public bool Cards { get; set; } = true;
    }

    /// <summary>
    /// Every process monitor field is shown by default. CopyFrom copies all eight.
    /// </summary>
    public class ProcessMonitorConfig
    {
        public bool Job { get; set; } = true;
        public bool Progress { get; set; } = true;
        public bool Expected { get; set; } = true;
        public bool Actual { get; set; } = true;
        public bool Cycle { get; set; } = true;
        public bool Target { get; set; } = true;
        public bool CurrentObject { get; set; } = true;
        public bool Passes { get; set; } = true;
    }

    /// <summary>
    /// Holds the laser diagnostics settings. CopyFrom copies only part of this section into another
    /// configuration, and Clone duplicates all of it.
    /// </summary>
    public class LaserDiagnosticsConfig : System.ICloneable
    {
        public string ScanControllerLabel { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double Power { get; set; } = 0.5;
        public double Frequency { get; set; } = 0.01;
        public ushort Waveform { get; set; }
        public double SimmerPower { get; set; }
        /// <summary>
        /// The output mode defaults to Percent, and the power defaults to 0.5.
        /// </summary>
        public LaserOutputMode LaserOutputMode { get; set; } = LaserOutputMode.Percent;
        public double LaserOnDelay { get; set; } = 0.0d;
        public double LaserOffDelay { get; set; } = 0.0d;
        public double LmWidth { get; set; } = 0.0d;
        public int OpticalPulseWidthIndex { get; set; } = 0;
        public double OpticalPulseWidth { get; set; } = 0.0d;
        public ushort BeamProfileID { get; set; } = 0;
        public bool VelocityPowerCorrection { get; set; } = false;
        /// <summary>
        /// The zoom fields default to a speed of 0.0002, a factor of 1.0 and synchronous operation.
        /// CopyFrom does not copy them.
        /// </summary>
        public double ZoomSpeed { get; set; } = 0.0002;
        public double ZoomFactor { get; set; } = 1.0;
        public bool ZoomAsync { get; set; } = false;

        /// <summary>
        /// Returns object, so callers must cast the result back to LaserDiagnosticsConfig.
        /// </summary>
        public object Clone()
        {
            // Shallow copy; every property is a value type or string, so the clone does not share
            // anything that can change.
            return MemberwiseClone();
        }
    }

    /// <summary>
    /// Default line pattern: 11 lines, 1000 apart, over a Z range of 1000.
    /// </summary>
    public class FocusTesterConfig : System.ICloneable
    {
        /// <summary>
        /// ScanControllerLabel starts out null, and the three position fields start out at 0.
        /// </summary>
        public string ScanControllerLabel { get; set; }
        public double XPosition { get; set; }
        public double YPosition { get; set; }
        public double ZPosition { get; set; }
        public int NumberOfLines { get; set; } = 11;
        public double ZRange { get; set; } = 1000d;
        public double LineLength { get; set; } = 40000d;
        public double LineSeparation { get; set; } = 1000d;
        /// <summary>
        /// No initializer, so Pen starts out null. GuiConfiguration.CopyFrom then takes over the
        /// source's pen reference.
        /// </summary>
        public MarkerPen Pen { get; set; }
        /// <summary>
        /// Pen number 1 by default, copied separately from Pen itself.
        /// </summary>
        public int PenNumber { get; set; } = 1;

        /// <summary>
        /// Returns object, so callers must cast the result back to FocusTesterConfig.
        /// </summary>
        public object Clone()
        {
            // Shallow copy: the clone shares the same MarkerPen instance as this configuration.
            return MemberwiseClone();
        }
    }
}
