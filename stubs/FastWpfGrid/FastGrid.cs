// Plain stand-in for FastWpfGrid (not served by a registry): the grid lays the model's cells out
// as text blocks under column headers and beside row headers; a click selects a cell (Ctrl adds,
// Shift spans), a double click edits it through the model's SetCellText unless the grid is read-only.
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace FastWpfGrid
{
    public enum FastGridBlockType { Text }

    public enum CellDecoration { None, TopAndBottomBorder }

    public struct FastGridCellAddress
    {
        public FastGridCellAddress(int? row, int? column)
        {
            Row = row;
            Column = column;
        }

        public int? Row { get; }

        public int? Column { get; }
    }

    public interface IFastGridView
    {
    }

    public interface IFastGridCell
    {
        IEnumerable<FastGridBlockImpl> Blocks { get; }
        CellDecoration Decoration { get; }
        Color DecorationColor { get; }
        string ToolTipText { get; }
    }

    public class FastGridBlockImpl
    {
        public FastGridBlockType BlockType { get; set; }
        public string TextData { get; set; }
        public bool IsItalic { get; set; }
        public bool IsBold { get; set; }
        public Color? FontColor { get; set; }
    }

    public class FastGridCellImpl : IFastGridCell
    {
        public IEnumerable<FastGridBlockImpl> SetBlocks { get; set; } = new FastGridBlockImpl[0];
        public IEnumerable<FastGridBlockImpl> Blocks => SetBlocks;
        public CellDecoration Decoration { get; set; }
        public Color DecorationColor { get; set; }
        public string ToolTipText { get; set; }
    }

    public abstract class FastGridModelBase
    {
        internal event System.Action Refreshed;

        public abstract int RowCount { get; }

        public abstract int ColumnCount { get; }

        public virtual string GetCellText(int row, int column) => string.Empty;

        public virtual void SetCellText(int row, int column, object value)
        {
        }

        public virtual IFastGridCell GetCell(IFastGridView view, int row, int column)
            => new FastGridCellImpl { SetBlocks = new[] { new FastGridBlockImpl { TextData = GetCellText(row, column) } } };

        public virtual IFastGridCell GetColumnHeader(IFastGridView view, int column)
            => new FastGridCellImpl { SetBlocks = new[] { new FastGridBlockImpl { TextData = column.ToString() } } };

        public virtual IFastGridCell GetRowHeader(IFastGridView view, int row)
            => new FastGridCellImpl { SetBlocks = new[] { new FastGridBlockImpl { TextData = row.ToString() } } };

        public virtual IFastGridCell GetGridHeader(IFastGridView view) => new FastGridCellImpl();

        public void NotifyRefresh() => Refreshed?.Invoke();
    }

    /// <summary>The rows or columns the grid shows.</summary>
    public class ActiveSeries
    {
        public List<int> ScrollVisible { get; } = new List<int>();
    }

    public class FastGridControl : ContentControl, IFastGridView
    {
        private readonly ScrollViewer _scroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        private readonly Grid _grid = new Grid();
        private readonly List<FastGridCellAddress> _selection = new List<FastGridCellAddress>();
        private readonly Dictionary<(int, int), Border> _cells = new Dictionary<(int, int), Border>();
        private FastGridModelBase _model;
        private double _headerWidth = 80;

        public FastGridControl()
        {
            _scroll.Content = _grid;
            Content = _scroll;
            Focusable = true;
        }

        public FastGridModelBase Model
        {
            get => _model;
            set
            {
                if (_model != null) _model.Refreshed -= Rebuild;
                _model = value;
                if (_model != null) _model.Refreshed += Rebuild;
                Rebuild();
            }
        }

        public bool IsReadOnly { get; set; }

        public double HeaderWidth
        {
            get => _headerWidth;
            set
            {
                _headerWidth = value;
                Rebuild();
            }
        }

        public IEnumerable<FastGridCellAddress> GetSelectedModelCells() => _selection.ToList();

        /// <summary>
        /// Both series always start at index 0 and are sized from fixed steps (22 for a row, 70 for
        /// a column) and the viewport, whatever the scroll offset, so this stub keeps reporting the
        /// first rows and columns after scrolling, unlike FastWpfGrid, whose scroll-visible series
        /// follow the current scroll position.
        /// </summary>
        public ActiveSeries GetActiveRows() => Active(_model?.RowCount ?? 0, 22, _scroll.ViewportHeight);

        public ActiveSeries GetActiveColumns() => Active(_model?.ColumnCount ?? 0, 70, _scroll.ViewportWidth);

        public void ScrollIntoView(FastGridCellAddress address)
        {
            if (_cells.TryGetValue((address.Row ?? 0, address.Column ?? 0), out var cell))
                cell.BringIntoView();
        }

        private static ActiveSeries Active(int count, double size, double viewport)
        {
            var series = new ActiveSeries();
            series.ScrollVisible.AddRange(Enumerable.Range(0, System.Math.Min(count, System.Math.Max(1, (int)(viewport / size)))));
            return series;
        }

        private void Rebuild()
        {
            _grid.Children.Clear();
            _grid.RowDefinitions.Clear();
            _grid.ColumnDefinitions.Clear();
            _cells.Clear();
            _selection.RemoveAll(a => _model == null || a.Row >= _model.RowCount || a.Column >= _model.ColumnCount);
            if (_model == null) return;
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_headerWidth) });
            for (var c = 0; c < _model.ColumnCount; c++) _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 60 });
            for (var r = 0; r <= _model.RowCount; r++) _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Place(_model.GetGridHeader(this), 0, 0, Brushes.LightGray);
            for (var c = 0; c < _model.ColumnCount; c++) Place(_model.GetColumnHeader(this, c), 0, c + 1, Brushes.LightGray);
            for (var r = 0; r < _model.RowCount; r++)
            {
                Place(_model.GetRowHeader(this, r), r + 1, 0, Brushes.LightGray);
                for (var c = 0; c < _model.ColumnCount; c++)
                    _cells[(r, c)] = Place(_model.GetCell(this, r, c), r + 1, c + 1, null, r, c);
            }
            ShowSelection();
        }

        private Border Place(IFastGridCell cell, int gridRow, int gridColumn, Brush background, int row = -1, int column = -1)
        {
            var text = new TextBlock { Margin = new Thickness(3, 1, 3, 1) };
            foreach (var block in cell?.Blocks ?? Enumerable.Empty<FastGridBlockImpl>())
                text.Inlines.Add(new System.Windows.Documents.Run(block.TextData)
                {
                    FontStyle = block.IsItalic ? FontStyles.Italic : FontStyles.Normal,
                    FontWeight = block.IsBold ? FontWeights.Bold : FontWeights.Normal,
                    Foreground = block.FontColor is Color color ? new SolidColorBrush(color) : Brushes.Black,
                });
            var decorated = cell?.Decoration == CellDecoration.TopAndBottomBorder;
            var border = new Border
            {
                Child = text, Background = background ?? Brushes.White, ToolTip = cell?.ToolTipText,
                BorderBrush = decorated ? new SolidColorBrush(cell.DecorationColor) : Brushes.Gainsboro,
                BorderThickness = decorated ? new Thickness(0.5, 2, 0.5, 2) : new Thickness(0.5),
            };
            Grid.SetRow(border, gridRow);
            Grid.SetColumn(border, gridColumn);
            _grid.Children.Add(border);
            if (row >= 0)
                border.MouseLeftButtonDown += (s, e) => OnCellClick(row, column, e);
            return border;
        }

        private void OnCellClick(int row, int column, MouseButtonEventArgs e)
        {
            Focus();
            if (e.ClickCount == 2 && !IsReadOnly)
            {
                Edit(row, column);
                return;
            }
            var address = new FastGridCellAddress(row, column);
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && _selection.Count > 0)
            {
                var first = _selection[0];
                _selection.Clear();
                for (var r = System.Math.Min(first.Row.Value, row); r <= System.Math.Max(first.Row.Value, row); r++)
                    for (var c = System.Math.Min(first.Column.Value, column); c <= System.Math.Max(first.Column.Value, column); c++)
                        _selection.Add(new FastGridCellAddress(r, c));
                _selection.Remove(first);
                _selection.Insert(0, first);
            }
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (!_selection.Remove(address)) _selection.Add(address);
            }
            else
            {
                _selection.Clear();
                _selection.Add(address);
            }
            ShowSelection();
        }

        private void Edit(int row, int column)
        {
            var cell = _cells[(row, column)];
            var box = new TextBox { Text = _model.GetCellText(row, column) };
            box.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter) _model.SetCellText(row, column, box.Text);
                if (e.Key == Key.Enter || e.Key == Key.Escape) Rebuild();
            };
            cell.Child = box;
            box.Focus();
            box.SelectAll();
        }

        private void ShowSelection()
        {
            foreach (var pair in _cells)
                pair.Value.Background = _selection.Any(a => a.Row == pair.Key.Item1 && a.Column == pair.Key.Item2) ? Brushes.LightSkyBlue : Brushes.White;
        }
    }
}
