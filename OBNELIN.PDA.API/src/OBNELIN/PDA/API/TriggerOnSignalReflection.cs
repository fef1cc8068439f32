/*
 * Supplies the protobuf file descriptor for the TriggerOnSignal enum, which protobuf reflection
 * uses to map the schema onto the CLR type. The static constructor builds it once, and the
 * property hands back that single instance.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace OBNELIN.PDA.API {

  /// <summary>Holder for reflection information generated from trigger_on_signal.proto</summary>
  public static class TriggerOnSignalReflection {

    #region Descriptor
    /// <summary>File descriptor for trigger_on_signal.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    private static pbr::FileDescriptor descriptor;

    static TriggerOnSignalReflection() {
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Chd0cmlnZ2VyX29uX3NpZ25hbC5wcm90bxIPUkFZTEFTRS5QREEuQVBJKl8K",
            "D1RyaWdnZXJPblNpZ25hbBIPCgtUT05TX0FMV0FZUxAAEhEKDFRPTlNfR0FU",
            "RV9PThCWAhIXChJUT05TX0hFQURfTU9WRU1FTlQQoAISDwoKVE9OU19MQUJF",
            "TBD+AmIGcHJvdG8z"));
      // The empty array declares no imported files, so this descriptor is built on its own.
      // TriggerOnSignal is its only enum, and the nulls mean no extensions or message types are
      // registered.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::OBNELIN.PDA.API.TriggerOnSignal), }, null, null));
    }
    #endregion

  }
}

#endregion Designer generated code
