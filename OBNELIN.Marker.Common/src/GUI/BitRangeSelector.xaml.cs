/*
 * Lets the user pick a contiguous range of bits by ticking its two end bits in a row of
 * checkboxes, with the highest bit on the left. A change to Bits, StartingBitOffset, Size or
 * BlockedBits rebuilds the grid. BuildGrid ticks the ends of the current range, and
 * UpdateBoxChecked colours and enables the boxes. A tick change runs UpdateBoxChecked, which
 * writes the new start and size back to the properties. While it does so, _suspendUpdate stops
 * their change callbacks from rebuilding the grid under the running handler.
 */
using OBNELIN.Marker.Assets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OBNELIN.Marker.Common.GUI
{
    /// <summary>
    /// Interaction logic for BitRangeSelector.xaml
    /// </summary>
    public partial class BitRangeSelector : UserControl
    {
        /// <summary>
        /// Each of the four properties below discards and rebuilds all checkboxes when its value
        /// changes; the default width is 16 bits.
        /// </summary>
        public static DependencyProperty BitsProperty = DependencyProperty.Register(nameof(Bits), typeof(int), typeof(BitRangeSelector), new PropertyMetadata(16, (d, _) => ((BitRangeSelector)d).BuildGrid()));
        public static DependencyProperty StartingBitOffsetProperty = DependencyProperty.Register(nameof(StartingBitOffset), typeof(int), typeof(BitRangeSelector), new PropertyMetadata(0, (s, _) => ((BitRangeSelector)s).BuildGrid()));
        public static DependencyProperty SizeProperty = DependencyProperty.Register(nameof(Size), typeof(int), typeof(BitRangeSelector), new PropertyMetadata(0, (s, _) => ((BitRangeSelector)s).BuildGrid()));
        /// <summary>
        /// BlockedBits is a mask: bit i set marks box i as blocked, which gives it a tooltip and a
        /// red fill when ticked or inside the range, gray otherwise.
        /// </summary>
        public static DependencyProperty BlockedBitsProperty = DependencyProperty.Register(nameof(BlockedBits), typeof(int), typeof(BitRangeSelector), new PropertyMetadata(0, (s, _) => ((BitRangeSelector)s).BuildGrid()));

        /// <summary>
        /// Set only while UpdateBoxChecked writes StartingBitOffset and Size, so BuildGrid and
        /// UpdateBoxChecked return at once instead of replacing boxes whose event is still running.
        /// </summary>
        private bool _suspendUpdate;
        public int Bits { get { return (int)GetValue(BitsProperty); } set { SetValue(BitsProperty, value); } }
        public int StartingBitOffset { get { return (int)GetValue(StartingBitOffsetProperty); } set { SetValue(StartingBitOffsetProperty, value); } }
        public int Size { get { return (int)GetValue(SizeProperty); } set { SetValue(SizeProperty, value); } }
        public int BlockedBits { get { return (int)GetValue(BlockedBitsProperty); } set { SetValue(BlockedBitsProperty, value); } }

        /// <summary>
        /// Maps each checkbox to its bit index; cleared and refilled on every rebuild.
        /// </summary>
        private readonly Dictionary<CheckBox, int> _checkBoxMap = new Dictionary<CheckBox, int>();

        public BitRangeSelector()
        {
            InitializeComponent();

            BuildGrid();
        }

        void BuildGrid()
        {
            if (_suspendUpdate)
                return;

            _checkBoxMap.Clear();

            var grid = new Grid();
            Content = grid;

            for (var i = 0; i < 2; ++i)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            for (var i = 0; i < (Bits + 1); ++i)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Bit 0 goes in the rightmost column: with Bits = 16, bit 0 sits in column 15 and bit
            // 15 in column 0, and its index label sits in row 0 above it.
            for (var bitIndex = 0; bitIndex < Bits; ++bitIndex)
            {
                const int row = 1;
                var column = Bits - 1 - bitIndex;
                // Only the two range ends are ticked: StartingBitOffset 2 and Size 4 tick bits 2
                // and 5, Size 1 ticks bit 2 alone, and Size 0 ticks nothing. IsChecked is set
                // before the handlers are attached, so building raises no Checked events.
                var checkBox = new CheckBox
                {
                    IsChecked = Size >= 1 && (bitIndex == StartingBitOffset || bitIndex == (StartingBitOffset + Size - 1))
                };
                Grid.SetRow(checkBox, row);
                Grid.SetColumn(checkBox, column);
                grid.Children.Add(checkBox);
                _checkBoxMap[checkBox] = bitIndex;
                checkBox.Checked += CheckBox_Checked;
                checkBox.Unchecked += CheckBox_Checked;
                ToolTipService.SetShowOnDisabled(checkBox, true);

                var indexLabel = new Label { Content = bitIndex };
                Grid.SetColumn(indexLabel, column);
                grid.Children.Add(indexLabel);
            }

            // Colours the new boxes without writing the properties back.
            UpdateBoxChecked(false);
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            UpdateBoxChecked(true);
        }

        void UpdateBoxChecked(bool updateProperties)
        {
            if (_suspendUpdate)
                return;

            var selectedBrush = Brushes.Green;
            var borderBrush = Brushes.Green;

            // Ticked bit indexes in ascending order, that is, the range ends.
            var usedIndexes = _checkBoxMap.Where(x => x.Key.IsChecked == true)
                                          .Select(x => x.Value)
                                          .OrderBy(x => x)
                                          .ToList();

            // With both ends ticked, the boxes strictly between them are filled, and every box
            // other than the ticked ends is disabled, so the user can only untick an end.
            if(usedIndexes.Count > 1)
            {
                for (var i = 0; i < Bits; i++)
                {
                    var isBlocked = (BlockedBits & (1 << i)) == (1 << i);
                    var box       = _checkBoxMap.First(x => x.Value == i).Key;

                    box.ToolTip           = isBlocked ? GUIResources.BlockedBySpecialFunction : null;
                    box.BorderBrush = Brushes.Black;

                    // Interior of the range: ends 3 and 7 make bits 4 to 6 interior.
                    if (i > usedIndexes[0] && i < usedIndexes[1])
                    {
                        box.Background = isBlocked ? Brushes.Red : selectedBrush;
                        box.BorderBrush = Brushes.Gray;
                    }
                    else
                    {
                        if(usedIndexes.Contains(i))
                        {
                            box.Background = isBlocked ? Brushes.Red : borderBrush;
                            // Skips the disabling so the end boxes stay enabled for unticking.
                            continue;
                        }

                        if (isBlocked)
                            box.Background = Brushes.Gray;
                    }

                    box.IsEnabled = false;
                }
            }
            else
            {
                // With zero or one tick, every box is enabled so a second end can be chosen.
                foreach (var box in _checkBoxMap)
                {
                    var isBlocked      = (BlockedBits & (1 << box.Value)) == (1 << box.Value);
                    box.Key.ToolTip    = isBlocked ? GUIResources.BlockedBySpecialFunction : null;
                    box.Key.BorderBrush = Brushes.Black;
                    box.Key.IsEnabled  = true;
                    box.Key.Background = box.Key.IsChecked == true
                                            ? isBlocked
                                                ? Brushes.Red
                                                : selectedBrush
                                            : isBlocked
                                                  ? Brushes.Gray
                                                  : Brushes.Transparent;
                }
            }

            if(updateProperties)
            {
                _suspendUpdate = true;
                // Writes the range back: ticks at 3 and 7 give StartingBitOffset 3 and Size 5, one
                // tick at 4 gives 4 and 1, and no tick gives 0 and 0.
                StartingBitOffset = usedIndexes.Count >= 1 ? usedIndexes[0] : 0;
                Size = usedIndexes.Count > 1 ? usedIndexes.Last() - usedIndexes[0] + 1 : (usedIndexes.Count == 1 ? 1 : 0);
                StartingBitOffset = usedIndexes.Count >= 1 ? usedIndexes[0] : 0;
                _suspendUpdate = false;
            }
        }
    }
}
