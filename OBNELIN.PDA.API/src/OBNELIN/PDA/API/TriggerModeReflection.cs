/*
 * Builds and caches the protobuf reflection descriptor for the TriggerMode enum so that
 * schema-driven code can find the type at run time. The static constructor turns an embedded
 * base64 string into descriptor bytes and links them to the CLR enum type. The Descriptor property
 * only returns that cached object.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace OBNELIN.PDA.API {

  /// <summary>Holder for reflection information generated from trigger_mode.proto</summary>
  public static class TriggerModeReflection {

    #region Descriptor
    /// <summary>File descriptor for trigger_mode.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    private static pbr::FileDescriptor descriptor;

    static TriggerModeReflection() {
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChJ0cmlnZ2VyX21vZGUucHJvdG8SD1JBWUxBU0UuUERBLkFQSSpSCgtUcmln",
            "Z2VyTW9kZRILCgdUTV9OT05FEAASDQoJVE1fU0lOR0xFEAESEQoNVE1fQ09O",
            "VElOVU9VUxACEhQKEFRNX01VTFRJX1NFR01FTlQQA2IGcHJvdG8z"));
      // No dependencies are passed, and TriggerMode is bound as the only enum, with null for
      // extensions and message types.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::OBNELIN.PDA.API.TriggerMode), }, null, null));
    }
    #endregion

  }
}

#endregion Designer generated code
