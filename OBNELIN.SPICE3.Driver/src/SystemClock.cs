/*
 * Writes a DateTime to the hardware RTC and the kernel realtime clock, reports the current time,
 * and holds the time format used for marking. SetMarkTimeFormat turns a pattern with $ and %
 * tokens into an equivalent .NET custom date format string. The static constructor installs the
 * default pattern before any member is used, and both format properties are replaced together only
 * after a pattern translates without error.
 */
namespace OBNELIN.SPICE3.Driver
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Text;

    using Mono.Unix.Native;
    using NLog;

    /// <summary>
    /// This class sets the time using the internal RTC of the device and gets the time.
    /// It also holds the time format used for marking.
    /// </summary>
    public class SystemClock
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();
        private const string _defaultFormatString = "$Y-$m-$DT$H:$M:$S";
        /// <summary>
        /// Base year of the kernel rtc_time structure; tm_year counts from it.
        /// </summary>
        private const int minYear = 1900;
        private const string deviceName = "/dev/rtc0";

        static SystemClock()
        {
            FormatString = _defaultFormatString;
            SetMarkTimeFormat(_defaultFormatString);
        }

        public static string FormatStringDotNet { get; private set; }

        public static string FormatString { get; private set; }

        public static char[] TimeFormat { get; private set; }

        [SuppressMessage("CA1031", "CA1031", Justification = "Log exception. Access to the Clock might not be available for ordinary users.")]
        public static void SetSystemTime(DateTime newTime)
        {
            try
            {
                LinuxNative.rtc_time rtc_tm = default;
                rtc_tm.tm_mday = newTime.Day; // day of the month: 1..31
                rtc_tm.tm_mon = newTime.Month - 1; // month of year: 0..11
                rtc_tm.tm_year = newTime.Year - minYear; // year since minYear

                rtc_tm.tm_hour = newTime.Hour; // hours: 0..23
                rtc_tm.tm_min = newTime.Minute; // minutes: 0..59
                rtc_tm.tm_sec = newTime.Second; // seconds: 0..59
                // Years before 1900 are rejected before the device is opened, and this exception
                // is caught below like any other RTC failure.
                if (rtc_tm.tm_year < 0)
                {
                    throw new ArgumentException($"RTC does not allow years below {minYear} but year was {newTime.Year}.");
                }

                int rtc = LinuxNative.Syscall.Open(Utils.HardwarePath(deviceName), OpenFlags.O_RDONLY);
                LinuxNative.Syscall.Ioctl(
                    rtc,
                    LinuxNative.RequestCode.RTC_SET_TIME,
                    ref rtc_tm);
                LinuxNative.Syscall.Close(rtc);
            }
            catch (Exception ex)
            {
                _log.Warn(ex);
            }

            // Runs even when the RTC update failed, because that failure is only logged, so the
            // kernel clock follows newTime regardless.
            LinuxNative.Syscall.ClockSettime(LinuxNative.Syscall.CLOCK_REALTIME, newTime);
        }

        public static DateTime GetUniversalTime()
        {
            return DateTime.UtcNow;
        }

        public static DateTime GetSystemTime()
        {
            // Local time, whereas GetUniversalTime returns UTC.
            return DateTime.Now;
        }

        /// <summary>
        /// Walks the pattern once. $X emits a zero-padded field, with the year as two digits, and
        /// %X an unpadded one, with the year as four digits. $$ and %% emit escaped literals, and
        /// every other character is backslash-escaped so that .NET prints it as is. Example: the
        /// default pattern becomes yy\-MM\-dd\THH\:mm\:ss.
        /// </summary>
        public static void SetMarkTimeFormat(string format)
        {
            StringBuilder sb = new();
            for (int i = 0; i < format.Length;)
            {
                var ch = format[i++];

                if (ch == '$')
                {
                    // Reads the token character; a $ at the very end of the pattern reads past the
                    // end and throws IndexOutOfRangeException.
                    ch = format[i++];
                    switch (ch)
                    {
                        case 'Y':
                            sb.Append("yy");
                            break;
                        case 'm':
                            sb.Append("MM");
                            break;
                        case 'D':
                            sb.Append("dd");
                            break;
                        case 'H':
                            sb.Append("HH");
                            break;
                        case 'M':
                            sb.Append("mm");
                            break;
                        case 'S':
                            sb.Append("ss");
                            break;
                        case '$':
                            sb.Append("\\$");
                            break;
                        default:
                            // Throws before any property is assigned, so a bad pattern leaves the
                            // previous format in effect.
                            throw new FormatException($"Illegal Time format. Char '{ch}' after '$' is not allowed.");
                    }

                    continue;
                }

                if (ch == '%')
                {
                    ch = format[i++];
                    switch (ch)
                    {
                        case 'Y':
                            sb.Append("yyyy");
                            break;
                        case 'm':
                            // A pattern that is only %m, %D and so on yields a one-character
                            // string, which .NET treats as a standard format rather than a custom
                            // one.
                            sb.Append('M');
                            break;
                        case 'D':
                            sb.Append('d');
                            break;
                        case 'H':
                            sb.Append('H');
                            break;
                        case 'M':
                            sb.Append('m');
                            break;
                        case 'S':
                            sb.Append('s');
                            break;
                        case '%':
                            sb.Append("\\%");
                            break;
                        default:
                            throw new FormatException($"Illegal Time format. Char '{ch}' after '%' is not allowed.");
                    }

                    continue;
                }

                // The backslash makes .NET print the character literally instead of reading it as
                // a format specifier.
                sb.Append('\\').Append(ch);
            }

            // FormatString keeps the original $/% pattern, while FormatStringDotNet holds its
            // translation.
            FormatString = format;
            SystemClock.FormatStringDotNet = sb.ToString();
        }

        public static void ResetToDefaults()
        {
            // FormatString is reset as well, since SetMarkTimeFormat assigns both properties.
            SystemClock.SetMarkTimeFormat(_defaultFormatString);
        }
    }
}
