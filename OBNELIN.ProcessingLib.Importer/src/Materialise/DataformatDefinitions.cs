namespace OBNELIN.ProcessingLib.Importer.Materialise
{
    internal enum SegmentType
    {
        /// <summary>
        /// Main segment of each valid MCF file containing the whole data.
        /// </summary>
        Root = 1,
        /// <summary>
        /// Child IDs append one digit to the parent's ID: 10 and 11 sit under Root (1), 20 and 21
        /// under Layers (2), 210 to 212 under Layer (21), and 2120 to 2124 under Datablock (212).
        /// </summary>
        FixedHeader = 10,
        Version = 11,
        Deprecated12 = 12,
        /// <summary>
        /// Segment with header, containing data on the individual layers.
        /// Each of these contains information on one layer. It exists one Layer segment per layer in the file.
        /// </summary>
        Layers = 2,
        NumberOfLayers = 20,
        Layer = 21,
        Deprecated210 = 210,
        NumberOfDatablocks = 211,
        Datablock = 212,
        DatablockType = 2120,
        Deprecated2121 = 2121,
        Deprecated2122 = 2122,
        Deprecated2123 = 2123,
        Coordinates = 2124,

    }

    internal enum DatablockType
    {
        None = 0,
        Vector = 1,
        Chain = 3,
        Undefined = 4,

    }

    public enum ParameterType
    {
        /// <summary>
        /// Zero is the default of an unset ParameterType, so it reads as Unknown.
        /// </summary>
        Unknown = 0,
        None = 1,
        Border = 2,
        BorderAdditional = 3,
        BorderAdditionalDown = 4,
        BorderAdditionalSupport = 5,
        BorderAdditionalUp = 6,
        BorderBlocked = 7,
        BorderBlockedDown = 8,
        BorderBlockedUp = 9,
        BorderDown = 10,
        BorderSupport = 11,
        BorderUp = 12,
        FillContour = 13,
        FillContourDown = 14,
        FillContourUp = 15,
        Hatching = 16,
        HatchingDown = 17,
        HatchingSupport = 18,
        HatchingUp = 19,
        WallSupport = 20,
    }

    public enum StartMode
    {
        /// <summary>
        /// Zero makes None the default of an unset StartMode.
        /// </summary>
        None = 0,
        Start = 1,
        End = 2,
        Wait = 3,
    }
}
