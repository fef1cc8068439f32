namespace OBNELIN.SPICE3
{
    /// <summary>
    /// Short names of CommandValueType, used in the text form of commands. Each value equals the
    /// CommandValueType of the same meaning, so casting between the two keeps it.
    /// </summary>
    public enum CommandValueTypeAcronym : byte
    {
        Invalid = CommandValueType.Invalid,
        Bool = CommandValueType.Bool,
        Byte = CommandValueType.Byte,
        I16 = CommandValueType.Int16,
        U16 = CommandValueType.UInt16,
        I32 = CommandValueType.Int32,
        U32 = CommandValueType.UInt32,
        I64 = CommandValueType.Int64,
        U64 = CommandValueType.UInt64,
        F64 = CommandValueType.Double,
        P2D = CommandValueType.Point2D,
        P3D = CommandValueType.Point3D,
        P4D = CommandValueType.Point4D,
        P2I = CommandValueType.Point2DInt,
        P3I = CommandValueType.Point3DInt,
        P4I = CommandValueType.Point4DInt,
        ByteArr = CommandValueType.ByteArr,
        U16Arr = CommandValueType.UInt16Arr,
        F64Arr = CommandValueType.DoubleArr,
        P2DArr = CommandValueType.Point2DArr,
        P3DArr = CommandValueType.Point3DArr,
        P4DArr = CommandValueType.Point4DArr,
        P2IArr = CommandValueType.Point2DIntArr,
        P3IArr = CommandValueType.Point3DIntArr,
        P4IArr = CommandValueType.Point4DIntArr,
    }
}
