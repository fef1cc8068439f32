using System;
using OBNELIN.SPICE3.Driver;
using System.IO;
using System.Text.RegularExpressions;

namespace OBNELIN.SPICE3.TraceBuffer
{
	/// <summary>
	/// Provides a way to control and read trace buffer control
	/// registers from the sysfile interface.
	/// </summary>
	public sealed class TraceBufferSysOperations : SysOperations, IDisposable
	{
		/// <summary>
		/// Timer overflow event bit of the control register 3.
		/// </summary>
		public const uint TimerOverflow = 0x80000000u;

		#region Private Fields
		/// <summary>
		/// These stay null until Init runs, so any register access before Init throws.
		/// </summary>
		SysFile _sysTraceBufferControl0 = null;
		SysFile _sysTraceBufferControl1 = null;
		SysFile _sysTraceBufferControl2 = null;
		SysFile _sysTraceBufferControl3 = null;
        SysFile _sysTraceBufferStatus = null;
		SysFile _sysTraceBufferClear = null;
		SysFile _sysTraceBufferTrigger = null;
        #endregion

        /// <summary>
        /// Singleton instance of the sysoperations class.
        /// </summary>
        public static TraceBufferSysOperations Instance { get; } = new TraceBufferSysOperations();

        /// <summary>
        /// Initializes this object.
        /// </summary>
        /// <param name="sysFilePath"></param>
        public override void Init(string sysFilePath)
		{
			_sysTraceBufferControl0 = new SysFile(sysFilePath, "tracebuffer_control0", FileAccess.ReadWrite, 2048);// Write/Read(Check)
			_sysTraceBufferControl1 = new SysFile(sysFilePath, "tracebuffer_control1", FileAccess.ReadWrite, 2048);// Write/Read(Check)
			_sysTraceBufferControl2 = new SysFile(sysFilePath, "tracebuffer_control2", FileAccess.ReadWrite, 2048);// Write/Read(Check)
			_sysTraceBufferControl3 = new SysFile(sysFilePath, "tracebuffer_control3", FileAccess.ReadWrite, 2048);// Write/Read(Check)
			_sysTraceBufferStatus = new SysFile(sysFilePath, "tracebuffer_status", FileAccess.ReadWrite, 2048);// Write
			_sysTraceBufferClear = new SysFile(sysFilePath, "tracebuffer_clear", FileAccess.Write, 2048);// Write
			_sysTraceBufferTrigger = new SysFile(sysFilePath, "tracebuffer_trigger", FileAccess.Write, 2048);// Write
		}

		/// <summary>
		/// Sets the Trace Buffer to its default configuration.
		/// </summary>
		public override void ResetToDefaults()
		{
			// Clear all config.
			SetTraceBufferControl(new uint[4]);
			// Clear the contents of the Trace Buffer.
			ClearTraceBuffer();
		}

		/// <summary>
		/// Gets the content of one of the Trace Buffer control registers.
		/// </summary>
		/// <param name="controlReg">A value indicating which control register to get.</param>
		/// <returns></returns>
		public uint GetTraceBufferControl(TraceBufferRegs controlReg)
		{
			switch (controlReg)
			{
				case TraceBufferRegs.Control0:
					return _sysTraceBufferControl0.ReadHex32(0);
				case TraceBufferRegs.Control1:
					return _sysTraceBufferControl1.ReadHex32(0);
				case TraceBufferRegs.Control2:
					return _sysTraceBufferControl2.ReadHex32(0);
				case TraceBufferRegs.Control3:
					return _sysTraceBufferControl3.ReadHex32(0);
				// Status also lands here, because it is not a control register.
				default:
					throw new NotImplementedException("This TraceBuffer control register is not supported.");
			}
		}

		/// <summary>
		/// Gets the content of all Trace Buffer control registers.
		/// </summary>
		/// <returns></returns>
		public uint[] GetTraceBufferControl()
		{
			// The indexing assumes Control0 to Control3 have the enum values 0 to 3.
			uint[] ret = new uint[4];
			for (TraceBufferRegs i=TraceBufferRegs.Control0;i<=TraceBufferRegs.Control3;++i)
				ret[(int)i] = GetTraceBufferControl(i);
			return ret;
		}

		/// <summary>
		/// Sets one of the Trace Buffer control registers.
		/// </summary>
		/// <param name="controlReg">A value indicating which control register to set.</param>
		/// <param name="val">The value to write to the control register.</param>
		public void SetTraceBufferControl(TraceBufferRegs controlReg, UInt32 val)
		{
            // The register is written as 32 space-separated binary digits with bit 0 first. For
            // example, 5 gives "1 0 1" followed by 29 more "0" digits, 63 characters in all.
            var s = Convert.ToString(val, 2).PadLeft(32, '0'); // converting to base 2 string
            // This puts a space after every character except the last, so the 32 digits get 31
            // separators.
            s = Regex.Replace(s, "(?<=.)(?!$)", " "); // adding spaces between the digits
            char[] charArray = s.ToCharArray();
            // Reversing moves bit 0 to the front of the string.
            Array.Reverse(charArray);
            s = new string(charArray);

            switch (controlReg)
			{
				case TraceBufferRegs.Control0:
					_sysTraceBufferControl0.Write(s, false);
					break;
				case TraceBufferRegs.Control1:
					_sysTraceBufferControl1.Write(s, false);
					break;
				case TraceBufferRegs.Control2:
					_sysTraceBufferControl2.Write(s, false);
					break;
				case TraceBufferRegs.Control3:
					_sysTraceBufferControl3.Write(s, false);
					break;
				default:
					throw new NotImplementedException("This TraceBuffer control register is not supported.");
			}
		}

		/// <summary>
		/// Sets all Trace Buffer control registers.
		/// </summary>
		/// <param name="vals">An array containing the values to write to the control registers.</param>
		public void SetTraceBufferControl(UInt32[] vals)
		{
			// Exactly one value is needed per control register, Control0 to Control3.
			if (vals.Length != 4)
				throw new ArgumentException("Wrong number of arguments!");
			// All four registers are written while tracing is disabled. Afterwards tracing is
			// always enabled, even if it was disabled before the call.
			DisableTraceBuffer();
			for (TraceBufferRegs i=TraceBufferRegs.Control0;i<=TraceBufferRegs.Control3;++i)
				SetTraceBufferControl(i, vals[(int)i]);
			EnableTraceBuffer();
		}

		/// <summary>
		/// Enables the trace buffer if it is disabled.
		/// </summary>
		public void EnableTraceBuffer()
		{
			UInt32 val = 0;
			// Enable bit set to '1'
			val |= 0x01;
			_sysTraceBufferStatus.Write(val);
		}
		/// <summary>
		/// Disables the trace buffer if it is enabled.
		/// </summary>
		public void DisableTraceBuffer()
		{
			UInt32 val = 0;
			// Enable bit set to '0'
			val |= 0x00;
			_sysTraceBufferStatus.Write(val.ToString(), false);
		}
		/// <summary>
		/// Clears the content of the Trace Buffer.
		/// </summary>
		public void ClearTraceBuffer()
		{
			// Writing "1" to the clear file starts the clear; no value is read back.
			_sysTraceBufferClear.Write("1", false);
		}

		/// <summary>
		/// Triggers the trace buffer.
		/// </summary>
		public void TriggerTraceBuffer()
		{
			// Writing "1" fires a single trigger.
			_sysTraceBufferTrigger.Write("1", false);
		}

        /// <summary>
        /// IDisposable implementation.
        /// </summary>
        public void Dispose()
        {
            // Nothing to do here
        }
    }

    /// <summary>
    /// Available Trace Buffer control registers.
    /// </summary>
    public enum TraceBufferRegs
	{
		// Trace buffer control registers are seem as read-write value,
		// so setting is "Write" and reading is "ReadXXX"
		Control0,
		/// <summary>
		/// The enum order is relied on for array indexing and loop bounds. Status is 4, so the
		/// register switches reject it.
		/// </summary>
		Control1,
		Control2,
		Control3,
		Status
	}
}
