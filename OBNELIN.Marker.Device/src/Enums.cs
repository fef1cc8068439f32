using System;

namespace OBNELIN.Marker.Device.IOController
{
    /// <summary>Active level of an I/O port or trigger signal.</summary>
    public enum Polarity
    {
        ActiveHigh = 0, Direct = ActiveHigh, Normal = ActiveHigh,
        ActiveLow = 1, Inverted = ActiveLow
    }

    /// <summary>Signal level of an I/O port. Several spellings name one level.</summary>
    public enum IOVoltage
    {
        Zero = 0,
        ThreePointThree = 1, V33 = ThreePointThree, _3V3 = ThreePointThree,
        Five = 2, V50 = Five,
        V24 = 3
    }

    /// <summary>Data direction of a port. Several spellings name one direction.</summary>
    public enum PortDirection
    {
        None = 0, Disabled = None,
        In = 1, Input = In,
        Out = 2, Output = Out, Write = Out
    }
}

namespace OBNELIN.Marker.Device.ScanController
{
    /// <summary>Automation features a scan, I/O, serial or laser controller offers to job elements.</summary>
    public enum ScanControllerAutomationFeatureType
    {
        None,
        Delay,
        MarkInProgress,
        ExecutionInProgress,
        WaitForExternalStart,
        WritePort, WriteDigitalOutput = WritePort,
        WaitDigitalInput,
        WriteSerialPort,
        SwitchCorrectionFileIndex,
        StartMark,
        LaserOnSignal,
        PartSensorSignal,
        StateChange,
        Laser1,
        Laser2,
        LaserFiber,
        LaserWD,
        FaceDetect,
        PointWD
    }

    /// <summary>Commands the send-scan-controller-command automation can issue.</summary>
    public enum ScanControllerCommandType
    {
        SetTraceLabel
    }
}

namespace OBNELIN.Marker.Device.ScanHead
{
    /// <summary>Mounting direction of a scan head; ToAngle gives its rotation.</summary>
    public enum Orientation
    {
        North, orientationA = North, Normal = North, Default = North,
        East, Rotated90Degree = East, OrientationA = East,
        South, Rotated180Degree = South, OrientationB = South,
        West, Rotated270Degree = West, OrientationC = West
    }

    /// <summary>Scan head properties a controller leaves untouched when it marks.</summary>
    [Flags]
    public enum ScannerProperties
    {
        None = 0, NONE = None,
        AccelerationTime = 1 << 0,
        TrackingError = 1 << 1,
        HeadFormat = 1 << 2, ScanHeadFormat = HeadFormat,
        FillModulationFrequency = 1 << 3,
        MaximumLaserSignalFrequency = 1 << 4,
        OffsetXy = 1 << 5,
        Rotation = 1 << 6,
        ScaleXy = 1 << 7
    }

    /// <summary>Values a scan head monitor polls.</summary>
    public enum ScanHeadMonitoringCommand
    {
        StatusWord,
        RMS,
        AuxTemp
    }
}

namespace OBNELIN.Marker.Device.PositionDecoder
{
    /// <summary>Source of the counts of a position decoder.</summary>
    public enum DecoderSourceType
    {
        QuadratureDecoder = 0, ENCODER = QuadratureDecoder
    }

    [Flags]
    public enum PositionDecoderFlags
    {
        None = 0,
        HasIndex = 1 << 0,
        IsLinear = 1 << 1
    }
}

namespace OBNELIN.Marker.Device.LaserController
{
    /// <summary>Status bits a laser reports.</summary>
    [Flags]
    public enum LaserStatus
    {
        None = 0,
        Pilot = 1,
        Armed = 2,
        Alarm = 4
    }
}

namespace OBNELIN.Marker.Common
{
    /// <summary>Errors a scan controller reports with ScannerErrorEventArgs.</summary>
    public enum ScanControllerError
    {
        Unknown,
        Aborted,
        OutOfField,
        ScanHead,
        ScanHeadStatus,
        ScanHeadError,
        ScanAheadError,
        PhaseGenerationFailure,
        LaserDriverError,
        LaserAlarm,
        LaserInterlockError,
        SpiTransmitAbort,
        HostDisconnect,
        LHIUnreachable,
        LHIImageCopyFailed,
        SPICE3AbortedException,
        SPICE3ExecutionException,
        SPICE3ListException,
        SPICE3ListExecutionException,
        SPICE3ListNotFoundException,
        SPICE3NotConnectedException,
        SPICE3OutOfFieldException,
        SPICE3ScannerCommunicationException,
        SPICE3VersionMismatchException
    }
}
