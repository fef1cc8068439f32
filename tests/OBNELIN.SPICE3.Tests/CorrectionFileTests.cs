/*
 * Builds a correction file from a known scanner model, writes it through CorrectionFileLib into a
 * fresh temporary directory, and checks that it reads back with the same table, header fields and
 * hash. It also checks that the file's inverse maps scanner bits back to the field and that
 * damaged or foreign headers are refused. xUnit creates one instance per test, so _dir is a new
 * directory for each test and Dispose deletes it with everything written into it. CreateFile is
 * the shared first step: NewHeader fixes the parameters, Table samples Scanner on the grid those
 * parameters imply, and the packed table goes to Create.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.Correction;
using OBNELIN.SPICE3.Utils;
using Xunit;

public class CorrectionFileTests : IDisposable
{
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sc3-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly CorrectionFileLib _lib = new CorrectionFileLib();

    public void Dispose() => Directory.Delete(_dir, true);

    // A 9 x 9 grid over a 100 mm field: 8 bits per micron plus a small pincushion term.
    static Point3DInt Scanner(double x, double y) =>
        new Point3DInt((int)Math.Round(8 * x + 2e-5 * x * y), (int)Math.Round(8 * y + 2e-5 * x * y), 0);

    static OpticalParameters NewHeader(LAYERS layers) => new OpticalParameters
    {
        HeadFormat = ScanHeadFormat.XY2_Single3D,
        XLayers = layers,
        YLayers = layers,
        ZLayers = LAYERS.L1,
        MLayers = LAYERS.L1,
        MaxMagnification = 1,
        FieldSize = new Point3D(100000, 100000, 0),
    };

    static List<ulong> Table(OpticalParameters header)
    {
        var table = new List<ulong>();
        // Points per side are 2^XLayers + 1, so the grid includes both field edges; for the
        // default layers the first test expects 9, giving 81 entries in row order with x changing
        // fastest.
        int n = (1 << (int)header.XLayers) + 1;
        for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++)
            {
                // With n = 9 the step is 100000 / 8 = 12500, so i = 0 samples x = -50000 and i = 8
                // samples x = 50000; at that corner Scanner gives -400000 + 50000 = -350000 per
                // axis, stored as -350000 + 524288 = 174288.
                var s = Scanner(-50000 + i * 100000 / (n - 1), -50000 + j * 100000 / (n - 1));
                // 21 bits per axis, stored with the zero at 2^19.
                table.Add((ulong)(s.X + (1 << 19)) | (ulong)(s.Y + (1 << 19)) << 21 | (ulong)(s.Z + (1 << 19)) << 42);
            }
        return table;
    }

    string CreateFile(out OpticalParameters header, out List<ulong> table, LAYERS layers = LAYERS.L9)
    {
        header = NewHeader(layers);
        table = Table(header);
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        // BinaryWriter writes each ulong as eight little-endian bytes in list order, and leaves
        // the stream positioned at its end when it is handed to Create.
        table.ForEach(writer.Write);
        string path = Path.Combine(_dir, "head." + CorrectionFile.FileExtension);
        // Only the written file is used afterwards, so the object Create returns is disposed at
        // once; the first test expects Create to have filled in header.Hash.
        _lib.Create(path, header, stream).Dispose();
        return path;
    }

    [Fact]
    public void CreatedFileOpensWithSameTableParametersAndHash()
    {
        string path = CreateFile(out var header, out var table);
        Assert.False(string.IsNullOrEmpty(header.Hash));

        using (var cf = _lib.OpenRead(path))
        {
            Assert.Equal(table, cf.Read(0).ToList());
            Assert.True(cf.Header.EqualLayers(header));
            Assert.Equal(header.FieldSize, cf.Header.FieldSize);
            Assert.Equal(header.HeadFormat, cf.Header.HeadFormat);
            Assert.Equal(header.Hash, cf.Header.Hash);
            Assert.Equal(new Point4DInt(9, 9, 1, 1), cf.Dimensions);
            // Between grid points the table is interpolated.
            Assert.Equal(Scanner(12500, -25000), cf.ToScanner(new Point3D(12500, -25000, 0)));
        }
        Assert.Equal(header.Hash, _lib.GetOpticalParameters(path).Hash);
    }

    [Fact]
    public void InverseCorrectionTakesScannerBitsBackToTheField()
    {
        string path = CreateFile(out _, out _);
        string inversePath = Path.Combine(_dir, "head-inverse." + CorrectionFile.FileExtension);
        // The inverse is built and stored while the file is open, then both files are reopened
        // from disk, so the checks below cover the stored form.
        using (var cf = _lib.OpenRead(path))
        using (var inverse = cf.GetInverse())
            inverse.Store(inversePath);

        using (var cf = _lib.OpenRead(path))
        using (var inverse = _lib.OpenInverseCorrection(inversePath))
        {
            Assert.True(inverse.IsInverseOf(cf));
            foreach (var field in new[] { new Point3D(0, 0, 0), new Point3D(20000, -30000, 0), new Point3D(-43000, 41000, 0) })
            {
                Point3D back = inverse.FromScanner(cf.ToScanner(field));
                // Scanner positions are rounded to whole bits at 8 per micron, so the round trip
                // is not exact and only has to come back within 1 of the start.
                Assert.True((back - field).Magnitude < 1, $"{field} came back as {back}");
            }
            // A normal correction file is no inverse one.
            var ex = Assert.Throws<FormatException>(() => _lib.OpenInverseCorrection(path));
            Assert.Contains("this is a normal correction file", ex.Message);
        }
    }

    [Fact]
    public void InverseOfAThreePointTableIsFound()
    {
        // Nine entries: from six processors on, the search for the table's extremes meets blocks past its end.
        string path = CreateFile(out _, out _, LAYERS.L3);
        using (var cf = _lib.OpenRead(path))
        using (var inverse = cf.GetInverse())
        {
            var field = new Point3D(20000, -30000, 0);
            Point3D back = inverse.FromScanner(cf.ToScanner(field));
            Assert.True((back - field).Magnitude < 1, $"{field} came back as {back}");
        }
    }

    [Fact]
    public void DamagedHeaderIsRefused()
    {
        string path = CreateFile(out _, out _);
        byte[] bytes = File.ReadAllBytes(path);
        // The header ends at the separator that starts with 198, 45, 234; break it.
        int separator = bytes.AsSpan().IndexOf(new byte[] { 198, 45, 234 });
        // Zeroing the separator's second byte removes the three-byte sequence, and OpenRead must
        // then report the missing header.
        bytes[separator + 1] = 0;
        File.WriteAllBytes(path, bytes);

        var ex = Assert.Throws<FormatException>(() => _lib.OpenRead(path));
        Assert.Equal("No header found in correction file!", ex.Message);
    }

    [Serializable]
    public class NotAHeader
    {
        /// <summary>
        /// Static, so the test can see after OpenRead fails whether an instance was ever built;
        /// only Done sets it, and the formatter calls Done after deserializing an object.
        /// </summary>
        public static bool Read;

        [OnDeserialized]
        void Done(StreamingContext context) => Read = true;
    }

    // Older files hold the header in binary form before the separator.
    static void WriteBinaryHeader(string path, object header)
    {
        byte[] bytes = File.ReadAllBytes(path);
        int separator = bytes.AsSpan().IndexOf(new byte[] { 198, 45, 234 });
        var stream = new MemoryStream();
        new BinaryFormatter().Serialize(stream, header);
        // Everything from the separator on is kept, so only the header part is replaced and the
        // table bytes stay as written.
        stream.Write(bytes, separator, bytes.Length - separator);
        File.WriteAllBytes(path, stream.ToArray());
    }

    [Fact]
    public void BinaryHeaderIsReadAndNoOtherTypeInItsPlace()
    {
        string path = CreateFile(out var header, out var table);
        WriteBinaryHeader(path, header);
        using (var cf = _lib.OpenRead(path))
        {
            Assert.Equal(table, cf.Read(0).ToList());
            Assert.Equal(header.FieldSize, cf.Header.FieldSize);
            Assert.Equal(header.Hash, cf.Header.Hash);
        }

        // A serializable object of another type now sits where the header belongs; NotAHeader.Read
        // staying false shows it was never deserialized.
        WriteBinaryHeader(path, new NotAHeader());
        // The JSON reader's error is reported.
        Assert.ThrowsAny<System.Xml.XmlException>(() => _lib.OpenRead(path));
        Assert.False(NotAHeader.Read);
    }
}
