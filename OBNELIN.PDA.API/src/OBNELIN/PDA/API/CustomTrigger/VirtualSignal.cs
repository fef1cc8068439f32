/*
 * Defines the virtual signal numbers as a protobuf enum and registers it with Google.Protobuf
 * reflection. The static class holds one FileDescriptor, built from an embedded serialized
 * descriptor the first time the class is touched. The VirtualSignal enum is the CLR type bound to
 * that descriptor, so reflection-based code can map between the schema names in OriginalName and
 * the C# members. The only shared state is that single descriptor, and callers need no set call
 * order because the runtime runs the static constructor before the first read of Descriptor.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
using grpccore = global::Grpc.Core;
namespace OBNELIN.PDA.API.CustomTrigger {

  /// <summary>Holder for reflection information of the virtual signal definitions</summary>
  public static class VirtualSignalReflection {

    #region Descriptor
    /// <summary>
    /// The static constructor has finished before this getter runs. If that constructor threw,
    /// every access raises TypeInitializationException instead of returning a value.
    /// </summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned once, in the static constructor, and never written again, so all readers of
    /// Descriptor share one instance.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Runs once, before the class is first used: it decodes the embedded bytes and then parses
    /// them into the descriptor. A decode or parse failure makes the whole class unusable.
    /// </summary>
    static VirtualSignalReflection() {
      // The serialized descriptor is stored as Base64 text in chunks that string.Concat joins
      // before decoding. Editing any chunk by hand breaks the parse in FromGeneratedCode below.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChR2aXJ0dWFsX3NpZ25hbC5wcm90bxIdUkFZTEFTRS5QREEuQVBJLkN1c3Rv",
            "bVRyaWdnZXIqjg4KDVZpcnR1YWxTaWduYWwSDgoKVlNfVU5LTk9XThAAEiAK",
            "E1ZTX1ZJUlRVQUxfU0lHTkFMXzAQgID+////////ARIgChNWU19WSVJUVUFM",
            "X1NJR05BTF8xEIGA/v///////wESIAoTVlNfVklSVFVBTF9TSUdOQUxfMhCC",
            "gP7///////8BEiAKE1ZTX1ZJUlRVQUxfU0lHTkFMXzMQg4D+////////ARIg",
            "ChNWU19WSVJUVUFMX1NJR05BTF80EISA/v///////wESIAoTVlNfVklSVFVB",
            "TF9TSUdOQUxfNRCFgP7///////8BEiAKE1ZTX1ZJUlRVQUxfU0lHTkFMXzYQ",
            "hoD+////////ARIgChNWU19WSVJUVUFMX1NJR05BTF83EIeA/v///////wES",
            "IAoTVlNfVklSVFVBTF9TSUdOQUxfOBCIgP7///////8BEiAKE1ZTX1ZJUlRV",
            "QUxfU0lHTkFMXzkQiYD+////////ARIhChRWU19WSVJUVUFMX1NJR05BTF8x",
            "MBCKgP7///////8BEiEKFFZTX1ZJUlRVQUxfU0lHTkFMXzExEIuA/v//////",
            "/wESIQoUVlNfVklSVFVBTF9TSUdOQUxfMTIQjID+////////ARIhChRWU19W",
            "SVJUVUFMX1NJR05BTF8xMxCNgP7///////8BEiEKFFZTX1ZJUlRVQUxfU0lH",
            "TkFMXzE0EI6A/v///////wESIQoUVlNfVklSVFVBTF9TSUdOQUxfMTUQj4D+",
            "////////ARIhChRWU19WSVJUVUFMX1NJR05BTF8xNhCQgP7///////8BEiEK",
            "FFZTX1ZJUlRVQUxfU0lHTkFMXzE3EJGA/v///////wESIQoUVlNfVklSVFVB",
            "TF9TSUdOQUxfMTgQkoD+////////ARIhChRWU19WSVJUVUFMX1NJR05BTF8x",
            "ORCTgP7///////8BEiEKFFZTX1ZJUlRVQUxfU0lHTkFMXzIwEJSA/v//////",
            "/wESIQoUVlNfVklSVFVBTF9TSUdOQUxfMjEQlYD+////////ARIhChRWU19W",
            "SVJUVUFMX1NJR05BTF8yMhCWgP7///////8BEiEKFFZTX1ZJUlRVQUxfU0lH",
            "TkFMXzIzEJeA/v///////wESIQoUVlNfVklSVFVBTF9TSUdOQUxfMjQQmID+",
            "////////ARIhChRWU19WSVJUVUFMX1NJR05BTF8yNRCZgP7///////8BEiEK",
            "FFZTX1ZJUlRVQUxfU0lHTkFMXzI2EJqA/v///////wESIQoUVlNfVklSVFVB",
            "TF9TSUdOQUxfMjcQm4D+////////ARIhChRWU19WSVJUVUFMX1NJR05BTF8y",
            "OBCcgP7///////8BEiEKFFZTX1ZJUlRVQUxfU0lHTkFMXzI5EJ2A/v//////",
            "/wESIQoUVlNfVklSVFVBTF9TSUdOQUxfMzAQnoD+////////ARIhChRWU19W",
            "SVJUVUFMX1NJR05BTF8zMRCfgP7///////8BEiEKFFZTX1ZJUlRVQUxfU0lH",
            "TkFMXzMyEKCA/v///////wESIQoUVlNfVklSVFVBTF9TSUdOQUxfMzMQoYD+",
            "////////ARIhChRWU19WSVJUVUFMX1NJR05BTF8zNBCigP7///////8BEiEK",
            "FFZTX1ZJUlRVQUxfU0lHTkFMXzM1EKOA/v///////wESIQoUVlNfVklSVFVB",
            "TF9TSUdOQUxfMzYQpID+////////ARIhChRWU19WSVJUVUFMX1NJR05BTF8z",
            "NxClgP7///////8BEiEKFFZTX1ZJUlRVQUxfU0lHTkFMXzM4EKaA/v//////",
            "/wESIQoUVlNfVklSVFVBTF9TSUdOQUxfMzkQp4D+////////ARIhChRWU19W",
            "SVJUVUFMX1NJR05BTF80MBCogP7///////8BEiEKFFZTX1ZJUlRVQUxfU0lH",
            "TkFMXzQxEKmA/v///////wESIQoUVlNfVklSVFVBTF9TSUdOQUxfNDIQqoD+",
            "////////ARIhChRWU19WSVJUVUFMX1NJR05BTF80MxCrgP7///////8BEiEK",
            "FFZTX1ZJUlRVQUxfU0lHTkFMXzQ0EKyA/v///////wESIQoUVlNfVklSVFVB",
            "TF9TSUdOQUxfNDUQrYD+////////ARIhChRWU19WSVJUVUFMX1NJR05BTF80",
            "NhCugP7///////8BEiEKFFZTX1ZJUlRVQUxfU0lHTkFMXzQ3EK+A/v//////",
            "/wESIQoUVlNfVklSVFVBTF9TSUdOQUxfNDgQsID+////////ARIhChRWU19W",
            "SVJUVUFMX1NJR05BTF80ORCxgP7///////8BEiEKFFZTX1ZJUlRVQUxfU0lH",
            "TkFMXzUwELKA/v///////wFiBnByb3RvMw=="));
      // The empty dependency array means this descriptor imports no other file. The enum array
      // binds VirtualSignal as its only enum, and the nulls mean there are no extensions or
      // message classes. CLR types are paired with the descriptor's entries by position, so this
      // list must match the schema's order.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::OBNELIN.PDA.API.CustomTrigger.VirtualSignal), }, null, null));
    }
    #endregion

  }

  #region Messages
  /// <summary>
  /// List of virtual signal number
  /// </summary>
  public enum VirtualSignal {
    /// <summary>
    /// Zero is the proto3 default. A field of this type that was never set reads as Unknown, and a
    /// field holding Unknown is left off the wire.
    /// </summary>
    [pbr::OriginalName("VS_UNKNOWN")] Unknown = 0,
    /// <summary>
    /// The signals form a contiguous block where VirtualSignalN equals 2147483520 + N. So
    /// VirtualSignal0 is int.MaxValue - 127 and VirtualSignal50 is 2147483570. Every value fits the
    /// int32 enum range, but each takes a five-byte varint on the wire.
    /// </summary>
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_0")] VirtualSignal0 = 2147483520,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_1")] VirtualSignal1 = 2147483521,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_2")] VirtualSignal2 = 2147483522,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_3")] VirtualSignal3 = 2147483523,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_4")] VirtualSignal4 = 2147483524,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_5")] VirtualSignal5 = 2147483525,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_6")] VirtualSignal6 = 2147483526,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_7")] VirtualSignal7 = 2147483527,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_8")] VirtualSignal8 = 2147483528,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_9")] VirtualSignal9 = 2147483529,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_10")] VirtualSignal10 = 2147483530,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_11")] VirtualSignal11 = 2147483531,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_12")] VirtualSignal12 = 2147483532,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_13")] VirtualSignal13 = 2147483533,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_14")] VirtualSignal14 = 2147483534,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_15")] VirtualSignal15 = 2147483535,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_16")] VirtualSignal16 = 2147483536,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_17")] VirtualSignal17 = 2147483537,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_18")] VirtualSignal18 = 2147483538,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_19")] VirtualSignal19 = 2147483539,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_20")] VirtualSignal20 = 2147483540,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_21")] VirtualSignal21 = 2147483541,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_22")] VirtualSignal22 = 2147483542,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_23")] VirtualSignal23 = 2147483543,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_24")] VirtualSignal24 = 2147483544,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_25")] VirtualSignal25 = 2147483545,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_26")] VirtualSignal26 = 2147483546,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_27")] VirtualSignal27 = 2147483547,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_28")] VirtualSignal28 = 2147483548,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_29")] VirtualSignal29 = 2147483549,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_30")] VirtualSignal30 = 2147483550,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_31")] VirtualSignal31 = 2147483551,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_32")] VirtualSignal32 = 2147483552,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_33")] VirtualSignal33 = 2147483553,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_34")] VirtualSignal34 = 2147483554,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_35")] VirtualSignal35 = 2147483555,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_36")] VirtualSignal36 = 2147483556,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_37")] VirtualSignal37 = 2147483557,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_38")] VirtualSignal38 = 2147483558,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_39")] VirtualSignal39 = 2147483559,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_40")] VirtualSignal40 = 2147483560,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_41")] VirtualSignal41 = 2147483561,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_42")] VirtualSignal42 = 2147483562,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_43")] VirtualSignal43 = 2147483563,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_44")] VirtualSignal44 = 2147483564,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_45")] VirtualSignal45 = 2147483565,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_46")] VirtualSignal46 = 2147483566,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_47")] VirtualSignal47 = 2147483567,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_48")] VirtualSignal48 = 2147483568,
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_49")] VirtualSignal49 = 2147483569,
    /// <summary>
    /// The block ends here. A parsed number outside the named members is still kept as a cast
    /// VirtualSignal value, so a switch default or Enum.IsDefined is needed to catch it.
    /// </summary>
    [pbr::OriginalName("VS_VIRTUAL_SIGNAL_50")] VirtualSignal50 = 2147483570,
  }

  #endregion

}
#endregion Designer generated code
