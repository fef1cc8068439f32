/*
 * Stores metadata for a scanned image: resolution, position, author, source, comment and
 * temperatures. The four numbers sit in nullable fields, so reading an unset one gives 0 while
 * IsComplete and Equals can still tell unset from zero.
 */
using System.Collections.Generic;
using System.Linq;

namespace OBNELIN.ScanfieldManager
{
    public class ImageMetadata
    {
        public List<double> Temperatures { get; private set; } = [];

        /// <summary>
        /// Null until first assigned; the DPI and position properties below follow the same
        /// pattern.
        /// </summary>
        private double? _DpiX;
        public double DpiX
        {
            get { return _DpiX.GetValueOrDefault(); }
            set { _DpiX = value; }
        }

        private double? _DpiY;
        public double DpiY
        {
            get { return _DpiY.GetValueOrDefault(); }
            set { _DpiY = value; }
        }

        private double? _PositionX;
        public double PositionX
        {
            get { return _PositionX.GetValueOrDefault(); }
            set { _PositionX = value; }
        }

        private double? _PositionY;
        public double PositionY
        {
            get { return _PositionY.GetValueOrDefault(); }
            set { _PositionY = value; }
        }

        public string Author { get; set; }

        public string Source { get; set; }

        public string Comment { get; set; }

        /// <summary>
        /// Temperatures is not checked, so an empty list still counts as complete.
        /// </summary>
        public bool IsComplete
        {
            get
            {
                return _DpiX.HasValue && _DpiY.HasValue && _PositionX.HasValue && _PositionY.HasValue &&
                    Author != null && Source != null && Comment != null;
            }
        }

        /// <summary>
        /// Compares the nullable fields, so an unset value differs from one set to 0; Temperatures
        /// is ignored and other must not be null.
        /// </summary>
        public bool Equals(ImageMetadata other)
        {
            return _DpiX == other._DpiX && _DpiY == other._DpiY && _PositionX == other._PositionX && _PositionY == other._PositionY &&
                Author == other.Author && Source == other.Source && Comment == other.Comment;
        }

        /// <summary>
        /// Unset numbers print as empty text; each temperature gets two decimals, e.g. 21.456
        /// becomes 21.46°C.
        /// </summary>
        public override string ToString()
        {
            return string.Format("DPI={0} {1}, Position={2} {3}, Author={4}, Source={5}, Comment={6}, Temperatures={7}",
                _DpiX, _DpiY, _PositionX, _PositionY, Author, Source, Comment,
                string.Join(", ", Temperatures.Select(n => string.Format("{0:F2}°C", n))));
        }
    }
}
