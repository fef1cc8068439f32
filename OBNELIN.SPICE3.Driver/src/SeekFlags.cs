/*
 * Whence values 0, 1 and 2 as lseek uses them, stored as short.
 */
namespace OBNELIN.SPICE3.Driver {
	internal enum SeekFlags : short {
		SEEK_SET = 0x0,
		SEEK_CUR = 0x1,
		SEEK_END = 0x2,
	}
}
