/*
 * Reads and writes power corrections as .pc3 correction files, one table per channel, with each
 * channel becoming one axis of the correction. Load sizes the correction from the file header's
 * layer counts and table count, then fills it by dividing each stored word by 0x20000. DoSave goes
 * the other way: it writes the header layer fields from the correction's dimensions and multiplies
 * each factor back. Both walk the grid in the same nesting, magnification outermost and column
 * innermost, so a saved file loads back into the same positions.
 */
using OBNELIN.SPICE3;
using System;
using System.Collections.Generic;
using System.IO;

namespace OBNELIN.Marker.Corrections {

    /// <summary>
    /// Power correction formatter: the card's correction file with one table per power channel.
    /// Each grid point is one 64-bit word holding the power factor, 0x20000 for a factor of 1, in
    /// the order the card's power correction reads it: X fastest, then Y, Z and magnification.
    /// </summary>
    internal class Pc3Formatter : CorrectionFormatter {

        private const double _factorOne = 0x20000;

        public Pc3Formatter(FieldCorrection fc) : base(fc) {
            SupportedTypes = new[] {
                CorrectionType.PowerCorrection
            };
        }

        public override void Import(string filename) => throw new NotSupportedException("Power corrections are read from .pc3 files only");

        public override void Load(string filename) {
            try {
                using (var file = CorrectionFile.OpenRead(filename)) {
                    var head = file.Header;
                    var channels = file.TableCount;
                    // Rows come from YLayers and columns from XLayers, and the number of tables
                    // sets the number of axes.
                    _Correction.Create(head.YLayers.ToLayerCount(), head.XLayers.ToLayerCount(), head.ZLayers.ToLayerCount(), head.MLayers.ToLayerCount(), channels);
                    _Correction.OpticalParam = head;
                    for (int channel = 0; channel < channels; ++channel)
                        using (var values = file.Read(channel).GetEnumerator())
                            for (int m = 0; m < _Correction.Magnifications; m++)
                                for (int l = 0; l < _Correction.Layers; l++)
                                    for (int r = 0; r < _Correction.Rows; r++)
                                        for (int c = 0; c < _Correction.Columns; c++) {
                                            // A table shorter than the grid stops the load, and
                                            // any error here is rethrown below as an IOException
                                            // naming the file.
                                            if (!values.MoveNext()) throw new IOException("Not enough data in the correction file");
                                            _Correction[channel, m, l, r, c] = values.Current / _factorOne;
                                        }
                    _Correction.InitialOpticalParameters = head.Clone();
                }
            } catch (Exception e) {
                throw new IOException($"Error reading correction file: {filename}\nThe following error occurred:\n", e);
            }
        }

        protected override void DoSave(string filename) {
            var opt = _Correction.OpticalParam;
            opt.XLayers = _Correction.Columns.ToLayer();
            opt.YLayers = _Correction.Rows.ToLayer();
            opt.ZLayers = _Correction.Layers.ToLayer();
            opt.MLayers = _Correction.Magnifications.ToLayer();
            var tables = new List<Stream>();
            // Convert.ToUInt64 rounds to the nearest integer, so a factor of 1.5 is stored as
            // 0x30000, and a negative factor throws an OverflowException.
            for (int channel = 0; channel < _Correction.Axes; ++channel) {
                var ms = new MemoryStream();
                // leaveOpen keeps the MemoryStream usable after the writer is disposed.
                using (var bw = new BinaryWriter(ms, System.Text.Encoding.UTF8, true))
                    for (int m = 0; m < _Correction.Magnifications; m++)
                        for (int l = 0; l < _Correction.Layers; l++)
                            for (int r = 0; r < _Correction.Rows; r++)
                                for (int c = 0; c < _Correction.Columns; c++)
                                    bw.Write(Convert.ToUInt64(_Correction[channel, m, l, r, c] * _factorOne));
                // Rewound so that each table is read from its start.
                ms.Position = 0;
                tables.Add(ms);
            }
            // Create gets the header and the tables in channel order, and the returned object is
            // disposed at once.
            using (CorrectionFile.Create(filename, opt, tables)) { }
        }
    }
}
