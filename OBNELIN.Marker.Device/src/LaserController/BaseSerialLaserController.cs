/*
 * Base class for lasers driven over a serial port. Connecting opens the port only when it is
 * enabled and present on the system. It then starts a background thread that runs the subclass's
 * HandleSerialMessagesThread with the calling thread; DoRead is set before the thread starts and
 * cleared on disconnect and dispose. The status colour comes from the first entry in Statuses,
 * parsed as a TrafficLightColors number. A capped log of timestamped serial messages is kept, and
 * the owning scan controller can be looked up through DeviceManager.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Media;
using OBNELIN.Marker.Device.ScanController;
using SimpleValidator.Results;
using System.Windows;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using OBNELIN.Marker.Assets;

namespace OBNELIN.Marker.Device.LaserController
{
    public abstract class BaseSerialLaserController : BaseLaserController
    {
        protected const string Encoding = "Latin1";

        /// <summary>
        /// Stored as numeric strings in Statuses and parsed back in GetDeviceStatusRepresentation;
        /// 0 and any unlisted number show as yellow.
        /// </summary>
        protected enum TrafficLightColors
        {
            Transparent = -3,
            Grey = -2,
            Red = -1,
            Yellow = 0,
            Green = 1
        }

        public event EventHandler SerialPortOpened;
        public event EventHandler SerialPortClosed;

        public event EventHandler Uninitialized;

        public event EventHandler CommunicationOk;
        public event EventHandler CommunicationError;

        public event EventHandler StillUnused;
        public event EventHandler Used;

        /// <summary>
        /// Must be set before GetUsedScanController is called, because that method reads its
        /// Devices.
        /// </summary>
        protected IDeviceManager DeviceManager { get; set; }

        protected SolidColorBrush Green { get; }

        protected SolidColorBrush Red { get; }

        protected SolidColorBrush Yellow { get; }

        protected SolidColorBrush LightGray { get; }

        protected SolidColorBrush Transparent { get; }

        protected bool IsNew { get; set; }

        protected bool DoRead { get; set; }

        protected Thread MessageHandler { get; set; }

        /// <summary>
        /// Bounded by AppendMessage, so it never holds more than 200 entries.
        /// </summary>
        protected List<string> LastMessageStrings { get; } = new List<string>();

        public SerialPort SerialPort { get; protected set; }

        public bool EnableSerialPort { get; set; }

        public ISet<string> ValidPulseWidths { get; set; }

        public virtual bool IsCommunicationOk { get; protected set; } = false;

        public bool IsSerialPortOpen { get; set; }

        public virtual bool IsStillUnused { get; protected set; } = false;

        /// <summary>
        /// Without a WPF Application, plain colours are used. Otherwise the brushes come from
        /// application resources, where FindResource throws if a key is missing. Transparent is
        /// always built directly.
        /// </summary>
        protected BaseSerialLaserController()
        {
            if (Application.Current == null)
            {
                Green        = new SolidColorBrush(Colors.Green);
                Red          = new SolidColorBrush(Colors.Red);
                Yellow       = new SolidColorBrush(Colors.Yellow);
                LightGray    = new SolidColorBrush(Colors.LightGray);
            }
            else
            {
                Green        = (SolidColorBrush)Application.Current.FindResource("Obrotor.Brushes.Device.ConnectedAndReady");
                Red          = (SolidColorBrush)Application.Current.FindResource("Obrotor.Brushes.Device.CommunicationError");
                Yellow       = (SolidColorBrush)Application.Current.FindResource("Obrotor.Brushes.Device.ConnectedButNotReady");
                LightGray    = (SolidColorBrush)Application.Current.FindResource("Obrotor.Brushes.Device.Disconnected");
            }
            Transparent  = new SolidColorBrush(Colors.Transparent);
        }

        protected abstract void HandleSerialMessagesThread(Thread parentThread);

        protected abstract void UpdateLaserStateGui(int state, string stateStr);

        public abstract bool CheckOnLaserReadySerial();

        #region Serial connection management

        /// <summary>
        /// Requires the port to be enabled and listed by GetPortNames. Otherwise it raises
        /// Disconnected instead of throwing, and Connect still marks the controller connected
        /// afterwards.
        /// </summary>
        protected override void DoConnect()
        {
            // if the port doesn't exist, we just fail
            if (EnableSerialPort && SerialPort.GetPortNames().Contains(SerialPort.PortName)) ConnectSerialPort();
            else InvokeDisconnected();
        }

        /// <summary>
        /// Opens the port with a 1 s read timeout only when it is enabled and closed. On failure
        /// the port is closed and disabled, and the error is rethrown as an ApplicationException
        /// carrying only the message. In every other case, including an already open or disabled
        /// port, OnSerialPortConnected(true) is reported.
        /// </summary>
        protected void ConnectSerialPort()
        {
            if (EnableSerialPort && !SerialPort.IsOpen)
            {
                try
                {
                    SerialPort.ReadTimeout = 1000;
                    SerialPort.Open();

                    var workingThread = Thread.CurrentThread;
                    // The cast picks the static object-parameter overload below as the thread
                    // entry, not the abstract Thread overload.
                    MessageHandler = new Thread((ParameterizedThreadStart)HandleSerialMessagesThread);
                    var threadParams = new object[] { this, workingThread };

                    // Set before Start so the new thread sees reading enabled from its first
                    // check.
                    DoRead = true;
                    MessageHandler.Start(threadParams);

                    // initialized but not connected
                    UpdateLaserStateGui((int)TrafficLightColors.Grey, "Connection still unused");
                }
                catch (Exception e)
                {
                    DisconnectSerialPort();

                    EnableSerialPort = false;

                    OnSerialPortConnected(false);

                    throw new ApplicationException(e.Message);
                }
            }

            OnSerialPortConnected(true);
        }

        /// <summary>
        /// Unpacks the array built in ConnectSerialPort: index 0 is the controller, index 1 the
        /// thread that opened the port.
        /// </summary>
        protected static void HandleSerialMessagesThread(object pars)
        {
            var threadParams = (object[])pars;
            var me = (BaseSerialLaserController)threadParams[0];
            var workingThread = (Thread)threadParams[1];

            me.HandleSerialMessagesThread(workingThread);
        }

        /// <summary>
        /// Can be overriden to configure
        /// </summary>
        protected virtual void OnSerialPortDisconnected()
        {
        }

        /// <summary>
        /// Called after trying to connect to the serial port (can be overriden to configure)
        /// </summary>
        /// <param name="succeded"></param>
        protected virtual void OnSerialPortConnected(bool succeded)
        {
        }

        /// <summary>
        /// Waits at most twice the read timeout (2000 ms with the 1000 ms set on connect) for the
        /// reader thread. The port is closed whether or not the thread has finished.
        /// </summary>
        protected override void DoDisconnect()
        {
            if (SerialPort.IsOpen)
            {
                DoRead = false;
                MessageHandler.Join(SerialPort.ReadTimeout * 2);
                DisconnectSerialPort();
            }
        }

        /// <summary>
        /// An ObjectDisposedException is logged and signalled with a sound; other exceptions
        /// propagate. The GUI is switched to transparent even when the port was already closed.
        /// </summary>
        private void DisconnectSerialPort()
        {
            try
            {
                if (SerialPort.IsOpen)
                {
                    SerialPort.BaseStream.Flush();
                    SerialPort.BaseStream.Close();
                    SerialPort.Close();
                    IsSerialPortOpen = false;

                    OnSerialPortDisconnected();
                }
            }
            catch (ObjectDisposedException e)
            {
                Logger.Debug(e.ToString());
                SystemSounds.Exclamation.Play();
            }

            UpdateLaserStateGui((int)TrafficLightColors.Transparent, "Serial connection disabled");
        }

        #endregion

        public override IList<ValidationError> ValidateProperties()
        {
            //If there are device specific validation rules no need to override.
            //Just fill the Validator object with reules using valueObject.Is(Rule)
            //Validator object contains a list of errors
            return new List<ValidationError>();
        }

        public override Tuple<Color, string> GetDeviceStatusRepresentation()
        {
            // With no statuses the colour defaults to yellow, and a non-numeric first entry makes
            // int.Parse throw. For example, "1" shows as ready (lime green) and "-2" as not
            // connected (light grey).
            var traffLightColor = Statuses.Any() ? int.Parse(Statuses.First()) : (int)TrafficLightColors.Yellow;

            switch (traffLightColor)
            {
                case (int)TrafficLightColors.Transparent:
                    return Tuple.Create(Colors.Transparent, GUIResources.DeviceIsSerialPortStillUnused);
                case (int)TrafficLightColors.Grey:
                    return Tuple.Create(Colors.LightGray, GUIResources.DeviceIsSerialPortNotConnected);
                case (int)TrafficLightColors.Red:
                    return Tuple.Create(Colors.Red, GUIResources.DeviceIsSerialPortComError);
                case (int)TrafficLightColors.Green:
                    return Tuple.Create(Colors.LimeGreen, GUIResources.DeviceIsSerialLaserReady);
                default: //Yellow
                    return Tuple.Create(Colors.Yellow, GUIResources.DeviceIsSerialLaserNotReady);
            }
        }

        /// <summary>
        /// Each entry is stamped to a tenth of a second, while the log line omits the stamp. Once
        /// the count reaches 200 the oldest entry is dropped, leaving 199.
        /// </summary>
        protected void AppendMessage(string msgText)
        {
            var msg = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.f") + ": " + msgText;
            Logger.Info("Device " + PluginMetadata.ShortLabel + " serial I/O: " + msgText);
            LastMessageStrings.Add(msg);
            if (LastMessageStrings.Count >= 200) LastMessageStrings.RemoveAt(0);
        }

        protected void InvokeSerialPortOpened()
        {
            SerialPortOpened?.Invoke(this, EventArgs.Empty);
        }

        protected void InvokeSerialPortClosed()
        {
            SerialPortClosed?.Invoke(this, EventArgs.Empty);
        }

        protected void InvokeUninitialized()
        {
            Uninitialized?.Invoke(this, EventArgs.Empty);
        }

        protected void InvokeCommunicationOk()
        {
            CommunicationOk?.Invoke(this, EventArgs.Empty);
        }

        protected void InvokeCommunicationError()
        {
            CommunicationError?.Invoke(this, EventArgs.Empty);
        }

        protected void InvokeStillUnused()
        {
            StillUnused?.Invoke(this, EventArgs.Empty);
        }

        protected void InvokeUsed()
        {
            Used?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Only clears DoRead here; it does not wait for the reader thread.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            DoRead = false;
        }

        /// <summary>
        /// Gets the first scan controller found that is using the current laser controller
        /// </summary>
        /// <returns></returns>
        protected BaseScanController GetUsedScanController()
        {
            // Matches by reference to this controller and returns null when no scan controller
            // uses it.
            List<BaseScanController> filterScanControllers = DeviceManager.Devices.OfType<BaseScanController>().ToList();
            BaseScanController filteredScanController = filterScanControllers.FirstOrDefault(sc => sc.LaserController == this);

            return filteredScanController;
        }
    }
}
