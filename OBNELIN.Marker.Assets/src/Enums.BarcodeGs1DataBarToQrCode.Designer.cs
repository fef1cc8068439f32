namespace OBNELIN.Marker.Assets {
    public partial class Enums {

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_Gs1DataBarProfile_Gs1DataBarType___StackedOmnidirectional
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.Gs1DataBarProfile+Gs1DataBarType___StackedOmnidirectional", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_Gs1DataBarProfile_Gs1DataBarType___Standard
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.Gs1DataBarProfile+Gs1DataBarType___Standard", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_Gs1DataBarProfile_Gs1DataBarType___Truncated
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.Gs1DataBarProfile+Gs1DataBarType___Truncated", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfEncodingMode___Binary
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfEncodingMode___Binary", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfEncodingMode___CCA
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfEncodingMode___CCA", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfEncodingMode___CCB
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfEncodingMode___CCB", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfEncodingMode___Coce128Fnc2
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfEncodingMode___Coce128Fnc2", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfEncodingMode___Code128Standard
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfEncodingMode___Code128Standard", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfEncodingMode___Default
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfEncodingMode___Default", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfEncodingMode___EAN128
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfEncodingMode___EAN128", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfEncodingMode___Ean128Linked
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfEncodingMode___Ean128Linked", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfEncodingMode___Mode05Macro
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfEncodingMode___Mode05Macro", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfEncodingMode___Mode06Macro
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfEncodingMode___Mode06Macro", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Default
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Default", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size1x11
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size1x11", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size1x14
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size1x14", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size1x17
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size1x17", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size1x20
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size1x20", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size1x24
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size1x24", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size1x28
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size1x28", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size2x11
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size2x11", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size2x14
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size2x14", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size2x17
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size2x17", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size2x20
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size2x20", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size2x23
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size2x23", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size2x26
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size2x26", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size2x8
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size2x8", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size3x10
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size3x10", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size3x12
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size3x12", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size3x15
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size3x15", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size3x20
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size3x20", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size3x26
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size3x26", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size3x32
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size3x32", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size3x38
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size3x38", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size3x44
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size3x44", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size3x6
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size3x6", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size3x8
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size3x8", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size4x10
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size4x10", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size4x12
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size4x12", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size4x15
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size4x15", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size4x20
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size4x20", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size4x26
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size4x26", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size4x32
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size4x32", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size4x38
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size4x38", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size4x4
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size4x4", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size4x44
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size4x44", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size4x6
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size4x6", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroPdf417Profile_MicroPdfVersion___Size4x8
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroPdf417Profile+MicroPdfVersion___Size4x8", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroQrCodeProfile_MicroQRCodeMaskPattern___Default
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroQrCodeProfile+MicroQRCodeMaskPattern___Default", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroQrCodeProfile_MicroQRCodeMaskPattern___Mask0
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroQrCodeProfile+MicroQRCodeMaskPattern___Mask0", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroQrCodeProfile_MicroQRCodeMaskPattern___Mask1
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroQrCodeProfile+MicroQRCodeMaskPattern___Mask1", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroQrCodeProfile_MicroQRCodeMaskPattern___Mask2
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroQrCodeProfile+MicroQRCodeMaskPattern___Mask2", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroQrCodeProfile_MicroQRCodeMaskPattern___Mask3
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroQrCodeProfile+MicroQRCodeMaskPattern___Mask3", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroQrCodeProfile_MicroQRCodeVersion___Default
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroQrCodeProfile+MicroQRCodeVersion___Default", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroQrCodeProfile_MicroQRCodeVersion___VersionM1_11x11
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroQrCodeProfile+MicroQRCodeVersion___VersionM1_11x11", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroQrCodeProfile_MicroQRCodeVersion___VersionM2_13x13
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroQrCodeProfile+MicroQRCodeVersion___VersionM2_13x13", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroQrCodeProfile_MicroQRCodeVersion___VersionM3_15x15
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroQrCodeProfile+MicroQRCodeVersion___VersionM3_15x15", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_MicroQrCodeProfile_MicroQRCodeVersion___VersionM4_17x17
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.MicroQrCodeProfile+MicroQRCodeVersion___VersionM4_17x17", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_Pdf417Profile_Pdf417Type___HibcLic
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.Pdf417Profile+Pdf417Type___HibcLic", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_Pdf417Profile_Pdf417Type___HibcLicM
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.Pdf417Profile+Pdf417Type___HibcLicM", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_Pdf417Profile_Pdf417Type___HibcPas
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.Pdf417Profile+Pdf417Type___HibcPas", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_Pdf417Profile_Pdf417Type___HibcPasM
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.Pdf417Profile+Pdf417Type___HibcPasM", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_Pdf417Profile_Pdf417Type___Standard
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.Pdf417Profile+Pdf417Type___Standard", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_Pdf417Profile_Pdf417Type___Truncated
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.Pdf417Profile+Pdf417Type___Truncated", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_Pdf417Profile_PdfEncodingMode___Binary
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.Pdf417Profile+PdfEncodingMode___Binary", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_Pdf417Profile_PdfEncodingMode___Default
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.Pdf417Profile+PdfEncodingMode___Default", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_PostalCodeProfile_PostalCodeType___AustralianPostCustom
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.PostalCodeProfile+PostalCodeType___AustralianPostCustom", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_PostalCodeProfile_PostalCodeType___AustralianPostCustom2
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.PostalCodeProfile+PostalCodeType___AustralianPostCustom2", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_PostalCodeProfile_PostalCodeType___AustralianPostCustom3
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.PostalCodeProfile+PostalCodeType___AustralianPostCustom3", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_PostalCodeProfile_PostalCodeType___AustralianPostRedirection
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.PostalCodeProfile+PostalCodeType___AustralianPostRedirection", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_PostalCodeProfile_PostalCodeType___AustralianPostReplyPaid
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.PostalCodeProfile+PostalCodeType___AustralianPostReplyPaid", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_PostalCodeProfile_PostalCodeType___AustralianPostRouting
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.PostalCodeProfile+PostalCodeType___AustralianPostRouting", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_PostalCodeProfile_PostalCodeType___CMDM_Mailmark
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.PostalCodeProfile+PostalCodeType___CMDM_Mailmark", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_PostalCodeProfile_PostalCodeType___DAFT
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.PostalCodeProfile+PostalCodeType___DAFT", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_PostalCodeProfile_PostalCodeType___DeutschePostIdentcode
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.PostalCodeProfile+PostalCodeType___DeutschePostIdentcode", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_PostalCodeProfile_PostalCodeType___DeutschePostLeitcode
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.PostalCodeProfile+PostalCodeType___DeutschePostLeitcode", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_PostalCodeProfile_PostalCodeType___DPD
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.PostalCodeProfile+PostalCodeType___DPD", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_PostalCodeProfile_PostalCodeType___ItalianPostal2Of5
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.PostalCodeProfile+PostalCodeType___ItalianPostal2Of5", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_PostalCodeProfile_PostalCodeType___ItalianPostal3Of9
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.PostalCodeProfile+PostalCodeType___ItalianPostal3Of9", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_PostalCodeProfile_PostalCodeType___JapanesePostal
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.PostalCodeProfile+PostalCodeType___JapanesePostal", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_PostalCodeProfile_PostalCodeType___KIX
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.PostalCodeProfile+PostalCodeType___KIX", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_PostalCodeProfile_PostalCodeType___KoreanPostalAuthority
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.PostalCodeProfile+PostalCodeType___KoreanPostalAuthority", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_PostalCodeProfile_PostalCodeType___SwedishPostalShipmentID
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.PostalCodeProfile+PostalCodeType___SwedishPostalShipmentID", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_PostalCodeProfile_PostalCodeType___UpuS10
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.PostalCodeProfile+PostalCodeType___UpuS10", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_PostalCodeProfile_PostalCodeType___USPSIMPackage
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.PostalCodeProfile+PostalCodeType___USPSIMPackage", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_PostalCodeProfile_PostalCodeType___UspsIntelligentMail
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.PostalCodeProfile+PostalCodeType___UspsIntelligentMail", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_QrCodeProfile_QRCodeErrorCorrectionLevel___High
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.QrCodeProfile+QRCodeErrorCorrectionLevel___High", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_QrCodeProfile_QRCodeErrorCorrectionLevel___Low
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.QrCodeProfile+QRCodeErrorCorrectionLevel___Low", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_QrCodeProfile_QRCodeErrorCorrectionLevel___Medium
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.QrCodeProfile+QRCodeErrorCorrectionLevel___Medium", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_QrCodeProfile_QRCodeErrorCorrectionLevel___Quartil
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.QrCodeProfile+QRCodeErrorCorrectionLevel___Quartil", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Barcode_QrCodeProfile_QRCodeFormat___Default
        {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.QrCodeProfile+QRCodeFormat___Default", resourceCulture);
            }
        }
    }
}
