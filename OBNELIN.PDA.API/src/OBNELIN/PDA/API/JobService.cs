/*
 * Declares protobuf enums for job settings: comparison operators for custom triggers, output file
 * format, streaming mode, trigger mode, and the signals that switch a trigger on and off. Each has
 * a zero member, which protobuf reads when a field is unset.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace OBNELIN.PDA.API {

/// <summary>
/// Members 0 to 6 are consecutive; CtoLessThan is zero, so an unset operator reads as less-than.
/// </summary>
public enum CustomTriggerOperator {
  [pbr::OriginalName("CTO_LESS_THAN")] CtoLessThan = 0,
  [pbr::OriginalName("CTO_LESS_OR_EQUAL")] CtoLessOrEqual = 1,
  [pbr::OriginalName("CTO_EQUAL")] CtoEqual = 2,
  [pbr::OriginalName("CTO_GREATER_OR_EQUAL")] CtoGreaterOrEqual = 3,
  [pbr::OriginalName("CTO_GREATER_THAN")] CtoGreaterThan = 4,
  [pbr::OriginalName("CTO_RANGE")] CtoRange = 5,
  [pbr::OriginalName("CTO_BIT")] CtoBit = 6,
}

/// <summary>
/// Zip is the zero default; Folder and Raw take 10 and 11, leaving 1 to 9 unused.
/// </summary>
public enum FileFormat {
  [pbr::OriginalName("ZIP")] Zip = 0,
  [pbr::OriginalName("FOLDER")] Folder = 10,
  [pbr::OriginalName("RAW")] Raw = 11,
}

public enum StreamingMode {
  [pbr::OriginalName("SM_NONE")] SmNone = 0,
  [pbr::OriginalName("SM_FILE")] SmFile = 1,
  [pbr::OriginalName("SM_TRIGGER")] SmTrigger = 2,
  [pbr::OriginalName("SM_CONDITION_TO_FILE")] SmConditionToFile = 3,
  [pbr::OriginalName("SM_CONDITION_TO_STREAM")] SmConditionToStream = 4,
  [pbr::OriginalName("SM_CONDITION_TO_FILE_AND_STREAM")] SmConditionToFileAndStream = 5,
  [pbr::OriginalName("SM_FILE_AND_STREAM")] SmFileAndStream = 6,
}

public enum TriggerMode {
  [pbr::OriginalName("TM_NONE")] TmNone = 0,
  [pbr::OriginalName("TM_SINGLE")] TmSingle = 1,
  [pbr::OriginalName("TM_CONTINUOUS")] TmContinuous = 2,
  [pbr::OriginalName("TM_MULTI_SEGMENT")] TmMultiSegment = 3,
}

/// <summary>
/// GateOff, IdleHead and Label share 278, 288 and 382 with GateOn, HeadMovement and Label in
/// TriggerOnSignal, so a numeric cast between the two enums pairs them that way. Only this enum has
/// Timeout, at 8192.
/// </summary>
public enum TriggerOffSignal {
  [pbr::OriginalName("TOFFS_NONE")] ToffsNone = 0,
  [pbr::OriginalName("TOFFS_GATE_OFF")] ToffsGateOff = 278,
  [pbr::OriginalName("TOFFS_IDLE_HEAD")] ToffsIdleHead = 288,
  [pbr::OriginalName("TOFFS_LABEL")] ToffsLabel = 382,
  [pbr::OriginalName("TOFFS_TIMEOUT")] ToffsTimeout = 8192,
}

public enum TriggerOnSignal {
  [pbr::OriginalName("TONS_ALWAYS")] TonsAlways = 0,
  [pbr::OriginalName("TONS_GATE_ON")] TonsGateOn = 278,
  [pbr::OriginalName("TONS_HEAD_MOVEMENT")] TonsHeadMovement = 288,
  [pbr::OriginalName("TONS_LABEL")] TonsLabel = 382,
}

}

#endregion Designer generated code
