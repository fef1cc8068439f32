using System.Windows;
using GlmSharp;
using SkiaSharp;
using Prism.Events;

namespace OBNELIN.Marker.GUI.Events
{
    // The camera (click and teach) plug-ins and the workspace: guide lines, calibrations, background.

    /// <summary>Payload: whether tiling or a calibration runs.</summary>
    public class ClickAndTeachTilingOrCalibratingEvent : PubSubEvent<bool> { }
    /// <summary>Payload: whether the execution button is enabled.</summary>
    public class EnableOrDisableExecutionButtonEvent : PubSubEvent<bool> { }
    public class AbortButtonPressedEvent : PubSubEvent { }
    /// <summary>Payload: create (true) or delete, field width and height, and the cross centre.</summary>
    public class CreateOrDeleteCenterCalibrationGuideLinesEvent : PubSubEvent<(bool IsToCreate, double FieldWidth, double FieldHeight, dvec2 Center)> { }
    /// <summary>Payload: the guide lines' positions.</summary>
    public class CenterCalibrationGuideLinesSetEvent : PubSubEvent<(double X, double Y)> { }
    /// <summary>Payload: whether the calibration was aborted.</summary>
    public class CenterCalibrationFinishedEvent : PubSubEvent<bool> { }
    /// <summary>Payload: the x positions of the two guide lines.</summary>
    public class CreateOrDeleteResolutionCalibrationGuideLinesEvent : PubSubEvent<dvec2> { }
    public class ResolutionCalibrationGuideLinesSetEvent : PubSubEvent<(double X1, double X2)> { }
    public class ResolutionCalibrationFinishedEvent : PubSubEvent<bool> { }
    /// <summary>Payload: the cross positions: middle, top left, top right, bottom left, bottom right.</summary>
    public class CreateOrDeleteRectificationCalibrationGuideLinesEvent : PubSubEvent<List<dvec2>> { }
    public class RectificationCalibrationGuideLinesSetEvent : PubSubEvent<(double X1, double X2)> { }
    public class RectificationCalibrationFinishedEvent : PubSubEvent<bool> { }
    /// <summary>Payload: the cross position.</summary>
    public class CreateOrDeleteWaveLengthCalibrationGuideLinesEvent : PubSubEvent<dvec2> { }
    public class WaveLengthCalibrationGuideLinesSetEvent : PubSubEvent<dvec2> { }
    public class WaveLengthCalibrationFinishedEvent : PubSubEvent<bool> { }
    /// <summary>
    /// Payload per camera picture: (name, width, height, stride, pixels) and (position, width, height, colour).
    /// </summary>
    public class SetWorkspaceBackgroundMapEvent : PubSubEvent<List<((string, int, int, int, IntPtr), (dvec3?, double, double, SKColor))>> { }
}
