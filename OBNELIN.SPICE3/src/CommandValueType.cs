/*
 * Byte-sized value type codes, with several aliases sharing a number.
 */
using System;

namespace OBNELIN.SPICE3
{
	public enum CommandValueType : byte
	{
		Invalid = 0,
		Bool = 1,
		Byte = 36,
		Int16 = 33,
		UInt16 = 37,
		Int32 = 34,
		UInt32 = 38,
		Int64 = 35,
		UInt64 = 39,
		Double = 43,
		Point2D = 107,
		Point3D = 171,
		Point4D = 235,
		Point2DInt = 98,
		Point3DInt = 162,
		Point4DInt = 226,
		/// <summary>
		/// Each array code is its element code plus 16. Points add 64, 128 or 192 to Double or
		/// Int32.
		/// </summary>
		ByteArr = 52,
		UInt16Arr = 53,
		DoubleArr = 59,
		Point2DArr = 123,
		Point3DArr = 187,
		Point4DArr = 251,
		Point2DIntArr = 114,
		Point3DIntArr = 178,
		Point4DIntArr = 242,
		// Names the host plug-in (067) compares values with; CommandList and MailBox are its own.
		Empty = Invalid, ByteArray = ByteArr, UInt16Array = UInt16Arr, DoubleArray = DoubleArr,
		Point2DArray = Point2DArr, Point3DArray = Point3DArr, Point2DIntArray = Point2DIntArr, Point3DIntArray = Point3DIntArr,
		CommandList = 60, MailBox = 61
	}
}
