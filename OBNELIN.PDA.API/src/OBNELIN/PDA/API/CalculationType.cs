#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace OBNELIN.PDA.API {

  #region Enums
  public enum CalculationType {
    /// <summary>
    /// Zero is the proto3 default, so a message field that was never set reads back as
    /// CtUnspecified.
    /// </summary>
    [pbr::OriginalName("CT_UNSPECIFIED")] CtUnspecified = 0,
    [pbr::OriginalName("CT_VELOCITY_2D")] CtVelocity2D = 1,
    [pbr::OriginalName("CT_VELOCITY_3D")] CtVelocity3D = 2,
    [pbr::OriginalName("CT_SUBTRACTION")] CtSubtraction = 3,
    [pbr::OriginalName("CT_ADDITION")] CtAddition = 4,
    [pbr::OriginalName("CT_MULTIPLICATION")] CtMultiplication = 5,
    [pbr::OriginalName("CT_DIVISION")] CtDivision = 6,
    [pbr::OriginalName("CT_DERIVATION")] CtDerivation = 7,
    [pbr::OriginalName("CT_COPY")] CtCopy = 8,
    [pbr::OriginalName("CT_TIMESHIFT_EDGES")] CtTimeshiftEdges = 9,
    [pbr::OriginalName("CT_SUMMATION")] CtSummation = 10,
    [pbr::OriginalName("CT_AVERAGE")] CtAverage = 11,
    [pbr::OriginalName("CT_ACCELERATION")] CtAcceleration = 12,
    [pbr::OriginalName("CT_JERK")] CtJerk = 13,
    [pbr::OriginalName("CT_XYDEVIATION")] CtXydeviation = 14,
    [pbr::OriginalName("CT_PT6")] CtPt6 = 15,
    [pbr::OriginalName("CT_SIGNAL_BIT_MASK")] CtSignalBitMask = 16,
    [pbr::OriginalName("CT_MOVING_AVERAGE")] CtMovingAverage = 17,
    /// <summary>
    /// Numbers 18 and 19 are skipped, so members are identified by their wire value rather than
    /// their position, and existing numbers must not be renumbered.
    /// </summary>
    [pbr::OriginalName("CT_XYDEVIATION_1")] CtXydeviation1 = 20,
    [pbr::OriginalName("CT_ZERO_PHASE_PT2")] CtZeroPhasePt2 = 21,
    [pbr::OriginalName("CT_COUNT")] CtCount = 22,
    [pbr::OriginalName("CT_IN_RANGE")] CtInRange = 23,
    /// <summary>
    /// This is an ordinary named member; a wire value not listed here is not mapped to it, and
    /// Google.Protobuf instead keeps such a value as a raw integer cast to the enum.
    /// </summary>
    [pbr::OriginalName("CT_UNKNOWN")] CtUnknown = 99,
  }

  #endregion

}

#endregion Designer generated code
