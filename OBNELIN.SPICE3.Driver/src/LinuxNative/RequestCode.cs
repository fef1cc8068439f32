/*
 * Linux RTC ioctl request numbers. RTC_RD_TIME needs unchecked because its value exceeds
 * int.MaxValue.
 */
namespace OBNELIN.SPICE3.Driver.LinuxNative {
	internal enum RequestCode {
		RTC_SET_TIME = 0x4024700A,
		RTC_RD_TIME = unchecked( (int) 0x80247009 ),
	};
}
