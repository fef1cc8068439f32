/*
 * Backs a WPF panel whose bindings edit one MarkerPen, with the control as its own DataContext.
 * Assigning PenSet rebuilds PenNumberResolutionMap with one unused, unowned entry per pen, turns
 * on UsePenset, and selects the lowest pen number. Selecting a pen number loads that pen into Pen
 * and notifies the bindings. The preset button instead pulls the controller's process variables
 * into Pen. Edits and preset loads raise ParameterChanged for listeners.
 */
using OBNELIN.Marker;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.JobElement;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MultiPointEditor.Common;

public partial class MarkingParameters : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Mapping of pen numbers resolved for this jobelement
    /// </summary>
    private IDictionary<int, (JobElementHolder jobElementHolder, bool used, MarkerPen resolvedPen)> _penNumberResolutionMap = new Dictionary<int, (JobElementHolder jobElementHolder, bool used, MarkerPen resolvedPen)>();

    private PenSet _penSet;
    private int? _penNumber = 1;

    private bool usePenset;
    private Visibility _lmVis;

    public MarkerAPI Marker { get; set; }
    public BaseScanController Controller { get; set; }
    public MarkerPen Pen { get; set; } = new MarkerPen()
    {
        Name = "Pattern",
        JumpSpeed = 2.0,
        JumpDelay = 500.0,
        MarkSpeed = 1.0,
        MarkDelay = 100.0,
        PolyDelay = 50.0,
        LaserFrequency = 0.01,
        LmWidth = 100.0,
        LaserOffDelay = 0.0,
        LaserOnDelay = 0.0,
        LaserPower = 0.5,
    };
    /// <summary>
    /// The known pensets from the Pattern
    /// </summary>
    public PenSet PenSet
    {
        get
        {
            return _penSet;
        }
        set
        {
            _penSet = value;
            // The old dictionary is emptied in place, so any code still holding it sees it empty
            // before the new map replaces it.
            PenNumberResolutionMap.Clear();
            var resolutionMap = new Dictionary<int, (JobElementHolder jobElementHolder, bool used, MarkerPen resolvedPen)>();
            foreach (var entry in PenSet.PenMap)
            {
                // Entries start with no job element and not used, holding the pen set's own pen as
                // the resolved pen.
                resolutionMap[entry.Key] = (null, false, entry.Value);
            }
            PenNumberResolutionMap = resolutionMap;
            UsePenset = true;
            // PenMap must not be empty, because Min has no result for an empty set; the PenNumber
            // setter then loads that pen into Pen.
            PenNumber = PenSet.PenMap.Keys.Min();
        }
    }
    public int? PenNumber
    {
        get
        {
            return _penNumber;
        }
        set
        {
            // The value must not be null and PenSet must already be assigned, since the lookup
            // below reads both.
            _penNumber = value;
            // Values are copied into the existing Pen object, so bindings keep pointing at the
            // same instance; the Pen notification below makes them re-read it.
            Pen.CopyFrom(PenSet[_penNumber.Value]);
            // Wobble and dashed lines are always cleared, whatever the pen set's pen holds.
            Pen.WobbleMode = WobbleMode.None;
            Pen.DashedLine = false;
            OnPropertyChanged(nameof(Pen));
            OnPropertyChanged(nameof(PenNumber));
        }
    }
    public IDictionary<int, (JobElementHolder jobElementHolder, bool used, MarkerPen resolvedPen)> PenNumberResolutionMap
    {
        get
        {
            return _penNumberResolutionMap;
        }
        set
        {
            _penNumberResolutionMap = value;
            OnPropertyChanged();
        }
    }
    public bool UsePenset
    {
        get
        {
            return usePenset;
        }
        set
        {
            usePenset = value;
            OnPropertyChanged();
        }
    }

    public Visibility LmVis { 
        get => _lmVis;
        set { _lmVis = value; OnPropertyChanged(); }
    }
    public event EventHandler ParameterChanged;

    public MarkingParameters()
    {
        InitializeComponent();
        DataContext = this;
    }
    private void TextBox_TextChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
    {
        ParameterChanged?.Invoke(this, EventArgs.Empty);
    }

    private void btnLoadPreset_Click(object sender, RoutedEventArgs e)
    {
        MarkerPen pen = Controller.GetProcessVariables();
        Pen.JumpSpeed = pen.JumpSpeed;
        Pen.JumpDelay = pen.JumpDelay;
        Pen.MarkSpeed = pen.MarkSpeed;
        Pen.MarkDelay = pen.MarkDelay;
        Pen.PolyDelay = pen.PolyDelay;
        Pen.LaserFrequency = pen.LaserFrequency;
        Pen.LmWidth = pen.LmWidth;
        Pen.LaserOffDelay = pen.LaserOffDelay;
        Pen.LaserOnDelay = pen.LaserOnDelay;
        Pen.LaserPower = pen.LaserPower;
        // Resetting DataContext to null and back forces every binding to re-read the Pen fields
        // written above.
        DataContext = null;
        DataContext = this;

        ParameterChanged?.Invoke(this, EventArgs.Empty);
    }
    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
