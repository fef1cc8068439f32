/*
 * Presents one axis of a stack of 2D double tables as a FastWpfGrid model. Each visible grid cell
 * maps to a data cell through a row flip and start offsets, so the top grid row shows the highest
 * data row of the window. SetData stores the tables and, when editing is allowed, asks the
 * FieldParameter for a truncated window; the other members read through that window, so SetData
 * must run before the grid queries cells. Cell text, headers, clipboard copy and paste, and
 * masking all convert grid indices with ToDataRow and _startColumn, while DataScale and Digits
 * shape the shown values.
 */
using FastWpfGrid;
using GlmSharp;
using OBNELIN.Marker.Corrections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace MultiPointEditor.Common
{
    public class FastMultiAxisDataGrid : FastGridModelBase
    {
        private FieldParameter _fieldParameter;

        /// <summary>
        /// One 2D table per axis, indexed [row, column]; SelectedAxis picks the table that is shown
        /// and edited.
        /// </summary>
        private double[][,] _data;
        /// <summary>
        /// Full size of the selected axis table, used for position spacing and header centering
        /// regardless of the visible window.
        /// </summary>
        private int _dataRowCount;
        private int _dataColumnCount;

        private int _selectedAxis;
        private double _dataScale;

        /// <summary>
        /// Size of the visible window; equals the full size unless the grid is truncated.
        /// </summary>
        private int _rowCount;
        private int _columnCount;

        /// <summary>
        /// Data indices of the window's first row and column; grid indices add these (rows through
        /// ToDataRow) to reach data cells.
        /// </summary>
        private int _startRow;
        private int _startColumn;

        public object CornerContent { get; set; }

        public bool AllowEdit { get; set; }
        /// <summary>
        /// Truncation is tied to editing: an editable grid only shows the window the field
        /// parameter reports.
        /// </summary>
        public bool TruncateGrid => AllowEdit;
        public bool ShowFieldPosition { get; set; }

        public double HeaderScale { get; set; }
        public double DataScale
        {
            get { return _dataScale; }
            set
            {
                _dataScale = value;
                // Unscaled data shows two decimals and any other scale three, e.g. DataScale 1000
                // gives 3 digits.
                Digits = value == 1 ? 2 : 3;
                NotifyRefresh();
            }
        }
        public int Digits { get; private set; }
        public int SelectedAxis
        {
            get { return _selectedAxis; }
            set
            {
                _selectedAxis = value;
                NotifyRefresh();
            }
        }

        public override int RowCount => _rowCount;
        public override int ColumnCount => _columnCount;


        /// <summary>
        /// Keys are data column and data row, not grid indices, so they point at the same data
        /// cells whatever the window; ToogleSelectedCells fills this set and GetCell reads it.
        /// </summary>
        public HashSet<(int Column, int Row)> MaskedCells { get; private set; } = new HashSet<(int Column, int Row)>();
        /// <summary>
        /// Raised from SetCellText only; a clipboard paste refreshes the grid without invoking it.
        /// </summary>
        public Action CellChanged { get; set; }

        public FastMultiAxisDataGrid()
        {
            // Going through the DataScale property also sets Digits and triggers a refresh.
            this.HeaderScale = 1e-3;
            this.DataScale = 1;
            this.SelectedAxis = 0;
        }

        /// <summary>
        /// Handles Ctrl+C and Ctrl+V for the grid that raised the event; other keys are left
        /// unhandled.
        /// </summary>
        public void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (!(sender is FastGridControl fastGrid))
                return;
            
            var model = (FastMultiAxisDataGrid)fastGrid.Model;

            if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Copy maps grid cells through the visible window and its start offsets, so it
                // matches the displayed cells.
                int dataRows = _data[0].GetLength(0);
                var selectedCells = fastGrid.GetSelectedModelCells();
                if (!selectedCells.Any())
                    return;

                StringBuilder str = new StringBuilder();
                // Stays null before the first value so the clipboard text never starts with a
                // separator.
                int? lastDataRow = null;
                // Sorting by grid row gives data rows from top to bottom, and a new data row
                // starts a new clipboard line. Within a row the columns are emitted in ascending
                // order.
                foreach (var cell in selectedCells.Where(x=>x.Row != null && x.Column != null).OrderBy(x=>x.Row).ThenBy(x=>x.Column))
                {
                    int dataRow = ToDataRow(cell.Row.Value);
                    int dataColumn = cell.Column.Value + _startColumn;
                    if(lastDataRow != null) 
                    {
                        if (lastDataRow != dataRow)
                            str.Append('\n');
                        else
                            str.Append('\t');
                    }
                    lastDataRow = dataRow;
                    // Copies the stored value without DataScale or rounding, so the clipboard can
                    // differ from the displayed text.
                    str.Append(_data[_selectedAxis][dataRow, dataColumn]);
                }
                Clipboard.SetText(str.ToString());

                e.Handled = true;
            }
            else if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // On a read-only grid the paste is dropped and the key is left unhandled.
                if (!model.AllowEdit)
                    return;

                var txt = Clipboard.GetText();
                // Removing carriage returns and trailing line breaks keeps Windows line endings
                // and a final newline from adding an empty last row.
                var rows = txt.Replace("\r", "")
                    .TrimEnd('\n')
                    .Split('\n');
                var matrix = new double[rows.Length][];
                double absoluteSum = 0;
                int countValues = 0;
                for (int i = 0; i < rows.Length; i++)
                {
                    var row = rows[i];
                    // Skipped rows get an empty cell array, so a blank line between data lines
                    // writes nothing.
                    if (row == "")
                    {
                        matrix[i] = new double[0];
                        continue;
                    }
                    var columns = row.Split('\t');
                    var cells = new double[columns.Length];
                    for(int j = 0; j < columns.Length; j++)
                    {
                        var column = columns[j];
                        // Text that does not parse leaves its entry at 0 and is not counted, so in
                        // a block paste it still writes 0 to its target cell.
                        var didParse = double.TryParse(column, out var currentValue);
                        if (didParse)
                        {
                            cells[j] = currentValue * DataScale;
                            absoluteSum += Math.Abs(currentValue);
                            countValues++;
                        }
                    }
                    matrix[i] = cells;
                }
                // A clipboard with no parsable non-zero value, including one holding only zeros,
                // pastes nothing.
                if (absoluteSum == 0)
                    return; // no data within clipboard

                int dataRows = _data[0].GetLength(0);
                var selectedCells = fastGrid.GetSelectedModelCells();
                if (!selectedCells.Any())
                    return;

                // Two or more values paste as a block anchored at the first selected cell; a
                // single value fills every selected cell.
                if (countValues > 1)
                {
                    var firstCell = selectedCells.First();
                    var lastRow = ToDataRow(firstCell.Row.GetValueOrDefault());
                    var lastColumn = firstCell.Column.GetValueOrDefault() + _startColumn;
                    // Clipboard row i lands on data row lastRow - i, which is i grid rows below
                    // the anchor because grid rows run opposite to data rows; cells past the last
                    // data column or below data row 0 are dropped. Example: anchor data row 5 and
                    // three clipboard rows write data rows 5, 4 and 3.
                    for (int i = matrix.Length - 1; i >= 0; i--) 
                    {
                        for (int j = 0; j < matrix[i].Length; j++)
                        {
                            if(lastRow - i >= 0 && lastColumn + j < _data[_selectedAxis].GetLength(1))
                                _data[_selectedAxis][lastRow - i, lastColumn + j] = matrix[i][j] / DataScale;
                        }
                    }
                }
                else
                {
                    foreach (var cell in selectedCells.Where(x => x.Row != null && x.Column != null))
                    {
                        int dataRow = ToDataRow(cell.Row.Value);
                        int dataColumn = cell.Column.Value + _startColumn;
                        _data[_selectedAxis][dataRow, dataColumn] = matrix[0][0] / DataScale;
                    }
                }
                NotifyRefresh();
                e.Handled = true;
            }
        }

        internal void UpdateSource()
        {
            this.NotifyRefresh();
        }

        public double[][,] GetData()
        {
            return _data;
        }

        public void SetData(FieldParameter fieldParameter, double[][,] data)
        {
            this._fieldParameter = fieldParameter;
            this._data = data;

            // Sizes come from the selected axis table, or from axis 0 when SelectedAxis is out of
            // range; a null data set gives 0.
            _dataRowCount = _data?[_selectedAxis < _data.GetLength(0) ? _selectedAxis : 0].GetLength(0) ?? 0;
            _dataColumnCount = _data?[_selectedAxis < _data.GetLength(0) ? _selectedAxis : 0].GetLength(1) ?? 0;

            if (this.TruncateGrid)
            {
                // topLeft holds the window's first column in x and first row in y, and size holds
                // its column and row counts the same way.
                var size = this._fieldParameter.GetTruncatedGridPointCount(_dataColumnCount, _dataRowCount, out var topLeft);
                this._startRow = topLeft.y;
                this._startColumn = topLeft.x;
                this._rowCount = size.y;
                this._columnCount = size.x;
            }
            else
            {
                this._startRow = 0;
                this._startColumn = 0;
                this._rowCount = _dataRowCount;
                this._columnCount = _dataColumnCount;
            }

            // A SelectedAxis outside the available axes falls back to axis 0.
            // GetCellText also guards it by returning empty text.
            if (this.SelectedAxis >= _data.GetLength(0))
                this.SelectedAxis = 0;

            this.NotifyRefresh();
        }


        /// <summary>
        /// Maps a data column to a position across the sub field, spacing columns evenly around
        /// zero: with SubFieldSizeX 10 and 11 columns, column 0 gives -5, column 5 gives 0 and
        /// column 10 gives 5. The field position adds OffsetX before scaling.
        /// </summary>
        public double ToLocalPositionX(out double fieldPositionX, int column, double scale)
        {
            var localPositionX = (_fieldParameter.SubFieldSizeX / (_dataColumnCount - 1) * column) - (0.5 * _fieldParameter.SubFieldSizeX);
            fieldPositionX = scale * (localPositionX + _fieldParameter.OffsetX);
            return scale * localPositionX;
        }
        /// <summary>
        /// Same mapping for rows with SubFieldSizeY and OffsetY; the row passed in is a data row.
        /// </summary>
        public double ToLocalPositionY(out double fieldPositionY, int row, double scale)
        {
            var localPositionY = (_fieldParameter.SubFieldSizeY / (_dataRowCount - 1) * row) - (0.5 * _fieldParameter.SubFieldSizeY);
            fieldPositionY = scale * (localPositionY + _fieldParameter.OffsetY);
            return scale * localPositionY;
        }

        /// <summary>
        /// Labels an index by its signed distance from the center. Integer division makes odd
        /// counts symmetric, e.g. 5 columns give -2..2, while for even counts the lower half is
        /// shifted down so zero is skipped, e.g. 4 rows give -2, -1, 1, 2.
        /// </summary>
        private string toHeaderString(double localPosition, double fieldPosition, int index, bool row)
        {
            var count = row ? _dataRowCount : _dataColumnCount;
            var centerOffset = index - (count - 1) / 2;
            if (count % 2 == 0 & centerOffset <= 0)
                --centerOffset;

            // Row headers keep the text on one line with a tab; column headers stack it with
            // newlines.
            var sep = row ? " \t" : "\n";
            if (!this.ShowFieldPosition)
                return $"{centerOffset,4}:{sep}{localPosition:F2} ";
            return $"{centerOffset,4}:{sep}{localPosition,4:F2}{sep}({fieldPosition:F2})";
        }

        public override string GetCellText(int row, int column)
        {
            if (row < 0 || column < 0)
                return "";
            if (row >= this.RowCount || column >= this.ColumnCount)
                return "";
            if (this.SelectedAxis >= _data.Length)
                return "";

            // The stored value is shown multiplied by DataScale and rounded to Digits.
            return Math.Round(_data[this.SelectedAxis][ToDataRow(row), column + _startColumn] * this.DataScale, this.Digits).ToString();
        }
        public override void SetCellText(int row, int column, object value)
        {
            if (row < 0 || column < 0)
                return;

            row = ToDataRow(row);
            column += _startColumn;

            // Typed text is divided by DataScale so the stored value displays back as typed; text
            // that does not parse leaves the cell unchanged but still refreshes and raises
            // CellChanged.
            if (double.TryParse((string)value, out double result))
                _data[SelectedAxis][row, column] = result / DataScale;

            NotifyRefresh();
            CellChanged?.Invoke();
        }
        /// <summary>
        /// Read-only grids use the default cell; editable ones style cells outside the sub field or
        /// masked, checked in that order, so a masked cell outside the sub field shows the outside
        /// style.
        /// </summary>
        public override IFastGridCell GetCell(IFastGridView view, int row, int column)
        {
            if (!AllowEdit)
                return base.GetCell(view, row, column);

            int logicColumn = column;
            int logicRow = row;

            column = column + _startColumn;
            row = ToDataRow(row);

            // Positions are computed at scale 1 so they compare directly with the bounds from the
            // field parameter.
            ToLocalPositionX(out double posX, column, 1);
            ToLocalPositionY(out double posY, row, 1);

            // Each bound is looked up at this cell's other coordinate, so the allowed X range is
            // taken at the row's Y and the allowed Y range at the column's X.
            var (minX, maxX) = _fieldParameter.GetXBounds(posY);
            var (minY, maxY) = _fieldParameter.GetYBounds(posX);

            if (posX < minX || posX > maxX || posY < minY || posY > maxY)
                return new FastGridCellImpl()
                {
                    SetBlocks = new FastGridBlockImpl[]
                                {
                                     new FastGridBlockImpl()
                                     {
                                         IsItalic = true,
                                         FontColor = Colors.Gray,
                                         TextData = GetCellText(logicRow, logicColumn)
                                     }
                                },
                    Decoration = CellDecoration.TopAndBottomBorder,
                    DecorationColor = Colors.Orange,
                    ToolTipText = "Cell outside sub field."
                };

            if (MaskedCells.Contains((column, row)))
                return new FastGridCellImpl()
                {
                    SetBlocks = new FastGridBlockImpl[]
                                {
                                     new FastGridBlockImpl()
                                     {
                                         IsItalic = true,
                                         FontColor = Colors.Gray,
                                         TextData = GetCellText(logicRow, logicColumn)
                                     }
                                },
                    Decoration = CellDecoration.TopAndBottomBorder,
                    DecorationColor = Colors.DarkRed,
                    ToolTipText = "Ignored cell, use context menu to enable cell."
                };

            // The base cell gets the grid indices, not the converted data indices.
            return base.GetCell(view, logicRow, logicColumn);
        }

        public override IFastGridCell GetColumnHeader(IFastGridView view, int column)
        {
            // Labels come from data indices, so they reflect the cell's place in the full table
            // rather than in the window.
            column = column + _startColumn;
            var localPositionX = ToLocalPositionX(out var posX, column, this.HeaderScale);
            var text = toHeaderString(localPositionX, posX, column, false);

            return new FastGridCellImpl()
            {
                SetBlocks = new FastGridBlockImpl[]
                {
                    new FastGridBlockImpl()
                    {
                        IsBold = true,
                        TextData = text,
                        BlockType = FastGridBlockType.Text
                    }
                }
            };
        }
        public override IFastGridCell GetRowHeader(IFastGridView view, int row)
        {
            row = ToDataRow(row);
            var localPositionY = ToLocalPositionY(out var posY, row, this.HeaderScale);
            var text = toHeaderString(localPositionY, posY, row, true);

            return new FastGridCellImpl()
            {
                SetBlocks = new FastGridBlockImpl[]
                {
                    new FastGridBlockImpl()
                    {
                        IsBold = true,
                        TextData = text,
                        BlockType = FastGridBlockType.Text
                    }
                }
            };
        }
        public override IFastGridCell GetGridHeader(IFastGridView view)
        {
            // An empty window, as when truncation leaves no grid point in the sub field, replaces
            // the axis caption with a message.
            bool hasError = (this.RowCount == 0 || this.ColumnCount == 0);
            string text = hasError ? "No grid point of subfield inside table." : "          X [mm]\n  Y[mm]";
            return new FastGridCellImpl()
            {
                SetBlocks = new FastGridBlockImpl[]
                {
                    new FastGridBlockImpl()
                    {
                        IsBold = !hasError,
                        TextData = text,
                        BlockType = FastGridBlockType.Text
                    }
                }
            };
        }

        /// <summary>
        /// Flips the mask state of each selected cell in data coordinates, so toggling the same
        /// cells twice restores them; the sort order does not change the result.
        /// </summary>
        public void ToogleSelectedCells(FastGridControl fastGrid)
        {
            var model = (FastMultiAxisDataGrid)fastGrid.Model;
            var selectedCells = fastGrid.GetSelectedModelCells();
            if (!selectedCells.Any())
                return;

            foreach (var cell in selectedCells.Where(x => x.Row != null && x.Column != null).OrderBy(x => x.Row).ThenByDescending(x => x.Column))
            {
                var cellIndex = (_startColumn + cell.Column.Value, ToDataRow(cell.Row.Value));
                if (this.MaskedCells.Contains(cellIndex))
                    this.MaskedCells.Remove(cellIndex);
                else
                    this.MaskedCells.Add(cellIndex);
            }

            NotifyRefresh();
        }


        /// <summary>
        /// Grid rows run opposite to data rows within the window: with _startRow 2 and _rowCount 5,
        /// grid row 0 maps to data row 6 and grid row 4 to data row 2.
        /// </summary>
        private int ToDataRow(int row)
        {
            return _startRow + _rowCount - 1 - row;
        }
    }
}
