using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GlmSharp;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.Correction;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.Marker.Corrections
{
	/// <summary>
	/// Provides support to analyze and convert between different correction file formats.
	/// </summary>
	/// <seealso cref="System.IDisposable" />
	public class CorrectionFileAnalyzer : IDisposable
	{
		/// <summary>
		/// Source correction file (fc3)
		/// </summary>
		private readonly CorrectionFile _corrFileFc3;
		/// <summary>
		/// Inverse correction information (fc3)
		/// </summary>
		private InverseCorrection _inverseCorrection;
		/// <summary>
		/// Correction list contained in table 0 (fc3)
		/// </summary>
		private List<ulong> _corrections0;
		/// <summary>
		/// Correction list contained in table 1 (fc3)
		/// </summary>
		private List<ulong> _corrections1;
		/// <summary>
		/// Source correction file path (fc3/gcd)
		/// </summary>
		private readonly string _path;
		/// <summary>
		/// True if source file is fc3, false if gcd
		/// </summary>
		private readonly bool _isFc3;
		/// <summary>
		/// Correction list (gcd)
		/// </summary>
		private byte[] _correctionsGcd;
		/// <summary>
		/// The field size
		/// </summary>
		private dvec3 _fieldSize;
		/// <summary>
		/// The offset
		/// </summary>
		private dvec3 _fieldOffset;

		/// <summary>
		/// The minimum correction value
		/// </summary>
		private const int _minCorrection = -0x080000;

		/// <summary>
		/// Correction list contained in table 0 is it's to be loaded
		/// </summary>
		private List<ulong> Corrections0
		{
			get
			{
				if (_corrections0 == null)
					_corrections0 = _corrFileFc3.Read(0).ToList();
				return _corrections0;
			}
		}

		/// <summary>
		/// Correction list contained in table 1 is it's to be loaded
		/// </summary>
		private List<ulong> Corrections1
		{
			get
			{
				if (_corrections1 == null)
					_corrections1 = _corrFileFc3.Read(1).ToList();
				return _corrections1;
			}
		}

		public CorrectionFileAnalyzer(string path)
		{
			_path = path;
			// Anything other than .fc3 is handled as raw gcd bytes here; GetCorrectionFileInfo
			// rejects other extensions first, and a .ct5, which it accepts, holds no gcd data.
			_isFc3 = Path.GetExtension(_path).ToLower() == ".fc3";
			if (Path.GetExtension(_path).ToLower() == ".ct5")
				throw new ArgumentException("Correction values can only be read from fc3 and gcd files: " + _path);

			// Reads the header first, so an unknown extension or missing gcd description throws
			// before any file is opened.
			GetCorrectionFileInfo(_path, out var fieldSize, out var offset);
			_fieldSize = fieldSize;
			_fieldOffset = offset;

			if (_isFc3)
				_corrFileFc3 = CorrectionFile.OpenRead(path);
			else
				_correctionsGcd = File.ReadAllBytes(_path);
		}

		public void Dispose()
		{
			// The cached tables are dropped so a disposed instance no longer holds their memory.
			_corrFileFc3?.Close();
			_corrections0 = null;
			_corrections1 = null;
			_correctionsGcd = null;
		}

		public static void GetCorrectionFileInfo(string path, out dvec3 fieldSize, out dvec3 offset)
		{
			CorrectionFileInfo info = GetCorrectionFileInfo(path, false);
			fieldSize = info.FieldSize;
			offset = info.Offset;
		}

		public static CorrectionFileInfo GetCorrectionFileInfo(string path) => GetCorrectionFileInfo(path, true);

		private static CorrectionFileInfo GetCorrectionFileInfo(string path, bool verifyAxes)
		{
			string extension = Path.GetExtension(path);
			// The comparison is case-sensitive, unlike the constructor; ".FC3" throws as an
			// unknown type here.
			if (extension == ".fc3")
			{
				var fc3 = new CorrectionFileLib();
				OpticalParameters op = fc3.GetOpticalParameters(path);
				ivec4 layers = new ivec4(op.XLayers.ToLayerCount(), op.YLayers.ToLayerCount(),
					op.ZLayers.ToLayerCount(), op.MLayers.ToLayerCount());

				// A Z table counts as a dimension only when the Z field size exceeds 1; any M
				// layers make it 4D.
				int dim = layers.z > 1 && op.FieldSize.Z > 1 ? 3 : 2;
				if (layers.w > 1) dim = 4;

				bool hasZAxis = op.UsedAxes.HasFlag(Axes.ZAxis);
				bool hasAuxiliaryAxis = op.UsedAxes.HasFlag(Axes.AuxiliaryAxis);
				bool hasSensorAxis = op.UsedAxes.HasFlag(Axes.SensorAxis);
				bool hasOpticalZoom = op.UsedAxes.HasFlag(Axes.OpticalZoom);

				// Older headers leave UsedAxes empty, so the axes are inferred by probing the
				// table values instead.
				if (verifyAxes && op.UsedAxes == Axes.None)
				{
					using (var nfile = CorrectionFile.OpenRead(path))
					{
						hasZAxis = layers.z > 2 || HasAxis(0, 2, layers, nfile);
						hasOpticalZoom = HasAxis(1, 0, layers, nfile);
						hasAuxiliaryAxis = HasAxis(1, 1, layers, nfile);
						hasSensorAxis = HasAxis(1, 2, layers, nfile);
					}
				}

				int axes = 2;
				// X and Y are always counted, and each detected extra axis adds one.
				axes += new[] { hasZAxis, hasAuxiliaryAxis, hasSensorAxis, hasOpticalZoom }.Sum(x => x ? 1 : 0);

				var metadata = new Dictionary<string, string>();
				using (var file = CorrectionFile.OpenRead(path))
				{
					if (file.HasMetadata)
						metadata = file.GetMetadata();
				}

				return new CorrectionFileInfo
				{
					FieldSize = new dvec3(op.FieldSize.X, op.FieldSize.Y, op.FieldSize.Z),
					Offset = new dvec3(op.FieldOffset.X, op.FieldOffset.Y, op.FieldOffset.Z),
					MaxMagnification = Math.Max(1, op.MaxMagnification),
					Axes = axes,
					Dimensions = dim,
					HasZAxis = hasZAxis,
					HasSensorAxis = hasSensorAxis,
					HasAuxiliaryAxis = hasAuxiliaryAxis,
					HasOpticalZoom = hasOpticalZoom,
					WorkingDistance = op.WorkingDistance,
					Aperture = op.Aperture,
					Wavelength = op.Wavelength,
					FocalLength = op.FocalLength,
					MaxLensTravel = op.MaxLensTravel,
					Hash = op.Hash,

					Metadata = metadata
				};
			}
			else if (extension == ".gcd")
			{
				double calFactor = 0;
				double workingDistance = 0, aperture = 0, focalLength = 0;
				bool is3d = false;

				// A gcd file needs a .txt description beside it with key=value lines.
				string descPath = Path.GetDirectoryName(path) + "\\" + Path.GetFileNameWithoutExtension(path) + ".txt";
				if (!File.Exists(descPath))
					throw new FileNotFoundException("Correction description file not found: " + descPath);
				var lines = File.ReadAllLines(descPath);
				foreach (string line in lines)
				{
					// Name lines are skipped first so a name containing a later key word is not
					// parsed as that key.
					if (line.ToLower().Contains("name"))
					{
						continue;
					}
					else if (line.ToLower().Contains("calfactor"))
					{
						calFactor = Convert.ToDouble(line.Split('=')[1], CultureInfo.InvariantCulture);
					}
					else if (line.ToLower().Contains("aperture"))
					{
						// Values in the description are scaled by 1000, matching the µm units of
						// CorrectionFileInfo.
						aperture = Convert.ToDouble(line.Split('=')[1], CultureInfo.InvariantCulture) * 1000;
					}
					else if (line.ToLower().Contains("focallength"))
					{
						focalLength = Convert.ToDouble(line.Split('=')[1], CultureInfo.InvariantCulture) * 1000;
					}
					else if (line.ToLower().Contains("workingdistance"))
					{
						workingDistance = Convert.ToDouble(line.Split('=')[1], CultureInfo.InvariantCulture) * 1000;
					}
					else if (line.ToLower().Contains("3d"))
						is3d = line.Split('=')[1] == "1";
				}

				if (calFactor == 0)
					throw new ArgumentException("Calibration factor not defined");

				// Field size from the 16-bit range, rounded to 10 units: calFactor 100 gives
				// round(65535) * 10 = 655350.
				double fieldSize = Math.Round(65535 / calFactor * 100) * 10;

				return new CorrectionFileInfo
				{
					FieldSize = new dvec3(fieldSize, fieldSize, 0),
					Offset = dvec3.Zero,
					MaxMagnification = 1,
					Axes = is3d ? 3 : 2,
					Dimensions = 2,
					HasZAxis = is3d,
					HasSensorAxis = false,
					HasOpticalZoom = false,
					WorkingDistance = workingDistance,
					Aperture = aperture,
					FocalLength = focalLength,
					MaxLensTravel = 11000
				};
			}
			else if (extension == ".ct5")
			{
				var correction = new FieldCorrection(CorrectionType.Ct5);
				correction.Load(path);
				return new CorrectionFileInfo
				{
					FieldSize = new dvec3(correction.FieldSizeX, correction.FieldSizeY, correction.FieldSizeZ),
					Axes = correction.Axes,
					HasZAxis = correction.Axes == 3,
					MaxLensTravel = 11000
				};
			}
			else
			{
				throw new ArgumentException("Unknown file type: " + (extension ?? string.Empty));
			}
		}

		public static void UpdateHeader(string path)
		{
			string extension = Path.GetExtension(path);
			if (extension == ".fc3")
			{
				var fc3 = new CorrectionFileLib();
				OpticalParameters op = fc3.GetOpticalParameters(path);
				// Headers that already list axes are left unchanged.
				if (op.UsedAxes != Axes.None)
					return;
				ivec4 layers = new ivec4(op.XLayers.ToLayerCount(), op.YLayers.ToLayerCount(),
					op.ZLayers.ToLayerCount(), op.MLayers.ToLayerCount());
				// The new file is written completely next to the source before any rename, so a
				// failure leaves the original in place.
				string oldfile = path + ".tmp";
				string bakfile = GetBakPath(path);
				using (var file = CorrectionFile.OpenRead(path))
				{
					op.UsedAxes = GetAxes(layers, file);
					op.HeadFormat = GetScanHeadFormat(false,
						op.MaxMagnification,
						op.UsedAxes.HasFlag(Axes.OpticalZoom),
						op.UsedAxes.HasFlag(Axes.AuxiliaryAxis),
						op.UsedAxes.HasFlag(Axes.SensorAxis), 2);
					var tables = new List<Stream>();
					try
					{
						for (int i = 0; i < file.TableCount; i++)
						{
							var oldTable = new MemoryStream();
							file.PayloadToStream(oldTable, i);
							oldTable.Position = 0;
							tables.Add(oldTable);
						}

						using (CorrectionFile.Create(
							oldfile,
							op,
							tables,
							true,
							file.HasExtraInfo ? file.GetExtraInfo() : "",
							file.GetScannerInfo(),
							file.HasMetadata ? file.GetMetadata() : new Dictionary<string, string>()))
						{
						}
					}
					finally
					{
						foreach (var t in tables)
							t.Dispose();
					}
				}
				// The original is kept as a backup; the move order leaves no moment without a file
				// at one of the two paths.
				File.Move(path, bakfile);
				File.Move(oldfile, path);
			}
		}

		internal static Axes GetAxes(ivec4 layers, CorrectionFile correctionFile)
		{
			Axes axes = Axes.SPICE;
			if (layers.z > 2 || HasAxis(0, 2, layers, correctionFile)) axes |= Axes.ZAxis;
			if (HasAxis(1, 0, layers, correctionFile)) axes |= Axes.OpticalZoom;
			if (HasAxis(1, 1, layers, correctionFile)) axes |= Axes.AuxiliaryAxis;
			if (HasAxis(1, 2, layers, correctionFile)) axes |= Axes.SensorAxis;
			return axes;
		}

		private static string GetBakPath(string path)
		{
			string bakpath = path + ".bak";
			int n = 0;
			// Never overwrites an earlier backup: path.bak, then path_0.bak, path_1.bak and so on.
			while (File.Exists(bakpath))
				bakpath = string.Format("{0}_{1}.bak", path, n++);
			return bakpath;
		}

		internal static bool HasAxis(int table, int index, ivec4 layers, CorrectionFile correctionFile)
		{
			if (table >= correctionFile.TableCount)
				return false;
			// Linear index of the centre grid point of the first XY layer, e.g. a 65x65 grid gives
			// (65*64+64)/2 = 2112.
			int middle = (layers.x * (layers.y - 1) + layers.x - 1) / 2;

			using var reader = correctionFile.CorrectionTable(table);

			int Get(int offset)
			{
				reader.BaseStream.Seek((long)offset * 8, SeekOrigin.Begin);
				ulong value = reader.ReadUInt64();
				// Each 64-bit entry packs three 21-bit fields; index selects bits 0, 21 or 42, and
				// the minimum correction recentres them to signed values.
				return (int)(((value >> (index * 21)) & 0x1FFFFF)) + _minCorrection;
			}

			int val = Get(0);
			// An axis counts as present when its value differs between the first point and the
			// centre, the first Z layer step or the first M layer step; a constant value means
			// unused.
			return val != Get(middle) || (layers.z > 1 && val != Get(layers.x * layers.y)) ||
				   (layers.w > 1 && val != Get(layers.x * layers.y * layers.z));
		}

		public static ScanHeadFormat GetScanHeadFormat(bool isDualHead, double maxMagnification, bool hasOpticalZoom, bool hasAuxiliaryAxis, bool hasSensorAxis, int protocol)
		{

			// Protocol values 0 to 2 become the low bits of the format; a negative value is not
			// rejected here.
			if (protocol > (int)ScanHeadFlags.RL3)
				throw new ArgumentException("Protocol can only be 0:XY2, 1:SL2 or 2:RL3");

			var format = (ScanHeadFlags)protocol;

			if (isDualHead)
				format |= ScanHeadFlags.DualHead;
			else
				format |= ScanHeadFlags.SingleHead;

			bool hasMaxMagn = maxMagnification > 1;

			if (hasMaxMagn)
				format |= ScanHeadFlags.LensCorrection;

			// A magnification above 1 without a physical zoom axis is emulated.
			if (hasMaxMagn && !hasOpticalZoom)
				format |= ScanHeadFlags.EmulateOpticalZoom;

			if (hasAuxiliaryAxis)
				format |= ScanHeadFlags.ZAxis;

			if (hasSensorAxis)
				format |= ScanHeadFlags.SensorAxis;

			if (protocol == (int)ScanHeadFlags.XY2 && hasAuxiliaryAxis && hasSensorAxis)
				throw new Exception("The current field correction requires more axes than available with the scan head protocol XY2.\n" +
									"Please select a different protocol version." +
									$"\nCurrent selection: {format}");

			// Only flag combinations that have a named ScanHeadFormat are accepted.
			if (!Enum.IsDefined(typeof(ScanHeadFormat), (int)format))
			{
				var version = protocol switch
				{
					(int)ScanHeadFlags.XY2 => "XY2",
					(int)ScanHeadFlags.SL2 => "SL2",
					(int)ScanHeadFlags.RL3 => "RL3",
					_ => throw new ArgumentException("Protocol can only be 0:XY2, 1:SL2 or 2:RL3")
				};
				throw new Exception($"Unknown scan head format {format}. Is the scan head protocol ({version}) correct?");
			}

			return (ScanHeadFormat)format;
		}

		/// <summary>
		/// Returns the correction value at the specified grid offset.
		/// </summary>
		/// <param name="offset">The error grid offset.</param>
		/// <param name="table">The table. (fc3)</param>
		/// <exception cref="System.ArgumentException">The correction file does not contain enough data</exception>
		public dvec3 GetCorrection(int offset, int table = 0)
		{
			if (_isFc3)
			{
				// Any table other than 0 or 1 skips this check and is read from table 1.
				if ((table == 0 && offset >= Corrections0.Count) || (table == 1 && offset >= Corrections1.Count))
					throw new ArgumentException("The correction file does not contain enough data");

				ulong correction = table == 0 ? Corrections0[offset] : Corrections1[offset];

				int X = (int)(correction & 0x1FFFFF) + _minCorrection;
				int Y = (int)((correction >> 21) & 0x1FFFFF) + _minCorrection;
				int Z = (int)((correction >> 42) & 0x1FFFFF) + _minCorrection;

				return new dvec3(X, Y, Z);
			}
			else
			{
				// Each gcd entry is 6 bytes, three little-endian 16-bit words ordered Z, X, Y,
				// scaled by 16 to the 21-bit range: X word 0x8000 gives 0x80000 - 0x80000 = 0.
				int index = (offset * 6);

				if (_correctionsGcd.Length < index + 6)
					throw new ArgumentException("The correction file does not contain enough data");

				var rval = new dvec3(((_correctionsGcd[index + 3] << 8)
									+ _correctionsGcd[index + 2]) * 16 + _minCorrection,
									((_correctionsGcd[index + 5] << 8)
									+ _correctionsGcd[index + 4]) * 16 + _minCorrection,
									((_correctionsGcd[index + 1] << 8)
									+ _correctionsGcd[index + 0]) * 16 + _minCorrection);
				return rval;
			}
		}

		public dvec3 ScannerToFieldPosition(ivec3 scanner)
		{
			if (_corrFileFc3 == null)
				throw new Exception("Inverse correction currently only supported for fc3 files.");
			// The inverse table is built on first use and cached for later calls.
			if (_inverseCorrection == null)
				_inverseCorrection = _corrFileFc3.GetInverse();
			Point3D p = _inverseCorrection.FromScanner(new Point3DInt(scanner.x, scanner.y, scanner.z));
			return new dvec3(p.X, p.Y, p.Z);
		}

		public dvec4 ScannerToFieldPosition(ivec4 scanner)
		{
			if (_corrFileFc3 == null)
				throw new Exception("Inverse correction currently only supported for fc3 files.");
			if (_inverseCorrection == null)
				_inverseCorrection = _corrFileFc3.GetInverse();
			Point4D p = _inverseCorrection.FromScanner(new Point4DInt(scanner.x, scanner.y, scanner.z, scanner.w));
			return new dvec4(p.X, p.Y, p.Z, p.M);
		}
	}

	/// <summary>
	/// General information for a correction file.
	/// </summary>
	public class CorrectionFileInfo
	{
		/// <summary>
		/// Gets or sets the physical size of the correction file. The labeling field dimensions should match these dimensions.
		/// </summary>
		public dvec3 FieldSize { get; set; }
		/// <summary>
		/// Gets or sets the physical offset of the correction file. The labeling field should have be within these bounds.
		/// </summary>
		public dvec3 Offset { get; set; }
		/// <summary>
		/// Gets or sets the maximum magnification for the 3D axial scanner optical zoom emulation.
		/// </summary>
		public double MaxMagnification { get; set; }
		/// <summary>
		/// Gets or sets the maximum lens travel range in µm.
		/// </summary>
		public double MaxLensTravel { get; set; }
		/// <summary>
		/// Number of axes present in this correction file.
		/// 2: Scan X, Scan Y
		/// 3: Scan X, Scan Y, Scan Z
		/// 4+: Additional axes AuxAxis, SensorAxis, OptZoom (order may vary)
		/// </summary>
		public int Axes { get; set; }
		/// <summary>
		/// Physical dimensions of the correction table.
		/// 2: x, y
		/// 3: x, y, z
		/// 4: x, y, z, m
		/// </summary>
		public int Dimensions { get; set; }
		/// <summary>
		/// Gets or sets a value that indicates if this correction supports 3D axial scanner functionality
		/// </summary>
		public bool HasZAxis { get; set; }
		/// <summary>
		/// Gets or sets a value that indicates if this correction supports sensor axis functionality
		/// </summary>
		public bool HasSensorAxis { get; set; }
		/// <summary>
		/// Gets or sets a value that indicates if this correction supports auxiliary axis functionality
		/// </summary>
		public bool HasAuxiliaryAxis { get; set; }
		/// <summary>
		/// Gets or sets a value that indicates if this correction supports 3D axial scanner optical zoom functionality
		/// </summary>
		public bool HasOpticalZoom { get; set; }
		/// <summary>
		/// Gets or sets the physical working distance of the scan lens associated with the table (µm).
		/// </summary>
		public double WorkingDistance { get; set; }
		/// <summary>
		/// Gets or sets the focal length of the lens associated with the table (µm).
		/// </summary>
		public double FocalLength { get; set; }
		/// <summary>
		/// Gets or sets the aperature of the lens associated with the table (µm).
		/// </summary>
		public double Aperture { get; set; }
		/// <summary>
		/// Gets or sets the wavelength of the lens associated with the table (nm).
		/// </summary>
		public double Wavelength { get; set; }
		/// <summary>
		/// Gets or sets the hash value of the scanner calibration.
		/// </summary>
		public string Hash { get; set; }
		/// <summary>
		/// Additional information stored in the correction file.
		/// </summary>
		public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();
	}
}
