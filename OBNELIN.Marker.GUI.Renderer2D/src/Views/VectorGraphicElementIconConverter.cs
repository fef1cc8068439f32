/*
 * Loads SVG icons by name from the IconPath folder as WPF DrawingImages and caches each result per
 * name for the converter's lifetime. Convert returns null for values that are not strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;


namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public sealed class VectorGraphicElementIconConverter : IValueConverter
    {
        /// <summary>
        /// The view may replace this default with the view model's folder; each icon is read from
        /// name.svg inside it.
        /// </summary>
        public string IconPath { get; set; } = "C:\\ProgramData\\OBNELIN\\OBROTOR\\Resources\\Icons\\";
        private readonly Dictionary<string, ImageSource> _imageMap = new Dictionary<string, ImageSource>();

        private ImageSource LoadIcon(string name)
        {
            string profileWarningIconPath = Path.Combine(IconPath, $"{name}.svg");
            try
            {
                var settings = new WpfDrawingSettings();
                var reader = new FileSvgReader(settings, false);
                DrawingGroup drawGrp = reader.Read(profileWarningIconPath);
                return new DrawingImage(drawGrp);
            }
            catch
            {
                return null;
            }
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not string name)
                return null;

            // Each name is loaded once. If reading or parsing fails, LoadIcon returns null and
            // that null is cached too, so a missing icon is not retried.
            if (!_imageMap.ContainsKey(name))
                _imageMap[name] = LoadIcon(name);

            return _imageMap[name];
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => null;
    }
}
