/*
 * Holds the protobuf reflection descriptor for the TriggerOffSignal enum, built once and then
 * shared by every caller of Descriptor. The static constructor decodes the embedded base64 text
 * into descriptor bytes and passes them, with the CLR enum type, to
 * FileDescriptor.FromGeneratedCode.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace OBNELIN.PDA.API {

  /// <summary>Holder for reflection information generated from trigger_off_signal.proto</summary>
  public static class TriggerOffSignalReflection {

    #region Descriptor
    /// <summary>File descriptor for trigger_off_signal.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// This runs once, before the first read of Descriptor. If the bytes cannot be decoded or
    /// parsed, the failure surfaces as a TypeInitializationException on that first access.
    /// </summary>
    static TriggerOffSignalReflection() {
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Chh0cmlnZ2VyX29mZl9zaWduYWwucHJvdG8SD1JBWUxBU0UuUERBLkFQSSpz",
            "ChBUcmlnZ2VyT2ZmU2lnbmFsEg4KClRPRkZTX05PTkUQABITCg5UT0ZGU19H",
            "QVRFX09GRhCWAhIUCg9UT0ZGU19JRExFX0hFQUQQoAISEAoLVE9GRlNfTEFC",
            "RUwQ/gISEgoNVE9GRlNfVElNRU9VVBCAQGIGcHJvdG8z"));
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::OBNELIN.PDA.API.TriggerOffSignal), }, null, null));
    }
    #endregion

  }
}

#endregion Designer generated code
