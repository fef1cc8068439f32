/*
 * Backs a WPF settings panel for one quadrature decoder channel. SetConfig copies a
 * MotfDecoderProfile into bindable properties, and GetProfile builds a new profile from them.
 * Setting Client or changing ID runs one encoder read, and switching ShoudRefresh on starts a 250
 * ms timer that reads on every tick. Each read updates Position and derives CurrentSpeed from two
 * samples: either two taken 250 ms apart, or the current one paired with _lastTick from the
 * previous tick.
 */
using System;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Windows;
using Prism.Mvvm;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Shared.GUI;
using OBNELIN.SPICE3.ClientLib;
// ReSharper disable InconsistentNaming

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3;
public partial class SPICE3QuadraturDecoderSettingsView : BaseBindableView, IDisposable
{
    #region Private fields
    private bool _enableSimulation;
    private int _position;
    private ClientAPI _client;
    private int _iD;
    private bool _enabled;
    private double _azimuth;
    private double _elevation;
    private double _distancePerCount;
    private bool _enableIndex;
    private bool _invertDirection;
    private double _simulationSpeed;
    private double _simulationAcceleration;
    private bool _showSimulation;
    private double _currentSpeed;
    private Timer _timer;
    private bool _shoudRefresh;
    /// <summary>
    /// Time and count of the latest read; the timer path uses it as the earlier sample on the next
    /// tick.
    /// </summary>
    private (DateTime, int) _lastTick;
    #endregion
    #region Properties
    public bool EnableSimulation { get => _enableSimulation;
        set => SetProperty(ref _enableSimulation, value); }
    public int Position { get => _position;
        set => SetProperty( ref _position, value); }
    public double CurrentSpeed { get => _currentSpeed;
        set => SetProperty( ref _currentSpeed, value); }
    public bool Enabled { get => _enabled;
        set => SetProperty(ref _enabled, value); }
    public bool ShowSimulation { get => _showSimulation;
        set => SetProperty( ref _showSimulation, value); }
    public double Azimuth { get => _azimuth;
        set => SetProperty(ref _azimuth, value); }
    public double Elevation { get => _elevation;
        set => SetProperty( ref _elevation, value); }
    public double DistancePerCount { get => _distancePerCount;
        set => SetProperty( ref _distancePerCount, value); }
    public bool EnableIndex { get => _enableIndex;
        set => SetProperty( ref _enableIndex, value); }
    public bool InvertDirection { get => _invertDirection;
        set => SetProperty( ref _invertDirection, value); }
    public bool ShoudRefresh
    {
        get => _shoudRefresh;
        // The first switch to true creates the timer, and Enabled = true starts it at once; later
        // switches only Start or Stop that instance, so Elapsed is subscribed once.
        set 
        { 
            SetProperty(ref _shoudRefresh, value); 
            if (_shoudRefresh)
            {
                if (_timer == null)
                { 
                    _timer = new Timer { Enabled = true, Interval = 250 };
                    _timer.Elapsed += RefreshEncoder;
                }
                else
                    _timer.Start();
            }
            else
            {
                _timer?.Stop();
            }
        }
    }
    public double SimulationSpeed { get => _simulationSpeed;
        set => SetProperty( ref _simulationSpeed, value); }
    public double SimulationAcceleration { get => _simulationAcceleration;
        set => SetProperty( ref _simulationAcceleration, value); }
    public ClientAPI Client { get => _client;
        set
        {
            // Any assignment, even null, runs one refresh; with a null client Position reads as 0.
            _client = value;
            RefreshEncoder(null, null);
        }
    }
    public int ID { get => _iD;
        set
        {
            // The comparison must come before SetProperty, because afterwards _iD already equals
            // value.
            var needrefresh = value != _iD;
            SetProperty(ref _iD, value);
            if (needrefresh)
                RefreshEncoder(null, null);
        }
    }
    #endregion
    #region Constructor and Dispose
    public SPICE3QuadraturDecoderSettingsView()
    {
        // Set before InitializeComponent so XAML bindings resolve against this view's own
        // properties.
        DataContext = this;
        InitializeComponent();
    }
    #endregion
    #region Public methods
    public void SetConfig(MotfDecoderProfile profile)
    {
        Enabled = profile.Enabled;
        // A changed ID starts a one-off refresh, which awaits 250 ms before computing speed, so
        // DistancePerCount and the rest are assigned by then.
        ID = profile.ModuleId;
        Azimuth = profile.Direction.Azimuth;
        Elevation = profile.Direction.Elevation;
        DistancePerCount = profile.Profile.DistancePerCount;
        EnableIndex = profile.Profile.EnableIndex;
        InvertDirection = profile.Profile.InvertDirection;
        SimulationAcceleration = profile.Profile.Simulation.Acceleration;
        SimulationSpeed = profile.Profile.Simulation.Speed;
        EnableSimulation = profile.Profile.Simulation.Enabled;
    }

    public MotfDecoderProfile GetProfile()
    {
        // The nested Profile and Simulation initializers assign into objects the constructor must
        // already create; SourceType is always set to the quadrature decoder.
        MotfDecoderProfile profile = new()
        {
            Enabled = _enabled,
            ModuleId = ID,
            Direction = new(Azimuth, Elevation),
            Profile = { DistancePerCount = DistancePerCount, EnableIndex = EnableIndex,
                InvertDirection = InvertDirection,
                SourceType = Marker.Device.PositionDecoder.DecoderSourceType.QuadratureDecoder,
                Simulation = { Acceleration = SimulationAcceleration, Enabled = EnableSimulation,
                    Speed = SimulationSpeed } }
        };
        return profile;
    }
    #endregion
    #region Private methods
    private async void RefreshEncoder(object sender, ElapsedEventArgs e)
    {
        DateTime a;
        int t;
        // One-off path: takes its own first sample, waits 250 ms, then samples again below.
        if (!ShoudRefresh)
        {
            a = DateTime.Now;
            t = Position = Client?.Motf.QuadratureDecoder.ReadEncoderPosition(ID) ?? 0;

            await Task.Delay(250);
        }
        else
        {
            // On the first timer tick _lastTick is still default, so the span starts at
            // DateTime.MinValue and the speed comes out near zero.
            a = _lastTick.Item1;
            t = _lastTick.Item2;
        }

        var b = DateTime.Now;
        var p = Position = Client?.Motf.QuadratureDecoder.ReadEncoderPosition(ID) ?? 0;
        // The difference is masked to its low 25 bits, so a decrease also gives a non-negative
        // count: p = 5, t = 10 gives 33554427.
        var dist = ((p - t) & 0x1ffffff) * _distancePerCount;
        // Example: 100 counts at 0.01 per count over 250 ms gives 1.0 / 250000 = 0.000004.
        CurrentSpeed = dist / ((b - a).TotalMilliseconds * 1000);
        _lastTick = (b, p);
    }

    private void OnResetPosition(object sender, RoutedEventArgs e)
    {
        Client?.Motf.QuadratureDecoder.ResetEncoderPosition(ID);
        // Zeroed locally rather than re-read; with no client only the display resets.
        Position = 0;
    }

    public void Dispose()
    {
        // Only the timer is released, which ends further Elapsed callbacks.
        _timer?.Dispose();
    }

    #endregion
}
