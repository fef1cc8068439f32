/*
 * Maps scanner coordinates back to field coordinates by sampling a correction table, and keeps two
 * optical headers beside it. The first is the original header, which identifies the forward
 * correction. The second is a clone whose layer counts and input scale and offset are derived from
 * the table. Store writes the table and the adapted header to a correction file, with the original
 * header embedded as JSON extra info. Load reverses this. IsInverseOf compares the original
 * header's Hash with another header. After Dispose the table is null, so table-backed members can
 * no longer be used.
 */
using OBNELIN.SPICE3.Utils;
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace OBNELIN.SPICE3 {

    public class InverseCorrection : IDisposable {
        private CorrectionTable _correctionTable;
        private readonly OpticalParameters _originalHeader;
        private readonly OpticalParameters _header;

        /// <summary>
        /// The table counts as 4D only when its output range varies along M. Equal M bounds mean
        /// the M output is constant.
        /// </summary>
        public bool Is4D => _correctionTable.OutMin.M != _correctionTable.OutMax.M;
        public Point4DInt Dimensions => _correctionTable.Dimensions;

        /// <summary>
        /// The provided settings in this header are incorrect and must be adapted to specific job requirements before use.
        /// Though some settings are suggested they must be properly validated
        /// </summary>
        public OpticalParameters Header => _header;

        /// <summary>
        /// Reads and writes the original header, not Header. Store builds its tables from
        /// Header.FieldSize, so setting this only changes the JSON-embedded original header.
        /// </summary>
        public Point3D FieldSize {
            get => _originalHeader.FieldSize;
            set => _originalHeader.FieldSize = value;
        }

        public double MaxMagnification {
            get => _originalHeader.MaxMagnification;
            set => _originalHeader.MaxMagnification = value;
        }

        /// <summary>
        /// Returns the index of the highest set bit, or -1 for zero. For example, a dimension of
        /// 257 gives FindLastBit(256) = 8, and a dimension of 1 gives -1.
        /// </summary>
        private static int FindLastBit(int i) {
            for (int b = 31; b >= 0; b--) {
                if ((i & 1 << b) != 0) {
                    return b;
                }
            }
            return -1;
        }

        internal InverseCorrection(CorrectionTable correctionTable, OpticalParameters originalHeader) {
            _correctionTable = correctionTable;
            _originalHeader = originalHeader;
            // The clone keeps the layer and input edits below off the original header. Values that
            // do not survive DataContract serialization come back at their init defaults.
            _header = originalHeader.Clone();
            _header.XLayers = (LAYERS)FindLastBit(correctionTable.Dimensions.X - 1);
            _header.YLayers = (LAYERS)FindLastBit(correctionTable.Dimensions.Y - 1);
            _header.ZLayers = (LAYERS)FindLastBit(correctionTable.Dimensions.Z - 1);
            _header.MLayers = (LAYERS)FindLastBit(correctionTable.Dimensions.M - 1);
            // 1048576 is 2^20, divided per axis by the input range. If InMin equals InMax on an
            // axis, the division yields infinity or NaN, and NonFiniteToZero turns it into 0.
            _header.InputScale = CorrectionTable.NonFiniteToZero((1048576.0 / (correctionTable.InMax - correctionTable.InMin)));
            // With this offset, x/range + offset maps InMin to -0.5 and InMax to 0.5. For example,
            // InMin -1 and InMax 1 give an offset of 0.
            _header.InputOffset = CorrectionTable.NonFiniteToZero((-0.5 - correctionTable.InMin / (correctionTable.InMax - correctionTable.InMin)));
        }

        private InverseCorrection(CorrectionFile cf) {
            _correctionTable = cf.ExtractCorrectionTable();
            _header = cf.Header;
            // Setting original header from extra info
            using (MemoryStream ms = new MemoryStream()) {
                // leaveOpen is true, so disposing the writer flushes the JSON into ms without
                // closing it. The encoding writes no BOM ahead of the JSON.
                using (StreamWriter sw = new StreamWriter(ms, new UTF8Encoding(false), 4096, true)) {
                    sw.Write(cf.GetExtraInfo());
                }
                ms.Position = 0;
                var ser = new DataContractJsonSerializer(typeof(OpticalParameters));
                _originalHeader = (OpticalParameters)ser.ReadObject(ms);
            }
        }

        public bool IsInverseOf(string correctionFilePath) {
            using (var cf = CorrectionFile.OpenRead(correctionFilePath)) {
                return IsInverseOf(cf);
            }
        }

        public bool IsInverseOf(CorrectionFile cf) => IsInverseOf(cf.Header);

        public bool IsInverseOf(OpticalParameters op) => _originalHeader.Hash.Equals(op.Hash);

        /// <summary>
        /// The 3D point is sampled as a 4D point with M = 0, and the M component of the result is
        /// dropped.
        /// </summary>
        public Point3D FromScanner(Point3DInt scanner) => FromScanner(new Point4D(1.0 * scanner, 0)).XYZ;

        public Point4D FromScanner(Point4DInt scanner) => FromScanner(1.0 * scanner);

        public Point4D FromScanner(Point4D scanner) => _correctionTable.Sample(scanner);

        public void Store(String path) {
            // Serializing original header as extra info
            string extraInfo;
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(OpticalParameters));
            using (MemoryStream ms = new MemoryStream()) {
                ser.WriteObject(ms, _originalHeader);
                ms.Position = 0;
                extraInfo = new StreamReader(ms).ReadToEnd();
            }
            CorrectionFile.Create(path, _header, CorrectionFile.TablesToStream(_correctionTable, _header.FieldSize), true, true, extraInfo).Dispose();
        }

        public static InverseCorrection Load(String path) {
            // The using declaration disposes the file only after the constructor has already
            // extracted the table and headers.
            using var cf = CorrectionFile.Open(path, true, false);
            return new InverseCorrection(cf);
        }

        // ---------------------------------- Required to fulfill the IDisposable interface ----------------------------------
        public void Dispose() {
            // Setting the field to null lets repeated Dispose calls do nothing.
            _correctionTable?.Dispose();
            _correctionTable = null;
        }
    }
}
