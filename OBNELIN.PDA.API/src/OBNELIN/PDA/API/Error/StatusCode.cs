/*
 * Protobuf enum of result statuses: Ok is zero, the protobuf default, while Warning and Error take
 * 10 and 11, leaving 1 to 9 unassigned.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace OBNELIN.PDA.API.Error {

public enum StatusCode {
  [pbr::OriginalName("OK")] Ok = 0,
  [pbr::OriginalName("WARNING")] Warning = 10,
  [pbr::OriginalName("Error")] Error = 11,
}

}

#endregion Designer generated code
