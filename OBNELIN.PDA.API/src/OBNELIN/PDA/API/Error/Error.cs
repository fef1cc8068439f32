/*
 * Registers the error schema with Google.Protobuf reflection: a StatusCode enum, and a Status
 * message whose Code and Details properties report a call's result. The static constructor builds
 * one shared descriptor and binds both types to it.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace OBNELIN.PDA.API.Error {

  /// <summary>Holder for reflection information of the error definitions</summary>
  public static class ErrorReflection {

    #region Descriptor
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    private static pbr::FileDescriptor descriptor;

    static ErrorReflection() {
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CgtlcnJvci5wcm90bxIVUkFZTEFTRS5QREEuQVBJLkVycm9yIkoKBlN0YXR1",
            "cxIvCgRjb2RlGAEgASgOMiEuUkFZTEFTRS5QREEuQVBJLkVycm9yLlN0YXR1",
            "c0NvZGUSDwoHZGV0YWlscxgCIAMoCSosCgpTdGF0dXNDb2RlEgYKAk9LEAAS",
            "CwoHV0FSTklORxAKEgkKBUVycm9yEAtiBnByb3RvMw=="));
      // StatusCode is bound as the only enum and Status as the only message. Reflection uses the
      // Parser and the names Code and Details to find each field's accessor.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::OBNELIN.PDA.API.Error.StatusCode), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::OBNELIN.PDA.API.Error.Status), global::OBNELIN.PDA.API.Error.Status.Parser, new[]{ "Code", "Details" }, null, null, null, null)
          }));
    }
    #endregion

  }

  #region Messages
  /// <summary>
  /// Return status specific error
  /// </summary>
  public sealed partial class Status : pb::IMessage<Status> {
    /// <summary>
    /// One parser is shared by all callers, and its factory creates a fresh Status for each parse.
    /// </summary>
    private static readonly pb::MessageParser<Status> _parser = new pb::MessageParser<Status>(() => new Status());
    public static pb::MessageParser<Status> Parser { get { return _parser; } }
  }

  /// <summary>
  /// List of status code
  /// </summary>
  public enum StatusCode {
    [pbr::OriginalName("OK")] Ok = 0,
    /// <summary>
    /// Codes 1 to 9 have no member, and Ok is the default, so a Status without a code reads as Ok.
    /// </summary>
    [pbr::OriginalName("WARNING")] Warning = 10,
    [pbr::OriginalName("Error")] Error = 11,
  }

  #endregion

}
#endregion Designer generated code
