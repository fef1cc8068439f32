/*
 * Reads and writes correction files made of a JSON OpticalParameters header, a separator that
 * marks the file as normal or inverse, and a payload. The payload is either one raw table or a ZIP
 * archive of numbered tables plus named extra fields. The header is read lazily, and reading it
 * also fixes the payload offset that every later table and extra-field access seeks to, so all of
 * them move the one shared file position. Tables hold one ulong per grid point with three 21-bit
 * coordinates, plus an optional second table for magnification. They are decoded into a cached
 * CorrectionTable that ToScanner and GetInverse use. Extra fields are changed by rebuilding the
 * whole archive in memory and replacing the payload after the separator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using OBNELIN.SPICE3.Utils;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using SharpCompress.Compressors.Deflate;
using SharpCompress.Writers.Zip;

namespace OBNELIN.SPICE3
{
    /// <summary>
    /// Holds one open FileStream plus lazily filled header and table caches; Dispose releases all
    /// of them.
    /// </summary>
    public class CorrectionFile : IDisposable
    {
        public const string FileExtension = "sc3";
        /// <summary>
        /// Archive entry names for the extra fields; they never parse as integers, so TableCount
        /// does not count them as tables.
        /// </summary>
        private const string _extraInfoName = "_Info";
        private const string _metadataName = "_Metadata";
        private const string _scannerInfoName = "_ScannerInfo";
        /// <summary>
        /// Each stored coordinate takes 21 bits, so X, Y and Z together fill bits 0 to 62 of one
        /// ulong.
        /// </summary>
        private const int _coordinateBitsCount = 21;
        /// <summary>
        /// Length of both separator arrays; Write emits exactly this many bytes and ReadHeader
        /// skips them to reach the payload.
        /// </summary>
        private const int _separatorSize = 13;
        private readonly bool _isInverse;
        private readonly string _filename;
        /// <summary>
        /// ReadHeader only searches this many leading bytes, so the header and the separator must
        /// fit within them.
        /// </summary>
        private const int _maxHeaderSize = 65536;
        private FileStream _correction;
        private OpticalParameters _header;
        private CorrectionTable _correctionTable;
        /// <summary>
        /// 2^21 − 1, the mask for one 21-bit coordinate field.
        /// </summary>
        private const int bitSelector = 2097151;
        /// <summary>
        /// Inverse tables accept outputs up to half the field span beyond each field edge: with a
        /// field size of 100 the output range is −100 to 100 instead of −50 to 50.
        /// </summary>
        internal const double inverseMarginFactor = 0.5;

        /// <summary>
        /// Compared by SupportsMultipleTables against the first payload bytes to tell an archive
        /// payload from a single raw table.
        /// </summary>
        private static readonly byte[] _zipFileSignature = { 80, 75, 3, 4 };
        /// <summary>
        /// Written after the header of normal files; ReadHeader splits header from payload at its
        /// first occurrence.
        /// </summary>
        private static readonly byte[] _correctionHeaderSeparator = { 198, 45, 234, 4, 24, 93, 156, 143, 222, 43, 111, 36, 20 };
        /// <summary>
        /// Marks inverse files, so ReadHeader can reject a file opened with the wrong direction.
        /// </summary>
        private static readonly byte[] _inverseCorrectionHeaderSeparator = { 198, 45, 234, 20, 36, 111, 43, 222, 143, 156, 93, 24, 4 };

        /// <summary>
        /// Decodes the table from the file on first use and caches it; this instance disposes the
        /// cached table unless ExtractCorrectionTable takes it.
        /// </summary>
        internal CorrectionTable _CorrectionTable
        {
            get
            {
                if (_correctionTable == null)
                {
                    _correctionTable = ReadCorrectionTableData();
                }
                return _correctionTable;
            }
        }

        /// <summary>
        /// Hands the cached table to the caller, who must then dispose it; clearing the field keeps
        /// Dispose from freeing it, and the next access decodes a fresh copy from the file.
        /// </summary>
        internal CorrectionTable ExtractCorrectionTable()
        {
            CorrectionTable table = _CorrectionTable;
            _correctionTable = null;
            return table;
        }

        /// <summary>
        /// Reading the header also sets _payloadStart, so every payload access goes through this
        /// property first; after Close it throws because the stream is null.
        /// </summary>
        public OpticalParameters Header
        {
            get
            {
                if (_correction == null)
                {
                    throw new NullReferenceException("Correction is closed!");
                }
                if (_header == null)
                {
                    ReadHeader();
                }
                return _header;
            }
        }

        public Point4DInt Dimensions => _CorrectionTable.Dimensions;

        /// <summary>
        /// Each Has* property opens the archive and only checks that the entry exists; on a raw
        /// single-table payload they are false.
        /// </summary>
        public bool HasExtraInfo => tryGetExtraField(_extraInfoName, _ => { });

        public bool HasMetadata => tryGetExtraField(_metadataName, _ => { });

        public bool HasScannerInfo => tryGetExtraField(_scannerInfoName, _ => { });

        /// <summary>
        /// Decides whether ReadCorrectionTableData also loads the second table, which holds
        /// magnification.
        /// </summary>
        internal bool Is4DWithOpticalZoom => ScannerConfig.HasOpticalZoom(Header.HeadFormat);

        /// <summary>
        /// Offset of the first payload byte; stays −1 until ReadHeader has found the separator, and
        /// Dispose resets it.
        /// </summary>
        private int _payloadStart = -1;

        /// <summary>
        /// FileShare.Read lets other readers open the file while this instance holds it, but not
        /// writers.
        /// </summary>
        private CorrectionFile(string filename, FileMode mode, FileAccess access, bool isInverse)
        {
            _isInverse = isInverse;
            _filename = filename;
            _correction = new FileStream(filename, mode, access, FileShare.Read);
        }

        /// <summary>
        /// Single-table convenience overload; it always writes a normal, not an inverse, file.
        /// </summary>
        public static CorrectionFile Create(string filename, OpticalParameters header, Stream correction, bool compressPayload = true, string extraInfo = null, ScannerInfo scannerInfo = null, Dictionary<string, string> metadata = null)
        {
            return Create(filename, header, new List<Stream> { correction }, false, compressPayload, extraInfo, scannerInfo, metadata);
        }

        public static CorrectionFile Create(string filename, OpticalParameters header, IReadOnlyList<Stream> correctionTables, bool compressPayload = true, string extraInfo = null, ScannerInfo scannerInfo = null, Dictionary<string, string> metadata = null)
        {
            return Create(filename, header, correctionTables, false, compressPayload, extraInfo, scannerInfo, metadata);
        }

        /// <summary>
        /// Creates or truncates the file, writes header and payload, and returns it still open; if
        /// writing fails the stream is closed before the exception propagates.
        /// </summary>
        internal static CorrectionFile Create(string filename, OpticalParameters header, IReadOnlyList<Stream> correctionTables, bool isInverseCorrection, bool compressPayload, string extraInfo, ScannerInfo scannerInfo = null, Dictionary<string, string> metadata = null)
        {
            CorrectionFile file = new CorrectionFile(filename, FileMode.Create, FileAccess.ReadWrite, isInverseCorrection);
            try
            {
                file.Write(header, correctionTables, compressPayload, extraInfo, scannerInfo, metadata);
                return file;
            }
            catch (Exception)
            {
                file.Close();
                throw;
            }
        }

        public static CorrectionFile OpenRead(string filename)
        {
            return Open(filename, false, false);
        }

        /// <summary>
        /// Read-write access is required for the in-place conversion of ConfigVersion 0 files done
        /// by Open.
        /// </summary>
        public static CorrectionFile OpenWrite(string filename)
        {
            return Open(filename, false, true);
        }

        /// <summary>
        /// Reading Header here checks the separator and parses the header at once, so a bad file
        /// fails at open instead of at first use.
        /// </summary>
        internal static CorrectionFile Open(string filename, bool isInverseCorrection, bool readwrite)
        {
            CorrectionFile file = new CorrectionFile(filename, FileMode.Open, readwrite ? FileAccess.ReadWrite : FileAccess.Read, isInverseCorrection);
            try
            {
                OpticalParameters header = file.Header;
                // ConfigVersion 0 files are rewritten: table 0 is written to a temp file with the
                // current version, the temp file replaces the original, and the file is reopened.
                if (header.ConfigVersion == 0)
                {
                    if (!readwrite)
                    {
                        throw new FormatException("You are trying to open a very old correction file that is no longer supported out of the box. It can be converted automatically but you have to open it read-write using OpenWrite instead of opening it read-only using OpenRead.");
                    }
                    header.ConfigVersion = new OpticalParameters().ConfigVersion;
                    // CorrectionTable returns an in-memory copy, so the original can be closed and
                    // deleted once the temp file is written; the using block closes the temp file
                    // before the move.
                    using (Create(filename + "-convert.tmp", header, file.CorrectionTable(0).BaseStream, false))
                    {
                    }
                    file.Close();
                    File.Delete(filename);
                    File.Move(filename + "-convert.tmp", filename);
                    // The new instance reads the converted header lazily on first use.
                    file = new CorrectionFile(filename, FileMode.Open, FileAccess.ReadWrite, isInverseCorrection);
                }
                return file;
            }
            catch (Exception)
            {
                file.Close();
                throw;
            }
        }

        /// <summary>
        /// Zero offset and left shift that map a stored 21-bit field to a table value. Normal files
        /// decode stored − 2^19 with no shift, so stored 0..2097151 becomes −524288..1572863.
        /// Inverse files decode (stored − 2^20) &lt;&lt; 11, so they span −2^31 to 2^31 − 2048 in
        /// steps of 2048.
        /// </summary>
        private static (int zero, int shift) GetStoredZeroOffsetAndShift(bool isInverse)
        {
            if (isInverse)
            {
                return (1 << 20, 11);
            }
            return (1 << 19, 0);
        }

        /// <summary>
        /// Grid points per axis are 2^layers + 1, so XLayers 8 gives 257; Math.Max keeps each count
        /// at least 1 when the shifted value wraps to a non-positive int.
        /// </summary>
        private Point4DInt Layers => new Point4DInt(
            Math.Max((1 << (int)Header.XLayers) + 1, 1),
            Math.Max((1 << (int)Header.YLayers) + 1, 1),
            Math.Max((1 << (int)Header.ZLayers) + 1, 1),
            Math.Max((1 << (int)Header.MLayers) + 1, 1));

        /// <summary>
        /// Builds the in-memory table: input and output bounds depend on the direction, then X, Y
        /// and Z come from stored table 0, and for optical-zoom heads M comes from table 1.
        /// </summary>
        private unsafe CorrectionTable ReadCorrectionTableData()
        {
            // Field bounds centre on zero with half the field size on each side; M runs from 1 to
            // the larger of MaxMagnification and 1.
            Point4D fieldMin = new Point4D(-0.5 * Header.FieldSize, 1d);
            Point4D fieldMax = new Point4D(0.5 * Header.FieldSize, Math.Max(Header.MaxMagnification, 1d));
            // Inverse tables take scanner values as input, so their input range is derived from
            // InputOffset and InputScale and passed through NonFiniteToZero.
            Point4D inMin = IsInverseCorrection ? global::OBNELIN.SPICE3.CorrectionTable.NonFiniteToZero(1048576d * (-0.5 - Header.InputOffset) / Header.InputScale) : fieldMin;
            Point4D inMax = IsInverseCorrection ? global::OBNELIN.SPICE3.CorrectionTable.NonFiniteToZero(1048576d * (0.5 - Header.InputOffset) / Header.InputScale) : fieldMax;
            // Forward tables bound the output only by the int range; inverse ones use the field
            // widened by inverseMarginFactor.
            Point4D outMin = IsInverseCorrection ? fieldMin - inverseMarginFactor * (fieldMax - fieldMin) : new Point4D(int.MinValue, int.MinValue, int.MinValue, int.MinValue);
            Point4D outMax = IsInverseCorrection ? fieldMax + inverseMarginFactor * (fieldMax - fieldMin) : new Point4D(int.MaxValue, int.MaxValue, int.MaxValue, int.MaxValue);

            // Allocated before the try so the catch can dispose it if decoding fails.
            CorrectionTable result = new CorrectionTable(IsInverseCorrection, Layers, inMin, inMax, outMin, outMax);
            try
            {
                (int zero, int shift) = GetStoredZeroOffsetAndShift(IsInverseCorrection);

                // Table 0 holds one ulong per entry in entry order; M is set to 0 here and filled
                // later if a magnification table exists.
                getTable(0, s =>
                {
                    BinaryReader reader = new BinaryReader(s);
                    for (int i = 0; i < result.EntryCount; i++)
                    {
                        ulong value = reader.ReadUInt64();
                        // Each field is masked to 21 bits, has zero subtracted and is shifted left
                        // by shift; for example, a normal stored X of 525288 decodes to 1000.
                        result.Entries[i] = new Point4DInt(
                            ((int)(value & bitSelector) - zero) << shift,
                            ((int)((value >> _coordinateBitsCount) & bitSelector) - zero) << shift,
                            ((int)((value >> (2 * _coordinateBitsCount)) & bitSelector) - zero) << shift,
                            0);
                    }
                });

                if (Is4DWithOpticalZoom)
                {
                    // Captured by the lambda below and cleared by the first non-zero M value.
                    bool isMZero = true;
                    getTable(1, s =>
                    {
                        BinaryReader reader = new BinaryReader(s);
                        for (int i = 0; i < result.EntryCount; i++)
                        {
                            int m = ((int)(reader.ReadUInt64() & bitSelector) - zero) << shift;
                            result.Entries[i].M = m;
                            isMZero = isMZero && m == 0;
                        }
                        // An all-zero magnification table is treated as absent, and Z is copied
                        // into M instead.
                        if (isMZero)
                        {
                            for (int i = 0; i < result.EntryCount; i++)
                            {
                                result.Entries[i].M = result.Entries[i].Z;
                            }
                        }
                    });
                }

                // With ZLayers 0 the grid has 2^0 + 1 = 2 Z layers, which is the pair the
                // comparison below checks.
                if ((int)Header.ZLayers == 0)
                {
                    // Reduce to a single Z layer if both stored Z layers are identical in every M slice.
                    Point4DInt dims = result.Dimensions;
                    int layerSize = dims.X * dims.Y;
                    for (int m = 0; m < dims.M; m++)
                    {
                        // Entries are laid out M slice by M slice, each slice holding its Z layers
                        // of X·Y points, so the two Z layers of slice m lie next to each other.
                        Point4DInt* slice = result.Entries + m * dims.X * dims.Y * dims.Z;
                        ReadOnlySpan<byte> firstLayer = new ReadOnlySpan<byte>(slice, layerSize * sizeof(Point4DInt));
                        ReadOnlySpan<byte> secondLayer = new ReadOnlySpan<byte>(slice + layerSize, layerSize * sizeof(Point4DInt));
                        // Byte-wise comparison of the packed entries; a single differing slice
                        // keeps the full two-layer table.
                        if (!firstLayer.SequenceEqual(secondLayer))
                        {
                            return result;
                        }
                    }

                    // The full table is disposed at the end of this block, once the first layer of
                    // every slice has been copied into the reduced table.
                    using (CorrectionTable fullTable = result)
                    {
                        Point4DInt reducedLayers = Layers;
                        reducedLayers.Z = 1;
                        result = new CorrectionTable(IsInverseCorrection, reducedLayers, inMin, inMax, outMin, outMax);
                        Point4DInt fullDims = fullTable.Dimensions;
                        Point4DInt reducedDims = result.Dimensions;
                        for (int m = 0; m < reducedDims.M; m++)
                        {
                            // Copies layer z = 0 of each slice; the second, equal layer is
                            // dropped.
                            ReadOnlySpan<byte> source = new ReadOnlySpan<byte>(fullTable.Entries + m * fullDims.X * fullDims.Y * fullDims.Z, fullDims.X * fullDims.Y * sizeof(Point4DInt));
                            Span<byte> target = new Span<byte>(result.Entries + m * reducedDims.X * reducedDims.Y, reducedDims.X * reducedDims.Y * sizeof(Point4DInt));
                            source.CopyTo(target);
                        }
                    }
                }
            }
            catch
            {
                result.Dispose();
                throw;
            }
            return result;
        }

        /// <summary>
        /// Reverses the decode in ReadCorrectionTableData: it adds offset, shifts right, caps the
        /// result at bitSelector and keeps the low 21 bits. For a normal table offset is 2^19, so
        /// the value 1000 packs to 525288.
        /// </summary>
        private static ulong PackCoordinate(long value, int offset, int shift)
        {
            return (ulong)Math.Max(0L, Math.Min(bitSelector, (value + offset) >> shift) & bitSelector);
        }

        /// <summary>
        /// Encodes a table back into stored ulong streams: one XYZ stream, plus an M stream when
        /// the output M range is more than a single value.
        /// </summary>
        internal static unsafe IReadOnlyList<Stream> TablesToStream(CorrectionTable table, in Point3D fieldSize)
        {
            int scaleExponent;
            if (!table.IsInverse)
            {
                scaleExponent = 0;
            }
            else
            {
                // For inverse tables the output scale is fieldSize.X / OutMax.X as a power of two;
                // when OutMax equals the field size the exponent is 0.
                scaleExponent = (int)Math.Round(Math.Log(fieldSize.X / table.OutMax.X) / Math.Log(2d));
            }

            // outputRange is fieldSize scaled by 2^−scaleExponent; only tables whose XYZ bounds
            // equal ±outputRange can be stored.
            Point3D outputRange = fieldSize * (scaleExponent < 0 ? 1 << -scaleExponent : 1d / (1 << scaleExponent));
            if (table.OutMin.XYZ != -outputRange || table.OutMax.XYZ != outputRange)
            {
                throw new NotSupportedException("The classic inverse correction table format does not support altering the output scale. However no such correction table should be produced by the library as of this date.");
            }

            (int zero, int shift) = GetStoredZeroOffsetAndShift(table.IsInverse);
            // Any extra scale is folded into the shift used for packing.
            shift += scaleExponent;
            // Half a step is added so the right shift rounds to nearest instead of down; with
            // shift 0 that half step is 0.
            int offset = (zero << shift) + (1 << shift) / 2;

            // The MemoryStreams are returned without rewinding; Write resets each position to 0
            // before hashing and before archiving.
            MemoryStream coordinates = new MemoryStream();
            BinaryWriter coordinateWriter = new BinaryWriter(coordinates);
            for (int i = 0; i < table.EntryCount; i++)
            {
                coordinateWriter.Write(
                    PackCoordinate(table.Entries[i].X, offset, shift)
                    | PackCoordinate(table.Entries[i].Y, offset, shift) << _coordinateBitsCount
                    | PackCoordinate(table.Entries[i].Z, offset, shift) << (2 * _coordinateBitsCount));
            }

            // Equal M bounds mean there is no magnification, so only the XYZ table is returned.
            if (table.OutMin.M == table.OutMax.M)
            {
                return new Stream[] { coordinates };
            }

            MemoryStream magnification = new MemoryStream();
            BinaryWriter magnificationWriter = new BinaryWriter(magnification);
            for (int i = 0; i < table.EntryCount; i++)
            {
                magnificationWriter.Write(PackCoordinate(table.Entries[i].M, offset, shift));
            }
            return new Stream[] { coordinates, magnification };
        }

        internal bool IsInverseCorrection => _isInverse;

        /// <summary>
        /// Moves the shared file position to the payload start, skips leading zero bytes, then
        /// compares the next bytes with the zip signature.
        /// </summary>
        public bool SupportsMultipleTables
        {
            get
            {
                if (Header == null)
                {
                    throw new IOException("Unable to deserialize correction data from file " + _filename);
                }
                _correction.Position = _payloadStart;
                int value = _correction.ReadByte();
                while (value == 0)
                {
                    value = _correction.ReadByte();
                }
                int matched = 0;
                while (matched < _zipFileSignature.Length && value == _zipFileSignature[matched++])
                {
                    value = _correction.ReadByte();
                }
                return matched == _zipFileSignature.Length;
            }
        }

        /// <summary>
        /// Only numeric entry names count, so _Info, _Metadata and _ScannerInfo are excluded; a raw
        /// payload counts as one table.
        /// </summary>
        public int TableCount
        {
            get
            {
                if (!SupportsMultipleTables)
                {
                    return 1;
                }
                _correction.Position = _payloadStart;
                using (ZipArchive archive = ZipArchive.Open(new SubStream(_correction, true), null))
                {
                    return archive.Entries.Count(e => int.TryParse(e.Key, out _));
                }
            }
        }

        /// <summary>
        /// Returns an independent in-memory copy of one stored table, positioned at 0, so later
        /// seeks on the file do not disturb it.
        /// </summary>
        public BinaryReader CorrectionTable(int table)
        {
            if (Header == null)
            {
                throw new IOException("Unable to de-serialize correction data from file " + _filename);
            }
            MemoryStream stream = new MemoryStream();
            PayloadToStream(stream, table);
            stream.Position = 0L;
            return new BinaryReader(stream);
        }

        /// <summary>
        /// Positions the file at the payload and passes a stream to action: for archives the entry
        /// named by the index, for raw payloads the file stream itself from the payload start
        /// onward.
        /// </summary>
        private void getTable(int table, Action<Stream> action)
        {
            if (Header == null)
            {
                throw new IOException("Unable to de-serialize correction data from file " + _filename);
            }
            if (SupportsMultipleTables)
            {
                _correction.Position = _payloadStart;
                if (!tryGetExtraField(table.ToString(CultureInfo.InvariantCulture), action))
                {
                    throw new ArgumentException(string.Format("Correction does not contain a table {0}.", table));
                }
            }
            else
            {
                _correction.Position = _payloadStart;
                if (table != 0)
                {
                    throw new ArgumentException("There is only one table inside the correction file!");
                }
                action(_correction);
            }
        }

        /// <summary>
        /// Copies the stored bytes as they are, without decoding them.
        /// </summary>
        public void PayloadToStream(Stream stream, int table = 0)
        {
            getTable(table, s => s.CopyTo(stream));
        }

        /// <summary>
        /// Yields stored ulongs lazily; the table is copied into memory on the first enumeration
        /// step, and a length that is not a multiple of 8 makes the last ReadUInt64 throw
        /// EndOfStreamException.
        /// </summary>
        public IEnumerable<ulong> Read(int table)
        {
            BinaryReader reader = CorrectionTable(table);
            for (long length = reader.BaseStream.Length, pos = reader.BaseStream.Position; pos < length; pos += 8L)
            {
                yield return reader.ReadUInt64();
            }
        }

        /// <summary>
        /// The text is UTF-16 little-endian, as written by SetExtraInfo and AppendExtraInfo; a
        /// missing field, including on a raw payload, throws FileNotFoundException.
        /// </summary>
        public string GetExtraInfo()
        {
            string result = null;
            if (!tryGetExtraField(_extraInfoName, s =>
            {
                result = new StreamReader(s, Encoding.Unicode).ReadToEnd();
            }))
            {
                throw new FileNotFoundException(string.Format("There is no {0} field stored in the correction file!", _extraInfoName));
            }
            return result;
        }

        /// <summary>
        /// Stored as a JSON object of string pairs in the simple dictionary format; a null result
        /// is an error rather than an empty dictionary.
        /// </summary>
        public Dictionary<string, string> GetMetadata()
        {
            Dictionary<string, string> result = null;
            if (!tryGetExtraField(_metadataName, s =>
            {
                result = (Dictionary<string, string>)new DataContractJsonSerializer(typeof(Dictionary<string, string>), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true }).ReadObject(s);
                if (result == null)
                {
                    throw new NullReferenceException("Metadata could not be deserialized!");
                }
            }))
            {
                throw new FileNotFoundException(string.Format("There is no {0} field stored in the correction file!", _metadataName));
            }
            return result;
        }

        /// <summary>
        /// Returns null instead of throwing when the payload is raw or the field is absent.
        /// </summary>
        public ScannerInfo GetScannerInfo()
        {
            if (!SupportsMultipleTables)
            {
                return null;
            }
            ScannerInfo result = null;
            if (!tryGetExtraField(_scannerInfoName, s =>
            {
                result = (ScannerInfo)new DataContractJsonSerializer(typeof(ScannerInfo)).ReadObject(s);
                if (result == null)
                {
                    throw new NullReferenceException("ScannerInfo data could not be deserialized!");
                }
            }))
            {
                return null;
            }
            return result;
        }

        /// <summary>
        /// Opens the archive at the payload start and runs action on the first entry whose name
        /// matches, returning whether one was found; the entry stream is handed to action still
        /// open.
        /// </summary>
        private bool tryGetExtraField(string name, Action<Stream> action)
        {
            if (!SupportsMultipleTables)
            {
                return false;
            }
            _correction.Position = _payloadStart;
            foreach (ZipArchiveEntry entry in ZipArchive.Open(new SubStream(_correction, true), null).Entries)
            {
                if (entry.Key.Equals(name, StringComparison.InvariantCulture))
                {
                    action(entry.OpenEntryStream());
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Replaces any existing text; on a raw payload setExtraField throws NotSupportedException.
        /// </summary>
        public void SetExtraInfo(string s)
        {
            using (MemoryStream content = new MemoryStream(Encoding.Unicode.GetBytes(s)))
            {
                setExtraField(content, _extraInfoName);
            }
        }

        /// <summary>
        /// A null or empty dictionary removes the field instead of storing an empty object.
        /// </summary>
        public void SetMetadata(Dictionary<string, string> metadata)
        {
            if (metadata == null || metadata.Count == 0)
            {
                removeExtraField(_metadataName);
                return;
            }
            using (MemoryStream content = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(Dictionary<string, string>), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true }).WriteObject(content, metadata);
                content.Position = 0L;
                setExtraField(content, _metadataName);
            }
        }

        /// <summary>
        /// A null argument removes the field.
        /// </summary>
        internal void SetScannerInfo(ScannerInfo scannerInfo)
        {
            if (scannerInfo == null)
            {
                removeExtraField(_scannerInfoName);
                return;
            }
            using (MemoryStream content = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(ScannerInfo)).WriteObject(content, scannerInfo);
                content.Position = 0L;
                setExtraField(content, _scannerInfoName);
            }
        }

        /// <summary>
        /// The archive is saved to memory first because its entries are still read from the file
        /// region that is then truncated and overwritten; the rewritten payload uses Deflate at the
        /// archive's level and a newly generated comment.
        /// </summary>
        private void storePayloadIndirectly(ZipArchive archive)
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                archive.SaveTo(buffer, new ZipWriterOptions(CompressionType.Deflate)
                {
                    DeflateCompressionLevel = archive.DeflateCompressionLevel,
                    ArchiveComment = generateCommentString()
                });
                // Truncating to _payloadStart keeps the header and separator and drops the old
                // payload.
                _correction.SetLength(_payloadStart);
                _correction.Position = _payloadStart;
                buffer.Position = 0L;
                buffer.CopyTo(_correction);
            }
        }

        /// <summary>
        /// Entries with the same name are removed before the new one is added, so each name appears
        /// once.
        /// </summary>
        private void setExtraField(MemoryStream content, string name)
        {
            if (!SupportsMultipleTables)
            {
                throw new NotSupportedException("Storing extra field not supported by this correction file, please create a new one!");
            }
            _correction.Position = _payloadStart;
            using (ZipArchive archive = ZipArchive.Open(new SubStream(_correction, true), null))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if (entry.Key.Equals(name, StringComparison.InvariantCulture))
                    {
                        archive.RemoveEntry(entry);
                    }
                }
                archive.AddEntry(name, content, 0L, null);
                storePayloadIndirectly(archive);
            }
        }

        /// <summary>
        /// The payload is rewritten even when no entry matched the name.
        /// </summary>
        private void removeExtraField(string name)
        {
            if (!SupportsMultipleTables)
            {
                throw new NotSupportedException("Storing extra field not supported by this correction file, please create a new one!");
            }
            _correction.Position = _payloadStart;
            using (ZipArchive archive = ZipArchive.Open(new SubStream(_correction, true), null))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if (entry.Key.Equals(name, StringComparison.InvariantCulture))
                    {
                        archive.RemoveEntry(entry);
                    }
                }
                storePayloadIndirectly(archive);
            }
        }

        /// <summary>
        /// Existing _Info text is copied into content first and s is written after it, so the field
        /// grows instead of being replaced.
        /// </summary>
        public void AppendExtraInfo(string s)
        {
            if (!SupportsMultipleTables)
            {
                throw new NotSupportedException("Storing extra info not supported by this correction file, please create a new one!");
            }
            _correction.Position = _payloadStart;
            using (ZipArchive archive = ZipArchive.Open(new SubStream(_correction, true), null))
            using (MemoryStream content = new MemoryStream())
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if (entry.Key.Equals(_extraInfoName, StringComparison.InvariantCulture))
                    {
                        entry.OpenEntryStream().CopyTo(content);
                        archive.RemoveEntry(entry);
                    }
                }
                // leaveOpen keeps content usable after the writer is disposed, which flushes s
                // into it.
                using (StreamWriter writer = new StreamWriter(content, Encoding.Unicode, 256, true))
                {
                    writer.Write(s);
                }
                content.Position = 0L;
                archive.AddEntry(_extraInfoName, content, 0L, null);
                storePayloadIndirectly(archive);
            }
        }

        /// <summary>
        /// Writes the JSON header at offset 0, the separator for the file's direction, then a zip
        /// archive of the tables and extra fields; it also sets MinorVersion and Hash on the
        /// caller's header object.
        /// </summary>
        private void Write(OpticalParameters header, IReadOnlyList<Stream> correction, bool compressPayload, string extraInfo, ScannerInfo scannerInfo = null, Dictionary<string, string> metadata = null)
        {
            header.MinorVersion = 2;
            // The hash is SHA-256 of table 0, XORed with each further table's hash in reversed
            // byte order, followed by the 4 bytes of header.GetHashCode(); 36 bytes give a
            // 48-character Base64 string.
            SHA256 sha = new SHA256Managed();
            correction[0].Position = 0L;
            // ComputeHash reads the stream to its end, which is why each stream is rewound here
            // and again before it is archived.
            byte[] tableHash = sha.ComputeHash(correction[0]);
            for (int i = 1; i < correction.Count; i++)
            {
                correction[i].Position = 0L;
                byte[] otherHash = sha.ComputeHash(correction[i]);
                for (int j = 0; j < tableHash.Length; j++)
                {
                    tableHash[j] ^= otherHash[tableHash.Length - 1 - j];
                }
            }
            byte[] headerHash = BitConverter.GetBytes(header.GetHashCode());
            byte[] combinedHash = new byte[tableHash.Length + headerHash.Length];
            Array.Copy(tableHash, combinedHash, tableHash.Length);
            Array.Copy(headerHash, 0, combinedHash, tableHash.Length, headerHash.Length);
            header.Hash = Convert.ToBase64String(combinedHash);

            if (correction == null)
            {
                throw new ArgumentException("Stream must point to the correction data!");
            }

            _correction.Position = 0L;
            new DataContractJsonSerializer(typeof(OpticalParameters)).WriteObject(_correction, header);
            byte[] separator = _isInverse ? _inverseCorrectionHeaderSeparator : _correctionHeaderSeparator;
            _correction.Write(separator, 0, _separatorSize);

            // These streams belong to the same using block as the archive, so they stay open until
            // SaveTo has read them.
            using (MemoryStream metadataStream = new MemoryStream())
            using (MemoryStream scannerInfoStream = new MemoryStream())
            using (ZipArchive archive = ZipArchive.Create())
            {
                // With compressPayload false the entries are stored without compression.
                archive.DeflateCompressionLevel = compressPayload ? CompressionLevel.Default : CompressionLevel.None;
                ZipWriterOptions options = new ZipWriterOptions(compressPayload ? CompressionType.Deflate : CompressionType.None)
                {
                    DeflateCompressionLevel = archive.DeflateCompressionLevel,
                    ArchiveComment = generateCommentString()
                };

                int index = 0;
                // Tables are named 0, 1, ... in list order, which getTable and TableCount rely on.
                foreach (Stream table in correction)
                {
                    table.Position = 0L;
                    archive.AddEntry((index++).ToString(CultureInfo.InvariantCulture), table, 0L, null);
                }

                if (extraInfo != null)
                {
                    archive.AddEntry(_extraInfoName, new MemoryStream(Encoding.Unicode.GetBytes(extraInfo)), 0L, null);
                }

                if (metadata != null && metadata.Count > 0)
                {
                    new DataContractJsonSerializer(typeof(Dictionary<string, string>), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true }).WriteObject(metadataStream, metadata);
                    metadataStream.Position = 0L;
                    archive.AddEntry(_metadataName, metadataStream, 0L, null);
                }

                if (scannerInfo != null)
                {
                    new DataContractJsonSerializer(typeof(ScannerInfo)).WriteObject(scannerInfoStream, scannerInfo);
                    scannerInfoStream.Position = 0L;
                    archive.AddEntry(_scannerInfoName, scannerInfoStream, 0L, null);
                }

                // The archive is written at the current position, right after the separator.
                archive.SaveTo(new SubStream(_correction, true), options);
            }
        }

        /// <summary>
        /// Each part falls back to Unknown on its own, so one failing lookup does not lose the
        /// others; the date uses the current culture's general format.
        /// </summary>
        private static string generateCommentString()
        {
            string assemblyName;
            try
            {
                assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
            }
            catch (Exception)
            {
                assemblyName = "Unknown";
            }
            string assemblyVersion;
            try
            {
                assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            catch (Exception)
            {
                assemblyVersion = "Unknown";
            }
            string application;
            try
            {
                application = Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0]);
            }
            catch (Exception)
            {
                application = "Unknown";
            }
            string date;
            try
            {
                date = DateTime.Now.ToString("G");
            }
            catch (Exception)
            {
                date = "Unknown";
            }
            return string.Format("Created using {0}, Assembly {1} {2} on {3}.", application, assemblyName, assemblyVersion, date);
        }

        /// <summary>
        /// Reads up to _maxHeaderSize bytes and splits them at the expected separator. The header
        /// is parsed as JSON; older ConfigVersion values are parsed again from the same bytes into
        /// their deprecated classes and passed through Convert, and a binary fallback runs if JSON
        /// parsing fails.
        /// </summary>
        private void ReadHeader()
        {
            _correction.Position = 0L;
            byte[] buffer = new byte[_maxHeaderSize];
            int count = _correction.Read(buffer, 0, buffer.Length);
            int separatorIndex = buffer.AsSpan().Slice(0, count).IndexOf((ReadOnlySpan<byte>)(IsInverseCorrection ? _inverseCorrectionHeaderSeparator : _correctionHeaderSeparator));
            if (separatorIndex < 0)
            {
                // Finding the other direction's separator gives a clearer error; a match at index
                // 0, meaning an empty header, falls through to the generic error.
                separatorIndex = buffer.AsSpan().Slice(0, count).IndexOf((ReadOnlySpan<byte>)(IsInverseCorrection ? _correctionHeaderSeparator : _inverseCorrectionHeaderSeparator));
                if (separatorIndex > 0)
                {
                    throw new FormatException(string.Format("You are trying to load a {0} correction file but this is a {1} correction file.", IsInverseCorrection ? "inverse" : "normal", IsInverseCorrection ? "normal" : "inverse"));
                }
                throw new FormatException("No header found in correction file!");
            }
            // The payload begins right after the separator.
            _payloadStart = separatorIndex + _separatorSize;
            try
            {
                _header = (OpticalParameters)new DataContractJsonSerializer(typeof(OpticalParameters)).ReadObject(new MemoryStream(buffer, 0, separatorIndex));
                if (_header == null)
                {
                    throw new NullReferenceException("Config data could not be deserialized!");
                }
                // Versions up to 3 and versions 4 to 6 each have their own deprecated layout;
                // Convert is called with _header.
                if (_header.ConfigVersion <= 3)
                {
                    DeprecatedConfig.OpticalParametersV3 oldHeader = (DeprecatedConfig.OpticalParametersV3)new DataContractJsonSerializer(typeof(DeprecatedConfig.OpticalParametersV3)).ReadObject(new MemoryStream(buffer, 0, separatorIndex));
                    oldHeader.Convert(_header);
                    oldHeader.ConfigVersion = new OpticalParameters().ConfigVersion;
                }
                else if (_header.ConfigVersion <= 6)
                {
                    DeprecatedConfig.OpticalParametersV6 oldHeader = (DeprecatedConfig.OpticalParametersV6)new DataContractJsonSerializer(typeof(DeprecatedConfig.OpticalParametersV6)).ReadObject(new MemoryStream(buffer, 0, separatorIndex));
                    oldHeader.Convert(_header);
                    oldHeader.ConfigVersion = new OpticalParameters().ConfigVersion;
                }
            }
            catch (Exception exception)
            {
                // Binary header fallback, limited by HeaderBinder to header types; if it also
                // fails, the original JSON exception is thrown.
                try
                {
                    _correction.Position = 0L;
                    _header = (OpticalParameters)new BinaryFormatter { Binder = new HeaderBinder() }.Deserialize(new MemoryStream(buffer, 0, separatorIndex));
                    _header.ConfigVersion = new OpticalParameters().ConfigVersion;
                }
                catch (Exception)
                {
                    throw exception;
                }
            }
        }

        /// <summary>
        /// Binary headers hold OpticalParameters with its enums and points; any other type is refused.
        /// </summary>
        private sealed class HeaderBinder : SerializationBinder
        {
            private static readonly Type[] _headerTypes = { typeof(OpticalParameters), typeof(ScanHeadFormat), typeof(Axes), typeof(LAYERS), typeof(Point3D), typeof(Point4D) };

            /// <summary>
            /// Matches on the full type name only; the assembly name is ignored.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                return _headerTypes.FirstOrDefault(type => type.FullName == typeName) ?? throw new SerializationException($"Type {typeName} is no part of a correction file header.");
            }
        }

        /// <summary>
        /// Rounds half up by truncation: adding 2^26 + 0.5 makes the value positive, so the int
        /// cast floors it. For example −2.5 gives 67108862, then −2, and 2.7 gives 67108867, then
        /// 3; only inputs above −2^26 round this way.
        /// </summary>
        private static int FastRound(double d)
        {
            return (int)(d + 67108864.5) - 67108864;
        }

        /// <summary>
        /// Samples the table at M = 1 and drops the sampled M.
        /// </summary>
        public Point3DInt ToScanner(Point3D field)
        {
            CorrectionTable table = _CorrectionTable;
            Point4D input = new Point4D(field, 1d);
            Point3D scanner = table.Sample(in input).XYZ;
            return new Point3DInt(FastRound(scanner.X), FastRound(scanner.Y), FastRound(scanner.Z));
        }

        public Point4DInt ToScanner(Point4D field)
        {
            Point4D scanner = _CorrectionTable.Sample(in field);
            return new Point4DInt(FastRound(scanner.X), FastRound(scanner.Y), FastRound(scanner.Z), FastRound(scanner.M));
        }

        /// <summary>
        /// Inverts the cached forward table; the result shares this file's Header object.
        /// </summary>
        public InverseCorrection GetInverse()
        {
            return new InverseCorrection(CorrectionTableInverter.Invert(_CorrectionTable), Header);
        }

        public void Close()
        {
            Dispose();
        }

        /// <summary>
        /// Clears the caches and closes the stream, after which Header throws; a second call finds
        /// every field null and disposes nothing further.
        /// </summary>
        public void Dispose()
        {
            _header = null;
            _payloadStart = -1;
            _correction?.Dispose();
            _correction = null;
            _correctionTable?.Dispose();
            _correctionTable = null;
        }
    }
}
