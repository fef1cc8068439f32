/*
 * Shows multi-axis correction data in a fast grid, with one tab per axis choosing which axis the
 * grid model displays. SetData hands the field parameters and data arrays to
 * FastMultiAxisDataGrid, records the power-correction mode, and then sets tab labels and
 * visibility. Tab visibility comes from the number of data arrays, unless VisibilityAxes has set
 * it by hand. Cell edits in the model reach callers through ValueChanged, and masked cells are
 * read and written on the model's own set.
 */
using OBNELIN.Marker.Corrections;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace MultiPointEditor.Common;

public partial class MultiAxisControl : UserControl, INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public bool AllowEdit
    {
        get => _fastMultiAxisDataGrid.AllowEdit;
        set
        {
            _fastMultiAxisDataGrid.AllowEdit = value;
            grdData.IsReadOnly = !value;
            // The null-forgiving operator assumes the grid has a context menu; it is hidden
            // whenever editing is off.
            grdData.ContextMenu!.Visibility = value ? Visibility.Visible : Visibility.Hidden;
        }
    }

    public bool ShowFieldPosition
    {
        get => _fastMultiAxisDataGrid.ShowFieldPosition;
        set
        {
            if (_fastMultiAxisDataGrid.ShowFieldPosition == value)
                return;
            _fastMultiAxisDataGrid.ShowFieldPosition = value;
            grdData.UpdateLayout();
        }
    }
    public ObservableCollection<string> AxesLabel { get; } = new()
    {
        "X",
        "Y",
        "Z",
        "ZoomZ",
        "SensorZ",
        "Aux"
    };

    public double DataScale { get => _fastMultiAxisDataGrid.DataScale; set => _fastMultiAxisDataGrid.DataScale = value; }
    public double HeaderScale { get => _fastMultiAxisDataGrid.HeaderScale; set => _fastMultiAxisDataGrid.HeaderScale = value; }

    /// <summary>
    /// Set only through VisibilityAxes; once the manual flag is on, it overrides the axis count
    /// passed to updateTab.
    /// </summary>
    bool[] _Visibility;
    bool _VisibilityManual;
    private bool _isPowerCorrection = false;
    private readonly FastMultiAxisDataGrid _fastMultiAxisDataGrid;

    public bool[] VisibilityAxes
    {
        // Takes effect at the next updateTab call, which means the next SetData.
        set { _Visibility = value; _VisibilityManual = true; }
    }

    public bool HasCamera { get; set; }

    public int SelectedTab => _fastMultiAxisDataGrid.SelectedAxis;
    public Action ValueChanged { get; set; }
    public bool HasSensor { get; set; }
    public bool HasMisc { get; set; }
    public bool HasZoom { get; set; }

    public MultiAxisControl()
    {
        InitializeComponent();
        _fastMultiAxisDataGrid = new FastMultiAxisDataGrid()
        {
            CellChanged = () => ValueChanged?.Invoke()
        };
        grdData.Model = _fastMultiAxisDataGrid;
        grdData.KeyDown += _fastMultiAxisDataGrid.OnKeyDown;
        _VisibilityManual = false;
        // With zero axes, every tab is hidden and the selected axis is reset to 0.
        updateTab(0);
        DataContext = this;
    }

    private void updateTab(int numberOfAxes)
    {
        if (_VisibilityManual)
        {
            updateTab(_Visibility);
            return;
        }

        // Power-correction data always shows two tabs, labelled Channel0 and Channel1, whatever
        // the data length.
        if (_isPowerCorrection)
        {
            numberOfAxes = 2;
            AxesLabel[0] = "Channel0";
            AxesLabel[1] = "Channel1";
        }
        else
        {
            AxesLabel[0] = "X";
            AxesLabel[1] = "Y";
            AxesLabel[2] = "Z";
            // Optional axes fill slots from index 3 in order. For example, with only HasSensor and
            // HasMisc set, index 3 becomes SensorZ and index 4 Aux, while index 5 keeps its old
            // label.
            var nextPos = 3;
            if (HasZoom) AxesLabel[nextPos++] = "ZoomZ";
            if (HasSensor) AxesLabel[nextPos++] = "SensorZ";
            if (HasMisc) AxesLabel[nextPos++] = "Aux";
        }

        // Keeps the model's axis inside the visible range. For example, a selected axis of 4 with
        // 3 axes falls back to 0.
        if (numberOfAxes <= _fastMultiAxisDataGrid.SelectedAxis)
            _fastMultiAxisDataGrid.SelectedAxis = 0;

        for (int i = 0; i < tabAxis.Items.Count; i++)
        {
            (tabAxis.Items[i] as TabItem).Visibility = i < numberOfAxes ? Visibility.Visible : Visibility.Hidden;
        }
    }

    private void updateTab(bool[] visible)
    {
        // Starts at 3 and is lowered to the first visible tab among indexes 0 to 2. For example,
        // {false, true, true} selects tab 1. If none of the first three is visible, tab 3 is
        // selected even when it is hidden.
        int firstVisibleTab = 3;
        for (int i = 0; i < tabAxis.Items.Count; i++)
        {
            // Tabs beyond the array's length are hidden.
            if (visible.Length <= i)
                (tabAxis.Items[i] as TabItem).Visibility = Visibility.Hidden;
            else
            {
                (tabAxis.Items[i] as TabItem).Visibility = visible[i] ? Visibility.Visible : Visibility.Hidden;
                if (visible[i] && i < firstVisibleTab) firstVisibleTab = i;
            }
        }
        (tabAxis.Items[firstVisibleTab] as TabItem).IsSelected = true;
    }


    private void tabAxis_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _fastMultiAxisDataGrid.SelectedAxis = tabAxis.SelectedIndex;
    }

    public void UpdateSource()
    {
        _fastMultiAxisDataGrid.UpdateSource();
    }

    public double[][,] GetData()
    {
        return _fastMultiAxisDataGrid.GetData();
    }

    public void SetData(FieldParameter fieldParameter, double[][,] data, bool isPowerCorrection)
    {
        grdData.HeaderWidth = fieldParameter.IsCustomField ? 150 : 90;
        _fastMultiAxisDataGrid.SetData(fieldParameter, data);
        // Stored before updateTab so that the labels and tab count follow the new mode.
        _isPowerCorrection = isPowerCorrection;
        updateTab(data.Length);
    }

    /// <summary>
    /// Returns the model's live set, so changes to it alter the masking directly.
    /// </summary>
    public HashSet<(int, int)> GetMaskedCells() => _fastMultiAxisDataGrid.MaskedCells;

    public void SetMaskedCells(HashSet<(int, int)> maskedCells)
    {
        // Refills the model's existing set rather than replacing it, so the set returned earlier
        // by GetMaskedCells stays current.
        _fastMultiAxisDataGrid.MaskedCells.Clear();
        foreach (var maskedCell in maskedCells)
        {
            _fastMultiAxisDataGrid.MaskedCells.Add(maskedCell);
        }
    }
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void GrdDataToggleCLick(object sender, RoutedEventArgs e)
    {
        _fastMultiAxisDataGrid.ToogleSelectedCells(grdData);
    }


    public void ScrollIntoView(int column, int row)
    {
        // FastGridCellAddress takes the row first, then the column.
        grdData.ScrollIntoView(new FastWpfGrid.FastGridCellAddress(row, column));
    }

    public void CenterView(int column, int row)
    {
        // The visible counts are taken before scrolling.
        var columns = grdData.GetActiveColumns();
        int screenColumns = columns.ScrollVisible.Count;
        var rows = grdData.GetActiveRows();
        int screenRows = rows.ScrollVisible.Count;
        // Scrolling to the origin first and then past the target by half a screen lands the target
        // near the middle. For example, with 11 visible rows, row 20 scrolls to row 25, leaving
        // row 20 about five rows above the bottom edge.
        grdData.ScrollIntoView(new FastWpfGrid.FastGridCellAddress(0, 0));
        grdData.ScrollIntoView(new FastWpfGrid.FastGridCellAddress(row + (screenRows - 1) / 2, column + (screenColumns - 1) / 2));
    }

}
