namespace OBNELIN.SPICE3.Driver.LinuxNative {
	/// <summary>
	/// The kernel's struct rtc_time (linux/rtc.h): nine ints, as RTC_SET_TIME and RTC_RD_TIME pass it.
	/// </summary>
	internal struct rtc_time {
		public int tm_sec;
		public int tm_min;
		public int tm_hour;
		public int tm_mday;
		public int tm_mon;
		public int tm_year;
		public int tm_wday;
		public int tm_yday;
		public int tm_isdst;
	}
}
