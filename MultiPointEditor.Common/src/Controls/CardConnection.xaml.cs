/*
 * Lets the user type or pick a scan controller card address, discover cards in the background, and
 * connect or disconnect the assigned Controller. Discovery runs on a BackgroundWorker whose
 * handler is entered twice. The first pass runs off the UI thread and calls DiscoverCards, then
 * the handler re-enters itself through the dispatcher to fill the combo box. Connecting resolves
 * the combo text or the selected DeviceInfo into a host name, stores it in Settings.IP and
 * re-initializes the controller. Controller and Settings must be assigned before Connect or either
 * button is used.
 */
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MultiPointEditor.Common.Controls;

/// <summary>
/// Interaction logic for CardConnection.xaml
/// </summary>
public partial class CardConnection : UserControl
{
    public BaseScanController Controller { get; set; }
    /// <summary>
    /// Controllable storyboard that moves the discover button's content while discovery runs; it is
    /// built once in initializeAnimation.
    /// </summary>
    private Storyboard _Storyboard = null;
    private MultiPointEditorSettings settings;
    public MultiPointEditorSettings Settings
    {
        get
        {
            return settings;
        }
        set
        {
            this.settings = value;
            // A non-empty stored address is added as a selected plain entry, so the last used card
            // shows in the combo box.
            if (!string.IsNullOrEmpty(this.Settings.IP))
            {
                this.cmbCards.Items.Add(new ComboBoxItem()
                {
                    Content = this.Settings.IP,
                    IsSelected = true
                });
            }
        }
    }
    public CardConnection()
    {
        this.InitializeComponent();
        this.initializeAnimation();
    }

    /// <summary>
    /// Stores ip in Settings and connects as if Connect were clicked. A non-empty ip is shown as a
    /// single selected entry in place of any discovered list; an empty one keeps the current combo
    /// text.
    /// </summary>
    public void Connect(string ip)
    {
        this.Settings.IP = ip;


        if (!string.IsNullOrEmpty(ip))
        {
            // The discovered list is detached first because WPF does not allow adding to Items
            // while ItemsSource is set.
            this.cmbCards.ItemsSource = null;
            this.cmbCards.Items.Add(new ComboBoxItem()
            {
                Content = ip,
                IsSelected = true
            });
        }

        // The click handler ignores its event args, so null is passed; it then overwrites
        // Settings.IP with the resolved host name.
        btnConnect_Click(this, null);
    }

    private void btnDiscoverCards_Click(object sender, RoutedEventArgs e)
    {
        // The buttons are disabled and the animation is started here; the UI-thread pass of
        // discover_DoWork undoes both.
        this.btnDiscover.IsEnabled = false;
        this.btnConnect.IsEnabled = false;
        // Passing true makes the storyboard controllable, which the later Stop(this) call relies
        // on.
        this._Storyboard.Begin(this, true);

        var discoveryWorker = new BackgroundWorker();
        discoveryWorker.DoWork += discover_DoWork;
        discoveryWorker.RunWorkerAsync();

    }

    private void discover_DoWork(object sender, DoWorkEventArgs e)
    {
        // On the worker thread, any discovery failure becomes a null result. The same handler is
        // then invoked synchronously on the UI thread with the same args to apply that result.
        if (!this.cmbCards.Dispatcher.CheckAccess())
        {
            try
            {
                e.Result = Controller.DiscoverCards();
            }
            catch
            {
                e.Result = null;
            }
            this.cmbCards.Dispatcher.Invoke(new DoWorkEventHandler(this.discover_DoWork), new object[]
            {
                sender,
                e
            });
            return;
        }
        this.btnDiscover.IsEnabled = true;
        this.btnConnect.IsEnabled = true;
        this._Storyboard.Stop(this);
        this._Storyboard.Freeze();
        // Addresses that are not link-local sort first (false orders before true), then by serial
        // number; a null result stays null.
        DeviceInfo[] deviceInfos = (e.Result as DeviceInfo[])?.OrderBy(x => x.IP.IsIPv6LinkLocal).ThenBy(x => x.SerialNumber).ToArray();

        // Plain entries such as a typed or stored address must be removed before ItemsSource is
        // set, otherwise WPF throws.
        if (this.cmbCards.ItemsSource == null)
        {
            this.cmbCards.Items.Clear();
        }

        // A null list leaves the combo box empty.
        this.cmbCards.ItemsSource = deviceInfos;

        if (deviceInfos is not null and { Length: > 0 })
        {
            this.cmbCards.SelectedIndex = 0;
        }
    }

    private void btnConnect_Click(object sender, RoutedEventArgs e)
    {
        var text = this.cmbCards.Text;

        if (string.IsNullOrWhiteSpace(text))
        {
            MessageBox.Show("Please enter a hostname", "INFO");
            return;
        }

        string hostname;
        // A discovered device supplies its IP directly rather than the combo's display text.
        if (cmbCards.SelectedItem is DeviceInfo info)
        {
            hostname = info.IP.ToString();
        }
        else
        {
            hostname = text;
        }
        Controller.IPAddress = hostname;

        this.Settings.IP = hostname;

        // Any existing connection is closed first, so Initialize starts again with the new
        // address.
        if (Controller.IsConnected)
        {
            Controller.Disconnect();
        }
        Controller.Initialize();

        // The address box and discovery stay locked until Disconnect restores them.
        this.cmbCards.IsEnabled = false;
        this.btnDiscover.IsEnabled = false;
        this.btnConnect.Visibility = System.Windows.Visibility.Collapsed;
        this.btnDisconnect.Visibility = System.Windows.Visibility.Visible;
    }

    private void btnDisconnect_Click(object sender, RoutedEventArgs e)
    {
        this.Controller.Disconnect();
        this.cmbCards.IsEnabled = true;
        this.btnDiscover.IsEnabled = true;
        this.btnConnect.Visibility = System.Windows.Visibility.Visible;
        this.btnDisconnect.Visibility = System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// Builds a small rectangular loop around the origin, about 10 by 6 units, and animates the
    /// discover button content's transform matrix along it for 5 seconds, repeating forever.
    /// </summary>
    private void initializeAnimation()
    {
        PathGeometry pathGeometry = new PathGeometry();
        PathFigure pathfigure = new PathFigure
        {
            StartPoint = new System.Windows.Point(0.0, 4.0)
        };

        PolyLineSegment plsegment = new PolyLineSegment();
        plsegment.Points.Add(new System.Windows.Point(5.0, 3.0));
        plsegment.Points.Add(new System.Windows.Point(5.0, -3.0));
        plsegment.Points.Add(new System.Windows.Point(-5.0, -3.0));
        plsegment.Points.Add(new System.Windows.Point(-5.0, 3.0));
        plsegment.Points.Add(new System.Windows.Point(0.0, 3.0));
        pathfigure.Segments.Add(plsegment);
        pathGeometry.Figures.Add(pathfigure);
        pathGeometry.Freeze();
        MatrixTransform matrixTransform = new MatrixTransform();
        ((FrameworkElement)btnDiscover.Content).RenderTransform = matrixTransform;
        // Registering the name lets the storyboard find the transform through SetTargetName when
        // it is started on this control.
        RegisterName("MatrixTransform", matrixTransform);
        MatrixAnimationUsingPath animationUsingPath = new MatrixAnimationUsingPath();
        animationUsingPath.Duration = TimeSpan.FromSeconds(5.0);
        animationUsingPath.RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever;
        animationUsingPath.PathGeometry = pathGeometry;
        Storyboard.SetTargetName(animationUsingPath, "MatrixTransform");
        Storyboard.SetTargetProperty(animationUsingPath, new PropertyPath(System.Windows.Media.MatrixTransform.MatrixProperty));
        this._Storyboard = new Storyboard();
        this._Storyboard.Children.Add(animationUsingPath);
    }
}
