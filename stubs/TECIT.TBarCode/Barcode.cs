// Stand-in for the TBarCode barcode library (not served). The barcode is encoded by ZXing.Net for
// the symbologies ZXing writes; any other symbology raises a BarcodeException. The drawing calls
// back DrawBar for each bar (each dark cell of a 2D code) and DrawText for a linear code's text,
// in the area given to DrawCustom with the quiet zones (in modules) around the code.
// License(...) only records its arguments: the stand-in checks no key. Font, colours, check digits,
// bar width reduction, module width and the structured-append and format settings are kept but
// not applied.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using ZXing;
using ZXing.Common;
using ZXing.Datamatrix.Encoder;

namespace TECIT.TBarCode
{
    public class BarcodeException : Exception
    {
        public BarcodeException(string detailedMessage, Exception innerException = null)
            : base(detailedMessage, innerException) => DetailedMessage = detailedMessage;

        public string DetailedMessage { get; }
    }

    public class CustomDrawingEventArgs : EventArgs
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public string Text { get; set; }
        public Alignment Alignment { get; set; }
    }

    public class QuietZone
    {
        public double Size { get; set; }
    }

    public class QuietZones
    {
        public QuietZoneUnit Unit { get; set; }
        public QuietZone Left { get; } = new QuietZone();
        public QuietZone Top { get; } = new QuietZone();
        public QuietZone Right { get; } = new QuietZone();
        public QuietZone Bottom { get; } = new QuietZone();
    }

    public class DataMatrixSettings
    {
        public DataMatrixFormat Format { get; set; }
        public bool IsRectangular { get; set; }
        public bool ShallEnforceBinaryEncoding { get; set; }
        public DataMatrixSize Size { get; set; }
        public int StructuredAppendFileId { get; set; }
        public int StructuredAppendIndex { get; set; }
        public int StructuredAppendSum { get; set; }
    }

    public class MicroQRCodeSettings
    {
        public MicroQRCodeMaskPattern MaskPattern { get; set; }
        public MicroQRCodeVersion Version { get; set; }
    }

    public class QRCodeSettings
    {
        public QRCodeVersion Version { get; set; }
        public QRCodeErrorCorrectionLevel ErrorCorrectionLevel { get; set; }
        public QRCodeFormat Format { get; set; }
        public string FormatApplicationIndicator { get; set; }
        public QRCodeMultiByteCompaction KanjiChineseCompaction { get; set; }
        public QRCodeMaskPattern MaskPattern { get; set; }
        public int StructuredAppendIndex { get; set; }
        public int StructuredAppendParity { get; set; }
        public int StructuredAppendSum { get; set; }
    }

    public class CodablockFSettings
    {
        public CodablockFFormat Format { get; set; }
        public int NumberOfColumns { get; set; }
        public int NumberOfRows { get; set; }
        public int RowHeight { get; set; }
        public int RowSeparatorHeight { get; set; }
    }

    public class Code2Of5Settings
    {
        public bool AutoCorrection { get; set; }
    }

    public class MicroPdfSettings
    {
        public MicroPdfEncodingMode EncodingMode { get; set; }
        public MicroPdfVersion Version { get; set; }
    }

    public class Pdf417Settings
    {
        public PdfEncodingMode EncodingMode { get; set; }
        public int ErrorCorrectionLevel { get; set; } = -1;
        public int NumberOfColumns { get; set; }
        public int NumberOfRows { get; set; }
        public string RowColumnRatio { get; set; }
        public int RowHeight { get; set; }
        public MicroPdfSettings MicroPdfSettings { get; } = new MicroPdfSettings();
    }

    public class Barcode
    {
        /// <summary>Height of a linear code's bars as a share of its width in modules.</summary>
        private const double LinearHeightRatio = 0.25;

        /// <summary>
        /// Code128, Code128B and Code128C all go to ZXing's CODE_128, which picks its own code
        /// sets, so the B and C types do not force a subset here as they do in TBarCode.
        /// </summary>
        private static readonly Dictionary<BarcodeType, BarcodeFormat> Formats = new Dictionary<BarcodeType, BarcodeFormat>
        {
            [BarcodeType.Code39] = BarcodeFormat.CODE_39,
            [BarcodeType.Code39Extended] = BarcodeFormat.CODE_39,
            [BarcodeType.Code93] = BarcodeFormat.CODE_93,
            [BarcodeType.Code93Extended] = BarcodeFormat.CODE_93,
            [BarcodeType.Code128] = BarcodeFormat.CODE_128,
            [BarcodeType.Code128B] = BarcodeFormat.CODE_128,
            [BarcodeType.Code128C] = BarcodeFormat.CODE_128,
            [BarcodeType.Code2Of5Interleaved] = BarcodeFormat.ITF,
            [BarcodeType.Ean8] = BarcodeFormat.EAN_8,
            [BarcodeType.Ean13] = BarcodeFormat.EAN_13,
            [BarcodeType.UpcA] = BarcodeFormat.UPC_A,
            [BarcodeType.Upc12] = BarcodeFormat.UPC_A,
            [BarcodeType.UpcE] = BarcodeFormat.UPC_E,
            [BarcodeType.DataMatrix] = BarcodeFormat.DATA_MATRIX,
            [BarcodeType.QRCode] = BarcodeFormat.QR_CODE,
            [BarcodeType.QRCode2005] = BarcodeFormat.QR_CODE,
            [BarcodeType.Pdf417] = BarcodeFormat.PDF_417,
            [BarcodeType.Pdf417Truncated] = BarcodeFormat.PDF_417,
        };

        private string _licensee;

        public event EventHandler<CustomDrawingEventArgs> DrawBar;
        public event EventHandler<CustomDrawingEventArgs> DrawText;

        public BarcodeType BarcodeType { get; set; }
        public string Data { get; set; } = "";
        public bool TranslateEscapeSequences { get; set; }
        public bool IsTextVisible { get; set; }
        public Color BackgroundColor { get; set; }
        public Color BarcodeColor { get; set; }
        public Font Font { get; set; }
        public CheckdigitMethod CheckdigitMethod { get; set; }
        public CodePage Codepage { get; set; }
        public BarWidthReductionUnit BarWidthReductionUnit { get; set; }
        public double BarWidthReduction { get; set; }
        public SizeMode SizeMode { get; set; }
        public double ModuleWidth { get; set; }
        public string Ratio { get; set; }
        public QuietZones QuietZones { get; } = new QuietZones();
        public DataMatrixSettings DataMatrix { get; } = new DataMatrixSettings();
        public MicroQRCodeSettings MicroQRCode { get; } = new MicroQRCodeSettings();
        public QRCodeSettings QRCode { get; } = new QRCodeSettings();
        public CodablockFSettings CodablockF { get; } = new CodablockFSettings();
        public Code2Of5Settings Code2Of5 { get; } = new Code2Of5Settings();
        public Pdf417Settings Pdf417 { get; } = new Pdf417Settings();

        public void License(string licensee, LicenseType licenseType, int licenseCount, string key, TBarCodeProduct product)
            => _licensee = licensee;

        public int CalculateNumberOfRows() => Is2D ? Encode().Height : 1;

        /// <summary>All modules of the code: columns times rows.</summary>
        public int CalculateNumberOfModules()
        {
            BitMatrix matrix = Encode();
            return Is2D ? matrix.Width * matrix.Height : matrix.Width;
        }

        /// <summary>Size in modules, quiet zones included.</summary>
        public SizeF CalculateBarcodeSize(Graphics graphics) => CalculateSize(Encode());

        /// <summary>Draws the code into the area (0, 0) to (width, height); y grows downwards.</summary>
        public void DrawCustom(float width, float height)
        {
            BitMatrix matrix = Encode();
            SizeF size = CalculateSize(matrix);
            double moduleWidth = width / size.Width;
            double moduleHeight = height / size.Height;
            double left = QuietZones.Left.Size * moduleWidth;
            double top = QuietZones.Top.Size * moduleHeight;

            if (Is2D)
            {
                for (int y = 0; y < matrix.Height; y++)
                    for (int x = 0; x < matrix.Width; x++)
                        if (matrix[x, y])
                            OnDraw(DrawBar, left + x * moduleWidth, top + y * moduleHeight, moduleWidth, moduleHeight);
                return;
            }

            double barHeight = LinearHeight(matrix) * moduleHeight;
            for (int x = 0; x < matrix.Width;)
            {
                if (!matrix[x, 0])
                {
                    x++;
                    continue;
                }

                int start = x;
                while (x < matrix.Width && matrix[x, 0])
                    x++;
                OnDraw(DrawBar, left + start * moduleWidth, top, (x - start) * moduleWidth, barHeight);
            }

            if (IsTextVisible)
                DrawText?.Invoke(this, new CustomDrawingEventArgs
                {
                    X = left + matrix.Width * moduleWidth / 2, Y = top + barHeight, Text = Data, Alignment = Alignment.Center
                });
        }

        private bool Is2D => Formats.TryGetValue(BarcodeType, out BarcodeFormat format)
                             && (format == BarcodeFormat.QR_CODE || format == BarcodeFormat.DATA_MATRIX || format == BarcodeFormat.PDF_417);

        private static double LinearHeight(BitMatrix matrix) => Math.Max(1, Math.Round(matrix.Width * LinearHeightRatio));

        private SizeF CalculateSize(BitMatrix matrix)
            => new SizeF((float)(matrix.Width + QuietZones.Left.Size + QuietZones.Right.Size),
                (float)((Is2D ? matrix.Height : LinearHeight(matrix)) + QuietZones.Top.Size + QuietZones.Bottom.Size));

        private void OnDraw(EventHandler<CustomDrawingEventArgs> handler, double x, double y, double width, double height)
            => handler?.Invoke(this, new CustomDrawingEventArgs { X = x, Y = y, Width = width, Height = height });

        private BitMatrix Encode()
        {
            if (!Formats.TryGetValue(BarcodeType, out BarcodeFormat format))
                throw new BarcodeException($"Error: the barcode type {BarcodeType} can not be encoded.");

            var hints = new Dictionary<EncodeHintType, object>
            {
                [EncodeHintType.MARGIN] = 0,
                [EncodeHintType.CHARACTER_SET] = "UTF-8"
            };
            switch (format)
            {
                case BarcodeFormat.QR_CODE:
                    // QRCode.MaskPattern is not passed to ZXing, which chooses the mask itself;
                    // TBarCode applies a mask chosen there.
                    hints[EncodeHintType.ERROR_CORRECTION] = QRCode.ErrorCorrectionLevel switch
                    {
                        QRCodeErrorCorrectionLevel.Medium => ZXing.QrCode.Internal.ErrorCorrectionLevel.M,
                        QRCodeErrorCorrectionLevel.Quartil => ZXing.QrCode.Internal.ErrorCorrectionLevel.Q,
                        QRCodeErrorCorrectionLevel.High => ZXing.QrCode.Internal.ErrorCorrectionLevel.H,
                        _ => ZXing.QrCode.Internal.ErrorCorrectionLevel.L
                    };
                    if (QRCode.Version != QRCodeVersion.Default)
                        hints[EncodeHintType.QR_VERSION] = (int)QRCode.Version;
                    break;
                case BarcodeFormat.DATA_MATRIX:
                    // DataMatrix.Size and ShallEnforceBinaryEncoding are not passed on, so ZXing
                    // picks the smallest symbol of the forced shape that holds the data; TBarCode
                    // builds the symbol size chosen in Size.
                    hints[EncodeHintType.DATA_MATRIX_SHAPE] = DataMatrix.IsRectangular ? SymbolShapeHint.FORCE_RECTANGLE : SymbolShapeHint.FORCE_SQUARE;
                    break;
                // Pdf417 column count, row count, row height and row/column ratio are not passed
                // to ZXing, which lays out the symbol itself; in TBarCode these settings fix the
                // symbol's layout.
                case BarcodeFormat.PDF_417:
                    if (Pdf417.ErrorCorrectionLevel >= 0)
                        hints[EncodeHintType.ERROR_CORRECTION] = Pdf417.ErrorCorrectionLevel;
                    hints[EncodeHintType.PDF417_COMPACT] = BarcodeType == BarcodeType.Pdf417Truncated;
                    break;
            }

            try
            {
                // Escape sequences are read by Regex.Unescape, so they follow .NET
                // regular-expression escapes rather than TBarCode's own escape set, and an escape
                // that Regex does not know ends as a BarcodeException.
                string data = TranslateEscapeSequences ? Regex.Unescape(Data ?? "") : Data ?? "";
                return new MultiFormatWriter().encode(data, format, 0, 0, hints);
            }
            catch (Exception e)
            {
                throw new BarcodeException("Error: " + e.Message, e);
            }
        }
    }
}
