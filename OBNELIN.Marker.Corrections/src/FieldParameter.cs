using System;
using GlmSharp;

namespace OBNELIN.Marker.Corrections
{
    /// <summary>
    /// The field of a correction and the part of it that a measurement covers (the sub field), in
    /// micrometres: the sub field has its own size and offset and may be circular. The grid values
    /// (rows, columns, layers, magnifications) follow the correction they were taken from.
    /// </summary>
    public class FieldParameter
    {
        /// <summary>
        /// Grid points this close to the field border still count as inside
        /// </summary>
        private const double _tolerance = 1e-6;

        public double FieldSizeX { get; set; }
        public double FieldSizeY { get; set; }
        public double FieldSizeZ { get; set; }

        public bool UseSubField { get; set; }
        public double SubFieldSizeX { get; set; }
        public double SubFieldSizeY { get; set; }
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public bool IsCircularField { get; set; }

        /// <summary>
        /// Scan angles in degrees
        /// </summary>
        public double MaxAngleX { get; set; }
        public double MaxAngleY { get; set; }

        public int Rows { get; private set; }
        public int Columns { get; private set; }
        public int Layers { get; private set; }
        public int Magnifications { get; private set; }

        private double _standardMaxAngleX;
        private double _standardMaxAngleY;

        public bool IsCustomField => SubFieldSizeX != FieldSizeX || SubFieldSizeY != FieldSizeY || OffsetX != 0 || OffsetY != 0;

        public bool IsStandardField => !IsCustomField && !IsCircularField;

        public bool IsCustomMaxAngle => MaxAngleX != _standardMaxAngleX || MaxAngleY != _standardMaxAngleY;

        public dvec2 BottomLeft => new dvec2(OffsetX - SubFieldSizeX / 2, OffsetY - SubFieldSizeY / 2);

        public dvec2 TopRight => new dvec2(OffsetX + SubFieldSizeX / 2, OffsetY + SubFieldSizeY / 2);

        /// <summary>
        /// Takes field size, grid and scan angles from the correction; a sub field not in use is
        /// reset to the whole field.
        /// </summary>
        public void SetDefaultsFrom(FieldCorrection fieldCorrection)
        {
            FieldSizeX = fieldCorrection.FieldSizeX;
            FieldSizeY = fieldCorrection.FieldSizeY;
            FieldSizeZ = fieldCorrection.FieldSizeZ;
            Rows = fieldCorrection.Rows;
            Columns = fieldCorrection.Columns;
            Layers = fieldCorrection.Layers;
            Magnifications = fieldCorrection.Magnifications;
            _standardMaxAngleX = fieldCorrection.OpticalParam.MaxAngleX * 180 / Math.PI;
            _standardMaxAngleY = fieldCorrection.OpticalParam.MaxAngleY * 180 / Math.PI;
            MaxAngleX = _standardMaxAngleX;
            MaxAngleY = _standardMaxAngleY;
            if (!UseSubField)
                ResetSubfield();
        }

        public void ResetSubfield()
        {
            UseSubField = false;
            IsCircularField = false;
            SubFieldSizeX = FieldSizeX;
            SubFieldSizeY = FieldSizeY;
            OffsetX = 0;
            OffsetY = 0;
        }

        public void CopySubfieldFrom(FieldParameter source)
        {
            UseSubField = source.UseSubField;
            IsCircularField = source.IsCircularField;
            SubFieldSizeX = source.SubFieldSizeX;
            SubFieldSizeY = source.SubFieldSizeY;
            OffsetX = source.OffsetX;
            OffsetY = source.OffsetY;
        }

        public FieldParameter CopyFrom(FieldParameter source)
        {
            FieldSizeX = source.FieldSizeX;
            FieldSizeY = source.FieldSizeY;
            FieldSizeZ = source.FieldSizeZ;
            CopySubfieldFrom(source);
            MaxAngleX = source.MaxAngleX;
            MaxAngleY = source.MaxAngleY;
            _standardMaxAngleX = source._standardMaxAngleX;
            _standardMaxAngleY = source._standardMaxAngleY;
            Rows = source.Rows;
            Columns = source.Columns;
            Layers = source.Layers;
            Magnifications = source.Magnifications;
            return this;
        }

        public FieldParameter Clone() => new FieldParameter().CopyFrom(this);

        /// <summary>
        /// Gives the correction this field size and these scan angles
        /// </summary>
        public void ApplyTo(FieldCorrection fieldCorrection)
        {
            fieldCorrection.FieldSizeX = FieldSizeX;
            fieldCorrection.FieldSizeY = FieldSizeY;
            fieldCorrection.FieldSizeZ = FieldSizeZ;
            fieldCorrection.MaxAngleX = MaxAngleX * Math.PI / 180;
            fieldCorrection.MaxAngleY = MaxAngleY * Math.PI / 180;
            _standardMaxAngleX = MaxAngleX;
            _standardMaxAngleY = MaxAngleY;
        }

        /// <summary>
        /// X range of the sub field at height y (micrometres); a circular sub field narrows towards
        /// its top and bottom
        /// </summary>
        public (double min, double max) GetXBounds(double y) => Bounds(OffsetX, SubFieldSizeX, (y - OffsetY) / (SubFieldSizeY / 2));

        public (double min, double max) GetYBounds(double x) => Bounds(OffsetY, SubFieldSizeY, (x - OffsetX) / (SubFieldSizeX / 2));

        private (double min, double max) Bounds(double offset, double size, double otherRelative)
        {
            var half = size / 2;
            if (IsCircularField)
                half *= Math.Sqrt(Math.Max(0, 1 - otherRelative * otherRelative));
            return (offset - half, offset + half);
        }

        /// <summary>
        /// Position in micrometres of a point of a grid of columns x rows spread over the sub field
        /// </summary>
        private dvec2 GridPosition(int column, int row, int columns, int rows)
            => new dvec2(OffsetX + (columns > 1 ? column / (double)(columns - 1) - 0.5 : 0) * SubFieldSizeX,
                         OffsetY + (rows > 1 ? row / (double)(rows - 1) - 0.5 : 0) * SubFieldSizeY);

        /// <summary>
        /// True when the grid point lies inside the field and, for a circular sub field, inside its
        /// ellipse.
        /// </summary>
        public bool IsInsideField(int column, int row, int columns, int rows)
        {
            var p = GridPosition(column, row, columns, rows);
            if (Math.Abs(p.x) > FieldSizeX / 2 + _tolerance || Math.Abs(p.y) > FieldSizeY / 2 + _tolerance)
                return false;
            if (!IsCircularField)
                return true;
            var rx = (p.x - OffsetX) / (SubFieldSizeX / 2);
            var ry = (p.y - OffsetY) / (SubFieldSizeY / 2);
            return rx * rx + ry * ry <= 1 + _tolerance;
        }

        /// <summary>
        /// The block of grid points inside the field: its first column and row in start, its size
        /// (columns, rows) as the result.
        /// </summary>
        public ivec2 GetTruncatedGridPointCount(int columns, int rows, out ivec2 start)
        {
            int first = -1, count = 0;
            for (int column = 0; column < columns; column++)
            {
                if (Math.Abs(GridPosition(column, 0, columns, rows).x) > FieldSizeX / 2 + _tolerance) continue;
                if (first < 0) first = column;
                count++;
            }
            int firstRow = -1, rowCount = 0;
            for (int row = 0; row < rows; row++)
            {
                if (Math.Abs(GridPosition(0, row, columns, rows).y) > FieldSizeY / 2 + _tolerance) continue;
                if (firstRow < 0) firstRow = row;
                rowCount++;
            }
            start = new ivec2(Math.Max(first, 0), Math.Max(firstRow, 0));
            return new ivec2(count, rowCount);
        }
    }
}
