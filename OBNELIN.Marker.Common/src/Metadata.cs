using System.IO;
using System.Windows.Markup;
using System.Windows.Media;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;

namespace OBNELIN.Marker.Common
{
    /// <summary>
    /// 레이블링/텍스트 등의 객체들의 설명과 이미지를 정의합니다.
    /// </summary>
    public class Metadata
    {
        #region Private Field

        private ImageSource _icon;
        private readonly string _iconFolder = @"Resources/Icons/";

        #endregion Private Field

        #region Public Property

        public string ShortLabel { get; set; }
        public string Description { get; set; }
        public string Type { get; internal set; }
        public string SourceType { get; internal set; }

        internal string MasterIconFolder { get; set; }

        #endregion Public Property

        #region Public Method

        public override string ToString() => ShortLabel + ", " + Type;

        #endregion Public Method

        #region Private Property

        /// <summary>
        /// 아이콘 미지정 시 짤린 엑스자와 동일한 default.svg 기본 파일 명.<br/>
        /// 사용자가 Label/Field Type 별 아이콘을 지정하지 않았을 경우 이 파일명을 표시한다. 이때 프로그램을 설치할 때 이 기본 파일을 제공하는 것은 필수.
        /// </summary>
        private string DefaultIcon => @"default.svg";

        /// <summary>
        /// Resources/Icons/ 폴더에 위치한 이 Metadata 객체의 ShortLabel 아이콘 주소 반환.<br/>
        /// 이 주소에 해당하는 파일이 존재하지 않으면 default.svg(짜른 X 아이콘) 반환.
        /// </summary>
        private string IconPath
        {
            get
            {
                // MasterIconFolder is concatenated directly, so it must end with a path separator;
                // it is used only when that icon folder exists, otherwise the executable folder is
                // used.
                if (!string.IsNullOrWhiteSpace(MasterIconFolder) && Directory.Exists($@"{MasterIconFolder}{_iconFolder}"))
                    return $@"{MasterIconFolder}{_iconFolder}";
                return $@"{AssemblyDirectory}/{_iconFolder}";
            }
        }

        /// <summary>
        /// 프로그램 실행 파일이 위치한 폴더 주소 반환.
        /// </summary>
        private string AssemblyDirectory => System.AppContext.BaseDirectory;

        #endregion Private Property

        #region Public Method

        /// <summary>
        /// ShortLabel 에 해당하는 이미지리소스 반환.(Xaml, Svg, Bitmap 지원)
        /// </summary>
        /// <seealso cref="DoLoadIcon(string)"/>
        public ImageSource Icon
        {
            // When no icon has been set, the first read loads default.svg and caches it, so later
            // reads reuse that image.
            get
            {
                var result = _icon;
                if (result != null) return result;

                _icon = DoLoadIcon(DefaultIcon);
                return _icon;
            }
            set => _icon = value;
        }

        /// <summary>
        /// fileName has no extension; the first file matching fileName.* in the icon folder is
        /// used.
        /// </summary>
        internal void LoadIcon(string fileName)
        {
            Icon = DoLoadIcon(fileName);
        }

        /// <summary>
        /// 매개변수 fileName 에 해당하는 아이콘 로드. 확장자 자동 검색.
        /// </summary>
        /// <param name="fileName">확장자를 제외한 파일명</param>
        private ImageSource DoLoadIcon(string fileName)
        {
            ImageSource result;
            // With no icon folder, the drawn X from MissingIcon is returned instead of throwing.
            if (Directory.Exists(IconPath) == false)
            {
                result = MissingIcon();
            }
            else
            {
                var iconFile = Directory.GetFiles(IconPath, $@"{fileName}.*");
                // When nothing matches, default.svg is tried; if that file is also absent,
                // MissingIcon is used.
                var iconFileName = iconFile.Length > 0 ? Path.GetFileName(iconFile[0]) : DefaultIcon;
                var filename = IconPath + iconFileName;
                if (!File.Exists(filename))
                {
                    result = MissingIcon();
                }
                else
                {
                    // The extension is lower-cased and its dot removed, so upper-case extensions
                    // such as PNG still match.
                    var extension = Path.GetExtension(filename).ToLower().Substring(1);
                    switch (extension)
                    {
                        case "bmp":
                        case "png":
                        case "gif":
                        case "jpeg":
                        case "jpg":
                            {
                                var image = new ImageDrawing();
                                var bitmap = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(filename));
                                image.Rect = new System.Windows.Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight);
                                image.ImageSource = bitmap;
                                result = new DrawingImage(image);
                                break;
                            }

                        // The XAML root must be a DrawingImage, otherwise the cast throws.
                        case "xaml":
                            {
                                // Create XmlReader
                                var xmlReader = System.Xml.XmlReader.Create(new StreamReader(filename));

                                // Parse xaml int object tree
                                result = (DrawingImage)XamlReader.Load(xmlReader);

                                break;
                            }

                        case "svg":
                            {
                                // https://github.com/ElinamLLC/SharpVectors/wiki/Rendering-Images-and-Canvas
                                // https://github.com/ElinamLLC/SharpVectors/wiki/Wpf-Reader
                                using (var reader = new FileSvgReader(new WpfDrawingSettings(), false))
                                {
                                    var drawing = reader.Read(filename);
                                    result = new DrawingImage(drawing);
                                }
                                break;
                            }

                        // An unsupported extension falls back to the default icon; if default.svg
                        // itself had such an extension this would recurse without end.
                        default:
                            result = DoLoadIcon(DefaultIcon);
                            break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 잘못된 주소, 존재하지 않는 파일 등에 의해 아이콘을 알 수 없을 때 표시하는 예비 이미지 소스 제공. 
        /// </summary>
        /// <returns>짜른 X 표시</returns>
        private ImageSource MissingIcon()
        {
            var sg = new StreamGeometry();
            using (var context = sg.Open())
            {
                // The figure is made of the two diagonals and the bottom edge; the segment with
                // isStroked false is moved along without being drawn.
                context.BeginFigure(new System.Windows.Point(-50, -50), false, false);
                context.LineTo(new System.Windows.Point(50, 50), true, true);
                context.LineTo(new System.Windows.Point(-50, 50), false, true);
                context.LineTo(new System.Windows.Point(50, -50), true, true);
            }

            var gd = new GeometryDrawing { Pen = new System.Windows.Media.Pen(System.Windows.Media.Brushes.Black, 2), Geometry = sg };
            return new DrawingImage(gd);
        }
        #endregion

        /// <summary>
        /// The icon is shared by reference, not reloaded.
        /// </summary>
        public Metadata CopyFrom(Metadata source)
        {
            ShortLabel = source.ShortLabel;
            Type = source.Type;
            Description = source.Description;
            SourceType = source.SourceType;
            Icon = source.Icon;
            MasterIconFolder = source.MasterIconFolder;
            return this;
        }
    }
}
