/*
 * Describes barcode settings as data. BarcodeType numbers every symbology, and one profile class
 * per family carries that family's options. Each concrete profile's constructor sets the inherited
 * Type. Most families add a nested subset enum whose members are declared with BarcodeType values,
 * so casting a subset to BarcodeType gives the exact symbology: Code128Profile.Subsets.C cast to
 * BarcodeType is Code128C, 11. GenericBarcodeProfile and MicroPdf417Profile have no subset enum.
 * Size, quiet zone and inversion settings sit in the shared base classes, and nothing here draws
 * or validates a code.
 */
namespace OBNELIN.Marker.VectorGraphicElement.Barcode
{
    /// <summary>
    /// The symbologies a barcode element can draw. Values below 1000 are the generator's own
    /// symbologies; the families at 1000 and above are refined by the profile's Subset. The
    /// other family names stand for their default symbology.
    /// </summary>
    public enum BarcodeType
    {
        /// <summary>
        /// None is 0, so a profile that never sets Type, such as GenericBarcodeProfile, starts with
        /// None.
        /// </summary>
        None = 0,
        /// <summary>
        /// The numbers 1 to 79 are explicit, and each subset enum member below is declared by
        /// naming one of them. Renumbering a member here therefore also changes the value of every
        /// subset member that refers to it.
        /// </summary>
        Code11 = 1,
        Code39 = 2,
        Code39Extended = 3,
        Code93 = 4,
        Code93Extended = 5,
        Code32 = 6,
        HibcLic39 = 7,
        HibcPas39 = 8,
        Code128 = 9,
        Code128B = 10,
        Code128C = 11,
        HibcLic128 = 12,
        HibcPas128 = 13,
        Standard2Of5 = 14,
        Code2Of5Interleaved = 15,
        Industrial2Of5 = 16,
        Matrix2Of5 = 17,
        DataLogic2Of5 = 18,
        Iata2Of5 = 19,
        Ean8 = 20,
        Ean8With2Addon = 21,
        Ean8With5Addon = 22,
        Ean13 = 23,
        Ean13With2Addon = 24,
        Ean13With5Addon = 25,
        Ean14 = 26,
        EanUcc128 = 27,
        UpcA = 28,
        UpcAWith2Addon = 29,
        UpcAWith5Addon = 30,
        UpcE = 31,
        UpcEWith2Addon = 32,
        UpcEWith5Addon = 33,
        Upc12 = 34,
        Gs1DataBarStandard = 35,
        Gs1DataBarTruncated = 36,
        Gs1DataBarStacked = 37,
        Gs1DataBarStackedOmnidirectional = 38,
        Gs1DataBarLimited = 39,
        Gs1DataBarExpanded = 40,
        Gs1DataBarExpandedStacked = 41,
        DataMatrix = 42,
        HibcLicDataMatrix = 43,
        HibcPasDataMatrix = 44,
        QRCode = 45,
        QRCode2005 = 46,
        HibcLicQRCode = 47,
        HibcPasQRCode = 48,
        MicroQRCode = 49,
        Pdf417 = 50,
        Pdf417Truncated = 51,
        HibcLicPdf417 = 52,
        HibcPasPdf417 = 53,
        HibcLicMicroPdf417 = 54,
        HibcPasMicroPdf417 = 55,
        MicroPdf417 = 56,
        CodablockF = 57,
        Codabar18 = 58,
        PostalIndicia = 59,
        AustralianPostCustom = 60,
        AustralianPostCustom2 = 61,
        AustralianPostCustom3 = 62,
        AustralianPostRedirection = 63,
        AustralianPostReplyPaid = 64,
        AustralianPostRouting = 65,
        CMDM_Mailmark = 66,
        DAFT = 67,
        DPD = 68,
        DeutschePostIdentcode = 69,
        DeutschePostLeitcode = 70,
        ItalianPostal2Of5 = 71,
        ItalianPostal3Of9 = 72,
        JapanesePostal = 73,
        KIX = 74,
        KoreanPostalAuthority = 75,
        SwedishPostalShipmentID = 76,
        USPSIMPackage = 77,
        UpuS10 = 78,
        UspsIntelligentMail = 79,
        /// <summary>
        /// These aliases add no symbology; each reuses an existing value. Upca is 28, QrCode 45,
        /// MicroQr 49, Code 2 (Code39), Code2Of5 15 (Code2Of5Interleaved) and Postal 59
        /// (PostalIndicia). Because two names hold each of these values, Enum.ToString, a switch or
        /// a comparison cannot tell an alias from the member it copies.
        /// </summary>
        Upca = UpcA,
        QrCode = QRCode,
        MicroQr = MicroQRCode,
        Code = Code39,
        Code2Of5 = Code2Of5Interleaved,
        Postal = PostalIndicia,
        /// <summary>
        /// Ean, Upc and Gs1DataBar are the only family values with numbers of their own, 1000 to
        /// 1002. Their profiles store them in Type, so the exact symbology lives only in the
        /// Subset.
        /// </summary>
        Ean = 1000,
        Upc = 1001,
        Gs1DataBar = 1002
    }

    /// <summary>How a 2D code is sized: by its whole size or by the size of one cell.</summary>
    public enum SizeMode
    {
        /// <summary>
        /// Code is the zero member, and BaseCellcodeProfile also sets it explicitly as its starting
        /// SizeMode.
        /// </summary>
        Code,
        Cell
    }

    /// <summary>How a linear code is sized.</summary>
    public enum SizeMode1D
    {
        /// <summary>
        /// Width is the zero member and therefore the starting SizeMode of Code128Profile and
        /// CodeProfile.
        /// </summary>
        Width,
        Height,
        ModuleWidth
    }

    /// <summary>Settings every barcode shares. Sizes are in the drawing's units.</summary>
    public abstract class BaseBarcodeProfile
    {
        /// <summary>
        /// Each concrete profile's constructor sets Type. Callers can overwrite it, and nothing in
        /// these classes keeps it in step with the Subset.
        /// </summary>
        public BarcodeType Type { get; set; }

        /// <summary>
        /// Starts as an empty string, not null.
        /// </summary>
        public string Data { get; set; } = "";

        /// <summary>Size of the larger side of the drawn code.</summary>
        public double Size { get; set; } = 10000;

        /// <summary>A fixed height replaces the height that follows from Size.</summary>
        public double? Height { get; set; }

        /// <summary>Quiet zone around the code, in modules.</summary>
        public double QuietZoneSize { get; set; }

        public bool ShowBarcodeText { get; set; }

        public bool TranslateEscapeSequences { get; set; }

        /// <summary>Draws the light modules instead of the dark ones.</summary>
        public bool Invert { get; set; }
    }

    /// <summary>A profile that sets nothing but the type: each family draws its default symbology.</summary>
    public class GenericBarcodeProfile : BaseBarcodeProfile
    {
    }

    /// <summary>A 2D code made of square cells.</summary>
    public abstract class BaseCellcodeProfile : BaseBarcodeProfile
    {
        public SizeMode SizeMode { get; set; } = SizeMode.Code;

        /// <summary>Size of one cell when SizeMode is Cell.</summary>
        public double CellSize { get; set; } = 1000;
    }

    /// <summary>
    /// DataMatrix settings. The constructor sets Type to DataMatrix (42), the same value as the
    /// default Subset Standard.
    /// </summary>
    public class DataMatrixProfile : BaseCellcodeProfile
    {
        /// <summary>
        /// Each member is declared with its BarcodeType value, so
        /// (BarcodeType)DataMatrixType.HIBCPas is HibcPasDataMatrix, 44.
        /// </summary>
        public enum DataMatrixType
        {
            Standard = BarcodeType.DataMatrix,
            HIBCLic = BarcodeType.HibcLicDataMatrix,
            HIBCPas = BarcodeType.HibcPasDataMatrix
        }

        public enum DataMatrixFormat
        {
            Default,
            DPPostMatrix,
            Industry,
            Macro05,
            Macro06,
            Reader,
            TolerantCheck,
            UccEanGs1
        }

        /// <summary>
        /// Values follow position: Default is 0, and the 24 squares run from Square10x10 at 1 to
        /// Square144x144 at 24. The rectangles start at 25 with Rectangle8x18 and end at 52 with
        /// Rectangle26x32, and their order does not follow size. Inserting or moving a member
        /// changes the number of every member after it.
        /// </summary>
        public enum DataMatrixCells
        {
            Default,
            Square10x10,
            Square12x12,
            Square14x14,
            Square16x16,
            Square18x18,
            Square20x20,
            Square22x22,
            Square24x24,
            Square26x26,
            Square32x32,
            Square36x36,
            Square40x40,
            Square44x44,
            Square48x48,
            Square52x52,
            Square64x64,
            Square72x72,
            Square80x80,
            Square88x88,
            Square96x96,
            Square104x104,
            Square120x120,
            Square132x132,
            Square144x144,
            Rectangle8x18,
            Rectangle8x32,
            Rectangle12x26,
            Rectangle12x36,
            Rectangle16x36,
            Rectangle16x48,
            Rectangle8x48,
            Rectangle8x64,
            Rectangle8x80,
            Rectangle8x96,
            Rectangle8x120,
            Rectangle8x144,
            Rectangle12x64,
            Rectangle12x88,
            Rectangle16x64,
            Rectangle20x36,
            Rectangle20x44,
            Rectangle20x64,
            Rectangle22x48,
            Rectangle24x48,
            Rectangle24x64,
            Rectangle26x40,
            Rectangle26x48,
            Rectangle26x64,
            Rectangle22x40,
            Rectangle24x32,
            Rectangle24x36,
            Rectangle26x32
        }

        public DataMatrixProfile() => Type = BarcodeType.DataMatrix;

        public DataMatrixType Subset { get; set; } = DataMatrixType.Standard;
        public DataMatrixFormat Format { get; set; }
        public DataMatrixCells Cells { get; set; }
        public bool IsRectangular { get; set; }
        public bool ShallEnforceBinaryEncoding { get; set; }
        public int StructuredAppendFileId { get; set; }
        public int StructuredAppendIndex { get; set; }
        public int StructuredAppendSum { get; set; }
    }

    /// <summary>
    /// QR code settings. The constructor sets Type to QRCode (45), the value of the default
    /// Standard.
    /// </summary>
    public class QrCodeProfile : BaseCellcodeProfile
    {
        /// <summary>
        /// Declared with BarcodeType values, so casting Standard to BarcodeType gives a value from
        /// 45 to 48.
        /// </summary>
        public enum QRCodeType
        {
            QRCode = BarcodeType.QRCode,
            QRCode2005 = BarcodeType.QRCode2005,
            HIBCLicQRCode = BarcodeType.HibcLicQRCode,
            HIBCPasQRCode = BarcodeType.HibcPasQRCode
        }

        /// <summary>
        /// Default is 0 and VersionN has the value N, so Version7 is 7 and Version40 is 40.
        /// </summary>
        public enum QRCodeVersion
        {
            Default,
            Version1,
            Version2,
            Version3,
            Version4,
            Version5,
            Version6,
            Version7,
            Version8,
            Version9,
            Version10,
            Version11,
            Version12,
            Version13,
            Version14,
            Version15,
            Version16,
            Version17,
            Version18,
            Version19,
            Version20,
            Version21,
            Version22,
            Version23,
            Version24,
            Version25,
            Version26,
            Version27,
            Version28,
            Version29,
            Version30,
            Version31,
            Version32,
            Version33,
            Version34,
            Version35,
            Version36,
            Version37,
            Version38,
            Version39,
            Version40
        }

        /// <summary>
        /// Values run Low 0, Medium 1, Quartil 2, High 3. Low is the zero member and therefore the
        /// starting ErrorCorrectionLevel.
        /// </summary>
        public enum QRCodeErrorCorrectionLevel
        {
            Low,
            Medium,
            Quartil,
            High
        }

        public enum QRCodeFormat
        {
            Default,
            Industry,
            UccEan
        }

        public enum QRCodeMultiByteCompaction
        {
            Default,
            Kanji,
            Chinese
        }

        /// <summary>
        /// Default is 0 and MaskN has the value N + 1, so Mask0 is 1 and Mask7 is 8. To get the
        /// mask number, subtract one from any non-Default value.
        /// </summary>
        public enum QRCodeMaskPattern
        {
            Default,
            Mask0,
            Mask1,
            Mask2,
            Mask3,
            Mask4,
            Mask5,
            Mask6,
            Mask7
        }

        public QrCodeProfile() => Type = BarcodeType.QRCode;

        public QRCodeType Standard { get; set; } = QRCodeType.QRCode;
        public QRCodeVersion Version { get; set; }
        public QRCodeErrorCorrectionLevel ErrorCorrectionLevel { get; set; }
        public QRCodeFormat Format { get; set; }
        /// <summary>
        /// Starts null, unlike Data, which starts empty.
        /// </summary>
        public string FormatApplicationIndicator { get; set; }
        public QRCodeMultiByteCompaction KanjiChineseCompaction { get; set; }
        public QRCodeMaskPattern MaskPattern { get; set; }
        public int StructuredAppendIndex { get; set; }
        public int StructuredAppendParity { get; set; }
        public int StructuredAppendSum { get; set; }
    }

    /// <summary>A Micro QR code; its own mask pattern and version replace the QR code's.</summary>
    public class MicroQrCodeProfile : QrCodeProfile
    {
        /// <summary>
        /// Default is 0, then Mask0 to Mask3 are 1 to 4, the same one-off numbering as
        /// QRCodeMaskPattern.
        /// </summary>
        public enum MicroQRCodeMaskPattern
        {
            Default,
            Mask0,
            Mask1,
            Mask2,
            Mask3
        }

        /// <summary>
        /// Default is 0, and VersionM1_11x11 to VersionM4_17x17 are 1 to 4.
        /// </summary>
        public enum MicroQRCodeVersion
        {
            Default,
            VersionM1_11x11,
            VersionM2_13x13,
            VersionM3_15x15,
            VersionM4_17x17
        }

        /// <summary>
        /// The base constructor runs first and sets Type to QRCode; this constructor then replaces
        /// it with MicroQRCode (49). Standard keeps its inherited starting value QRCode.
        /// </summary>
        public MicroQrCodeProfile() => Type = BarcodeType.MicroQRCode;

        /// <summary>
        /// These new properties hide the inherited ones instead of overriding them. Code that holds
        /// this object through a QrCodeProfile reference reads and writes the base MaskPattern and
        /// Version, which are stored separately from these two.
        /// </summary>
        public new MicroQRCodeMaskPattern MaskPattern { get; set; }
        public new MicroQRCodeVersion Version { get; set; }
    }

    /// <summary>
    /// Code 128 settings. The constructor sets Type to Code128 (9), the same value as the default
    /// Subset Auto. ModuleWidthScale starts at 1 and BarWidthReduction at 0.
    /// </summary>
    public class Code128Profile : BaseBarcodeProfile
    {
        public enum Subsets
        {
            Auto = BarcodeType.Code128,
            B = BarcodeType.Code128B,
            C = BarcodeType.Code128C,
            HibcLic128 = BarcodeType.HibcLic128,
            HibcPas128 = BarcodeType.HibcPas128
        }

        public Code128Profile() => Type = BarcodeType.Code128;

        public Subsets Subset { get; set; } = Subsets.Auto;
        public SizeMode1D SizeMode { get; set; }
        public double ModuleWidthScale { get; set; } = 1;
        public double BarWidthReduction { get; set; }
    }

    public class CodablockFProfile : BaseBarcodeProfile
    {
        /// <summary>
        /// Standard is the only member, and its value, CodablockF (57), is the same one the
        /// constructor writes to Type.
        /// </summary>
        public enum CodablockFType
        {
            Standard = BarcodeType.CodablockF
        }

        public enum CodablockFFormat
        {
            Default,
            UccEan
        }

        public CodablockFProfile() => Type = BarcodeType.CodablockF;

        public CodablockFType Subset { get; set; } = CodablockFType.Standard;
        public CodablockFFormat Format { get; set; }
        public int NumberOfColumns { get; set; }
        public int NumberOfRows { get; set; }
        public int RowHeight { get; set; }
        public int RowSeparatorHeight { get; set; }
    }

    /// <summary>
    /// The constructor writes the Code2Of5 alias, which is Code2Of5Interleaved (15) and so matches
    /// the default Subset Interleaved.
    /// </summary>
    public class Code2Of5Profile : BaseBarcodeProfile
    {
        public enum Code2Of5Type
        {
            Standard = BarcodeType.Standard2Of5,
            Interleaved = BarcodeType.Code2Of5Interleaved,
            Industry = BarcodeType.Industrial2Of5,
            Matrix = BarcodeType.Matrix2Of5,
            DataLogic = BarcodeType.DataLogic2Of5,
            Iata = BarcodeType.Iata2Of5
        }

        public Code2Of5Profile() => Type = BarcodeType.Code2Of5;

        public Code2Of5Type Subset { get; set; } = Code2Of5Type.Interleaved;
        public bool AutoCorrection { get; set; }
    }

    /// <summary>
    /// The constructor writes the Code alias, which is Code39 (2), the same value as the default
    /// Subset Code39. NarrowWideRatio starts at 3 and ModuleWidthScale at 1.
    /// </summary>
    public class CodeProfile : BaseBarcodeProfile
    {
        public enum CodeType
        {
            Code11 = BarcodeType.Code11,
            Code32 = BarcodeType.Code32,
            Code39 = BarcodeType.Code39,
            Code39Extended = BarcodeType.Code39Extended,
            Code93 = BarcodeType.Code93,
            Code93Extended = BarcodeType.Code93Extended,
            HibcLic39 = BarcodeType.HibcLic39,
            HibcPas39 = BarcodeType.HibcPas39
        }

        public CodeProfile() => Type = BarcodeType.Code;

        public CodeType Subset { get; set; } = CodeType.Code39;
        public double NarrowWideRatio { get; set; } = 3;
        public SizeMode1D SizeMode { get; set; }
        public double ModuleWidthScale { get; set; } = 1;
        public double BarWidthReduction { get; set; }
    }

    /// <summary>
    /// Type is the family value Ean (1000), so the exact symbology comes only from Subset. The
    /// default Ean13 casts to BarcodeType 23.
    /// </summary>
    public class EanProfile : BaseBarcodeProfile
    {
        public enum EanType
        {
            Ean13 = BarcodeType.Ean13,
            Ean13With2Addon = BarcodeType.Ean13With2Addon,
            Ean13With5Addon = BarcodeType.Ean13With5Addon,
            Ean14 = BarcodeType.Ean14,
            Ean8 = BarcodeType.Ean8,
            Ean8With2Addon = BarcodeType.Ean8With2Addon,
            Ean8With5Addon = BarcodeType.Ean8With5Addon,
            EanUcc128 = BarcodeType.EanUcc128
        }

        public EanProfile() => Type = BarcodeType.Ean;

        public EanType Subset { get; set; } = EanType.Ean13;
        public double BarWidthReduction { get; set; }
    }

    /// <summary>
    /// Type is the family value Gs1DataBar (1002). Subset starts at Standard, which casts to 35,
    /// and the seven members cover 35 to 41.
    /// </summary>
    public class Gs1DataBarProfile : BaseBarcodeProfile
    {
        public enum Gs1DataBarType
        {
            Standard = BarcodeType.Gs1DataBarStandard,
            Truncated = BarcodeType.Gs1DataBarTruncated,
            Stacked = BarcodeType.Gs1DataBarStacked,
            StackedOmnidirectional = BarcodeType.Gs1DataBarStackedOmnidirectional,
            Limited = BarcodeType.Gs1DataBarLimited,
            Expanded = BarcodeType.Gs1DataBarExpanded,
            ExpandedStacked = BarcodeType.Gs1DataBarExpandedStacked
        }

        public Gs1DataBarProfile() => Type = BarcodeType.Gs1DataBar;

        public Gs1DataBarType Subset { get; set; } = Gs1DataBarType.Standard;
    }

    /// <summary>
    /// The constructor sets Type to Pdf417 (50), the same value as the default Subset Standard.
    /// HibcLicM and HibcPasM cast to the MicroPdf417 HIBC symbologies 54 and 55.
    /// </summary>
    public class Pdf417Profile : BaseBarcodeProfile
    {
        public enum Pdf417Type
        {
            Standard = BarcodeType.Pdf417,
            Truncated = BarcodeType.Pdf417Truncated,
            HibcLic = BarcodeType.HibcLicPdf417,
            HibcPas = BarcodeType.HibcPasPdf417,
            HibcLicM = BarcodeType.HibcLicMicroPdf417,
            HibcPasM = BarcodeType.HibcPasMicroPdf417
        }

        public enum PdfEncodingMode
        {
            Default,
            Binary
        }

        public Pdf417Profile() => Type = BarcodeType.Pdf417;

        public Pdf417Type Subset { get; set; } = Pdf417Type.Standard;
        public PdfEncodingMode EncodingMode { get; set; }
        /// <summary>0 to 8; -1 chooses the level from the data.</summary>
        public int ErrorCorrectionLevel { get; set; } = -1;
        public int NumberOfColumns { get; set; }
        public int NumberOfRows { get; set; }
        /// <summary>
        /// Starts null and is held as text; nothing in this class parses it.
        /// </summary>
        public string RowColumnRatio { get; set; }
        public int RowHeight { get; set; }
    }

    /// <summary>
    /// Has no subset enum. The constructor sets Type to MicroPdf417 (56), and EncodingMode and
    /// Version, both starting at their Default member, refine it.
    /// </summary>
    public class MicroPdf417Profile : BaseBarcodeProfile
    {
        public enum MicroPdfEncodingMode
        {
            Default,
            Binary,
            CCA,
            CCB,
            Coce128Fnc2,
            Code128Standard,
            EAN128,
            Ean128Linked,
            Mode05Macro,
            Mode06Macro
        }

        /// <summary>
        /// Default is 0 and the sizes follow by position, from Size1x11 at 1 to Size4x44 at 34, so
        /// inserting a member renumbers every member after it.
        /// </summary>
        public enum MicroPdfVersion
        {
            Default,
            Size1x11,
            Size1x14,
            Size1x17,
            Size1x20,
            Size1x24,
            Size1x28,
            Size2x8,
            Size2x11,
            Size2x14,
            Size2x17,
            Size2x20,
            Size2x23,
            Size2x26,
            Size3x6,
            Size3x8,
            Size3x10,
            Size3x12,
            Size3x15,
            Size3x20,
            Size3x26,
            Size3x32,
            Size3x38,
            Size3x44,
            Size4x4,
            Size4x6,
            Size4x8,
            Size4x10,
            Size4x12,
            Size4x15,
            Size4x20,
            Size4x26,
            Size4x32,
            Size4x38,
            Size4x44
        }

        public MicroPdf417Profile() => Type = BarcodeType.MicroPdf417;

        public MicroPdfEncodingMode EncodingMode { get; set; }
        public MicroPdfVersion Version { get; set; }
        public int RowHeight { get; set; }
    }

    /// <summary>
    /// The constructor writes the Postal alias, PostalIndicia (59), while the default Subset is
    /// UspsIntelligentMail (79). PostalIndicia has no member in PostalCodeType.
    /// </summary>
    public class PostalCodeProfile : BaseBarcodeProfile
    {
        public enum PostalCodeType
        {
            AustralianPostCustom = BarcodeType.AustralianPostCustom,
            AustralianPostCustom2 = BarcodeType.AustralianPostCustom2,
            AustralianPostCustom3 = BarcodeType.AustralianPostCustom3,
            AustralianPostRedirection = BarcodeType.AustralianPostRedirection,
            AustralianPostReplyPaid = BarcodeType.AustralianPostReplyPaid,
            AustralianPostRouting = BarcodeType.AustralianPostRouting,
            CMDM_Mailmark = BarcodeType.CMDM_Mailmark,
            DAFT = BarcodeType.DAFT,
            DPD = BarcodeType.DPD,
            DeutschePostIdentcode = BarcodeType.DeutschePostIdentcode,
            DeutschePostLeitcode = BarcodeType.DeutschePostLeitcode,
            ItalianPostal2Of5 = BarcodeType.ItalianPostal2Of5,
            ItalianPostal3Of9 = BarcodeType.ItalianPostal3Of9,
            JapanesePostal = BarcodeType.JapanesePostal,
            KIX = BarcodeType.KIX,
            KoreanPostalAuthority = BarcodeType.KoreanPostalAuthority,
            SwedishPostalShipmentID = BarcodeType.SwedishPostalShipmentID,
            USPSIMPackage = BarcodeType.USPSIMPackage,
            UpuS10 = BarcodeType.UpuS10,
            UspsIntelligentMail = BarcodeType.UspsIntelligentMail
        }

        public PostalCodeProfile() => Type = BarcodeType.Postal;

        public PostalCodeType Subset { get; set; } = PostalCodeType.UspsIntelligentMail;
    }

    /// <summary>
    /// Type is the family value Upc (1001). The default Subset UpcA casts to 28, and Upc12 casts to
    /// 34.
    /// </summary>
    public class UpcProfile : BaseBarcodeProfile
    {
        public enum UpcType
        {
            UpcA = BarcodeType.UpcA,
            UpcAWith2Addon = BarcodeType.UpcAWith2Addon,
            UpcAWith5Addon = BarcodeType.UpcAWith5Addon,
            UpcE = BarcodeType.UpcE,
            UpcEWith2Addon = BarcodeType.UpcEWith2Addon,
            UpcEWith5Addon = BarcodeType.UpcEWith5Addon,
            Upc12 = BarcodeType.Upc12
        }

        public UpcProfile() => Type = BarcodeType.Upc;

        public UpcType Subset { get; set; } = UpcType.UpcA;
    }
}
