/*
 * Wraps libc open, close, ioctl, prctl and clock_settime. Each wrapper except Close turns a
 * negative return into an ApplicationException that carries the call name, the return code and the
 * errno read through GetLastWin32Error. A descriptor from Open is meant for Ioctl and is released
 * with Close.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Mono.Unix.Native;

namespace OBNELIN.SPICE3.Driver.LinuxNative {
	internal class Syscall {
		const string errorMessage =
			"Native Linux \"{0}\" call did not succeed. Return code was {1}. Error {2}";

		internal const int CLOCK_REALTIME = 0;

		[DllImport("libc", SetLastError = true)]
		static extern int open(
			[MarshalAs( UnmanagedType.LPStr )] string path,
			OpenFlags flag
		);

		[DllImport("libc", SetLastError = true)]
		static extern int close( int handle );


		[DllImport("libc", SetLastError = true)]
		static extern int ioctl( int fd, RequestCode request, ref rtc_time data );


		internal static int Open( string name, OpenFlags flag ) {
			var r = Syscall.open( name, flag );
			if ( r < 0 )
				throw new ApplicationException( string.Format( errorMessage, nameof( open ), r, Marshal.GetLastWin32Error() ) );
			return r;
		}

		/// <summary>
		/// The result of close is discarded, so a failed close raises nothing.
		/// </summary>
		internal static void Close( int handle) => Syscall.close( handle );

		internal static void Ioctl( int fd, RequestCode request, ref rtc_time data ) {
			var r = Syscall.ioctl( fd, request, ref data );
			if ( r < 0 )
				throw new ApplicationException( string.Format( errorMessage, nameof( ioctl ), r, Marshal.GetLastWin32Error() ) );
		}


		[DllImport("libc", SetLastError = true)]
		static extern int prctl( int option, byte[] arg2, nint arg3, nint arg4, nint arg5 );

		internal static void SetProcessName(string name, string? extension = null) {
			// Keeps the text after the last dot and appends the optional extension and a
			// terminator. For example, "A.B.Server" with "x" becomes "Server.x\0". A name with no
			// dot is kept whole, because LastIndexOf returns -1.
			name = name[(name.LastIndexOf( '.' ) + 1)..] + ( extension != null ? "." + extension + '\0' : "\0" );

			// Option 15 is PR_SET_NAME. One more terminator is appended here, so the bytes end in
			// two zeros.
			var r = Syscall.prctl( 15, Encoding.ASCII.GetBytes( name + '\0' ), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero );
			if ( r < 0 )
				throw new ApplicationException( string.Format( errorMessage, nameof( prctl ), r, Marshal.GetLastWin32Error() ) );
		}
		private struct Timespec
		{
			public long tv_sec;
			public long tv_nsec;
		}

		[DllImport("libc", SetLastError = true)]
		static extern int clock_settime( int clockId, in Timespec t );


		internal static void ClockSettime( int clockId, DateTime time) {
			// The subtraction ignores DateTime.Kind. Ticks are 100 ns, so 1.5 s after the epoch is
			// 15,000,000 ticks, which gives tv_sec 1 and tv_nsec 5,000,000 × 100 = 500,000,000.
			var d = time - new DateTime( 1970, 1, 1 );
			var ts = new Timespec() {
				tv_sec = d.Ticks / 10_000_000,
				tv_nsec =  ( d.Ticks % 10_000_000 ) * 100,
			};
			
			var r = Syscall.clock_settime( clockId, ts );
			if ( r < 0 )
				throw new ApplicationException( string.Format( errorMessage, nameof( clock_settime ), r, Marshal.GetLastWin32Error() ) );
			
		}

	}
}
