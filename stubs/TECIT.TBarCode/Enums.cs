// Stand-in for the TBarCode barcode library (not served): the enums its callers name. The
// barcode itself is encoded by ZXing.Net, see Barcode.cs.
namespace TECIT.TBarCode
{
    /// <summary>The symbologies; the caller casts its own numbering to this one.</summary>
    public enum BarcodeType
    {
        None = 0,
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
    }

    public enum SizeMode { Width, ModuleWidth }

    public enum Alignment { Left, Center, Right }

    /// <summary>
    /// Only None is declared; TBarCode's CheckdigitMethod also names its check digit schemes, so
    /// code that sets another method will not compile against this stub.
    /// </summary>
    public enum CheckdigitMethod { None }

    /// <summary>
    /// Only UTF8Unicode is declared, unlike TBarCode's list of code pages; Barcode.cs encodes every
    /// code as UTF-8 whichever value is set.
    /// </summary>
    public enum CodePage { UTF8Unicode }

    public enum QuietZoneUnit { WBar }

    public enum BarWidthReductionUnit { WidthInPoints }

    /// <summary>
    /// Only one license type and one product are declared here; TBarCode's LicenseType and
    /// TBarCodeProduct name further licenses and editions.
    /// </summary>
    public enum LicenseType { DeveloperOrWeb }

    public enum TBarCodeProduct { TBarCode9000 }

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

    public enum DataMatrixSize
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

    public enum MicroQRCodeMaskPattern
    {
        Default,
        Mask0,
        Mask1,
        Mask2,
        Mask3
    }

    public enum MicroQRCodeVersion
    {
        Default,
        VersionM1_11x11,
        VersionM2_13x13,
        VersionM3_15x15,
        VersionM4_17x17
    }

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

    public enum CodablockFFormat
    {
        Default,
        UccEan
    }

    public enum PdfEncodingMode
    {
        Default,
        Binary
    }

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
}
