using System;
using System.IO;
using System.Text;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.Driver
{
	/// <summary>
	/// Provides access to the sys-files related to MOTF
	/// on the hardware level.
	/// </summary>
	public sealed class MotfSysOperations : SysOperations, IDisposable
	{
		/// <summary>
		/// Encoder simulation flag sys-file.
		/// </summary>
		private SysFile _sysSimulateEncoder;
		/// <summary>
		/// Encoder simulation speed sys-file.
		/// </summary>
		private SysFile _sysSimulatedEncoderSpeed;
		/// <summary>
		/// Invert direction flag sys-file.
		/// </summary>
		private SysFile _sysInvertDirection;
		/// <summary>
		/// Enable index flag sys-file.
		/// </summary>
		private SysFile _sysEnableIndex;
		/// <summary>
		/// Scale factor sys-file.
		/// </summary>
		private SysFile _sysEncoderScale;
		/// <summary>
		/// Reset function.
		/// </summary>
		private SysFile _sysResetMotf;
		/// <summary>
		/// Set source input.
		/// </summary>
		private SysFile _sysMotfSource;
		/// <summary>
		/// Set mode.
		/// </summary>
		private SysFile _sysMotfMode;
		/// <summary>
		/// Part distance.
		/// </summary>
		private SysFile _sysMotfDistance;
		private SysFile _sysMotfTransform;
		private SysFile _sysInvFactor1xSpeed;
		private SysFile _sysMotfOffset;
		/// <summary>
		/// Status.
		/// </summary>
		private SysFile _sysMotfStatus;
		/// <summary>
		/// Debounce part sensor.
		/// </summary>
		private SysFile _sysDebouncePartSensor;
		/// <summary>
		/// Suppress part sensor.
		/// </summary>
		private SysFile _sysSuppressPartSensor;
		/// <summary>
		/// Response time part sensor.
		/// </summary>
		private SysFile _sysPartSensorResponseTime;

		/// <summary>
		/// Returns a singleton instance.
		/// </summary>
		public static MotfSysOperations Instance { get; } = new MotfSysOperations();

		/// <summary>
		/// Number of quadrature decoders.
		/// </summary>
		public const int NumberOfEncoders = 2;

		/// <summary>
		/// Number of register modules available for MOTF.
		/// </summary>
		public const int NumberOfModules = 8;

		private const int NumberOfEncoderPhaseBits = 28;
		private const int NumberOfEncoderSpeedBits = 25;
		private const double EncoderScaleFactor = 2048;
		/// <summary>
		/// Layout of the status word: bits 0-5 hold the part count, bits 8-10 the sensor state,
		/// bits 16-19 encoder 0 (A, B, index, error) and bits 20-23 encoder 1.
		/// </summary>
		private const uint MOTF_STATUS_PARTS_MASK = (1 << 6) - 1;
		private const uint MOTF_STATUS_PARTS_SHIFT = 0;
		private const uint MOTF_STATUS_PART_SENSOR = 1 << (8 + 0);
		private const uint MOTF_STATUS_SUPPRESSING = 1 << (8 + 1);
		private const uint MOTF_STATUS_ACTIVE = 1 << (8 + 2);
		private const uint MOTF_STATUS_A0 = 1 << (8 + 8 + 0);
		private const uint MOTF_STATUS_B0 = 1 << (8 + 8 + 1);
		private const uint MOTF_STATUS_I0 = 1 << (8 + 8 + 2);
		private const uint MOTF_STATUS_ERROR0 = 1 << (8 + 8 + 3);
		private const uint MOTF_STATUS_A1 = 1 << (8 + 8 + 4);
		private const uint MOTF_STATUS_B1 = 1 << (8 + 8 + 5);
		private const uint MOTF_STATUS_I1 = 1 << (8 + 8 + 6);
		private const uint MOTF_STATUS_ERROR1 = 1 << (8 + 8 + 7);

		/// <summary>
		/// The constructor is private; the only instance is Instance, and Init must run before any
		/// other member is used.
		/// </summary>
		private MotfSysOperations()
		{
		}

		/// <summary>
		/// Initializes all sys-files.
		/// </summary>
		/// <param name="sysFilePath"></param>
		public override void Init(string sysFilePath)
		{
			_sysSimulateEncoder = new SysFile(sysFilePath, "simulate_encoder", FileAccess.ReadWrite, 2048);
			_sysSimulatedEncoderSpeed = new SysFile(sysFilePath, "encoder_sim_speed", FileAccess.ReadWrite, 2048);
			_sysInvertDirection = new SysFile(sysFilePath, "invert_encoder_direction", FileAccess.ReadWrite, 2048);
			_sysEnableIndex = new SysFile(sysFilePath, "enable_encoder_index", FileAccess.ReadWrite, 2048);
			_sysEncoderScale = new SysFile(sysFilePath, "encoder_scale", FileAccess.ReadWrite, 2048);
			_sysResetMotf = new SysFile(sysFilePath, "reset_motf", FileAccess.Write, 2048);
			_sysMotfSource = new SysFile(sysFilePath, "motf_source", FileAccess.ReadWrite, 2048);
			_sysMotfMode = new SysFile(sysFilePath, "motf_mode", FileAccess.ReadWrite, 2048);
			_sysMotfDistance = new SysFile(sysFilePath, "motf_distance", FileAccess.ReadWrite, 2048);
			_sysMotfTransform = new SysFile(sysFilePath, "motf_xform", FileAccess.ReadWrite, 2048);
			_sysInvFactor1xSpeed = new SysFile(sysFilePath, "motf_invfactor1x_speed", FileAccess.ReadWrite, 2048);
			_sysMotfOffset = new SysFile(sysFilePath, "motf_offset", FileAccess.Read, 2048);
			_sysMotfStatus = new SysFile(sysFilePath, "motf_status", FileAccess.Read, 2048);
			_sysDebouncePartSensor = new SysFile(sysFilePath, "debounce_part_sensor", FileAccess.ReadWrite, 2048);
			_sysSuppressPartSensor = new SysFile(sysFilePath, "suppress_part_sensor", FileAccess.ReadWrite, 2048);
			_sysPartSensorResponseTime = new SysFile(sysFilePath, "part_sensor_response_time", FileAccess.ReadWrite, 2048);
		}

		/// <summary>
		/// Enables encoder simulation with a simulation speed of zero, resets the
		/// encoders and MOTF sources, disables factor 1 and resets the MOTF.
		/// </summary>
		public override void ResetToDefaults()
		{
			// Simulation is enabled at zero speed before each encoder is reset, so neither encoder
			// moves while it is being reset.
			for (int i = 0; i < NumberOfEncoders; ++i)
			{
				SimulateEncoder(i, true);
				SetSimulationSpeed(i, 0, 0);
				QuadratureDecoderSysOperations.Instance.ResetEncoder(i);
			}
			SetMotfSource(MotfWSource.None, MotfWSource.None, MotfMSource.QuadratureDecoder0);
			// The encoders are reset a second time after the sources change, so that counts picked
			// up during the switch are cleared before the MOTF itself is reset.
			for (int i = 0; i < NumberOfEncoders; ++i)
				QuadratureDecoderSysOperations.Instance.ResetEncoder(i);
			// NaN disables factor 1; see SetFactor1xSpeed.
			SetFactor1xSpeed(double.NaN);
			ResetMotf();
		}

		/// <summary>
		/// Returns whether an encoder is relaying simulated position data.
		/// </summary>
		public bool IsEncoderSimulated(int encoderID)
		{
			CheckEncoderIndex(encoderID, "Error querying encoder's simulation flag");
			return _sysSimulateEncoder.ReadBool(encoderID);
		}

		/// <summary>
		/// Enables or disables simulated position data for an encoder.
		/// </summary>
		public void SimulateEncoder(int encoderID, bool enable)
		{
			CheckEncoderIndex(encoderID, "Error setting encoder's simulation flag");
			_sysSimulateEncoder.Write(encoderID, enable);
		}

		/// <summary>
		/// Gets the simulated encoder speed and acceleration for an encoder.
		/// </summary>
		public void GetSimulationSpeed(out double speed, out double acceleration, int encoderID)
		{
			CheckEncoderIndex(encoderID, "Error getting encoder's simulation speed");
			string[] items = _sysSimulatedEncoderSpeed.ReadItems(encoderID);
			int speedInt = Convert.ToInt32(items[0]);
			double multiplier = 1 << NumberOfEncoderPhaseBits;
			// Inverse of the 1 << 22 scaling used when writing: 1 << 28 divided by 64 equals 1 <<
			// 22, so a stored 4194304 reads back as a speed of 1.0.
			speed = speedInt * 64.0 / multiplier;
			double accelerationInt = Convert.ToInt32(items[1]);
			double shift = Convert.ToInt32(items[2]);
			// A zero or negative shift leaves acceleration at zero instead of dividing by it; the
			// raw value carries 16 fractional bits, undone on the next line.
			acceleration = (shift > 0) ? accelerationInt / shift : 0;
			acceleration *= 1.0 / (1 << 16);
		}

		/// <summary>
		/// Sets the simulated encoder speed and acceleration for an encoder.
		/// </summary>
		public void SetSimulationSpeed(int encoderID, double speed, double acceleration = 0)
		{
			CheckEncoderIndex(encoderID, "Error setting encoder's simulation speed");

			// Speed is written with 22 fractional bits and must fit a signed 25-bit range, so the
			// accepted speed lies roughly between -4.0 and just under 4.0.
			int speedInt = OBNELIN.SPICE3.Utils.FastMath.RoundToIntChecked(speed * (1 << 22),
					-(1 << 24), (1 << 24) - 1, "encoder simulation speed");

			int shift = 0;
			double accelerationInt = 0;
			// A zero acceleration is written as value 0 and shift 0, which the read side maps back
			// to zero.
			if (acceleration != 0)
			{
				shift = 1;
				accelerationInt = (1 << 16) * acceleration;
				// The acceleration is doubled until its magnitude reaches 1000 so that rounding
				// keeps enough precision, and each doubling also doubles the shift divisor. For
				// example, 0.001 gives 65.5 and is doubled 4 times to 1048.6, with shift 16.
				while (Math.Abs(accelerationInt) < 1000)
				{
					accelerationInt *= 2;
					shift <<= 1;
					// This limit stops the loop for very small values; a shift above 1 << 20 means
					// the acceleration cannot be represented.
					if (shift > (1 << 20))
					{
						var es = string.Format("Cannot convert the acceleration value of {1} for encoder {0}: it is too small",
								encoderID, acceleration);
						throw new ArgumentOutOfRangeException("acceleration", es);
					}
				}
			}
			_sysSimulatedEncoderSpeed.Write("{0} {1} {2} {3}", encoderID, speedInt, (int)Math.Round(accelerationInt), shift);
		}

		/// <summary>
		/// Returns whether position data from an encoder is inverted before
		/// feeding it into the MOTF.
		/// </summary>
		public bool IsDirectionInverted(int encoderID)
		{
			CheckEncoderIndex(encoderID, "Error querying encoder's direction flag");
			return _sysInvertDirection.ReadBool(encoderID);
		}

		/// <summary>
		/// Inverts or uninverts the sign of position data from an encoder so
		/// that its position data go into the MOTF with the inverted sign.
		/// </summary>
		public void InvertDirection(int encoderID, bool invert)
		{
			CheckEncoderIndex(encoderID, "Error setting encoder's direction flag");
			_sysInvertDirection.Write(encoderID, invert);
		}

		/// <summary>
		/// Returns whether the index signal of an encoder is enabled or not.
		/// </summary>
		public bool IsIndexEnabled(int encoderID)
		{
			CheckEncoderIndex(encoderID, "Error querying encoder's index enable flag");
			return _sysEnableIndex.ReadBool(encoderID);
		}

		/// <summary>
		/// Enables or disables the index signal from an encoder.
		/// </summary>
		public void EnableIndex(int encoderID, bool enable)
		{
			CheckEncoderIndex(encoderID, "Error setting encoder's index enable flag");
			_sysEnableIndex.Write(encoderID, enable);
		}

		/// <summary>
		/// Gets an encoder's scale factor as the number of bits per
		/// micrometers of moving distance
		/// </summary>
		public double GetEncoderScale(int moduleID)
		{
			CheckModuleIndex(moduleID, "Error querying module's scale factor");
			// Reverses SetEncoderScale: the stored integer has 11 fractional bits (2048) and is
			// taken per X bit, so it is divided by BitsPerMicron.X.
			return _sysEncoderScale.ReadDecimal(moduleID) * (1.0 / EncoderScaleFactor) / Controller.Instance.BitsPerMicron.X;
		}

		/// <summary>
		/// Sets an encoder's scale factor in bits per micrometers of moving distance.
		/// </summary>
		public void SetEncoderScale(int moduleID, double scale)
		{
			CheckModuleIndex(moduleID, "Error setting module's scale factor");
			scale *= Controller.Instance.BitsPerMicron.X;
			// The scale must be non-negative and fit 25 bits after scaling by 2048.
			_sysEncoderScale.Write(moduleID, OBNELIN.SPICE3.Utils.FastMath.RoundToIntChecked(scale * EncoderScaleFactor, 0, (1 << 25) - 1, "encoder scale"));
		}


		/// <summary>
		/// Resets all MOTF modules.
		/// </summary>
		public void ResetMotf()
		{
			_sysResetMotf.Write(1);
		}

		/// <summary>
		/// Sets the sources for the inputs W0, W1 and M.
		/// </summary>
		public void SetMotfSource(
				MotfWSource sourceW0,
				MotfWSource sourceW1,
				MotfMSource sourceM)
		{
			_sysMotfSource.Write(
					"{0} {1} {2}",
					(byte)sourceW0,
					(byte)sourceW1,
					(byte)sourceM);
		}

		/// <summary>
		/// Sets the operating mode.
		/// </summary>
		/// <param name="mode"></param>
		public void SetMotfMode(MotfOperatingMode mode)
		{
			_sysMotfMode.Write("{0}", (int)mode);
		}

		/// <summary>
		/// Sets the distance between part sensor and laser position.
		/// </summary>
		public void SetPartDistance(double partDistance)
		{
			try
			{
				var nativePos = Controller.Instance.ConvertToNativePosition(new Point3D() { X = partDistance });
				_sysMotfDistance.Write(nativePos.X);
			}
			catch (Exception ex)
			{
				throw new ApplicationException(string.Format("Error setting part sensor's distance to {0}.", partDistance), ex);
			}
		}

		/// <summary>
		/// Sets heading directions M0-M2 and N0-N2 and an offset.
		/// </summary>
		public void SetMotfTransform(Point3D headingM, Point3D headingN, Point3D offset)
		{
			Point3DInt offsetInt;
			try
			{
				offsetInt = Controller.Instance.ConvertToNativePosition(offset);
			}
			catch (Exception ex)
			{
				throw new ApplicationException(string.Format("Error setting MOTF offset to {0}. The offsets moves the spot position outside of the field.", offset), ex);
			}
			try
			{
				// The headings use the same signed 22-fractional-bit format as the simulation
				// speed, and the offset is given in native position units.
				_sysMotfTransform.Write(
						"{0} {1} {2} {3} {4} {5} {6} {7} {8}",
						OBNELIN.SPICE3.Utils.FastMath.RoundToIntChecked(headingM.X * (1 << 22), -(1 << 24), (1 << 24) - 1, "MOTF transform X0"),
						OBNELIN.SPICE3.Utils.FastMath.RoundToIntChecked(headingM.Y * (1 << 22), -(1 << 24), (1 << 24) - 1, "MOTF transform Y0"),
						OBNELIN.SPICE3.Utils.FastMath.RoundToIntChecked(headingM.Z * (1 << 22), -(1 << 24), (1 << 24) - 1, "MOTF transform Z0"),
						OBNELIN.SPICE3.Utils.FastMath.RoundToIntChecked(headingN.X * (1 << 22), -(1 << 24), (1 << 24) - 1, "MOTF transform X1"),
						OBNELIN.SPICE3.Utils.FastMath.RoundToIntChecked(headingN.Y * (1 << 22), -(1 << 24), (1 << 24) - 1, "MOTF transform Y1"),
						OBNELIN.SPICE3.Utils.FastMath.RoundToIntChecked(headingN.Z * (1 << 22), -(1 << 24), (1 << 24) - 1, "MOTF transform Z1"),
						offsetInt.X, offsetInt.Y, offsetInt.Z);
			}
			catch (Exception ex)
			{
				throw new ApplicationException(string.Format("Error setting MOTF 'MainDirection' to {0} and 'CompensationDirection' to {1}. For at least one of the values converting into bits failed.", headingM, headingN), ex);
			}
		}

		/// <summary>
		/// Applies a MOTF configuration: sources, part distance and transform.
		/// </summary>
		internal void SetMotfConfig(MotfInternalConfig config)
		{
			SetMotfSource(config.W0, config.W1, config.M);
			SetPartDistance(config.PartDistance);
			SetMotfTransform(config.ScaleM, config.ScaleN, config.Offset);
		}

		/// <summary>
		/// Returns the speed that is mapped to factor 1.
		/// </summary>
		/// <returns></returns>
		public double GetFactor1xSpeed()
		{
			int speedInt = _sysInvFactor1xSpeed.ReadDecimal();
			// Inverse of SetFactor1xSpeed. A stored value of 0, which is what NaN writes, makes
			// this division produce infinity rather than throw.
			return (double)(1 << 22) / speedInt / Controller.Instance.BitsPerMicron.X * 0.1;
		}

		/// <summary>
		/// (Internal use only) Sets the speed that is mapped to factor 1.
		/// If NaN is given, factor 1 is disabled.
		/// The value is stored as the inverse of the speed.
		/// </summary>
		public void SetFactor1xSpeed(double speed)
		{
			double speedInt = speed * 10 * Controller.Instance.BitsPerMicron.X;
			// NaN is written as 0, which marks factor 1 as disabled; otherwise the reciprocal of
			// the speed in tenths of a bit is stored.
			double speedInverse = double.IsNaN(speed) ? 0 : (1 / speedInt);
			// The inverse carries 22 fractional bits and must lie between 0 and 2^24 - 1, so
			// negative speeds are rejected.
			_sysInvFactor1xSpeed.Write(OBNELIN.SPICE3.Utils.FastMath.RoundToIntChecked(speedInverse * (1 << 22), 0, (1 << 24) - 1, "factor 1x speed"));
		}

		/// <summary>
		/// Returns whether the part sensor is set to be debounced, and the debounce time (in us).
		/// </summary>
		/// <param name="debounceTime"></param>
		/// <returns></returns>
		public bool IsPartSensorDebounced(out double debounceTime)
		{
			string[] items = _sysDebouncePartSensor.ReadItems(0);
			var fineNanosec = Convert.ToInt32(items[1]);
			// The stored time is in 1/64 units, so a value of 640 reads back as 10.
			debounceTime = fineNanosec * (1.0 / 64);
			return items[0] != "0";
		}

		/// <summary>
		/// Enables debouncing of the part sensor and sets a debounce time in us.
		/// </summary>
		public void EnableDebouncePartSensor(bool enable, double debounceTime)
		{
			// When debouncing is disabled, the time is written as 0 regardless of the argument.
			int fineNanosec = enable ? Controller.Instance.ConvertToNativeTime(debounceTime) : 0;
			_sysDebouncePartSensor.Write("{0} {1}", enable ? 1 : 0, fineNanosec);
		}

		/// <summary>
		/// Returns whether distance-based suppression is on.
		/// </summary>
		/// <param name="suppressionDistance"></param>
		/// <returns></returns>
		public bool IsSuppressionEnabled(out double suppressionDistance)
		{
			string[] items = _sysSuppressPartSensor.ReadItems(0);
			var fine = new Point3DInt { X = Convert.ToInt32(items[1]) };
			suppressionDistance = Controller.Instance.ConvertFromNativePosition(fine).X;
			return items[0] != "0";
		}

		/// <summary>
		/// Enables distance-based suppression after a pulse has been made of at
		/// least some distance.
		/// </summary>
		public void EnablePartSensorSuppression(bool enable, double suppressionDistance)
		{
			try
			{
				Point3DInt pt = Controller.Instance.ConvertToNativePosition(new Point3D() { X = suppressionDistance });
				// The distance is converted even when suppression is being disabled, so an
				// unconvertible distance throws in both cases.
				_sysSuppressPartSensor.Write("{0} {1}", enable ? 1 : 0, pt.X);
			}
			catch (Exception ex)
			{
				throw new ApplicationException($"Error {(enable ? "enabling" : "disabling")} suppression distance to {suppressionDistance}.", ex);
			}
		}

		/// <summary>
		/// Sets the response time of the part sensor.
		/// </summary>
		public void SetPartSensorResponseTime(double responseTime)
		{
			// The response time is offset by 15 and scaled by 0.1 before being split into an
			// integer part and a fraction.
			double nanoseconds = (responseTime + 15) * 0.1;
			// The comparisons are written negated so that NaN also fails the range check.
			if (!(nanoseconds >= 0) || !(nanoseconds <= (1 << 24) - 1))
				FastMath.ThrowOverflowError(nanoseconds, 0, (1 << 24) - 1, "part sensor response time");

			int coarse = (int)nanoseconds;
			double fine = nanoseconds - coarse;
			// The fraction is written with 22 fractional bits, for example 0.5 becomes 2097152.
			_sysPartSensorResponseTime.Write($"{coarse} {(int)(fine * (1 << 22))} ", false);

		}

		/// <summary>
		/// Reads status flags and returns them as a combined flag.
		/// </summary>
		public MotfStatus GetStatus()
		{
			MotfStatus result = MotfStatus.None;
			// Only the quadrature, index and part sensor bits are mapped; the other bits decoded
			// by the constants are not reported here.
			uint status = _sysMotfStatus.ReadHex32(0);
			if ((status & MOTF_STATUS_A0) != 0)
				result |= MotfStatus.QA0;
			if ((status & MOTF_STATUS_B0) != 0)
				result |= MotfStatus.QB0;
			if ((status & MOTF_STATUS_I0) != 0)
				result |= MotfStatus.Index0;
			if ((status & MOTF_STATUS_A1) != 0)
				result |= MotfStatus.QA1;
			if ((status & MOTF_STATUS_B1) != 0)
				result |= MotfStatus.QB1;
			if ((status & MOTF_STATUS_I1) != 0)
				result |= MotfStatus.Index1;
			if ((status & MOTF_STATUS_PART_SENSOR) != 0)
				result |= MotfStatus.PartSensor;
			return result;
		}

		/// <summary>
		/// Reads status flags and returns the number of parts being pipelined.
		/// </summary>
		public int GetPendingParts()
		{
			// The pipelined part count sits in the low 6 bits of the status word, so it ranges
			// from 0 to 63.
			return (int)(_sysMotfStatus.ReadHex32(0) & MOTF_STATUS_PARTS_MASK);
		}

		/// <summary>
		/// Reads the current MOTF offset and returns it converted from native coordinates.
		/// </summary>
		public Point3D ReadMotfOffset()
		{
			string[] items = _sysMotfOffset.ReadItems(0);
			Point3DInt pt = new Point3DInt();
			for (int i = 0; i < 3; ++i)
				pt[i] = Convert.ToInt32(items[i]);
			return Controller.Instance.ConvertFromNativePosition(pt);
		}

		/// <summary>
		/// Throws an exception if the given encoder index is out of range.
		/// </summary>
		public static void CheckEncoderIndex(int encoderID, string message)
		{
			if (0 <= encoderID && encoderID < NumberOfEncoders)
				return;
			StringBuilder es = new StringBuilder(message);
			es.AppendLine();
			es.AppendFormat("The encoder index must range between 0 and {0}",
					NumberOfEncoders - 1);
			throw new ArgumentOutOfRangeException("encoderID", encoderID, es.ToString());
		}

		/// <summary>
		/// Throws an exception if the given module index is out of range.
		/// </summary>
		public static void CheckModuleIndex(int moduleID, string message)
		{
			if (0 <= moduleID && moduleID < NumberOfModules)
				return;
			StringBuilder es = new StringBuilder(message);
			es.AppendLine();
			es.AppendFormat("The module ID must range between 0 and {0}",
					NumberOfModules - 1);
			throw new ArgumentOutOfRangeException("moduleID", moduleID, es.ToString());
		}

		public void Dispose()
		{
		}
	}
}
