namespace OBNELIN.Marker.VectorGraphicElement
{
    /// <summary>How a panel's new transformation compares with the one it was drawn with.</summary>
    public enum ScaledTransformationHit
    {
        Changed,
        Identical
    }

    /// <summary>Which list of an engine a change or a clear concerns.</summary>
    public enum CommandListType
    {
        Contour,
        Filling,
        Fill = Filling,
        Text,
        Marking,
        Preview,
        ProcessedData,
        DesignerAndProcessedData
    }

    /// <summary>Order in which text lines are processed.</summary>
    public enum Direction
    {
        LeftToRight,
        RightToLeft,
        Bidirectional
    }

    public enum FontType
    {
        TrueType,
        Stroke,
        HERSHEY_CCPEN = Stroke
    }

    public enum FontStyle
    {
        Normal,
        Italic,
        Oblique,
        Regular = Normal
    }

    /// <summary>Ordered from light to heavy: a weight above Normal reads as bold.</summary>
    public enum FontWeight
    {
        Thin,
        ExtraLight,
        UltraLight,
        Light,
        Regular,
        Normal,
        Medium,
        DemiBold,
        SemiBold,
        Bold,
        ExtraBold,
        UltraBold,
        Black,
        Heavy,
        ExtraBlack,
        UltraBlack
    }

    public enum TextAlignment
    {
        Left,
        Center,
        Right,
        Default = Center,
        TEXT_ALIGN_CENTER = Center
    }

    /// <summary>Point of the text block that is placed at the text's position.</summary>
    public enum AttachmentPoint
    {
        TopLeft = 1,
        TopCenter,
        TopRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        BottomLeft,
        BottomCenter,
        BottomRight,
        BottomLeftFirstLine,
        BottomCenterFirstLine,
        BottomRightFirstLine
    }

    /// <summary>How the characters of a text are laid out.</summary>
    public enum Orientation
    {
        Horizontal,
        Stacked,
        Convex,
        Concave
    }

    public enum CartesianAxis
    {
        X,
        Y,
        Z
    }

    /// <summary>Reference of the z offset of an imported solid.</summary>
    public enum ZRefereceMode
    {
        None,
        Top,
        Center,
        Bottom
    }
}

namespace OBNELIN.Marker.VectorGraphicElement.Filling
{
    /// <summary>Turning sense of a spiral filling.</summary>
    public enum Orientation
    {
        CW,
        CCW,
        CounterClockwise = CCW
    }

    public enum SpiralDirection
    {
        Outwards,
        Inwards
    }
}

namespace OBNELIN.Marker.VectorGraphicElement.MetafileCommand
{
    /// <summary>Whether a laser-on command is measured in pulses or in time.</summary>
    public enum LaserOnMode
    {
        Pulse,
        Time,
        Pulses = Pulse,
        Standard = Time
    }

    public enum HardwareTriggerPolarity
    {
        ActiveLow,
        ActiveHigh
    }

    public enum MicroVectorType
    {
        Mark,
        Jump
    }

    /// <summary>The codes the card takes: 11 and 12 for the Z bias and its delay, 102 for the dash offset.</summary>
    public enum SetDataMetafileCommandCode
    {
        Ramping,
        SecondaryRamping,
        SetActiveZBias = 11,
        SetBiasDelay = 12,
        SetDashPattern = 102,
        SetLabel
    }
}
