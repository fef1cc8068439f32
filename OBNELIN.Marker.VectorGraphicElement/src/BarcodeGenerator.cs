/*
 * Turns a barcode profile into vector graphic layers by configuring a TBarCode Barcode object and
 * collecting the geometry it reports through custom-drawing callbacks. GenerateBarcode copies the
 * profile settings onto the library object and picks the concrete symbology. It then measures the
 * symbol, derives a target width and height, and calls DrawCustom, during which local handlers add
 * one closed rectangle path per bar to the first layer and one new layer per text item. Afterwards
 * every layer is moved so their combined bounding box is centred on the origin. Inverted output
 * then gets either a frame path (1D) or the complementary set of cells (2D). _globalScale is
 * instance state that each call overwrites and the handlers read, so calls on one instance must
 * not overlap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using GlmSharp;
using MIConvexHull;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.VectorGraphicElement.Barcode;
using TECIT.TBarCode;
using BarcodeType = OBNELIN.Marker.VectorGraphicElement.Barcode.BarcodeType;
using SizeMode = TECIT.TBarCode.SizeMode;
using Math = System.Math;

namespace OBNELIN.Marker.VectorGraphicElement
{
    /// <summary>
    /// Its parameterless constructor resolves both collaborators from InstanceResolver, so
    /// instances only work where those registrations exist.
    /// </summary>
    internal class BarcodeGenerator
    {
        /// <summary>
        /// Called once per generation to create the layer that receives every bar path.
        /// </summary>
        private Func<VectorGraphicLayer> _layerFactory;
        /// <summary>
        /// Used only by the text handler; each call yields a separate layer for one text item.
        /// </summary>
        private TextGenerator _textGenerator;

        private double _globalScale = 10; // <- results in layer aabb of 100 in case of a size of 1000 because of Width = TotalHeight/Size * GScale;
        /// <summary>
        /// Moves each rectangle edge inward by this amount on each side; with 0, bar paths match
        /// the library's bar rectangles exactly.
        /// </summary>
        private readonly double _padding = 0; //  padding = 2 => 1 mm offset left + right, top + bottom

        public BarcodeGenerator()
        {
            InjectDependencies();
        }

        private void InjectDependencies()
        {
            this._layerFactory = InstanceResolver.Create<Func<VectorGraphicLayer>>();
            this._textGenerator = InstanceResolver.Create<TextGenerator>();
        }

        /// <summary>
        /// Returns the bar layer first, then any text layers. Rows and columns come from the
        /// library's module counts. Library failures are rethrown as ArgumentException, or as
        /// NotImplementedException for Codabar18.
        /// </summary>
        public IList<VectorGraphicLayer> GenerateBarcode(BaseBarcodeProfile profile, out int numberOfRows, out int numberOfColumns)
        {
            // None returns an empty list and zero counts without creating a library object.
            if(profile.Type == BarcodeType.None)
            {
                    numberOfRows = numberOfColumns = 0;
                    return new List<VectorGraphicLayer>();
            }

            // Index 0 stays the bar layer because the text handler only appends; Invert2D and the
            // inversion frame rely on that.
            var layers = new List<VectorGraphicLayer> { _layerFactory() };
            var barLayer = layers[0];

            var noFixedHeight = !profile.Height.HasValue;
            // For example, Size 1000 without Height gives a scale of 10, and Height 20 gives 90.
            _globalScale = noFixedHeight ? profile.Size / 100 : profile.Height.Value * 4.5; // NOTE: 4.5 old scale factor *10
            var barcode = new TECIT.TBarCode.Barcode
            {
                BackgroundColor = Color.Black, 
                BarcodeColor = Color.White, 
                Data = profile.Data,
                Font = new Font(FontFamily.GenericMonospace, 20),
                CheckdigitMethod = CheckdigitMethod.None,
                Codepage = CodePage.UTF8Unicode,
                TranslateEscapeSequences = profile.TranslateEscapeSequences,
                IsTextVisible = profile.ShowBarcodeText
                
            };
            barcode.QuietZones.Unit = QuietZoneUnit.WBar;
            // All four quiet zones start with the profile size in WBar units; single-row codes
            // lose top and bottom later.
            barcode.QuietZones.Left.Size = barcode.QuietZones.Top.Size = barcode.QuietZones.Right.Size = barcode.QuietZones.Bottom.Size = profile.QuietZoneSize;
            barcode.BarWidthReductionUnit = BarWidthReductionUnit.WidthInPoints;
            barcode.License(@"Mem: Example Licensee, XX-00000", LicenseType.DeveloperOrWeb, 1, "LICENSE-KEY-PLACEHOLDER", TBarCodeProduct.TBarCode9000);

            // Profile types numbered 1000 or higher are family types with no direct library
            // counterpart, so they start as None and must be resolved by the switch below.
            var barcodeType = BarcodeType.None;
            if ((int)profile.Type < 1000)
                barcodeType = profile.Type;

            // Specific profiles carry settings that are copied to the library. Generic profiles
            // only choose a default member of a family type.
            if (!(profile is GenericBarcodeProfile))
            {
                switch (profile.Type)
                {
                    case BarcodeType.DataMatrix:
                        var dmProfile = (DataMatrixProfile) profile;
                        // Enum.Parse maps by member name, so profile and library enums must share
                        // names. This runs outside the try block, so a mismatch surfaces as the
                        // raw parse exception.
                        barcode.DataMatrix.Format = (DataMatrixFormat) Enum.Parse(typeof(DataMatrixFormat), dmProfile.Format.ToString());
                        barcode.DataMatrix.IsRectangular = dmProfile.IsRectangular;
                        barcode.DataMatrix.ShallEnforceBinaryEncoding = dmProfile.ShallEnforceBinaryEncoding;
                        barcode.DataMatrix.Size = (DataMatrixSize)Enum.Parse(typeof(DataMatrixSize), dmProfile.Cells.ToString());
                        barcode.DataMatrix.StructuredAppendFileId = dmProfile.StructuredAppendFileId;
                        barcode.DataMatrix.StructuredAppendIndex = dmProfile.StructuredAppendIndex;
                        barcode.DataMatrix.StructuredAppendSum = dmProfile.StructuredAppendSum;
                        // Subset values are cast numerically and must match a BarcodeType member
                        // that the library also knows.
                        barcodeType = (BarcodeType)dmProfile.Subset;
                        break;
                    case BarcodeType.MicroQRCode:
                    case BarcodeType.QRCode:
                        // MicroQR sets its own settings and then falls into the QR block, which
                        // casts the same profile to QrCodeProfile. Only QRCode takes barcodeType
                        // from Standard; MicroQR keeps the value set above.
                        if (profile.Type == BarcodeType.MicroQRCode)
                        {
                            var mProfile = (MicroQrCodeProfile) profile;
                            barcode.MicroQRCode.MaskPattern = (MicroQRCodeMaskPattern)Enum.Parse(typeof(MicroQRCodeMaskPattern), mProfile.MaskPattern.ToString());
                            barcode.MicroQRCode.Version = (MicroQRCodeVersion)Enum.Parse(typeof(MicroQRCodeVersion), mProfile.Version.ToString());
                        }

                        var qrProfile = (QrCodeProfile)profile;
                        barcode.QRCode.Version = (QRCodeVersion) Enum.Parse(typeof(QRCodeVersion), qrProfile.Version.ToString());
                        barcode.QRCode.ErrorCorrectionLevel = (QRCodeErrorCorrectionLevel)Enum.Parse(typeof(QRCodeErrorCorrectionLevel), qrProfile.ErrorCorrectionLevel.ToString());
                        barcode.QRCode.Format = (QRCodeFormat) Enum.Parse(typeof(QRCodeFormat), qrProfile.Format.ToString());
                        barcode.QRCode.FormatApplicationIndicator = qrProfile.FormatApplicationIndicator;
                        barcode.QRCode.KanjiChineseCompaction = (QRCodeMultiByteCompaction) Enum.Parse(typeof(QRCodeMultiByteCompaction), qrProfile.KanjiChineseCompaction.ToString());
                        barcode.QRCode.MaskPattern = (QRCodeMaskPattern) Enum.Parse(typeof(QRCodeMaskPattern), qrProfile.MaskPattern.ToString());
                        barcode.QRCode.StructuredAppendIndex = qrProfile.StructuredAppendIndex;
                        barcode.QRCode.StructuredAppendParity = qrProfile.StructuredAppendParity;
                        barcode.QRCode.StructuredAppendSum = qrProfile.StructuredAppendSum;
                        if (qrProfile.Type == BarcodeType.QRCode)
                            barcodeType = (BarcodeType)qrProfile.Standard;
                        break;
                    case BarcodeType.Code128:
                        var c128profile = (Code128Profile) profile;
                        barcodeType = (BarcodeType)c128profile.Subset;
                        // The reduction is scaled by 100, e.g. 0.15 becomes 15, in the
                        // WidthInPoints unit chosen above.
                        barcode.BarWidthReduction = ((Code128Profile)profile).BarWidthReduction * 100;
                        // In width mode a module width of -1 leaves the module width to the
                        // library. Otherwise the profile's scale fixes the module width.
                        if (c128profile.SizeMode == SizeMode1D.Width)
                        {
                            barcode.SizeMode = SizeMode.Width;
                            barcode.ModuleWidth = -1;
                        }
                        else
                        {
                            barcode.SizeMode = SizeMode.ModuleWidth;
                            barcode.ModuleWidth = c128profile.ModuleWidthScale;
                        }
                        break;
                    case BarcodeType.CodablockF:
                        var cbfProfile = (CodablockFProfile) profile;
                        barcodeType = (BarcodeType)cbfProfile.Subset;
                        barcode.CodablockF.Format = (CodablockFFormat) Enum.Parse(typeof(CodablockFFormat), cbfProfile.Format.ToString());
                        barcode.CodablockF.NumberOfColumns = cbfProfile.NumberOfColumns;
                        barcode.CodablockF.NumberOfRows = cbfProfile.NumberOfRows;
                        barcode.CodablockF.RowHeight = cbfProfile.RowHeight;
                        barcode.CodablockF.RowSeparatorHeight = cbfProfile.RowSeparatorHeight;
                        break;
                    case BarcodeType.Code2Of5:
                        var c2of5Profile = (Code2Of5Profile) profile;
                        barcode.Code2Of5.AutoCorrection = c2of5Profile.AutoCorrection;
                        barcodeType = (BarcodeType)c2of5Profile.Subset;
                        break;
                    case BarcodeType.Code:
                        var codeProfile = (CodeProfile) profile;
                        barcodeType = (BarcodeType)codeProfile.Subset;
                        if (codeProfile.Subset == CodeProfile.CodeType.Code39 ||
                            codeProfile.Subset == CodeProfile.CodeType.Code39Extended ||
                            codeProfile.Subset == CodeProfile.CodeType.HibcLic39 ||
                            codeProfile.Subset == CodeProfile.CodeType.HibcPas39)
                        {
                            // The invariant culture keeps a point as the decimal separator, so a
                            // ratio of 2.5 yields "1:2.5:1:2.5".
                            var ratio = codeProfile.NarrowWideRatio.ToString(CultureInfo.InvariantCulture);
                            barcode.Ratio = "1:" + ratio + ":1:" + ratio;
                        }

                        barcode.BarWidthReduction = ((CodeProfile)profile).BarWidthReduction * 100;
                        if (codeProfile.SizeMode == SizeMode1D.Width)
                        {
                            barcode.SizeMode = SizeMode.Width;
                            barcode.ModuleWidth = -1;
                        }
                        else
                        {
                            barcode.SizeMode = SizeMode.ModuleWidth;
                            barcode.ModuleWidth = codeProfile.ModuleWidthScale;
                        }
                        break;
                    case BarcodeType.Ean:
                        barcodeType = (BarcodeType)((EanProfile) profile).Subset;
                        barcode.BarWidthReduction = ((EanProfile) profile).BarWidthReduction * 100;
                        break;
                    case BarcodeType.Gs1DataBar:
                        barcodeType = (BarcodeType)((Gs1DataBarProfile) profile).Subset; 
                        break;
                    case BarcodeType.Pdf417:
                        var pdfProfile = (Pdf417Profile) profile;
                        barcodeType = (BarcodeType)pdfProfile.Subset;
                        barcode.Pdf417.EncodingMode = (PdfEncodingMode) Enum.Parse(typeof(PdfEncodingMode), pdfProfile.EncodingMode.ToString());
                        barcode.Pdf417.ErrorCorrectionLevel = pdfProfile.ErrorCorrectionLevel;
                        barcode.Pdf417.NumberOfColumns = pdfProfile.NumberOfColumns;
                        barcode.Pdf417.NumberOfRows = pdfProfile.NumberOfRows;
                        barcode.Pdf417.RowColumnRatio = pdfProfile.RowColumnRatio;
                        barcode.Pdf417.RowHeight = pdfProfile.RowHeight;
                        break;
                    // This case sets no barcodeType, so the value from the profile's own Type is
                    // used.
                    case BarcodeType.MicroPdf417:
                        var microPdfProfile = (MicroPdf417Profile) profile;
                        barcode.Pdf417.MicroPdfSettings.EncodingMode = (MicroPdfEncodingMode) Enum.Parse(typeof(MicroPdfEncodingMode), microPdfProfile.EncodingMode.ToString());
                        barcode.Pdf417.MicroPdfSettings.Version = (MicroPdfVersion) Enum.Parse(typeof(MicroPdfVersion), microPdfProfile.Version.ToString());
                        barcode.Pdf417.RowHeight = microPdfProfile.RowHeight;
                        break;
                    case BarcodeType.Postal:
                        barcodeType = (BarcodeType)((PostalCodeProfile)profile).Subset;
                        break;
                    case BarcodeType.Upc:
                        barcodeType = (BarcodeType)((UpcProfile)profile).Subset;
                        break;
                }
            }
            else
            {
                // Family types get a fixed default member; any other type keeps the value chosen
                // from profile.Type.
                switch (profile.Type)
                {
                    case BarcodeType.Ean:
                        barcodeType = BarcodeType.Ean8;
                        break;
                    case BarcodeType.Code2Of5:
                        barcodeType = BarcodeType.Standard2Of5;
                        break;
                    case BarcodeType.Upc:
                        barcodeType = BarcodeType.Upca;
                        break;
                    case BarcodeType.Code:
                        barcodeType = BarcodeType.Code39;
                        break;
                    case BarcodeType.Postal:
                        barcodeType = BarcodeType.UspsIntelligentMail;
                        break;
                }
            }

            // A numeric cast, so this enum's values must equal the library's.
            barcode.BarcodeType = (TECIT.TBarCode.BarcodeType)barcodeType;

            // The handlers are local functions that capture profile, layers and barLayer, so they
            // must be attached before DrawCustom runs.
            barcode.DrawText += DrawTextEventHandler;
            barcode.DrawBar += DrawBarEventHandler;

            try
            {
                numberOfRows = barcode.CalculateNumberOfRows();
                // Integer division: a 20 x 20 symbol reports 400 modules, which gives 20 columns
                // for 20 rows.
                numberOfColumns = barcode.CalculateNumberOfModules() / numberOfRows;

                var noMultiLine = numberOfRows <= 1;
                // Single-row codes get no top or bottom quiet zone, so their height is not padded
                // vertically.
                if (noMultiLine)
                {
                    barcode.QuietZones.Top.Size = barcode.QuietZones.Bottom.Size = 0;
                }

                // A throwaway 100 x 100 bitmap supplies the Graphics needed for measuring.
                var size = barcode.CalculateBarcodeSize(Graphics.FromImage(new Bitmap(100, 100)));

                var maxSize = Math.Max(size.Width, size.Height); // for EAN8, Width is the height and Height is the width. probably a bug
                // Scales the larger side to profile.Size and then divides by the scale, which the
                // handlers multiply back. Example: size 50 x 20, Size 1000, scale 10 gives ratio
                // 20, width 100 and height 40.
                var ratio = profile.Size / maxSize;
                var width = size.Width * ratio / _globalScale;
                var height = size.Height * ratio / _globalScale;
                // 4cells with scale of 5 => 290,12 x 3,9
                if (!noFixedHeight)
                    height = profile.Height!.Value;

                if (profile is BaseCellcodeProfile baseCellcodeProfile)
                {
                    var quietZoneSize = profile.QuietZoneSize;
                    // Invert2D rounds the same quiet zone, and the value is written back to the
                    // library so both use identical whole cells.
                    if (profile.Invert)
                    {
                        quietZoneSize = Math.Round(profile.QuietZoneSize); // cell sizes must be full mm if inverted
                        barcode.QuietZones.Left.Size = barcode.QuietZones.Top.Size = barcode.QuietZones.Right.Size = barcode.QuietZones.Bottom.Size = quietZoneSize;
                    }

                    if (baseCellcodeProfile.SizeMode == Barcode.SizeMode.Cell)
                    {
                        var cellSize = baseCellcodeProfile.CellSize;

                        // Example: 20 columns, quiet zone 1, cell size 5 and scale 10 give (20 +
                        // 2) * 5 / 10 = 11.
                        width = ((numberOfColumns + 2 * quietZoneSize) * cellSize) / _globalScale;
                        height =  ((numberOfRows + 2 * quietZoneSize) * cellSize) / _globalScale;
                    }
                }

                // In height mode, Size sets the height directly rather than the larger side.
                if ((profile is Code128Profile c128p && (SizeMode1D)c128p.SizeMode == SizeMode1D.Height)
                    || (profile is CodeProfile cp && cp.SizeMode == SizeMode1D.Height))
                {
                    height = profile.Size / _globalScale;
                }

                // Drawing raises DrawBar and DrawText, which fill the layers.
                barcode.DrawCustom((float)width, (float)height);

                // Aggregate has no seed but cannot see an empty sequence, because layers always
                // holds the bar layer.
                var max = layers.Select(vgl => vgl.GetBoundingBox())
                    .Aggregate((agg, next) => agg.UnionWith(next));

                // Moves every layer so the union box's centre lies at the origin.
                var translateCenter = dmat4.Translate(-max.Center);
                foreach (var layer in layers)
                    layer.Transform(translateCenter);

                // Inversion only applies when no fixed Height was given.
                if (profile.Invert && noFixedHeight)
                {
                    if (profile is BaseCellcodeProfile)
                        Invert2D(numberOfColumns, numberOfRows);
                    else
                    {
                        // For multi-row codes, the gap between the target width in layer units and
                        // the drawn width extends the frame height; single-row codes use 0.
                        var offset = !noMultiLine ? width * _globalScale - max.SizeX : 0;
                        // With text shown, the frame covers the full target height; otherwise it
                        // covers the drawn height plus that offset.
                        var invertTexHeight = profile.ShowBarcodeText ? height * _globalScale : max.SizeY + offset;
                        // The frame corners are built in pre-translation coordinates and shifted
                        // by -max.Center to match the already-centred layers. It is drawn into the
                        // bar layer with negative y, as the bars are.
                        var path = layers.First().AddPath(new dvec3(0, 0, 0) - max.Center, false, false);
                        path.PolyLineTo(new List<dvec3>
                        {
                            new dvec3(width * _globalScale, 0, 0) - max.Center,
                            new dvec3(width * _globalScale, -invertTexHeight, 0) - max.Center,
                            new dvec3(0, -invertTexHeight, 0) - max.Center,
                            new dvec3(0, 0, 0) - max.Center,
                        });
                    }
                }

            }
            catch (BarcodeException e)
            {
                // Strips the 7-character "Error: " prefix when it is present.
                var message = e.DetailedMessage.StartsWith("Error: ") ? e.DetailedMessage.Substring(7) : e.DetailedMessage;

                // Only Codabar18 keeps the library exception as inner exception; every other
                // failure becomes an ArgumentException carrying just the message.
                if (profile.Type == BarcodeType.Codabar18)
                    throw new NotImplementedException("Codabar18 is not yet implemented. Please contact support, in case this type is needed.", e);

                throw new ArgumentException("Error creating barcode:\n" + message);
            }

            // Detaching only happens after drawing succeeds.
            barcode.DrawText -= DrawTextEventHandler;
            barcode.DrawBar -= DrawBarEventHandler;

            return layers;

            void DrawBarEventHandler(object sender, CustomDrawingEventArgs e)
            {
                // The y axis is negated so downward library coordinates become negative layer y.
                // Coordinates are rounded to one decimal, and each bar becomes a closed four-point
                // outline that starts and ends at its top-left corner.
                var pos = new dvec3(Math.Round(e.X * _globalScale + _padding, 1),
                    Math.Round(-e.Y * _globalScale - _padding, 1), 0);
                var path = barLayer.AddPath(pos, false, false);
                var pnts = new List<dvec3>(4)
                {
                    new dvec3(Math.Round((e.X + e.Width) * _globalScale - _padding, 1),
                        Math.Round(-e.Y * _globalScale - _padding, 1), 0),
                    new dvec3(Math.Round((e.X + e.Width) * _globalScale - _padding, 1),
                        Math.Round(-(e.Y + e.Height) * _globalScale + _padding, 1), 0),
                    new dvec3(Math.Round(e.X * _globalScale + _padding, 1),
                        Math.Round(-(e.Y + e.Height) * _globalScale + _padding, 1), 0),
                    pos
                };
                path.PolyLineTo(pnts);
            }

            void DrawTextEventHandler(object sender, CustomDrawingEventArgs e)
            {
                // Text is skipped when ShowBarcodeText is false, matching the IsTextVisible
                // setting given to the library.
                if(!profile.ShowBarcodeText) return;

                TextAlignment textAlignment;
                // Left and Right map directly; every other library alignment becomes Center.
                if (e.Alignment == Alignment.Left)
                    textAlignment = TextAlignment.Left;
                else if (e.Alignment == Alignment.Right)
                    textAlignment = TextAlignment.Right;
                else
                    textAlignment = TextAlignment.Center;

                // Several family names are passed in one comma-separated string.
                var fontFamily = "OCRB, OCR A, Liberation Mono";
                var boundingBoxInformation = new FontInformation()
                {
                    FamilyName = fontFamily,
                    FontHeight = 5.0625,
                    Alignment = textAlignment,
                    AttachmentPoint = AttachmentPoint.TopCenter
                };

                // The anchor is moved down by a quarter of the font height before scaling, e.g.
                // 5.0625 / 4 = 1.265625 library units. Text is scaled uniformly by _globalScale.
                var textLayer = _textGenerator.GenerateText(e.Text, boundingBoxInformation, 
                    new dvec3(e.X * _globalScale, -(e.Y + boundingBoxInformation.FontHeight / 4) * _globalScale, 0),
                    0, new dvec2(_globalScale), new dvec3(0));
                // Each text item adds its own layer after the bar layer.
                layers.Add(textLayer);
            }

            // Builds an occupancy grid of cells including the quiet-zone border, then replaces the
            // bars with rectangles for every empty cell. The cell size comes from the bar layer's
            // box divided by columns and rows, so it relies on the drawn bars spanning the full
            // symbol.
            void Invert2D(int colums, int rows)
            {
                var quietZone = (int) Math.Round(profile.QuietZoneSize); // is corrected to 1mm when invert is enabled
                // Example: 20 columns with a quiet zone of 1 give a 22-cell-wide grid.
                var extendedColumns = colums + 2 * quietZone;
                var extendedRows = rows + 2 * quietZone;
                var boundingBox = barLayer.GetBoundingBox();
                var cellSizeMm = new dvec3((boundingBox.SizeX + 2 * _padding) / colums, (boundingBox.SizeY + 2 * _padding) / rows, 0);
                
                var barMap = new bool[extendedColumns, extendedRows];

                foreach (var path in barLayer.Paths)
                {
                    // use first middle point to calculate place, no need to us aabb
                    var cellLtMinPos = (path.Location + ((MetafileCommand.PolyLineMetafileCommand) path.Commands[0]).Points[1]) / 2 - boundingBox.MinMinMin;
                    // Truncation gives the cell that contains the centre, shifted by the quiet
                    // zone. The first grid index comes from x and the second from y.
                    var rowIndex = (int) (cellLtMinPos.x / cellSizeMm.x) + quietZone;
                    var columnIndex = (int) (cellLtMinPos.y / cellSizeMm.y) + quietZone;

                    // A second bar whose centre falls in an already occupied cell aborts the
                    // inversion.
                    if(barMap[rowIndex, columnIndex])
                        throw new Exception("Error inverting barcode.");

                    barMap[rowIndex, columnIndex] = true;
                }

                // Removes every bar path before the complementary cells are drawn.
                barLayer.ClearPaths(true);

                // Each cell shrinks by the padding on both sides; with padding 0 it fills the
                // cell.
                var barSize = cellSizeMm - new dvec3(2*_padding, 2 * _padding, 0);
                for (var row = 0; row < extendedRows; row++)
                {
                    for (var col = 0; col < extendedColumns; col++)
                    {
                        // Cells that held a bar stay empty; quiet-zone cells are never marked, so
                        // they are always filled.
                        if(barMap[col, row])
                            continue;

                        // Quiet-zone cells get negative offsets and therefore lie outside the
                        // original bar box.
                        var boxLTMin = boundingBox.MinMinMin + new dvec3((col-quietZone) * cellSizeMm.x, (row-quietZone) * cellSizeMm.y, 0);
                        var path = barLayer.AddPath(boxLTMin, false, false);
                        // Component-wise products with unit vectors select the rectangle's
                        // corners, in the same order used for bars.
                        path.PolyLineTo(new List<dvec3>
                        {
                            boxLTMin + barSize * (dvec3)(new ivec3(1, 0, 0)),
                            boxLTMin + barSize * (dvec3)(new ivec3(1, 1, 0)),
                            boxLTMin + barSize * (dvec3)(new ivec3(0, 1, 0)),
                            boxLTMin,
                        });
                    }
                }
            }
        }
    }
}
