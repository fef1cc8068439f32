#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace OBNELIN.PDA.API.CustomTrigger {

/// <summary>
/// Backed by int, so casting any integer yields a VirtualSignal even when no member matches that
/// number.
/// </summary>
public enum VirtualSignal {
  /// <summary>
  /// Zero is default(VirtualSignal) and the protobuf value of an unset field, kept apart from every
  /// numbered signal.
  /// </summary>
  [pbr::OriginalName("VS_UNKNOWN")] VsUnknown = 0,
  /// <summary>
  /// Index 0 starts at -32768, the minimum of a 16-bit signed integer; each later index adds one,
  /// so VsVirtualSignalN equals -32768 + N, e.g. index 10 gives -32758. Being negative, each value
  /// takes ten bytes when written as a protobuf varint.
  /// </summary>
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_0")] VsVirtualSignal0 = -32768,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_1")] VsVirtualSignal1 = -32767,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_2")] VsVirtualSignal2 = -32766,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_3")] VsVirtualSignal3 = -32765,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_4")] VsVirtualSignal4 = -32764,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_5")] VsVirtualSignal5 = -32763,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_6")] VsVirtualSignal6 = -32762,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_7")] VsVirtualSignal7 = -32761,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_8")] VsVirtualSignal8 = -32760,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_9")] VsVirtualSignal9 = -32759,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_10")] VsVirtualSignal10 = -32758,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_11")] VsVirtualSignal11 = -32757,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_12")] VsVirtualSignal12 = -32756,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_13")] VsVirtualSignal13 = -32755,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_14")] VsVirtualSignal14 = -32754,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_15")] VsVirtualSignal15 = -32753,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_16")] VsVirtualSignal16 = -32752,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_17")] VsVirtualSignal17 = -32751,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_18")] VsVirtualSignal18 = -32750,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_19")] VsVirtualSignal19 = -32749,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_20")] VsVirtualSignal20 = -32748,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_21")] VsVirtualSignal21 = -32747,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_22")] VsVirtualSignal22 = -32746,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_23")] VsVirtualSignal23 = -32745,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_24")] VsVirtualSignal24 = -32744,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_25")] VsVirtualSignal25 = -32743,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_26")] VsVirtualSignal26 = -32742,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_27")] VsVirtualSignal27 = -32741,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_28")] VsVirtualSignal28 = -32740,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_29")] VsVirtualSignal29 = -32739,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_30")] VsVirtualSignal30 = -32738,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_31")] VsVirtualSignal31 = -32737,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_32")] VsVirtualSignal32 = -32736,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_33")] VsVirtualSignal33 = -32735,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_34")] VsVirtualSignal34 = -32734,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_35")] VsVirtualSignal35 = -32733,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_36")] VsVirtualSignal36 = -32732,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_37")] VsVirtualSignal37 = -32731,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_38")] VsVirtualSignal38 = -32730,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_39")] VsVirtualSignal39 = -32729,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_40")] VsVirtualSignal40 = -32728,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_41")] VsVirtualSignal41 = -32727,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_42")] VsVirtualSignal42 = -32726,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_43")] VsVirtualSignal43 = -32725,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_44")] VsVirtualSignal44 = -32724,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_45")] VsVirtualSignal45 = -32723,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_46")] VsVirtualSignal46 = -32722,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_47")] VsVirtualSignal47 = -32721,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_48")] VsVirtualSignal48 = -32720,
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_49")] VsVirtualSignal49 = -32719,
  /// <summary>
  /// Last member: -32768 + 50 = -32718, so the 51 signal values are all negative and all fit in a
  /// 16-bit signed integer.
  /// </summary>
  [pbr::OriginalName("VS_VIRTUAL_SIGNAL_50")] VsVirtualSignal50 = -32718,
}

}

#endregion Designer generated code
