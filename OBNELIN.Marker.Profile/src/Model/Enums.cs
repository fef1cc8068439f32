using System;

namespace OBNELIN.Marker.Profile.Model
{
    /// <summary>
    /// At which level the executions of a vector graphic are repeated. Several spellings name one
    /// level.
    /// </summary>
    public enum IterationLevel
    {
        PerMarkingProcess = 0, Standard = PerMarkingProcess, Session = PerMarkingProcess,
        PerParentVectorGraphicElement = 1, Item = PerParentVectorGraphicElement, ArrayElement = PerParentVectorGraphicElement, Level1 = PerParentVectorGraphicElement,
        PerSublayer = 2, Layer = PerSublayer, ElementLayer = PerSublayer,
        Path = 3,
    }

    /// <summary>
    /// Direction of the scan lines of a bitmap. TopDown/BelowUp give horizontal lines (stepping
    /// up or down), LeftRight/RightLeft vertical ones.
    /// </summary>
    public enum ScanDirection
    {
        TopDown = 0, TopLeftDown = TopDown, LeftToRight = TopDown, Horizontal = TopDown,
        BelowUp = 1, TopLeftUp = BelowUp, RightToLeft = BelowUp,
        LeftRight = 2, TopLeftRight = LeftRight, BottomToTop = LeftRight,
        RightLeft = 3, TopLeftLeft = RightLeft, TopToBottom = RightLeft,
    }

    public enum BitmapMode
    {
        Line = 0,
        Grid,
        PointAndShoot,
        TimeBased,
        LaseOnBlack,
        Bitmap,
        Mode2D,
    }

    /// <summary>
    /// Mark-on-the-fly mode of a job. Several spellings name one mode.
    /// </summary>
    public enum MarkOnTheFlyMode
    {
        Disabled = 0, None = Disabled, Off = Disabled, Static = Disabled, LIST = Disabled,
        On = 1, ON = On, SingleMark = On, Line = On,
        Endless = 2, Inkjet = Endless,
        RotationalDynamic = 3,
        UnidirectionalDynamic = 4,
    }

    /// <summary>
    /// How the laser source is driven.
    /// </summary>
    public enum LaserOutputMode
    {
        None = 0,
        FPGA,
        Modulated,
        CW,
        SkyWriting,
        Simmer,
        ScanHead,
        LSK,
        Analog,
    }

    /// <summary>
    /// Settings and signals a laser controller supports; a controller's Features combines them.
    /// </summary>
    [Flags]
    public enum LaserControllerFeatureType : long
    {
        None = 0,
        Power = 1L << 0,
        Frequency = 1L << 1,
        Modulation = 1L << 2,
        Gate = 1L << 3,
        GatePolarity = 1L << 4,
        FpsStart = 1L << 5,
        FpsWidth = 1L << 6,
        FpsPolarity = 1L << 7,
        LmPolarity = 1L << 8,
        LmOutputDelay = 1L << 9,
        MinFrequency = 1L << 10,
        MaxFrequency = 1L << 11,
        Tickle = 1L << 12,
        TickleFrequency = 1L << 13,
        TickleWidth = 1L << 14,
        Simmer = 1L << 15,
        SimmerPower = 1L << 16,
        PowerRegulation = 1L << 17,
        IndependentSecondaryPower = 1L << 18,
        HighSpeedAnalogPowerOutput = 1L << 19,
        LSK = 1L << 20,
        LaserSync = 1L << 21,
        LaserLight = 1L << 22,
        PointerLight = 1L << 23,
        PointerColor = 1L << 24,
        QSwitch = 1L << 25,
        ModAdvance = 1L << 26,
        ModulationDirectionInvert = 1L << 27,
        OpticalPulseWidth = 1L << 28,
        BeamProfile = 1L << 29,
        FiberPowerLevel = 1L << 30,
        EOJLatch = 1L << 31,
        MarkTriggers = 1L << 32,
        AutoConfigureIO = 1L << 33,
        Automatic = 1L << 34,
        NLightProtocol = 1L << 35,
        NLightRtc6Protocol = 1L << 36,
        NLightProcessTrigger = 1L << 37,
        NLightPowerTable = 1L << 38,
        NLightPowerModulationMode = 1L << 39,
        Ipg_opm_interface = 1L << 40,
        Ylp = 1L << 41,
        L2LaserSpi = 1L << 42,
        Urban4 = 1L << 43,
        ModulationPortOnSecondary = 1L << 44,
    }

    /// <summary>
    /// How a bitmap's point-and-shoot pixels are modulated.
    /// </summary>
    public enum ModulationType
    {
        Continuous = 0,
        ConstantPower,
        PWM,
    }

    /// <summary>
    /// Output of the laser source that a power value is written to.
    /// </summary>
    public enum PowerTarget
    {
        None = 0, Disabled = None,
        Default,
        Analog,
        AnalogPort,
        AnalogPort2,
        Power,
        Duty,
        PowerTable,
        SPI,
        LaserPort8Bit,
        LaserPort16Bit,
        LaserDirect,
        LEDDirect,
        LEDInt,
        FrontEnd,
        ApertureDrum,
        MostUsed,
        Tap,
        PWM_Normal,
        tubecurrent,
        Dot,
        Line,
        Spiral,
        Jump,
        Polyline,
        StreamOut,
        Off_Prepotting,
        On_Prepotting,
        byFrame,
    }

    /// <summary>
    /// Active level of a laser signal. Several spellings name one level.
    /// </summary>
    public enum Polarity
    {
        ActiveHigh = 0, Normal = ActiveHigh, AssertedHigh = ActiveHigh,
        ActiveLow = 1, Low = ActiveLow, LPD_OFF = ActiveLow,
    }

    /// <summary>
    /// Where the width of the laser modulation comes from.
    /// </summary>
    public enum LmWidthDefinition
    {
        /// <summary>The profile's fixed LmWidth.</summary>
        None = 0, Manual = None, FixedWidth = None, Constant = None, User = None,
        /// <summary>The profile's MaxDutyCycle of the period.</summary>
        PercentageModulation = 1, DutyCycle = PercentageModulation,
        /// <summary>The pen's LmWidth, limited by the maximum frequency.</summary>
        Frequency = 2, UsePenValue = Frequency,
        /// <summary>No width of the laser's own: the pen's LmWidth is used (the multi point editor shows it).</summary>
        Off = Frequency,
        Piecewise = 3,
        WriteDelay = 4,
    }

    /// <summary>
    /// Unit of the power limits a job is validated against.
    /// </summary>
    public enum PowerUnit
    {
        Percent = 0,
        W = 1, Watts = W,
    }
}
