#pragma warning disable 1591

namespace OBNELIN.Marker.Assets
{
	
	
	public partial class Enums {
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_Code128Profile_Subsets___Auto {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.Code128Profile+Subsets___Auto", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_Code128Profile_Subsets___B {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.Code128Profile+Subsets___B", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_Code128Profile_Subsets___C {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.Code128Profile+Subsets___C", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_Code128Profile_Subsets___HibcLic128 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.Code128Profile+Subsets___HibcLic128", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_Code128Profile_Subsets___HibcPas128 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.Code128Profile+Subsets___HibcPas128", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_Code2Of5Profile_Code2Of5Type___DataLogic {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.Code2Of5Profile+Code2Of5Type___DataLogic", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_Code2Of5Profile_Code2Of5Type___Iata {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.Code2Of5Profile+Code2Of5Type___Iata", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_Code2Of5Profile_Code2Of5Type___Industry {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.Code2Of5Profile+Code2Of5Type___Industry", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_Code2Of5Profile_Code2Of5Type___Interleaved {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.Code2Of5Profile+Code2Of5Type___Interleaved", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_Code2Of5Profile_Code2Of5Type___Matrix {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.Code2Of5Profile+Code2Of5Type___Matrix", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_Code2Of5Profile_Code2Of5Type___Standard {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.Code2Of5Profile+Code2Of5Type___Standard", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_CodeProfile_CodeType___Code11 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.CodeProfile+CodeType___Code11", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_CodeProfile_CodeType___Code32 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.CodeProfile+CodeType___Code32", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_CodeProfile_CodeType___Code39 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.CodeProfile+CodeType___Code39", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_CodeProfile_CodeType___Code39Extended {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.CodeProfile+CodeType___Code39Extended", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_CodeProfile_CodeType___Code93 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.CodeProfile+CodeType___Code93", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_CodeProfile_CodeType___Code93Extended {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.CodeProfile+CodeType___Code93Extended", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_CodeProfile_CodeType___HibcLic39 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.CodeProfile+CodeType___HibcLic39", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_CodeProfile_CodeType___HibcPas39 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.CodeProfile+CodeType___HibcPas39", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Default {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Default", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Rectangle12x26 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Rectangle12x26", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Rectangle12x36 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Rectangle12x36", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Rectangle12x64 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Rectangle12x64", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Rectangle12x88 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Rectangle12x88", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Rectangle16x36 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Rectangle16x36", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Rectangle16x48 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Rectangle16x48", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Rectangle16x64 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Rectangle16x64", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Rectangle20x36 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Rectangle20x36", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Rectangle20x44 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Rectangle20x44", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Rectangle20x64 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Rectangle20x64", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Rectangle22x40 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Rectangle22x40", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Rectangle22x48 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Rectangle22x48", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Rectangle24x32 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Rectangle24x32", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Rectangle24x36 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Rectangle24x36", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Rectangle24x48 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Rectangle24x48", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Rectangle24x64 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Rectangle24x64", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Rectangle26x32 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Rectangle26x32", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Rectangle26x40 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Rectangle26x40", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Rectangle26x48 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Rectangle26x48", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Rectangle26x64 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Rectangle26x64", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Rectangle8x120 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Rectangle8x120", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Rectangle8x144 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Rectangle8x144", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Rectangle8x18 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Rectangle8x18", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Rectangle8x32 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Rectangle8x32", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Rectangle8x48 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Rectangle8x48", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Rectangle8x64 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Rectangle8x64", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Rectangle8x80 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Rectangle8x80", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Rectangle8x96 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Rectangle8x96", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Square104x104 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Square104x104", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Square10x10 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Square10x10", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Square120x120 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Square120x120", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Square12x12 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Square12x12", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Square132x132 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Square132x132", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Square144x144 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Square144x144", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Square14x14 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Square14x14", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Square16x16 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Square16x16", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Square18x18 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Square18x18", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Square20x20 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Square20x20", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Square22x22 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Square22x22", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Square24x24 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Square24x24", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Square26x26 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Square26x26", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Square32x32 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Square32x32", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Square36x36 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Square36x36", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Square40x40 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Square40x40", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Square44x44 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Square44x44", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Square48x48 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Square48x48", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Square52x52 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Square52x52", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Square64x64 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Square64x64", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Square72x72 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Square72x72", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Square80x80 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Square80x80", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Square88x88 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Square88x88", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixCells___Square96x96 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixCells___Square96x96", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixFormat___Default {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixFormat___Default", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixFormat___DPPostMatrix {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixFormat___DPPostMatrix", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixFormat___Industry {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixFormat___Industry", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixFormat___Macro05 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixFormat___Macro05", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixFormat___Macro06 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixFormat___Macro06", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixFormat___Reader {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixFormat___Reader", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixFormat___TolerantCheck {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixFormat___TolerantCheck", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixFormat___UccEanGs1 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixFormat___UccEanGs1", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixType___HIBCLic {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixType___HIBCLic", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixType___HIBCPas {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixType___HIBCPas", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_DataMatrixProfile_DataMatrixType___Standard {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.DataMatrixProfile+DataMatrixType___Standard", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_EanProfile_EanType___Ean13 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.EanProfile+EanType___Ean13", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_EanProfile_EanType___Ean13With2Addon {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.EanProfile+EanType___Ean13With2Addon", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_EanProfile_EanType___Ean13With5Addon {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.EanProfile+EanType___Ean13With5Addon", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_EanProfile_EanType___Ean14 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.EanProfile+EanType___Ean14", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_EanProfile_EanType___Ean8 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.EanProfile+EanType___Ean8", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_EanProfile_EanType___Ean8With2Addon {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.EanProfile+EanType___Ean8With2Addon", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_EanProfile_EanType___Ean8With5Addon {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.EanProfile+EanType___Ean8With5Addon", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_EanProfile_EanType___EanUcc128 {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.EanProfile+EanType___EanUcc128", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_Gs1DataBarProfile_Gs1DataBarType___Expanded {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.Gs1DataBarProfile+Gs1DataBarType___Expanded", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_Gs1DataBarProfile_Gs1DataBarType___ExpandedStacked {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.Gs1DataBarProfile+Gs1DataBarType___ExpandedStacked", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_Gs1DataBarProfile_Gs1DataBarType___Limited {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.Gs1DataBarProfile+Gs1DataBarType___Limited", resourceCulture);
			}
		}
		
		public static string OBNELIN_Marker_VectorGraphicElement_Barcode_Gs1DataBarProfile_Gs1DataBarType___Stacked {
			get {
				return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Barcode.Gs1DataBarProfile+Gs1DataBarType___Stacked", resourceCulture);
			}
		}
	}
}

#pragma warning restore 1591
