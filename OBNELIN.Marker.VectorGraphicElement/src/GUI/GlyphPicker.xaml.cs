/*
 * A glyph grid that shows the characters of a chosen font, 15 per row and 10 rows at a time. The
 * 150 cells are created once. When the font's source changes, the character codes are extracted
 * and a DispatcherTimer fills the cells one row per tick. Scrolling and keyboard moves restart
 * that fill from a new start index. _index (next code), _itemIndex (next cell) and
 * _previousview/_currentindex (highlighted cell) are shared by these paths. A double-click or the
 * insert button passes the highlighted character to GlyphSelected.
 */
using Prism.Commands;
using OBNELIN.Shared.GUI;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace OBNELIN.Marker.VectorGraphicElement.GUI
{
    /// <summary>
    /// Interaction logic for GlyphPicker.xaml
    /// </summary>
    public partial class GlyphPicker : BaseBindableView
    {
        private FontFamily _fontFamily;
        private int _index;
        
        /// <summary>
        /// Sorted, distinct character codes of the current font; _index points into this list.
        /// </summary>
        List<ushort>? _characterIndeces;
        private DispatcherTimer? _timer;
        /// <summary>
        /// The next grid cell the timer writes, from 0 to 149.
        /// </summary>
        private int _itemIndex = 0;
        private SymbolView? _previousview = null;
        /// <summary>
        /// Position of the highlighted cell among the canvas children; its row is the value divided
        /// by 15.
        /// </summary>
        private int _currentindex = 0;
        /// <summary>
        /// Must match the 15 columns that Initialize lays out.
        /// </summary>
        private const int _columnCount = 15;

        private readonly SolidColorBrush _selectedGlyphBrush;

        public FontFamily FontFamily
        {
            get => _fontFamily;
            set
            {
                // This is computed before SetProperty overwrites the field, so symbols are
                // re-extracted only when the font source actually differs.
                bool diff = _fontFamily is null || _fontFamily.Source != value.Source;
                SetProperty(ref _fontFamily, value);
                if (diff)
                    ExtractSymbols();
            }
        }

        public Action<string>? GlyphSelected { get; set; }


        public GlyphPicker()
        {
            InitializeComponent();

            // Falls back to light gray when the accent resource is missing or is not a
            // SolidColorBrush.
            _selectedGlyphBrush = Application.Current.TryFindResource("Obrotor.Colors.Accent4Brush") as SolidColorBrush ?? Brushes.LightGray;

            Initialize();
        }


        private void Initialize()
        {
            // Cells are 23 wide and 25 high. Left wraps to 0 at 345 (15 cells), and the loop stops
            // once top reaches 250. That gives 10 rows and 150 cells.
            double left = 0;
            double top = 0;
            while (true)
            {
                SymbolView symbol_view = new();
                Canvas.SetLeft(symbol_view, left);
                Canvas.SetTop(symbol_view, top);
                canvas.Children.Add(symbol_view);

                left += 23;
                if (left >= 23 * 15)
                {
                    left = 0;
                    top += 25;
                }

                if (top >= 25 * 10)
                    break;
            }
            // Highlighting the first cell gives _previousview and _currentindex valid starting
            // values.
            FocusSymbol(canvas.Children[0] as SymbolView);
        }

        private void ExtractSymbols()
        {
            // Nothing can be filled until both the named canvas and a font exist.
            if (canvas is null || _fontFamily is null)
                return;

            // The scroll position, start index and highlighted cell's border are reset before the
            // new font is shown.
            scroller.Value = 0;
            _index = 0;
            if (_previousview != null)
            {
                _previousview.RenderTransform = null;
                _previousview.BorderThickness = new Thickness(0, 0, 1, 1);
            }
            TextElement.SetFontFamily(canvas, _fontFamily);
            // The extraction is queued at Background priority, so it runs after pending UI work.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                foreach (var item in _fontFamily.GetTypefaces())
                {
                    // TryGetGlyphTypeface can leave gtf null. Only the first typeface that yields
                    // one is used, because of the break below.
                    item.TryGetGlyphTypeface(out GlyphTypeface gtf);
                    if (gtf is not null)
                    {
                        // Only character codes above 32 that fit in one UTF-16 unit are kept,
                        // sorted and with duplicates removed, so each character is listed once.
                        _characterIndeces = gtf.CharacterToGlyphMap.Keys.Where(x => x > 32 && x <= ushort.MaxValue).Select(x => (ushort)x).OrderBy(x => x).Distinct().ToList();

                        // The timer is created once and reused. Its handler reads the shared
                        // fields on each tick, so later repaints only reset those fields and
                        // restart it.
                        if (_timer == null)
                        {
                            _timer = new DispatcherTimer()
                            {
                                Interval = TimeSpan.FromMilliseconds(0.01),
                            };
                            _timer.Tick += delegate (object? sender, EventArgs e)
                            {
                                // Each tick fills one row of 15 cells. Cells past the end of the
                                // code list get empty text.
                                for (int i = 0; i < _columnCount; i++)
                                {
                                    SymbolView symbol = canvas.Children[_itemIndex] as SymbolView;
                                    string glyph = "";
                                    if (_index < _characterIndeces.Count)
                                    {
                                        int index = _characterIndeces[_index];
                                        // Codes come from the glyph map keys and are turned
                                        // into characters directly.
                                        glyph = Convert.ToChar(index).ToString();
                                    }
                                    symbol.Character.Text = glyph;
                                    _itemIndex++;
                                    _index++;
                                }
                                // After 10 ticks all 150 cells are written, so the timer stops and
                                // the cell counter returns to 0 for the next repaint.
                                if (_itemIndex >= 150)
                                {
                                    _timer.Stop();
                                    _itemIndex = 0;
                                }
                            };
                        }
                        _index = 0;
                        _timer.Start();
                        break;
                    }
                }
                // The scroll maximum is the number of rows, counting a partial last row, minus the
                // 10 visible rows and never below 0; for example 300 glyphs give 20 rows and a
                // maximum of 10.
                scroller.Maximum = Math.Max(0, (_characterIndeces.Count + _columnCount - 1) / _columnCount - 10);
            }));
        }

        private void OnScroll(object sender, System.Windows.Controls.Primitives.ScrollEventArgs e)
        {
            Repaint(e.NewValue);
        }

        private void Repaint(double value)
        {
            // The scroll value is truncated to a row and multiplied by 15. For example, 2.7 gives
            // a start index of 30. This relies on the timer that ExtractSymbols creates.
            _index = (int)value * _columnCount;
            _itemIndex = 0;
            _timer.Start();
        }

        private void OnDown(object sender, MouseButtonEventArgs e)
        {
            SymbolView? view = null;
            // A click can land on the cell border itself or on its TextBlock child. For the child,
            // its Parent is the cell.
            if (e.OriginalSource is SymbolView)
                view = e.OriginalSource as SymbolView;
            else
            {
                if (e.OriginalSource is FrameworkElement fe)
                    view = fe.Parent as SymbolView;
            }

            if (view != null)
            {
                // A double-click inserts the character; a single click only moves the highlight.
                if (e.ClickCount > 1)
                {
                    GlyphSelected?.Invoke(view.Character.Text);
                }
                else
                {
                    ResetOldSymbol();
                    FocusSymbol(view);
                }
            }
        }

        /// <summary>
        /// Restores the default look of the previously highlighted cell.
        /// </summary>
        private void ResetOldSymbol()
        {
            if (_previousview != null)
            {
                _previousview.RenderTransform = null;
                _previousview.BorderThickness = new Thickness(0, 0, 1, 1);
                _previousview.Character.FontWeight = FontWeights.Normal;
                _previousview.Background = Brushes.White;
            }   
        }

        private void FocusSymbol(SymbolView view)
        {
            _currentindex = canvas.Children.IndexOf(view);
            view.BorderThickness = new Thickness(1, 1, 2, 2);
            view.Character.FontWeight = FontWeights.Bold;
            view.Background = _selectedGlyphBrush;
            _previousview = view;
        }

        private void Border_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // A positive wheel delta scrolls up by one LargeChange, and a negative delta scrolls
            // down. The ScrollBar coerces the value into its range before the repaint.
            scroller.Value += -Math.Sign(e.Delta) * scroller.LargeChange;
            Repaint(scroller.Value);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (_currentindex != -1)
            {
                if (e.Key == Key.Right)
                {
                    SymbolView? tempview = null;
                    // Cell 149 is the last cell of the grid. There the scroll value is nudged by
                    // 0.1 and repainted, and the highlight moves to 149 − 14 = 135, the first cell
                    // of the bottom row.
                    if (_currentindex != 149)
                    {
                        tempview = canvas.Children[++_currentindex] as SymbolView;
                    }
                    else
                    {
                        if (scroller.Value != scroller.Maximum)
                        {
                            scroller.Value += 0.1;
                            Repaint(scroller.Value);
                            tempview = canvas.Children[_currentindex - 14] as SymbolView;
                        }
                    }
                    if (tempview != null)
                    {
                        ResetOldSymbol();
                        FocusSymbol(tempview);
                    }
                }
                else if (e.Key == Key.Left)
                {
                    SymbolView? tempview = null;
                    if (_currentindex != 0)
                    {
                        tempview = canvas.Children[--_currentindex] as SymbolView;
                    }
                    else
                    {
                        // At cell 0 the scroll value is nudged back, and the highlight moves to 0
                        // + 14 = 14, the end of the top row.
                        if (scroller.Value != 0)
                        {
                            scroller.Value -= 0.1;
                            Repaint(scroller.Value);
                            tempview = canvas.Children[_currentindex + 14] as SymbolView;
                        }
                    }
                    if (tempview != null)
                    {
                        ResetOldSymbol();
                        FocusSymbol(tempview);
                    }
                }
                else if (e.Key == Key.Down)
                {
                    SymbolView? tempview = null;
                    // Moving down stays inside the grid while the target index is below 150.
                    // Otherwise the view scrolls and the same cell stays highlighted.
                    if (_currentindex + 15 < 150)
                    {
                        tempview = canvas.Children[_currentindex + 15] as SymbolView;
                    }
                    else
                    {
                        if (scroller.Value != scroller.Maximum)
                        {
                            scroller.Value += 0.1;
                            Repaint(scroller.Value);
                            tempview = canvas.Children[_currentindex] as SymbolView;
                        }
                    }

                    if (tempview != null)
                    {
                        ResetOldSymbol();
                        FocusSymbol(tempview);
                    }
                }
                else if (e.Key == Key.Up)
                {
                    SymbolView? tempview = null;
                    // Moving up stays inside the grid while the target index is at least 0.
                    // Otherwise the view scrolls and the same cell stays highlighted.
                    if (_currentindex - 15 >= 0)
                    {
                        tempview = canvas.Children[_currentindex - 15] as SymbolView;
                    }
                    else
                    {
                        if (scroller.Value != 0)
                        {
                            scroller.Value -= 0.1;
                            Repaint(scroller.Value);
                            tempview = canvas.Children[_currentindex] as SymbolView;
                        }
                    }

                    if (tempview != null)
                    {
                        ResetOldSymbol();
                        FocusSymbol(tempview);
                    }
                }
            }
            base.OnKeyDown(e);
        }

        private void OnInsertClick(object sender, RoutedEventArgs e)
        {
            // Passes null when no cell is highlighted.
            GlyphSelected?.Invoke(_previousview?.Character.Text);
        }
    }


    /// <summary>
    /// One grid cell, sized to the 23×25 spacing used in Initialize. Only the right and bottom
    /// borders are drawn, so neighbouring cells share single lines. It is not focusable, so key
    /// presses reach the picker.
    /// </summary>
    public class SymbolView : Border
    {
        private readonly TextBlock _character;

        public TextBlock Character { get => _character; }

        public SymbolView()
        {
            BorderBrush = Brushes.Black;
            Width = 23;
            Height = 25;
            Background = Brushes.White;
            BorderThickness = new Thickness(0, 0, 1, 1);
            Focusable = false;
            _character = new()
            {
                FontSize = 17,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            Child = _character;
        }
    }
}
