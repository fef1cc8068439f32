/*
 * Reads and writes an XML correction table whose per-axis values are offsets from a nominal 65 ×
 * 65 grid in actuator units. Load streams the document, remembers the last opened element name in
 * lower case and reacts to each text node. Header elements set layer counts, actuator resolution
 * and field sizes; the x-axis text creates the grid from them; and each axis text is added to the
 * nominal grid positions. DoSave resamples the grid to 65 × 65 if needed, subtracts the same
 * nominal positions and writes a fixed header followed by comma-separated axis lists. Importing is
 * refused.
 */
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.Utils;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace OBNELIN.Marker.Corrections
{
    internal class CtiFormatter : CorrectionFormatter
    {
        public CtiFormatter(FieldCorrection fc) : base(fc)
        {
            SupportedTypes = new[] { CorrectionType.Cti };
        }

        public override void Import(string filename)
            => throw new NotSupportedException("The cti file formatter does not support importing files.");

        private enum ActuatorUnits { Bits16, Bits20 };
        /// <summary>
        /// Chooses the scaling, limits and ActuatorUnits text that DoSave uses. Bits16 divides
        /// values by 16 and uses a range of −32768 to 32767; Bits20 keeps values unscaled.
        /// </summary>
        private readonly ActuatorUnits _actuatorUnits = ActuatorUnits.Bits16;

        public override void Load(string filename)
        {
            string element = string.Empty;
            // These defaults apply to a table without header elements: 65 × 65 with one layer. The
            // x-numcols, y-numrows and z-numlayers elements overwrite them, but only if they
            // appear before x-axis creates the grid.
            OpticalParameters opticalParameters = new OpticalParameters
            {
                // varying defaults suggested by Obnelin, based on mirror/scanhead
                XLayers = LAYERS.C_65,
                YLayers = LAYERS.C_65,
                ZLayers = LAYERS.C_1, // usually only one layer available
            };
            // bits is the full actuator span used to turn the mm-to-actuator factors into field
            // sizes, and bitFactor scales 16-bit table values up to the 20-bit grid. Both change
            // when actuatorunits mentions 20, so that element must come before xx, yy and zz to
            // affect them.
            var bits = 65535;
            var bitFactor = Convert.ToDouble(1 << 4); // usually 16 bits per axis
            var fieldSizeX = 100000.0;
            var fieldSizeY = 100000.0;
            var fieldSizeZ = 0.0; // usually no z axis with cti files
            using (XmlTextReader xtr = new XmlTextReader(filename))
            {
                element = string.Empty;
                while (xtr.Read())
                {
                    switch (xtr.NodeType)
                    {
                        case XmlNodeType.Element:
                            // Lowercasing lets the mixed-case tags written by DoSave, such as
                            // X-NumCols, Xx and ActuatorUnits, match the lower-case cases below.
                            element = xtr.Name.ToLower();
                            break;

                        case XmlNodeType.EndElement:
                            // The name is cleared on every closing tag, so text that follows is
                            // not attributed to the element just closed.
                            element = string.Empty;
                            break;

                        case XmlNodeType.Text:
                            // Parses the current text node as one axis and adds each value to its
                            // nominal grid position. It reads xtr and opticalParameters at the
                            // moment it is called, so it uses whatever the header has set so far.
                            void LoadArray(int axis)
                            {
                                var @int = 0;
                                // Tokens that fail to parse are dropped. Where and Select run
                                // lazily, one element at a time, so each Select sees the @int
                                // written by the same element's TryParse. Leading and trailing
                                // whitespace is allowed, so the tab and newline around DoSave's
                                // lists do not lose the first or last value.
                                var m = xtr.Value.Split(',').Where(x => Int32.TryParse(x, out @int)).Select(_ => @int).ToArray();
                                // A count that differs from the product of the three layer counts
                                // leaves this axis unchanged and raises no error; for example, 65
                                // × 65 × 1 needs 4225 values.
                                if (m.Length != opticalParameters.XLayers.ToLayerCount() * opticalParameters.YLayers.ToLayerCount() * opticalParameters.ZLayers.ToLayerCount())
                                    // incorrect size
                                    return;
                                // Nominal positions span 2^20 actuator units centred on zero. With
                                // 65 columns the step is 1048576 / 64 = 16384, so column 0 sits at
                                // −524288, column 32 at 0 and column 64 at 524288.
                                var p = (1 << 20) / (_Correction.Columns - 1);
                                var b = (1 << 20) / (_Correction.Rows - 1);

                                for (var row = 0; row < _Correction.Rows; row++)
                                {
                                    var gu = row * b - (1 << 19);
                                    for (var c = 0; c < _Correction.Columns; c++)
                                    {
                                        switch (axis)
                                        {
                                            case 0:
                                                var co = c * p - (1 << 19);
                                                // Grid X holds the absolute position: a 16-bit value
                                                // of 10 at column 0 becomes 10 × 16 − 524288 =
                                                // −524128.
                                                _Correction[0, row, c] = m[c + row * _Correction.Columns] * bitFactor + co;
                                                break;
                                            case 1:
                                                // Y is built the same way but uses the row's nominal
                                                // position gu instead of the column's.
                                                _Correction[1, row, c] = m[c + row * _Correction.Columns] * bitFactor + gu;
                                                break;
                                            case 2:
                                                // Z gets no nominal offset and its sign is flipped;
                                                // DoSave flips it back.
                                                _Correction[2, row, c] = -m[c + row * _Correction.Columns] * bitFactor;
                                                break;
                                        }
                                    }
                                }
                            }

                            switch (element)
                            {
                                case "x-numcols":
                                    // A count that ToLayer rejects, for example 64, throws
                                    // ArgumentException out of Load, since nothing here catches
                                    // it.
                                    if (Int32.TryParse(xtr.Value, out var n))
                                        opticalParameters.XLayers = n.ToLayer();
                                    break;
                                case "y-numrows":
                                    if (Int32.TryParse(xtr.Value, out n))
                                        opticalParameters.YLayers = n.ToLayer();
                                    break;
                                case "z-numlayers":
                                    if (Int32.TryParse(xtr.Value, out n))
                                        opticalParameters.ZLayers = n.ToLayer();
                                    break;
                                case "actuatorunits":
                                    // Text such as bits-20 switches to a span of 2^20 − 1 with
                                    // unscaled values; any other text keeps the 16-bit defaults.
                                    if (xtr.Value.Contains("20"))
                                    {
                                        bits = 1048575;
                                        bitFactor = 1;
                                    }
                                    break;

                                case "xx": // transformation x -> x
                                    if (Double.TryParse(xtr.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out double mmToA))
                                        fieldSizeX = bits / mmToA * 1000.0;
                                    break;
                                case "yy": // transformation y -> y
                                    if (Double.TryParse(xtr.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out mmToA))
                                        fieldSizeY = bits / mmToA * 1000.0;
                                    break;
                                case "zz": // transformation z -> z
                                    if (Double.TryParse(xtr.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out mmToA))
                                        fieldSizeZ = bits / mmToA * 1000.0;
                                    break;
                                case "x-axis":
                                    // The grid is created only here, from the header values that
                                    // came before the x-axis text, and y-axis and z-axis then fill
                                    // that grid. The empty axis elements under SupplementalLayers
                                    // have no text node, so they trigger nothing.
                                    opticalParameters.FieldSize = new OBNELIN.SPICE3.Utils.Point3D(fieldSizeX, fieldSizeY, fieldSizeZ);
                                    _Correction.Create(opticalParameters);
                                    LoadArray(0);
                                    break;
                                case "y-axis":
                                    LoadArray(1);
                                    break;
                                case "z-axis":
                                    LoadArray(2);
                                    break;
                            }
                            break;
                    }
                }
            }
        }

        protected override void DoSave(string filename)
        {
            // A grid that is not 65 × 65 with one layer is passed to Interpolation to be resampled
            // to 65 × 65 before export; the arrays below take their size from the grid's Rows and
            // Columns.
            if ((_Correction.Layers != 1 || _Correction.Rows != 65 || _Correction.Columns != 65))
                Interpolation.InterpolateFieldCorrection(_Correction, 65, 65, 1, 1); // interpolate data to 65x65
            var tx = new int[_Correction.Rows * _Correction.Columns];
            var ty = new int[_Correction.Rows * _Correction.Columns];
            var tz = new int[_Correction.Rows * _Correction.Columns];
            // Bits16 undoes the ×16 applied by Load; Bits20 leaves values unscaled.
            var bitFactor = _actuatorUnits == ActuatorUnits.Bits16 ? 1.0 / (1 << 4) : 1.0;
            // Bits16 gives intMax = 2147483647 >> 16 = 32767 and intMin = ~32767 = −32768, so
            // scale is 65535. Bits20 gives 524277, −524278 and 1048555. scale goes into the
            // mm-to-actuator factors, and the minimum and strides go into TableStructure.
            var intMax = _actuatorUnits == ActuatorUnits.Bits16 ? int.MaxValue >> 16 : (1 << 19) - 11;
            var intMin = ~intMax;
            var scale = intMax - intMin;
            // This is the same nominal grid as in Load, 16384 units per step for 65 points, so
            // each written value is an offset from its nominal position. Grid X −524128 at column
            // 0 gives (−524128 + 524288) / 16 = 10, and halves are rounded away from zero.
            var bitsPerA = (1 << 20) / (_Correction.Columns - 1);
            var bitsPerB = (1 << 20) / (_Correction.Rows - 1);
            for (var row = 0; row < _Correction.Rows; row++)
            {
                var b = row * bitsPerB - (1 << 19);
                for (var c = 0; c < _Correction.Columns; c++)
                {
                    var a = c * bitsPerA - (1 << 19);
                    tx[c + row * _Correction.Columns] = (int)Math.Round((_Correction[0, row, c] - a) * bitFactor, MidpointRounding.AwayFromZero);
                    ty[c + row * _Correction.Columns] = (int)Math.Round((_Correction[1, row, c] - b) * bitFactor, MidpointRounding.AwayFromZero);
                    // Z is negated to match the sign flip in Load.
                    tz[c + row * _Correction.Columns] = -(int)Math.Round(_Correction[2, row, c] * bitFactor, MidpointRounding.AwayFromZero);
                }
            }

            using (var sw = new StreamWriter(filename))
            {
                sw.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                sw.WriteLine("<Data type=\"CorrTableData\" rev=\"2.1\">");
                sw.WriteLine("\t<TableParams>");
                sw.WriteLine("\t\t<ReferenceInformation>");
                // The file name becomes the description, with only & and < escaped for element
                // text.
                sw.WriteLine($"\t\t\t<Description>{Path.GetFileNameWithoutExtension(filename).Replace("&", "&amp;").Replace("<", "&lt;")}</Description>");
                sw.WriteLine("\t\t\t<SourceScanHeadID />");
                sw.WriteLine("\t\t\t<SourceLensID />");
                sw.WriteLine("\t\t\t<SourceSpacerID />");
                sw.WriteLine("\t\t\t<TableRevision>A</TableRevision>");
                // The creation time uses the invariant short date-and-time pattern "g".
                sw.WriteLine($"\t\t\t<TableCreationDate>{DateTime.Now.ToString("g", CultureInfo.InvariantCulture)}</TableCreationDate>");
                sw.WriteLine("\t\t\t<HeadType>Custom</HeadType>");
                sw.WriteLine("\t\t</ReferenceInformation>");
                sw.WriteLine("\t\t<Configuration>");
                // Only the first grid point decides this flag, and bool formatting writes True or
                // False.
                sw.WriteLine($"\t\t\t<ThirdAxisPresent>{!(_Correction[2, 0, 0] == 0)}</ThirdAxisPresent>");
                sw.WriteLine("\t\t\t<PreserveCalFactors>true</PreserveCalFactors> ");
                sw.WriteLine("\t\t\t<CalibrateRectangularField>false</CalibrateRectangularField> ");
                sw.WriteLine("\t\t\t<TableDataHasBeenCorrectedFromDesign>false</TableDataHasBeenCorrectedFromDesign>");
                // most obnelin heads use 16 bits, and it's the only method tested so far
                sw.WriteLine($"\t\t\t<ActuatorUnits>{(_actuatorUnits == ActuatorUnits.Bits16 ? "bits-16" : "bits-20")}</ActuatorUnits>");
                sw.WriteLine("\t\t</Configuration>");
                sw.WriteLine("\t\t<DesignErrorComponents>");
                sw.WriteLine("\t\t\t<Mirrors>true</Mirrors>");
                sw.WriteLine("\t\t\t<Lens>true</Lens>");
                sw.WriteLine("\t\t\t<DistortionFactor>-2.0</DistortionFactor>");
                sw.WriteLine("\t\t\t<PincushionFactor>1.0</PincushionFactor>");
                sw.WriteLine("\t\t</DesignErrorComponents>");
                sw.WriteLine("\t\t<HeadParameters>");
                // MaxAngleX and MaxAngleY are treated as radians, halved and converted to degrees.
                // WorkingDistance and FocalLength below are divided by 1000 to give mm.
                sw.WriteLine($"\t\t\t<XGalvoMechHalfAngle-deg>{((_Correction.OpticalParam.MaxAngleX / 2) / Math.PI * 180).ToString(CultureInfo.InvariantCulture)}</XGalvoMechHalfAngle-deg> ");
                sw.WriteLine($"\t\t\t<YGalvoMechHalfAngle-deg>{((_Correction.OpticalParam.MaxAngleY / 2) / Math.PI * 180).ToString(CultureInfo.InvariantCulture)}</YGalvoMechHalfAngle-deg> ");
                sw.WriteLine($"\t\t\t<RefSurfaceToWorkSurfaceDist-mm>{(_Correction.OpticalParam.WorkingDistance / 1000).ToString(CultureInfo.InvariantCulture)}</RefSurfaceToWorkSurfaceDist-mm> ");
                sw.WriteLine($"\t\t\t<LensFocalLength-mm>{(_Correction.OpticalParam.FocalLength / 1000).ToString(CultureInfo.InvariantCulture)}</LensFocalLength-mm>");
                sw.WriteLine("\t\t\t<LensMaxMechHalfAngle-deg>11.25</LensMaxMechHalfAngle-deg>");
                sw.WriteLine("\t\t\t<E1E2Spacing>65.0</E1E2Spacing>");
                sw.WriteLine("\t\t\t<ZCalFactorCoeffs/>");
                sw.WriteLine("\t\t\t<e1e2Coeffs/>");
                sw.WriteLine("\t\t</HeadParameters>");
                sw.WriteLine("\t\t<mmToActuatorSpaceTransform>");
                // Xx, Yy and Zz are the actuator span divided by the field size and multiplied by
                // 1000, which mirrors the field-size formula that Load applies to xx, yy and zz.
                sw.WriteLine($"\t\t\t<Xx>{(scale / _Correction.FieldSizeX * 1000).ToString(CultureInfo.InvariantCulture)}</Xx>");
                sw.WriteLine("\t\t\t<Yx>0</Yx>");
                sw.WriteLine("\t\t\t<Zx>0</Zx>");
                sw.WriteLine("\t\t\t<Dx>0</Dx>");
                sw.WriteLine("\t\t\t<Xy>0</Xy>");
                sw.WriteLine($"\t\t\t<Yy>{(scale / _Correction.FieldSizeY * 1000).ToString(CultureInfo.InvariantCulture)}</Yy>");
                sw.WriteLine("\t\t\t<Zy>0</Zy>");
                sw.WriteLine("\t\t\t<Dy>0</Dy>");
                sw.WriteLine("\t\t\t<Xz>0</Xz>");
                sw.WriteLine("\t\t\t<Yz>0</Yz>");
                sw.WriteLine($"\t\t\t<Zz>{(scale / _Correction.FieldSizeZ * 1000).ToString(CultureInfo.InvariantCulture)}</Zz>");
                sw.WriteLine("\t\t\t<Dz>0</Dz>");
                sw.WriteLine("\t\t</mmToActuatorSpaceTransform>");
                sw.WriteLine("\t\t<TableStructure>");
                sw.WriteLine($"\t\t\t<XActuatorMin>{intMin}</XActuatorMin>");
                // Each stride is the span divided by the point count using integer division, for
                // example 65535 / 65 = 1008 for 16-bit units. The Z stride also uses the column
                // count.
                sw.WriteLine($"\t\t\t<XActuatorStride>{(intMax - intMin) / (_Correction.Columns)}</XActuatorStride>");
                sw.WriteLine($"\t\t\t<X-NumCols>{_Correction.Columns}</X-NumCols>");
                sw.WriteLine($"\t\t\t<YActuatorMin>{intMin}</YActuatorMin>");
                sw.WriteLine($"\t\t\t<YActuatorStride>{(intMax - intMin) / (_Correction.Rows)}</YActuatorStride>");
                sw.WriteLine($"\t\t\t<Y-NumRows>{_Correction.Rows}</Y-NumRows>");
                sw.WriteLine($"\t\t\t<ZActuatorMin>{intMin}</ZActuatorMin>");
                sw.WriteLine($"\t\t\t<ZActuatorStride>{(intMax - intMin) / (_Correction.Columns)}</ZActuatorStride>");
                sw.WriteLine("\t\t\t<Z-NumLayers>1</Z-NumLayers>");
                sw.WriteLine("\t\t</TableStructure>");
                sw.WriteLine("\t</TableParams>");
                sw.WriteLine("\t<x-axis>");
                sw.Write("\t");
                // Each list is flattened row by row, at index c + row × Columns, on one line after
                // a tab; Load's whitespace-tolerant parse reads the tokens back in the same order.
                sw.Write(string.Join(",", tx));
                sw.WriteLine("\t</x-axis>");
                sw.WriteLine("\t<y-axis>");
                sw.Write("\t");
                sw.Write(string.Join(",", ty));
                sw.WriteLine("\t</y-axis>");
                sw.WriteLine("\t<z-axis>");
                sw.Write("\t");
                sw.Write(string.Join(",", tz));
                sw.WriteLine("\t</z-axis>");
                // An empty supplemental layer is written each time; its self-closing axis elements
                // carry no values.
                sw.WriteLine("\t<SupplementalLayers>");
                // The document is written as raw text, so the values are not
                // XML-escaped.
                sw.WriteLine("\t\t<Layer ZOffset=''>");
                sw.WriteLine("\t\t\t <x-axis />");
                sw.WriteLine("\t\t\t <y-axis />");
                sw.WriteLine("\t\t\t <z-axis />");
                sw.WriteLine("\t\t</Layer>");
                sw.WriteLine("\t</SupplementalLayers>");
                sw.WriteLine("</Data>");
                sw.Close();
            }
        }
    }
}
