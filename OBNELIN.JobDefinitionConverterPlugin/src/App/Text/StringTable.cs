/*
 * Holds a fixed table of scrambled UTF-8 bytes and hands out 124 strings cut from it, one per
 * accessor. The static constructor unscrambles the whole table in place once, before any static
 * member is used, by XORing each byte with its own position and the constant 170. Each accessor
 * checks its own slot in StringCache first. Only when that slot is still null does it ask
 * DecodeString to turn a fixed offset and byte length of the table into a string and store it
 * there. Later calls for the same slot return the stored string without reading the bytes again.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Runtime.CompilerServices;

namespace App.Text
{
/// <summary>
/// The class declares only static members, so these layout and character-set settings have no
/// instance fields here to arrange or marshal.
/// </summary>
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class StringTable
{
	/// <summary>
	/// Stored scrambled; the static constructor rewrites it in place, so after type initialization
	/// it holds plain UTF-8 bytes. The accessors' slices sit back to back with no gaps: each offset
	/// is the previous offset plus its length (0+2=2, 2+4=6, 6+9=15). Changing one string's length
	/// therefore means shifting every later offset. Because it is a mutable static array, any write
	/// into it after initialization changes what accessors that have not yet cached their string
	/// will return.
	/// </summary>
	internal static byte[] EncodedBytes = new byte[]
	{
		253, 230, 223, 196, 196, 156, 219, 200, 206, 199,
		237, 224, 244, 236, 151, 158, 135, 221, 209, 213,
		219, 209, 221, 208, 215, 197, 213, 195, 197, 222,
		219, 219, 224, 228, 234, 228, 235, 252, 255, 236,
		229, 230, 227, 238, 244, 245, 226, 236, 246, 254,
		253, 225, 234, 250, 238, 243, 243, 255, 227, 229,
		247, 229, 224, 216, 165, 191, 174, 140, 128, 140,
		131, 137, 135, 145, 146, 132, 150, 130, 133, 145,
		153, 130, 155, 149, 155, 140, 139, 146, 128, 152,
		131, 129, 151, 148, 145, 159, 165, 169, 171, 168,
		188, 171, 162, 184, 175, 175, 161, 163, 163, 171,
		169, 176, 182, 182, 185, 173, 172, 182, 164, 178,
		176, 185, 164, 168, 166, 178, 183, 180, 88, 79,
		70, 92, 67, 95, 67, 65, 91, 79, 73, 79, 67, 98, 72,
		64, 87, 94, 86, 77, 114, 86, 79, 73, 68, 86, 83, 69,
		89, 69, 87, 90, 127, 101, 124, 122, 103, 107, 105,
		126, 113, 119, 97, 115, 114, 102, 106, 98, 118, 126,
		125, 119, 122, 126, 114, 122, 126, 118, 99, 126, 99,
		101, 119, 112, 12, 2, 4, 12, 13, 0, 0, 2, 16, 19, 5,
		15, 21, 86, 20, 4, 9, 8, 29, 10, 19, 30, 14, 22, 29,
		6, 4, 29, 31, 25, 17, 69, 39, 42, 58, 34, 40, 38,
		32, 33, 36, 42, 44, 45, 53, 55, 37, 38, 51, 53, 63,
		42, 50, 48, 44, 56, 99, 32, 60, 62, 38, 50, 102, 51,
		195, 199, 196, 218, 218, 214, 192, 200, 199, 219,
		212, 194, 201, 201, 208, 215, 213, 215, 149, 153,
		180, 145, 218, 222, 129, 157, 215, 210, 210, 244,
		142, 233, 214, 219, 250, 230, 233, 253, 237, 224,
		198, 226, 244, 224, 218, 219, 214, 196, 195, 215,
		217, 202, 219, 195, 192, 234, 247, 255, 244, 220,
		215, 197, 223, 166, 182, 183, 133, 136, 156, 132,
		137, 159, 190, 191, 131, 128, 148, 131, 151, 185,
		166, 168, 136, 144, 157, 154, 207, 180, 156, 149,
		159, 223, 149, 145, 147, 176, 164, 170, 170, 165,
		171, 171, 241, 252, 177, 183, 178, 168, 168, 160,
		183, 177, 168, 178, 182, 190, 173, 176, 169, 175,
		177, 182, 182, 190, 184, 163, 164, 180, 88, 74, 79,
		91, 79, 95, 68, 94, 86, 90, 76, 68, 85, 74, 65, 87,
		93, 94, 81, 87, 88, 80, 69, 68, 127, 126, 84, 85,
		123, 122, 104, 26, 110, 111, 84, 38, 119, 118, 104,
		105, 94, 44, 77, 76, 90, 40, 125, 124, 87, 86, 85,
		84, 62, 123, 120, 49, 50, 106, 105, 104, 111, 115,
		112, 53, 39, 38, 37, 36, 66, 79, 21, 20, 27, 26, 25,
		24, 43, 42, 29, 40, 30, 31, 28, 0, 7, 55, 52, 71,
		31, 30, 74, 2, 5, 43, 6, 120, 22, 37, 27, 12, 3, 6,
		40, 44, 54, 38, 38, 46, 52, 42, 37, 49, 56, 58, 44,
		58, 54, 54, 50, 62, 32, 54, 61, 52, 56, 35, 38, 58,
		221, 216, 203, 198, 194, 218, 193, 195, 209, 211,
		213, 205, 213, 194, 215, 212, 207, 210, 221, 205,
		196, 208, 210, 216, 194, 193, 213, 215, 211, 197,
		209, 219, 233, 238, 251, 170, 227, 238, 254, 230,
		239, 236, 228, 228, 228, 238, 240, 232, 251, 235,
		254, 240, 242, 250, 245, 243, 228, 246, 226, 229,
		230, 254, 236, 240, 134, 152, 139, 134, 128, 155,
		158, 140, 145, 151, 130, 147, 143, 128, 140, 145,
		148, 158, 139, 138, 148, 138, 143, 137, 155, 149,
		137, 152, 155, 150, 147, 144, 185, 164, 189, 187,
		173, 170, 161, 168, 176, 164, 165, 167, 175, 171,
		161, 169, 181, 184, 179, 183, 177, 171, 185, 174,
		170, 163, 185, 169, 179, 187, 167, 176, 90, 72, 71,
		91, 64, 74, 94, 94, 80, 66, 83, 85, 67, 85, 73, 74,
		94, 94, 93, 75, 76, 80, 78, 89, 91, 85, 86, 68, 69,
		94, 91, 91, 121, 96, 97, 121, 108, 99, 109, 110,
		105, 122, 112, 104, 126, 98, 104, 118, 127, 107,
		104, 108, 114, 108, 121, 126, 125, 102, 126, 101,
		127, 122, 117, 114, 15, 31, 17, 25, 11, 13, 1, 29,
		3, 15, 7, 14, 20, 14, 16, 13, 23, 15, 17, 21, 27, 27,
		29, 9, 19, 0, 19, 16, 24, 19, 29, 7, 47, 40, 60, 32,
		33, 33, 35, 56, 54, 47, 41, 47, 35, 1, 45, 41, 63,
		35, 40, 48, 38, 58, 48, 46, 55, 35, 31, 35, 63, 48,
		61, 59, 203, 199, 209, 217, 199, 215, 201, 193, 209,
		198, 208, 238, 212, 206, 195, 204, 212, 218, 212,
		213, 219, 222, 216, 212, 220, 212, 213, 213, 209,
		210, 196, 218, 248, 255, 193, 199, 245, 191, 241,
		232, 239, 246, 236, 224, 242, 232, 246, 198, 251,
		248, 236, 240, 241, 241, 248, 232, 224, 242, 228,
		248, 249, 249, 227, 250, 152, 143, 169, 171, 212,
		207, 160, 153, 139, 142, 133, 133, 131, 139, 133,
		156, 158, 154, 140, 152, 141, 156, 142, 148, 130,
		135, 149, 159, 146, 152, 146, 153, 163, 165, 173,
		173, 171, 163, 165, 160, 171, 183, 165, 179, 162,
		162, 168, 164, 163, 184, 183, 180, 174, 176, 174,
		169, 176, 178, 165, 181, 164, 182, 160, 176, 78,
		74, 92, 72, 76, 70, 88, 94, 82, 66, 82, 72, 82, 94,
		87, 81, 85, 75, 90, 80, 74, 76, 117, 80, 66, 92, 66,
		69, 95, 89, 83, 21, 104, 98, 124, 100, 111, 127,
		127, 45, 108, 108, 116, 33, 117, 114, 116, 117, 117,
		105, 108, 124, 122, 63, 101, 120, 102, 61, 115, 112,
		114, 120, 118, 127, 15, 8, 28, 13, 15, 27, 13, 3, 3,
		14, 5, 18, 41, 1, 40, 4, 3, 30, 10, 10, 14, 13, 19,
		27, 27, 31, 21, 88, 94, 45
	};

	/// <summary>
	/// One slot per accessor, indexed 0 to 123; a null slot means the string has not been decoded
	/// yet. The array must be at least one longer than the highest index passed to DecodeString, or
	/// storing into that slot throws IndexOutOfRangeException.
	/// </summary>
	internal static string[] StringCache = new string[124];

	/// <summary>
	/// The runtime runs this once per type, before the first access to any static member, so the
	/// in-place pass never repeats. A second pass would scramble the bytes again, because XOR with
	/// the same key undoes itself.
	/// </summary>
	static StringTable()
	{
		for (int index = 0; index < EncodedBytes.Length; index++)
		{
			// Each byte's key is its position XOR 170, and the order of the two XORs does not
			// matter. The int result is cast to byte, so only the low eight bits of the position
			// count. Example: at position 300 (0x12C) the low byte is 44, so that byte is XORed
			// with 44 ^ 170 = 134.
			EncodedBytes[index] = (byte)(EncodedBytes[index] ^ index ^ 170);
		}
	}

	/// <summary>
	/// Shared slow path for every accessor: index picks the cache slot, while offset and length
	/// pick the byte slice. Length counts UTF-8 bytes, not characters, so a slice holding
	/// multi-byte characters yields a shorter string. A slice cut inside a multi-byte sequence
	/// decodes with replacement characters rather than throwing. An offset or length that runs past
	/// the end of the array makes GetString throw ArgumentOutOfRangeException, and nothing is
	/// cached in that case.
	/// </summary>
	static string DecodeString (int index, int offset, int length)
	{
		// Reads bytes that the static constructor has already unscrambled; that constructor has
		// finished before any static member of this type, including this one, can run.
		var text = Encoding.UTF8.GetString(EncodedBytes, offset, length);
		// Storing before returning lets later accessor calls skip decoding. If two threads miss at
		// the same time, each decodes the slice, and the later write replaces the earlier one with
		// an equal string.
		StringCache[index] = text;
		return text;
	}

	/// <summary>
	/// Pattern shared by every accessor: ?? returns the cached slot when it is non-null, and
	/// otherwise decodes bytes 0 and 1 (offset 0, length 2) into slot 0. The accessor's number, the
	/// slot it reads and the first DecodeString argument must agree, or two accessors would
	/// overwrite each other's slot.
	/// </summary>
	public static string CachedString0()
	{
		return StringCache[0] ?? DecodeString(0, 0, 2);
	}


	/// <summary>
	/// Starts at 2, where CachedString0's two bytes end, and covers positions 2 through 5.
	/// </summary>
	public static string CachedString1()
	{
		return StringCache[1] ?? DecodeString(1, 2, 4);
	}


	public static string CachedString2()
	{
		return StringCache[2] ?? DecodeString(2, 6, 9);
	}


	public static string CachedString3()
	{
		// One-byte slice at position 15, right after CachedString2's nine bytes (6+9=15). It
		// yields a single character only if that byte is below 0x80; otherwise it decodes to a
		// replacement character.
		return StringCache[3] ?? DecodeString(3, 15, 1);
	}


	public static string CachedString4()
	{
		return StringCache[4] ?? DecodeString(4, 16, 1);
	}


	public static string CachedString5()
	{
		return StringCache[5] ?? DecodeString(5, 17, 8);
	}


	public static string CachedString6()
	{
		return StringCache[6] ?? DecodeString(6, 25, 7);
	}


	public static string CachedString7()
	{
		return StringCache[7] ?? DecodeString(7, 32, 10);
	}


	public static string CachedString8()
	{
		return StringCache[8] ?? DecodeString(8, 42, 8);
	}


	public static string CachedString9()
	{
		return StringCache[9] ?? DecodeString(9, 50, 13);
	}


	public static string CachedString10()
	{
		// Reads 11 bytes from 63, positions 63 through 73. Raising this length to 12 would make it
		// overlap the first byte of CachedString11 at 74.
		return StringCache[10] ?? DecodeString(10, 63, 11);
	}


	public static string CachedString11()
	{
		return StringCache[11] ?? DecodeString(11, 74, 12);
	}


	public static string CachedString12()
	{
		return StringCache[12] ?? DecodeString(12, 86, 9);
	}


	public static string CachedString13()
	{
		return StringCache[13] ?? DecodeString(13, 95, 10);
	}


	public static string CachedString14()
	{
		return StringCache[14] ?? DecodeString(14, 105, 5);
	}


	public static string CachedString15()
	{
		return StringCache[15] ?? DecodeString(15, 110, 9);
	}


	public static string CachedString16()
	{
		return StringCache[16] ?? DecodeString(16, 119, 7);
	}


	public static string CachedString17()
	{
		return StringCache[17] ?? DecodeString(17, 126, 7);
	}


	public static string CachedString18()
	{
		// Nineteen bytes from 133, ending just before 152, where CachedString19 begins.
		return StringCache[18] ?? DecodeString(18, 133, 19);
	}


	public static string CachedString19()
	{
		return StringCache[19] ?? DecodeString(19, 152, 11);
	}


	public static string CachedString20()
	{
		return StringCache[20] ?? DecodeString(20, 163, 5);
	}


	public static string CachedString21()
	{
		return StringCache[21] ?? DecodeString(21, 168, 10);
	}


	public static string CachedString22()
	{
		return StringCache[22] ?? DecodeString(22, 178, 8);
	}


	public static string CachedString23()
	{
		return StringCache[23] ?? DecodeString(23, 186, 10);
	}


	public static string CachedString24()
	{
		return StringCache[24] ?? DecodeString(24, 196, 5);
	}


	public static string CachedString25()
	{
		return StringCache[25] ?? DecodeString(25, 201, 4);
	}


	public static string CachedString26()
	{
		return StringCache[26] ?? DecodeString(26, 205, 1);
	}


	public static string CachedString27()
	{
		return StringCache[27] ?? DecodeString(27, 206, 6);
	}


	public static string CachedString28()
	{
		return StringCache[28] ?? DecodeString(28, 212, 11);
	}


	public static string CachedString29()
	{
		return StringCache[29] ?? DecodeString(29, 223, 1);
	}


	public static string CachedString30()
	{
		return StringCache[30] ?? DecodeString(30, 224, 8);
	}


	public static string CachedString31()
	{
		return StringCache[31] ?? DecodeString(31, 232, 11);
	}


	public static string CachedString32()
	{
		return StringCache[32] ?? DecodeString(32, 243, 6);
	}


	public static string CachedString33()
	{
		return StringCache[33] ?? DecodeString(33, 249, 6);
	}


	public static string CachedString34()
	{
		return StringCache[34] ?? DecodeString(34, 255, 9);
	}


	public static string CachedString35()
	{
		return StringCache[35] ?? DecodeString(35, 264, 10);
	}


	public static string CachedString36()
	{
		// Zero-length slice: GetString returns an empty, non-null string, so the slot is filled
		// and later calls hit the cache. It shares offset 274 with CachedString37 without
		// overlapping it, since it reads no bytes.
		return StringCache[36] ?? DecodeString(36, 274, 0);
	}


	public static string CachedString37()
	{
		return StringCache[37] ?? DecodeString(37, 274, 2);
	}


	public static string CachedString38()
	{
		return StringCache[38] ?? DecodeString(38, 276, 1);
	}


	public static string CachedString39()
	{
		return StringCache[39] ?? DecodeString(39, 277, 4);
	}


	public static string CachedString40()
	{
		return StringCache[40] ?? DecodeString(40, 281, 4);
	}


	public static string CachedString41()
	{
		// Largest slice, 66 bytes covering positions 285 through 350; the next accessor starts at
		// 285+66=351.
		return StringCache[41] ?? DecodeString(41, 285, 66);
	}


	public static string CachedString42()
	{
		return StringCache[42] ?? DecodeString(42, 351, 9);
	}


	public static string CachedString43()
	{
		return StringCache[43] ?? DecodeString(43, 360, 6);
	}


	public static string CachedString44()
	{
		return StringCache[44] ?? DecodeString(44, 366, 12);
	}


	public static string CachedString45()
	{
		return StringCache[45] ?? DecodeString(45, 378, 4);
	}


	public static string CachedString46()
	{
		return StringCache[46] ?? DecodeString(46, 382, 9);
	}


	public static string CachedString47()
	{
		return StringCache[47] ?? DecodeString(47, 391, 6);
	}


	public static string CachedString48()
	{
		return StringCache[48] ?? DecodeString(48, 397, 9);
	}


	public static string CachedString49()
	{
		return StringCache[49] ?? DecodeString(49, 406, 6);
	}


	public static string CachedString50()
	{
		return StringCache[50] ?? DecodeString(50, 412, 10);
	}


	public static string CachedString51()
	{
		return StringCache[51] ?? DecodeString(51, 422, 10);
	}


	public static string CachedString52()
	{
		return StringCache[52] ?? DecodeString(52, 432, 13);
	}


	public static string CachedString53()
	{
		return StringCache[53] ?? DecodeString(53, 445, 13);
	}


	public static string CachedString54()
	{
		return StringCache[54] ?? DecodeString(54, 458, 4);
	}


	public static string CachedString55()
	{
		return StringCache[55] ?? DecodeString(55, 462, 5);
	}


	public static string CachedString56()
	{
		return StringCache[56] ?? DecodeString(56, 467, 2);
	}


	/// <summary>
	/// Two-byte slice at positions 467 and 468. On a cache hit these methods never touch
	/// EncodedBytes, so the table matters only for the first call per slot.
	/// </summary>
	public static string CachedString57()
	{
		return StringCache[57] ?? DecodeString(57, 469, 8);
	}


	public static string CachedString58()
	{
		return StringCache[58] ?? DecodeString(58, 477, 2);
	}


	public static string CachedString59()
	{
		return StringCache[59] ?? DecodeString(59, 479, 1);
	}


	public static string CachedString60()
	{
		return StringCache[60] ?? DecodeString(60, 480, 2);
	}


	public static string CachedString61()
	{
		return StringCache[61] ?? DecodeString(61, 482, 4);
	}


	public static string CachedString62()
	{
		return StringCache[62] ?? DecodeString(62, 486, 10);
	}


	public static string CachedString63()
	{
		return StringCache[63] ?? DecodeString(63, 496, 5);
	}


	public static string CachedString64()
	{
		return StringCache[64] ?? DecodeString(64, 501, 9);
	}


	public static string CachedString65()
	{
		return StringCache[65] ?? DecodeString(65, 510, 4);
	}


	public static string CachedString66()
	{
		return StringCache[66] ?? DecodeString(66, 514, 7);
	}


	public static string CachedString67()
	{
		return StringCache[67] ?? DecodeString(67, 521, 6);
	}


	public static string CachedString68()
	{
		return StringCache[68] ?? DecodeString(68, 527, 9);
	}


	public static string CachedString69()
	{
		return StringCache[69] ?? DecodeString(69, 536, 11);
	}


	public static string CachedString70()
	{
		return StringCache[70] ?? DecodeString(70, 547, 1);
	}


	public static string CachedString71()
	{
		return StringCache[71] ?? DecodeString(71, 548, 8);
	}


	public static string CachedString72()
	{
		return StringCache[72] ?? DecodeString(72, 556, 10);
	}


	public static string CachedString73()
	{
		return StringCache[73] ?? DecodeString(73, 566, 12);
	}


	public static string CachedString74()
	{
		return StringCache[74] ?? DecodeString(74, 578, 8);
	}


	public static string CachedString75()
	{
		return StringCache[75] ?? DecodeString(75, 586, 10);
	}


	public static string CachedString76()
	{
		return StringCache[76] ?? DecodeString(76, 596, 7);
	}


	public static string CachedString77()
	{
		return StringCache[77] ?? DecodeString(77, 603, 11);
	}


	public static string CachedString78()
	{
		return StringCache[78] ?? DecodeString(78, 614, 9);
	}


	public static string CachedString79()
	{
		return StringCache[79] ?? DecodeString(79, 623, 4);
	}


	public static string CachedString80()
	{
		return StringCache[80] ?? DecodeString(80, 627, 5);
	}


	public static string CachedString81()
	{
		return StringCache[81] ?? DecodeString(81, 632, 9);
	}


	public static string CachedString82()
	{
		return StringCache[82] ?? DecodeString(82, 641, 7);
	}


	public static string CachedString83()
	{
		return StringCache[83] ?? DecodeString(83, 648, 10);
	}


	/// <summary>
	/// Fourteen bytes from 658 through 671, ending where CachedString85 begins at 672.
	/// </summary>
	public static string CachedString84()
	{
		return StringCache[84] ?? DecodeString(84, 658, 14);
	}


	public static string CachedString85()
	{
		return StringCache[85] ?? DecodeString(85, 672, 9);
	}


	public static string CachedString86()
	{
		return StringCache[86] ?? DecodeString(86, 681, 9);
	}


	public static string CachedString87()
	{
		return StringCache[87] ?? DecodeString(87, 690, 10);
	}


	public static string CachedString88()
	{
		return StringCache[88] ?? DecodeString(88, 700, 9);
	}


	public static string CachedString89()
	{
		return StringCache[89] ?? DecodeString(89, 709, 12);
	}


	public static string CachedString90()
	{
		return StringCache[90] ?? DecodeString(90, 721, 8);
	}


	public static string CachedString91()
	{
		return StringCache[91] ?? DecodeString(91, 729, 13);
	}


	public static string CachedString92()
	{
		return StringCache[92] ?? DecodeString(92, 742, 11);
	}


	public static string CachedString93()
	{
		return StringCache[93] ?? DecodeString(93, 753, 17);
	}


	/// <summary>
	/// Same length as CachedString93 (17 bytes) but starts at 770 = 753+17, so the two slices never
	/// share bytes.
	/// </summary>
	public static string CachedString94()
	{
		return StringCache[94] ?? DecodeString(94, 770, 17);
	}


	public static string CachedString95()
	{
		return StringCache[95] ?? DecodeString(95, 787, 11);
	}


	public static string CachedString96()
	{
		return StringCache[96] ?? DecodeString(96, 798, 4);
	}


	public static string CachedString97()
	{
		return StringCache[97] ?? DecodeString(97, 802, 5);
	}


	public static string CachedString98()
	{
		return StringCache[98] ?? DecodeString(98, 807, 8);
	}


	public static string CachedString99()
	{
		return StringCache[99] ?? DecodeString(99, 815, 1);
	}


	public static string CachedString100()
	{
		return StringCache[100] ?? DecodeString(100, 816, 6);
	}


	public static string CachedString101()
	{
		return StringCache[101] ?? DecodeString(101, 822, 8);
	}


	public static string CachedString102()
	{
		return StringCache[102] ?? DecodeString(102, 830, 4);
	}


	public static string CachedString103()
	{
		return StringCache[103] ?? DecodeString(103, 834, 1);
	}


	/// <summary>
	/// Consecutive one-byte slices at 834 and 835 each get their own slot, so each is decoded and
	/// cached separately even if the two bytes are equal.
	/// </summary>
	public static string CachedString104()
	{
		return StringCache[104] ?? DecodeString(104, 835, 1);
	}


	public static string CachedString105()
	{
		return StringCache[105] ?? DecodeString(105, 836, 2);
	}


	public static string CachedString106()
	{
		return StringCache[106] ?? DecodeString(106, 838, 1);
	}


	public static string CachedString107()
	{
		return StringCache[107] ?? DecodeString(107, 839, 9);
	}


	public static string CachedString108()
	{
		return StringCache[108] ?? DecodeString(108, 848, 10);
	}


	public static string CachedString109()
	{
		return StringCache[109] ?? DecodeString(109, 858, 9);
	}


	public static string CachedString110()
	{
		return StringCache[110] ?? DecodeString(110, 867, 9);
	}


	public static string CachedString111()
	{
		return StringCache[111] ?? DecodeString(111, 876, 5);
	}


	public static string CachedString112()
	{
		return StringCache[112] ?? DecodeString(112, 881, 7);
	}


	public static string CachedString113()
	{
		return StringCache[113] ?? DecodeString(113, 888, 8);
	}


	public static string CachedString114()
	{
		return StringCache[114] ?? DecodeString(114, 896, 8);
	}


	public static string CachedString115()
	{
		return StringCache[115] ?? DecodeString(115, 904, 6);
	}


	public static string CachedString116()
	{
		return StringCache[116] ?? DecodeString(116, 910, 8);
	}


	public static string CachedString117()
	{
		// 36 bytes from 918; CachedString118 begins at 918+36=954.
		return StringCache[117] ?? DecodeString(117, 918, 36);
	}


	public static string CachedString118()
	{
		return StringCache[118] ?? DecodeString(118, 954, 13);
	}


	public static string CachedString119()
	{
		return StringCache[119] ?? DecodeString(119, 967, 13);
	}


	public static string CachedString120()
	{
		return StringCache[120] ?? DecodeString(120, 980, 7);
	}


	public static string CachedString121()
	{
		return StringCache[121] ?? DecodeString(121, 987, 1);
	}


	public static string CachedString122()
	{
		return StringCache[122] ?? DecodeString(122, 988, 1);
	}


	public static string CachedString123()
	{
		// Last accessor and last cache slot. Its single byte sits at 989, so the slices use
		// positions 0 through 989, and the array must be at least 990 bytes long for this call to
		// succeed.
		return StringCache[123] ?? DecodeString(123, 989, 1);
	}
}
}
