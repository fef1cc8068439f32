/*
 * Edits a polyline as a table of points, where each IndexedPoint row shows and accepts its
 * coordinates as formatted text through the distance converter. The Points property converts
 * between a plain dvec3 list and these rows, and it hooks each row's PointChanged to
 * InvokeCommandChanged so that edits in the table raise the command-changed notification. Row
 * buttons insert, delete, move and split rows and then renumber the 1-based Index column.
 * UpdateSelectedRows copies the grid's selection into _selectedRows. _suspendSelectedIndicedUpdate
 * stops that copying while the code itself rewrites rows or the selection.
 */
using GlmSharp;
using Prism.Mvvm;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Shared.GUI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace OBNELIN.Marker.VectorGraphicElement.GUI
{
    [SuppressMessage("Language", "CS8767:Nullability of reference types in type of parameter doesn\'t match implicitly implemented member (possibly because of nullability attributes).", Justification = "<Pending>")]
    public partial class PolyLineView : BaseVectorGraphicElementView, IHelpView
    {
        public class IndexedPoint : BindableBase
        {
            /// <summary>
            /// Each row resolves this converter from the application's resources when the row is
            /// created, and uses it both to display coordinates and to turn typed values back into
            /// stored ones.
            /// </summary>
            private readonly ScaleConverter _distanceConverter = (ScaleConverter)Application.Current?.TryFindResource("DistanceConverter");

            private BindablePoint _point;
            public BindablePoint Point { get => _point; set => SetProperty(ref _point, value); }

            public string PointX
            {
                // The interpolated string builds a format such as "{0:N3}" from the shared decimal
                // place count, so with 3 places a converted 12.5 reads 12.500 with culture
                // grouping, and a null conversion result shows as 0.
                get => string.Format($"{{0:N{DecimalPlacesInStringFormatConverter.DecimalPlaces}}}",
                    ((double?)_distanceConverter.Convert(Point.X, typeof(string), null, null)).GetValueOrDefault());
                // The typed text is parsed with the current culture and converted back before it
                // is written to the coordinate, and text that is not a number makes double.Parse
                // throw.
                set => Point.X = (double)_distanceConverter.ConvertBack(double.Parse(value), typeof(double), null, null);
            }

            public string PointY
            {
                get => string.Format($"{{0:N{DecimalPlacesInStringFormatConverter.DecimalPlaces}}}",
                    ((double?)_distanceConverter.Convert(Point.Y, typeof(string), null, null)).GetValueOrDefault());
                set => Point.Y = (double)_distanceConverter.ConvertBack(double.Parse(value), typeof(double), null, null);
            }

            public string PointZ
            {
                get => string.Format($"{{0:N{DecimalPlacesInStringFormatConverter.DecimalPlaces}}}",
                    ((double?)_distanceConverter.Convert(Point.Z, typeof(string), null, null)).GetValueOrDefault());
                set => Point.Z = (double)_distanceConverter.ConvertBack(double.Parse(value), typeof(double), null, null);
            }

            private int _index;
            /// <summary>
            /// This is the row number shown to the user, counted from 1, and UpdateIndices rewrites
            /// it after rows are inserted, deleted or moved.
            /// </summary>
            public int Index { get => _index; set => SetProperty(ref _index, value); }
        }

        /// <summary>
        /// Holds the zero-based positions in IndexedPoints of the selected grid rows;
        /// UpdateSelectedRows rebuilds it, and the Is*Enabled flags are computed from it.
        /// </summary>
        private readonly HashSet<int> _selectedRows = [];
        /// <summary>
        /// While this is true, UpdateSelectedRows returns at once, so selection changes made
        /// part-way through code edits neither overwrite _selectedRows nor raise
        /// SelectedIndicesChanged.
        /// </summary>
        private bool _suspendSelectedIndicedUpdate;

        public ObservableCollection<IndexedPoint> IndexedPoints { get; set; } = [];

        /// <summary>
        /// Each read builds a new list by mapping every row through GetInverseTransformed, so
        /// changing the returned list does not touch the table.
        /// </summary>
        public IList<dvec3> Points
        {
            get
            {
                List<dvec3> result = new();
                foreach (IndexedPoint point in IndexedPoints)
                {
                    result.Add(point.Point.GetInverseTransformed());
                }
                return result;
            }

            // Replaces every row with a new one. The handlers are removed first so that the
            // discarded BindablePoints no longer call InvokeCommandChanged.
            set
            {
                // remove handlers of the current points
                foreach (IndexedPoint current in IndexedPoints)
                {
                    current.Point.PointChanged -= InvokeCommandChanged;
                }

                // clear the list and repopulate with new points
                IndexedPoints.Clear();
                for (int i = 0; i < value.Count; i++)
                {
                    // Each point is wrapped together with the current PointTransformation, and the
                    // getter reverses it with GetInverseTransformed.
                    BindablePoint point = new(value[i], PointTransformation);
                    point.PointChanged += InvokeCommandChanged;
                    IndexedPoints.Add(new IndexedPoint { Point = point, Index = i + 1 });
                }
            }
        }

        public bool IsSingleSelection => _selectedRows.Count == 1;
        /// <summary>
        /// Only a single selected row past the first enables splitting, which matches the early
        /// return for row 0 in BtnSplit_Click.
        /// </summary>
        public bool IsSplitEnabled => _selectedRows.Count == 1 && _selectedRows.First() != 0;
        public bool IsAddRowEnabled => _selectedRows.Count <= 1;
        /// <summary>
        /// The Count check comes first, so Min() and Max() are only reached when the set has at
        /// least one entry.
        /// </summary>
        public bool IsMoveUpEnabled => _selectedRows.Count >= 1 && _selectedRows.Min() > 0;
        public bool IsMoveDownEnabled => _selectedRows.Count >= 1 && _selectedRows.Max() < IndexedPoints.Count - 1;

        public event Action<HashSet<int>> SelectedIndicesChanged;

        public event Action<int> SplitPolyLine;

        public event Action<int, dvec3> InsertMove;

        public int VisibleDimensions { get; }
        public bool ShowTrailingZeros => true;

        public PolyLineView()
        {
            VisibleDimensions = DimensionVisibilityConverter.MaxVisibleDimensions;

            // The view is its own binding source, so the XAML binds directly to these properties.
            DataContext = this;

            InitializeComponent();
        }

        protected override void OnPointTransformationChanged()
        {
            // Assigning the property to itself reads the untransformed points and rebuilds every
            // row with the new transformation.
            Points = Points;
        }

        protected override void OnStartPointChanged() => UpdateStats();
        protected override void OnCommandChanged() => UpdateStats();
        /// <summary>
        /// Adds up the segment lengths, starting with the segment from StartPoint to the first
        /// point and transforming each difference with PointTransformation. For example, with a
        /// transformation that leaves vectors unchanged, start (0,0,0) and points (3,4,0) and
        /// (3,4,12) give 5 + 12 = 17. An empty table gives 0.
        /// </summary>
        private void UpdateStats()
        {
            double length = 0;
            IList<dvec3> points = Points;

            if (points.Any())
            {
                length = Utils.TransformPoint(points[0] - StartPoint, PointTransformation, false).Length;
            }

            for (int i = 1; i < points.Count; i++)
            {
                length += Utils.TransformPoint(points[i] - points[i - 1], PointTransformation, false).Length;
            }

            Length = length;
        }

        private void BtnAddRowBefore_Click(object sender, RoutedEventArgs e)
        {
            InsertPoint(0);
        }

        private void BtnAddRowAfter_Click(object sender, RoutedEventArgs e)
        {
            InsertPoint(1);
        }

        private void UpdateIndices(bool invokeCommandChanged = true)
        {
            for (int i = 0; i < IndexedPoints.Count; i++)
            {
                IndexedPoints[i].Index = i + 1;
            }

            InvokeCommandChanged();
        }

        private void InsertPoint(int offset)
        {
            // When nothing is selected, SelectedIndex is -1 and is clamped to 0. Offset 0 then
            // inserts before the selected row and offset 1 inserts after it.
            int index = Math.Max(0, dtgPoints.SelectedIndex) + offset;

            IndexedPoint point = new();
            if (index < IndexedPoints.Count)
            {
                // A row inserted inside the list lands on the midpoint of its neighbours, with
                // StartPoint standing in as the previous point for row 0. For example, start
                // (0,0,0) and first point (10,0,0) give (5,0,0).
                dvec3 prev = index == 0 ? StartPoint : IndexedPoints[index - 1].Point.GetInverseTransformed();
                dvec3 next = IndexedPoints[index].Point.GetInverseTransformed();

                point.Point = new BindablePoint((prev + next) / 2, PointTransformation);
            }
            else
            {
                // When appending past the end, the new point copies the selected row, or else the
                // last row, or else the origin, and then 1000 is added to its X.
                point.Point = dtgPoints.SelectedIndex < IndexedPoints.Count && dtgPoints.SelectedIndex >= 0
                    ? new BindablePoint(IndexedPoints[dtgPoints.SelectedIndex].Point)
                    : IndexedPoints.Any()
                        ? new BindablePoint(IndexedPoints.Last().Point)
                        : new BindablePoint(dvec3.Zero, PointTransformation);

                point.Point.X += 1000.0;
            }
            // With an empty table an offset of 1 would produce index 1, so the index is forced to
            // 0 to make it a valid insert position.
            index = IndexedPoints.Count > 0 ? index : 0;
            point.Point.PointChanged += InvokeCommandChanged;
            IndexedPoints.Insert(index, point);

            SetSelectedRows([index]);
            UpdateIndices();
        }

        private void BtnDeleteRow_Click(object sender, RoutedEventArgs e)
        {
            if (dtgPoints.SelectedIndex < 0)
            {
                return;
            }

            int min = _selectedRows.Min();
            // Rows are removed from the highest index down so that the lower indices stay valid as
            // the list shrinks. For example, rows {1,3} remove 3 and then 1.
            foreach (int index in _selectedRows.OrderByDescending(x => x))
            {
                _ = IndexedPoints.Remove(IndexedPoints[index]);
            }

            // The row now at the first deleted position is selected, and SetSelectedRows skips it
            // if that index is now past the end.
            SetSelectedRows([min]);
            UpdateIndices();
        }

        private void BtnDeleteRowMove_Click(object sender, RoutedEventArgs e)
        {
            if (dtgPoints.SelectedIndex < 0)
            {
                return;
            }

            int min = _selectedRows.Min();
            // The last selected point is captured before any removal and passed to every
            // InsertMove call.
            dvec3 move = Points[_selectedRows.Max()];
            List<int> selectedRowsOrdered = _selectedRows.OrderByDescending(x => x).ToList();
            for (int i = 0; i < selectedRowsOrdered.Count; i++)
            {
                int index = selectedRowsOrdered[i];
                IndexedPoints.Remove(IndexedPoints[index]);

                // InsertMove fires once for each run of adjacent selected rows, at the highest
                // index in that run. For example, rows {2,4,5} raise it at 5 and then at 2.
                if (i == 0 || selectedRowsOrdered[i - 1] != index + 1)
                {
                    InsertMove?.Invoke(index, move);
                }
            }

            // All rows from the lowest selected index to the end are then removed, leaving only
            // the rows before the first deleted one.
            for (int i = IndexedPoints.Count - 1; i >= min; i--)
            {
                IndexedPoints.Remove(IndexedPoints[i]);
            }
        }

        private void BtnMoveUp_Click(object sender, RoutedEventArgs e)
        {
            // Removing and reinserting rows can make the grid report temporary selections, and
            // this flag keeps those out of _selectedRows.
            _suspendSelectedIndicedUpdate = true;

            HashSet<int> newSelectedRows = [];

            // Rows are handled in ascending order so that each one swaps with the row above it.
            // For example, {1,2} becomes {0,1}.
            foreach (int index in _selectedRows.OrderBy(x => x))
            {
                if (index == 0)
                {
                    continue;
                }

                IndexedPoint point = IndexedPoints[index];
                IndexedPoints.RemoveAt(index);
                IndexedPoints.Insert(index - 1, point);

                newSelectedRows.Add(index - 1);
            }

            // SetSelectedRows clears the suspend flag itself and raises SelectedIndicesChanged.
            // The call after it only refreshes the button flags.
            SetSelectedRows(newSelectedRows);

            _suspendSelectedIndicedUpdate = false;
            UpdateSelectedRows(false);
            UpdateIndices();
        }

        private void BtnMoveDown_Click(object sender, RoutedEventArgs e)
        {
            _suspendSelectedIndicedUpdate = true;

            HashSet<int> newSelectedRows = [];

            // Rows are handled in descending order so that the lowest row moves first and does not
            // step onto a selected row that has not yet moved.
            foreach (int index in _selectedRows.OrderByDescending(x => x))
            {
                if (index == IndexedPoints.Count - 1)
                {
                    continue;
                }

                IndexedPoint point = IndexedPoints[index];
                IndexedPoints.RemoveAt(index);
                IndexedPoints.Insert(index + 1, point);

                newSelectedRows.Add(index + 1);
            }

            SetSelectedRows(newSelectedRows);

            _suspendSelectedIndicedUpdate = false;
            UpdateSelectedRows(false);
            UpdateIndices();
        }

        private void BtnSplit_Click(object sender, RoutedEventArgs e)
        {
            // Reads the one selected row that IsSplitEnabled requires.
            int selected = _selectedRows.First();
            if (selected == 0)
            {
                return;
            }

            // Listeners receive the split index before the rows are removed. This view then keeps
            // only the rows before that index.
            SplitPolyLine?.Invoke(selected);

            int count = IndexedPoints.Count;
            // The count is captured beforehand and the same index is removed each time, because
            // every RemoveAt shifts the later rows down.
            for (int i = selected; i < count; i++)
            {
                IndexedPoints.RemoveAt(selected);
            }

            InvokeCommandChanged();
        }

        /// <summary>
        /// Replaces the grid selection with the given zero-based rows, treating -1 as 0 and
        /// skipping indices outside the items. The topmost valid row is scrolled into view, and at
        /// the end a single UpdateSelectedRows call rebuilds _selectedRows and raises
        /// SelectedIndicesChanged.
        /// </summary>
        public void SetSelectedRows(HashSet<int> rows)
        {
            _suspendSelectedIndicedUpdate = true;

            dtgPoints.SelectedItems.Clear();
            object scrollTarget = null;
            foreach (int row in rows.OrderBy(x => x))
            {
                int index = row == -1
                    ? 0
                    : row;

                if (index < 0
                    || index >= dtgPoints.Items.Count)
                {
                    continue;
                }

                object item = dtgPoints.Items.GetItemAt(index);
                // Rows are visited in ascending order, so the first item kept is the topmost one.
                scrollTarget ??= item;
                dtgPoints.SelectedItems.Add(item);
            }

            if (scrollTarget != null)
            {
                dtgPoints.ScrollIntoView(scrollTarget);
            }

            _suspendSelectedIndicedUpdate = false;
            UpdateSelectedRows(true);
        }

        private void DtgPoints_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            UpdateSelectedRows(true);
        }

        private void UpdateSelectedRows(bool invokeIndicesChanged)
        {
            if (_suspendSelectedIndicedUpdate)
            {
                return;
            }

            IList selectedItems = dtgPoints.SelectedItems;

            _selectedRows.Clear();

            // update selected indices and raise event
            foreach (IndexedPoint item in selectedItems)
            {
                // Positions are looked up in IndexedPoints, which yields zero-based indices.
                _ = _selectedRows.Add(IndexedPoints.IndexOf(item));
            }
            if (invokeIndicesChanged)
            {
                SelectedIndicesChanged?.Invoke(_selectedRows);
            }

            // Buttons bound to these flags re-evaluate after every selection update.
            RaisePropertyChanged(nameof(IsSingleSelection));
            RaisePropertyChanged(nameof(IsSplitEnabled));
            RaisePropertyChanged(nameof(IsMoveUpEnabled));
            RaisePropertyChanged(nameof(IsMoveDownEnabled));
            RaisePropertyChanged(nameof(IsAddRowEnabled));
        }

        public string GetHelpID()
        {
            return "nameddest_Table_029";
        }
    }
}
