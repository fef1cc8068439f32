/*
 * Lets a dialog edit laser-power ramping points as two tables (start and end segments) kept in
 * step with a chart designer. Each table row holds an X position, a Y power and a flag for whether
 * Y is set explicitly. The dialog loads rows from its open parameters, then mirrors every table
 * edit into the designer and every designer change back into the tables. A shared `_syncing` flag
 * stops the two directions from triggering each other. End segments are stored in the table with
 * negated X and reversed order, and they are converted back when the result is returned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Views;
using OBNELIN.Shared;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using OBNELIN.Marker.Assets;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    /// <summary>
    /// Shared grid logic for one ramping table, parameterised by whether its X values run negative,
    /// as they do for the end segments.
    /// </summary>
    public abstract class EditRampingSegmentsGridViewModel : BaseSimpleGridViewModel<RampingValueViewModel>
    {
        /// <summary>
        /// True for a table whose points lie at negative X. It decides which side of a lone row the
        /// anchor point goes and which add command stays enabled.
        /// </summary>
        protected abstract bool UseNegativeXValues { get; }

        protected EditRampingSegmentsGridViewModel(Func<RampingValueViewModel> rowFactory) : base(rowFactory)
        {
        }

        /// <summary>
        /// Scale applied to the 50000 anchor X in `PostAddRow`. The dialog sets it to 1 in Time
        /// mode and to the mark speed in Distance mode.
        /// </summary>
        internal double XFactor { get; set; }

        /// <summary>
        /// Fills in a freshly added row from the selected row's immediate neighbours.
        /// </summary>
        protected override void PostAddRow(RampingValueViewModel newRow)
        {
            List<RampingValueViewModel> neighbors = new List<RampingValueViewModel> { Rows.ElementAtOrDefault(SelectedIndex - 1), Rows.ElementAtOrDefault(SelectedIndex + 1) }.Where(o => o != null).ToList();
            // No neighbours means the table had no usable rows. The new row becomes (0, 0,
            // explicit) and a fixed anchor row is added at ±50000·XFactor with Y 1 and the
            // default-power flag. With XFactor 2 and negative X values, the anchor lands at X =
            // -100000.
            if (!neighbors.Any())
            {
                newRow.X = 0;
                newRow.Y = 0;
                newRow.UseVariable = true;
                // The anchor goes at index 0 for negative tables, so it sits before the new row,
                // and at index 1 otherwise.
                Rows.Insert(UseNegativeXValues? 0: 1,
                    new RampingValueViewModel() { X = (UseNegativeXValues? -1: 1) * 50000 * XFactor, Y = 1, UseVariable = false });
            }
            else
            {
                // The new row takes the midpoint of its neighbours. Neighbours at X 10 and 30 give
                // X 20, and the same averaging applies to Y.
                newRow.X = neighbors.DefaultIfEmpty().Average(row => row.X);
                newRow.Y = neighbors.DefaultIfEmpty().Average(row => row.Y);
                newRow.UseVariable = true;
            }
        }

        /// <summary>
        /// `&amp;&amp;` binds tighter than `||`. Adding before is allowed when the table is empty,
        /// when a single row exists in a negative table, or when the selection is past the first
        /// row.
        /// </summary>
        protected override bool CanAddRowBefore() => Rows.Count == 0 || Rows.Count == 1 && UseNegativeXValues || SelectedIndex > 0;

        /// <summary>
        /// Adding after is allowed when the table is empty, when a single row exists in a positive
        /// table, or when a row other than the last is selected.
        /// </summary>
        protected override bool CanAddRowAfter() => Rows.Count == 0 || Rows.Count == 1 && !UseNegativeXValues || (SelectedIndex != Rows.Count - 1 && SelectedIndex != -1);

        /// <summary>
        /// The add-command enablement depends on `SelectedIndex`, so both commands are re-evaluated
        /// whenever it moves.
        /// </summary>
        protected override void OnSelectedIndexChanged()
        {
            AddRowBeforeCommand.RaiseCanExecuteChanged();
            AddRowAfterCommand.RaiseCanExecuteChanged();
            base.OnSelectedIndexChanged();
        }
    }

    public class EditAllRampingSegmentsViewModel : BaseDialogAwareViewModel
    {
        /// <summary>
        /// Keys used in the dialog's open and result parameters.
        /// </summary>
        internal const string StartSegments = nameof(StartSegments);
        internal const string EndSegments = nameof(EndSegments);
        internal const string RampingMode = nameof(RampingMode);
        internal const string MarkSpeed = nameof(MarkSpeed);

        private string _labelX;
        private string _unitX;

        private double _maxPower;

        private double _defaultPower;
        private PowerUnit _powerUnit;

        /// <summary>
        /// Callback run with the current unit and maximum whenever `PowerUnit` or `MaxPower` is
        /// assigned.
        /// </summary>
        public Action<PowerUnit, double> UpdateConverters;

        public string LabelX
        {
            get => _labelX;
            set => SetProperty(ref _labelX, value);
        }

        public string UnitX
        {
            get => _unitX;
            set => SetProperty(ref _unitX, value);
        }

        public EditRampingSegmentsViewModel StartSegmentsGridViewModel { get; }

        public EditRampingSegmentsViewModel EndSegmentsGridViewModel { get; }

        public RampingDesignerViewModel RampingDesignerViewModel { get; }

        public double MaxPower
        {
            get => _maxPower;
            set
            {
                // Converters are notified even when `SetProperty` saw no change.
                SetProperty(ref _maxPower, value);
                UpdateConverters?.Invoke(PowerUnit, value);
            }
        }

        public double DefaultPower
        {
            get => _defaultPower;
            set => SetProperty(ref _defaultPower, value);
        }

        public PowerUnit PowerUnit
        {
            get => _powerUnit;
            set
            {
                SetProperty(ref _powerUnit, value);
                UpdateConverters?.Invoke(value, MaxPower);
            }
        }

        public EditAllRampingSegmentsViewModel(EditStartRampingSegmentsGridViewModel startGridViewModel,
            EditEndRampingSegmentsGridViewModel endGridViewModel, RampingDesignerViewModel rampingDesignerViewModel)
        {
            StartSegmentsGridViewModel = new(startGridViewModel);
            EndSegmentsGridViewModel = new(endGridViewModel);
            RampingDesignerViewModel = rampingDesignerViewModel;
            // Lets clicks on chart points select the matching table row.
            rampingDesignerViewModel.SelectStartSegmentPointDelegate = StartSegmentsGridViewModel.SelectPoint;
            rampingDesignerViewModel.SelectEndSegmentPointDelegate = EndSegmentsGridViewModel.SelectPoint;
            StartSegmentsGridViewModel.Rows.CollectionChanged += (_, args) =>
            {
                if (args.NewItems != null)
                    foreach (RampingValueViewModel vm in args.NewItems)
                    {
                        // Removing before adding keeps a row that is re-added from being
                        // subscribed twice. Every row edit then rebuilds the chart.
                        vm.PropertyChanged -= UpdateChartFromTable;
                        vm.PropertyChanged += UpdateChartFromTable;
                    }
                if (args.OldItems != null)
                    foreach (RampingValueViewModel vm in args.OldItems)
                        vm.PropertyChanged -= UpdateChartFromTable;
                // After any insert, remove or clear, the whole chart is rebuilt from both tables.
                UpdateChartFromTable(null, null!);
            };
            EndSegmentsGridViewModel.Rows.CollectionChanged += (_, args) =>
            {
                if (args.NewItems != null)
                    foreach (RampingValueViewModel vm in args.NewItems)
                    {
                        vm.PropertyChanged -= UpdateChartFromTable;
                        vm.PropertyChanged += UpdateChartFromTable;
                    }
                if (args.OldItems != null)
                    foreach (RampingValueViewModel vm in args.OldItems)
                        vm.PropertyChanged -= UpdateChartFromTable;
                UpdateChartFromTable(null, null!);
            };
            RampingDesignerViewModel.RampingChanged += UpdateTableFromChart;
        }

        /// <summary>
        /// Set while one direction is syncing. For example, `UpdateTableFromChart` clears and
        /// refills `Rows`, which raises `CollectionChanged`. The flag makes the resulting
        /// `UpdateChartFromTable` call return at once instead of overwriting the chart mid-update.
        /// </summary>
        private bool _syncing;

        private void UpdateChartFromTable(object sender, PropertyChangedEventArgs e)
        {
            if (_syncing) return;
            _syncing = true;
            // Both designer lists are fully replaced rather than patched. End rows are un-negated
            // and reversed back to chart order.
            RampingDesignerViewModel.StartSegmentValues.Clear();
            RampingDesignerViewModel.StartSegmentValues.AddRange(StartSegmentsGridViewModel.Rows
                .Select(model => gf(model)));
            RampingDesignerViewModel.EndSegmentValues.Clear();
            RampingDesignerViewModel.EndSegmentValues.AddRange(EndSegmentsGridViewModel.Rows
                .Select(model => gf(model, true)).Reverse());
            RampingDesignerViewModel.RefreshValues();
            _syncing = false;
        }

        /// <summary>
        /// Maps a table row to a chart point. End-segment X is negated, and Y becomes -1 when the
        /// row uses default power. An end row with X -5 and `UseVariable` false gives (5, -1).
        /// </summary>
        internal static (double, double) gf(RampingValueViewModel r, bool isEndSegment = false)
        {
            return new(isEndSegment ? -r.X : r.X, r.UseVariable ? r.Y : -1);
        }

        private void UpdateTableFromChart(object sender, EventArgs e)
        {
            if (_syncing) return;
            _syncing = true;
            // The selection is saved before the tables are refilled and restored afterwards, so
            // the user keeps the same row index across the rebuild.
            var startIndex = StartSegmentsGridViewModel.SelectedIndex;
            StartSegmentsGridViewModel.Rows.Clear();
            StartSegmentsGridViewModel.Rows.AddRange(RampingDesignerViewModel.StartSegmentValues.Select(tuple => gi(tuple)));
            StartSegmentsGridViewModel.SelectedIndex = startIndex;
            var endIndex = EndSegmentsGridViewModel.SelectedIndex;
            EndSegmentsGridViewModel.Rows.Clear();
            EndSegmentsGridViewModel.Rows.AddRange(RampingDesignerViewModel.EndSegmentValues.Select(tuple => gi(tuple, true)).Reverse());
            EndSegmentsGridViewModel.SelectedIndex = endIndex;
            _syncing = false;
        }

        /// <summary>
        /// Inverse of `gf`. A Y within 0.001 of -1 means default power, so the row shows
        /// `DefaultPower` with the flag cleared. End-segment X is negated again.
        /// </summary>
        private RampingValueViewModel gi((double, double) t, bool isEndSegment = false)
        {
            var byDefault = Math.Abs(t.Item2 - -1) < 0.001;
            return new() { X = isEndSegment ? -t.Item1: t.Item1, Y = byDefault ? DefaultPower : t.Item2, UseVariable = !byDefault };
        }

        public override void DoOnDialogOpened(IDialogParameters parameters)
        {
            // `DefaultPower` is pushed to the designer before any segments are loaded.
            if (parameters.TryGetValue("DefaultPower", out double defaultPower))
                DefaultPower = defaultPower;
            RampingDesignerViewModel.DefaultLaserPower = DefaultPower;
            if (parameters.TryGetValue(RampingMode, out global::OBNELIN.Marker.Common.RampingMode rampingMode))
            {
                RampingDesignerViewModel.RampingMode = rampingMode;
                // Distance mode shows millimetres, and any other mode shows milliseconds.
                UnitX = rampingMode == global::OBNELIN.Marker.Common.RampingMode.Distance ? "[mm]" : "[ms]";
                LabelX = rampingMode == global::OBNELIN.Marker.Common.RampingMode.Distance ? Enums.OBNELIN_Marker_Common_RampingMode___Distance : Enums.OBNELIN_Marker_Common_RampingMode___Time;
            }
            // A negative power in the incoming tuples marks a default-power point. It is loaded as
            // Y 0 with `UseVariable` false. Each `Add` raises `CollectionChanged`, which refreshes
            // the chart.
            if (parameters.TryGetValue(StartSegments, out IList<Tuple<double, double>> startSegments))
            {
                StartSegmentsGridViewModel.Rows.Clear();
                RampingDesignerViewModel.StartSegmentValues.Clear();
                if (startSegments != null)
                    foreach (Tuple<double, double> tuple in startSegments)
                        StartSegmentsGridViewModel.Rows.Add(new()
                        {
                            X = tuple.Item1, Y = tuple.Item2 < 0 ? 0 : tuple.Item2, UseVariable = tuple.Item2 >= 0
                        });
            }
            if (parameters.TryGetValue(EndSegments, out IList<Tuple<double, double>> endSegments))
            {
                EndSegmentsGridViewModel.Rows.Clear();
                RampingDesignerViewModel.EndSegmentValues.Clear();
                // End segments are reversed and X-negated for the table. Input X 1 and 3 become
                // rows at -3 and -1.
                if (endSegments != null)
                    foreach (Tuple<double, double> tuple in endSegments.Reverse())
                        EndSegmentsGridViewModel.Rows.Add(new()
                        {
                            X = -tuple.Item1, Y = tuple.Item2 < 0 ? 0 : tuple.Item2, UseVariable = tuple.Item2 >= 0
                        });
            }

            if (parameters.TryGetValue(MarkSpeed, out double markSpeed))
            {
                // Time-mode X values need no scaling. Distance mode scales the anchor X by the
                // mark speed, so a speed of 2 puts the anchor at 100000.
                var factor = RampingDesignerViewModel.RampingMode == global::OBNELIN.Marker.Common.RampingMode.Time ? 1 : markSpeed;
                StartSegmentsGridViewModel.GridViewModel.XFactor = factor;
                EndSegmentsGridViewModel.GridViewModel.XFactor = factor;
                RampingDesignerViewModel.MarkSpeed = markSpeed;
            }
            RampingDesignerViewModel.RefreshValues();

            // `powerUnit` is reused in the `MaxPower` check below. If the key is missing, it holds
            // the enum's default value.
            if (parameters.TryGetValue(nameof(PowerUnit), out PowerUnit powerUnit))
                PowerUnit = powerUnit;
            if (parameters.TryGetValue(nameof(MaxPower), out double maxPower))
                MaxPower = powerUnit == PowerUnit.Watt ? maxPower : 100;
        }

        protected override void AppendResultParameters(IDialogParameters dialogParameters)
        {
            // Start rows are returned as the table's own collection.
            dialogParameters.Add(StartSegments, StartSegmentsGridViewModel.Rows);
            // End rows are converted back by negating X and restoring the original order, which
            // undoes the transform made on open.
            dialogParameters.Add(EndSegments, EndSegmentsGridViewModel.Rows.Select(r => new RampingValueViewModel() { X = -r.X, Y = r.Y, UseVariable = r.UseVariable }).Reverse().ToList());
        }
    }

    /// <summary>
    /// One ramping point. When `UseVariable` is false, the point stands for default power rather
    /// than its own Y. Each property change raises `PropertyChanged`, which the dialog listens to
    /// in order to refresh the chart.
    /// </summary>
    public class RampingValueViewModel : BindableBase
    {
        private double _x;
        private double _y;
        private bool _useVariable;

        public double X
        {
            get => _x;
            set => SetProperty(ref _x, value);
        }

        public double Y
        {
            get => _y;
            set => SetProperty(ref _y, value);
        }

        public bool UseVariable
        {
            get => _useVariable;
            set => SetProperty(ref _useVariable, value);
        }
    }
}
