/*
 * Shows a scanner head's stored system values for a chosen axis as text in a WPF control. Setting
 * Client or changing the axis combo box leads to getHeadSystemMemory. It first probes the head
 * with one read on FastZ, then runs getValues on a worker task, which reads each value through
 * ScannerCommunication and formats it into lines, and it finally writes the text into tSysMem.
 * setVisibility switches between the no-head label and the memory grid, marshalling onto the
 * dispatcher because the worker task also calls it. The shown text can be saved to a file.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using System.Globalization;
using OBNELIN.SPICE3.ClientLib;

namespace ScannerConfig
{
    /// <summary>
    /// Interaction logic for SystemMemory.xaml
    /// </summary>

    public partial class SystemMemory : UserControl
    {
        /// <summary>
        /// Null until Client is set; while it is null or disconnected, every refresh only shows the
        /// no-head label.
        /// </summary>
        private OBNELIN.SPICE3.ClientLib.ClientAPI _client = null;

        public OBNELIN.SPICE3.ClientLib.ClientAPI Client
        {
            get
            {
                return _client;
            }
            // Setting DataContext to null first makes the bindings re-evaluate even though the
            // same Config object is assigned again; the refresh then uses the axis held in Config.
            set
            {
                _client = value;
                DataContext = null;
                DataContext = _config;
                Refresh();

            }
        }

        /// <summary>
        /// converts an unsigned cycle count, where one cycle is 10 microseconds, to a human readable string
        /// </summary>
        /// <param name="value">number of cycles</param>
        /// <returns></returns>
        private string cyclesToHumanReadable(ulong value)
        {
            // Each threshold is compared with the raw cycle count, and the divisor is that
            // threshold over 10, with integer division truncating. For example, 250000 cycles
            // exceeds 1000 and prints 250000 / 100 = "2500 Milliseconds", 500 cycles falls through
            // to "5000 Microseconds", and 0 gives "0 Microseconds".
            var units = 10UL;
            if (value > (24 * 60 * 60 * (ulong)1000000))
            {
                return (value / (24 * 60 * 60 * (ulong)1000000 / units)).ToString() + " days";
            }
            else if (value > (60 * 60 * (ulong)1000000))
            {
                return (value / (60 * 60 *  (ulong)1000000 / units)).ToString() + " hours";
            }
            else if (value > (60 * (ulong)1000000))
            {
                return (value / (60 * (ulong)1000000 / units)).ToString() + " Minutes";
            }
            else if (value > ((ulong)1000000))
            {
                return (value / ((ulong)1000000 / units)).ToString() + " Seconds";
            }
            else if (value > ((ulong)1000))
            {
                return (value / ((ulong)1000 / units)).ToString() + " Milliseconds";
            }
            return (value * units).ToString() + " Microseconds";
            
        }

        // This class Config is just here to connect
        // to the GUI and to translate string based data.
        private class Config
        {
            /// <summary>
            /// Converts the bound axis name to the enum and falls back to FastZ when it is empty;
            /// Enum.Parse throws on a name that is not an Axis member.
            /// </summary>
            public OBNELIN.SPICE3.Axis AsAxis
            {
                get
                {
                    if (!string.IsNullOrEmpty(SelectedAxis))
                    {
                        return (OBNELIN.SPICE3.Axis)Enum.Parse(typeof(OBNELIN.SPICE3.Axis), SelectedAxis);
                    }
                    return OBNELIN.SPICE3.Axis.FastZ;
                }
            }

            public string SelectedAxis { get; set; } = OBNELIN.SPICE3.Axis.FastZ.ToString();
        }
        /// <summary>
        /// The single Config instance used as DataContext; Refresh reads its axis.
        /// </summary>
        private Config _config = new Config();

        public SystemMemory()
        {
            InitializeComponent();
            // The combo box offers every axis name except ZoomZ and SensorZ, in the order
            // Enum.GetNames returns, and index 0 is the first remaining name.
            DataContext = _config;
            cmbAxis.ItemsSource = Enum.GetNames(typeof(OBNELIN.SPICE3.Axis)).Where(item =>
                                                item != OBNELIN.SPICE3.Axis.ZoomZ.ToString() &&
                                                item != OBNELIN.SPICE3.Axis.SensorZ.ToString()).ToArray();
            cmbAxis.SelectedIndex = 0;
        }

        private void refreshUI(OBNELIN.SPICE3.Axis axis)
        {
            getHeadSystemMemory(axis);
        }

        /// <summary>
        /// Re-reads the head using the axis held in Config, not the combo box selection.
        /// </summary>
        public void Refresh()
        {
            refreshUI(_config.AsAxis);
        }

        /// <summary>
        /// Requests all system memory for the given axis
        /// </summary>
        /// <param name="axis"></param>
        private async void getHeadSystemMemory(OBNELIN.SPICE3.Axis axis)
        {
            // Runs on the UI thread up to the await. Because the method is async void, an
            // exception rethrown here is not seen by the caller and goes to the dispatcher's
            // unhandled-exception handling.
            if (_client != null && _client.Connected)
            {
                var api = _client.ScannerCommunication;
                // The probe below runs on the UI thread before any await, so with three tries of
                // 100 ms a silent head blocks it for about three timeouts.
                var scs = new ScannerCommunicationSettings()
                {
                    Axis = axis,
                    Head = 0,
                    TimeoutMilliseconds = 100,
                    NumTries = 3
                };
                try
                {
                    // check if the head is available 
                    scs.Axis = OBNELIN.SPICE3.Axis.FastZ;
                    ScannerCommunication.ReadUInt16(api, scs, new Address(0x2204, 1));
                    scs.Axis = axis;
                }
                catch (OBNELIN.MsgPack.Rpc.RpcRemoteException e)
                {
                    // Any probe failure shows the no-head label. A remote timeout or scanner error
                    // ends the refresh quietly, and other remote failures are rethrown.
                    setVisibility(System.Windows.Visibility.Visible, System.Windows.Visibility.Collapsed);
                    if (e.InnerException != null &&
                        (e.InnerException.GetType() == typeof(OBNELIN.SPICE3.ScannerCommunicationException) ||
                        e.InnerException.GetType() == typeof(TimeoutException))) return;
                    throw;
                }
                catch (Exception)
                {
                    // A ScannerCommunicationException raised by the reply checks lands here, not
                    // in the branch above, so it is rethrown after the label is shown.
                    setVisibility(System.Windows.Visibility.Visible, System.Windows.Visibility.Collapsed);
                    throw;
                }

                // Shows a placeholder and the memory grid while the reads run on a worker task.
                // The continuation after the await returns to the UI thread, where the result
                // replaces the placeholder.
                this.Dispatcher.Invoke(() => { tSysMem.Text = string.Format("Reading values for axis {0} from Head!", axis); });
                setVisibility(System.Windows.Visibility.Collapsed, System.Windows.Visibility.Visible);
                var answer = await Task.Run(() => getValues(api, scs));

                this.Dispatcher.Invoke(() =>
                {
                        tSysMem.Text = answer;
                });
            }
            else
            {
                setVisibility(System.Windows.Visibility.Visible, System.Windows.Visibility.Collapsed);
            }
        }

        /// <summary>
        /// Gets system memory variables of the head for the given settings
        /// </summary>
        private string getValues(ScannerCommunicationAPI api, ScannerCommunicationSettings scs)
        {
            // Runs on a worker thread, so every UI change goes through setVisibility. The reads up
            // to FPGA are unguarded, and a ScannerCommunicationException there escapes the method
            // and faults the task. Later values each catch ScannerCommunicationException and print
            // its message in place of the value, so one unreadable value does not stop the list.
            var outlist = new StringBuilder();  
            try // defensive programming for different system configurations
            {
                outlist.AppendLine(String.Format("{0}", DateTime.Now));
                // The axis is printed as its integer enum value, not its name.
                outlist.AppendLine(String.Format("Axis: {0}", (int)scs.Axis));
                outlist.AppendLine(String.Format("Tuning: {0}", ScannerCommunication.ReadUInt16(api, scs, new Address(0x2204, 2))));
                outlist.AppendLine(String.Format("Firmware: {0}", ScannerCommunication.ReadUInt16(api, scs, new Address(0x2204, 1))));
                outlist.AppendLine(String.Format("FPGA: 0x{0:X8}", ScannerCommunication.ReadUInt32(api, scs, new Address(0x2204, 3))));

                try
                {
                    // The three galvo reads share one catch-all block. If the first read fails,
                    // the two offsets are skipped too, and no line is written for any of them.
                    outlist.AppendLine(String.Format("Galvo FW: 0x{0:X8}", ScannerCommunication.ReadUInt32(api, scs, new Address(0x2800, 1))));
                    outlist.AppendLine(String.Format("Galvo HW Offset X: 0x{0:X8}", ScannerCommunication.ReadUInt32(api, scs, new Address(0x2800, 33))));
                    outlist.AppendLine(String.Format("Galvo HW Offset Y: 0x{0:X8}", ScannerCommunication.ReadUInt32(api, scs, new Address(0x2800, 32))));
                }
                catch { } // Some platforms may not have this, but this is ok
                try
                {
                    outlist.AppendLine(String.Format("Axis Config: {0}", ScannerCommunication.ReadUInt32(api, scs, new Address(0x2204, 4))));
                }
                catch (OBNELIN.SPICE3.ScannerCommunicationException e)
                {
                    outlist.AppendLine("Axis Config: " + e.Message); 
                }
                try
                {
                    outlist.AppendLine(String.Format("Tilt Min: {0}", ScannerCommunication.ReadInt16(api, scs, new Address(0x2205, 3))));
                }
                catch (OBNELIN.SPICE3.ScannerCommunicationException e)
                {
                    outlist.AppendLine("Tilt Min: " + e.Message);
                }
                try
                {
                    outlist.AppendLine(String.Format("Tilt Max: {0}", ScannerCommunication.ReadInt16(api, scs, new Address(0x2205, 4))));
                }
                catch (OBNELIN.SPICE3.ScannerCommunicationException e)
                {
                    outlist.AppendLine("Tilt Max: " + e.Message);
                }

                try
                {
                    outlist.AppendLine(String.Format("AllTimeVersion: {0}", ScannerCommunication.ReadUInt32(api, scs, new Address(0x2209, 1))));
                }
                catch (OBNELIN.SPICE3.ScannerCommunicationException e)
                {
                    outlist.AppendLine("AllTimeVersion: " + e.Message);
                }
                try
                {
                    outlist.AppendLine(String.Format("power_up_count: {0}", ScannerCommunication.ReadUInt32(api, scs, new Address(0x2209, 2))));
                }
                catch (OBNELIN.SPICE3.ScannerCommunicationException e)
                {
                    outlist.AppendLine("power_up_count: " + e.Message);
                }
                try
                {
                    outlist.AppendLine(String.Format("BootManagerStateChangeCount: {0}", ScannerCommunication.ReadUInt32(api, scs, new Address(0x2209, 3))));
                }
                catch (OBNELIN.SPICE3.ScannerCommunicationException e)
                {
                    outlist.AppendLine("BootManagerStateChangeCount: " + e.Message);
                }
                try
                {
                    // Invariant culture keeps a dot as the decimal separator whatever the system
                    // locale is.
                    var fv = String.Format(CultureInfo.InvariantCulture, "{0}", ScannerCommunication.ReadFloat(api, scs, new Address(0x2209, 4)));
                    outlist.AppendLine("RMSCurrentAllTimeMax: " + fv + " A");
                }
                catch (OBNELIN.SPICE3.ScannerCommunicationException e)
                {
                    outlist.AppendLine("RMSCurrentAllTimeMax: " + e.Message);
                }
                try
                {
                    // 64-bit counters are shown raw and also through cyclesToHumanReadable.
                    var cntOverLim = ScannerCommunication.ReadUInt64(api, scs, new Address(0x2209, 5));
                    outlist.AppendLine(String.Format("RMSCurrentCntOverLim: {0} ({1})", cntOverLim, cyclesToHumanReadable(cntOverLim)));
                }
                catch (OBNELIN.SPICE3.ScannerCommunicationException e)
                {
                    outlist.AppendLine("RMSCurrentCntOverLim: " + e.Message);
                }
                try
                {
                    var fv = String.Format(CultureInfo.InvariantCulture, "{0}", ScannerCommunication.ReadFloat(api, scs, new Address(0x2209, 6)));
                    outlist.AppendLine("AGCCurrentAllTimeMAX: " + fv + " mA");
                }
                catch (OBNELIN.SPICE3.ScannerCommunicationException e)
                {
                    outlist.AppendLine("AGCCurrentAllTimeMAX: " + e.Message);
                }
                try
                {
                    var cntOverLim = ScannerCommunication.ReadUInt64(api, scs, new Address(0x2209, 7));
                    outlist.AppendLine(String.Format("PeakCurrentCntOverLim0: {0} ({1})", cntOverLim, cyclesToHumanReadable(cntOverLim)));
                }
                catch (OBNELIN.SPICE3.ScannerCommunicationException e)
                {
                    outlist.AppendLine("PeakCurrentCntOverLim0: " + e.Message);
                }
                try
                {
                    var cntOverLim = ScannerCommunication.ReadUInt64(api, scs, new Address(0x2209, 8));
                    outlist.AppendLine(String.Format("PeakCurrentCntOverLim1: {0} ({1})", cntOverLim, cyclesToHumanReadable(cntOverLim)));
                }
                catch (OBNELIN.SPICE3.ScannerCommunicationException e)
                {
                    outlist.AppendLine("PeakCurrentCntOverLim1: " + e.Message);
                }
                try
                {
                    var cntOverLim = ScannerCommunication.ReadUInt64(api, scs, new Address(0x2209, 9));
                    outlist.AppendLine(String.Format("PeakCurrentCntOverLim2: {0} ({1})", cntOverLim, cyclesToHumanReadable(cntOverLim)));
                }
                catch (OBNELIN.SPICE3.ScannerCommunicationException e)
                {
                    outlist.AppendLine("PeakCurrentCntOverLim2: " + e.Message);
                }
                try
                {
                    var cntOverLim = ScannerCommunication.ReadUInt64(api, scs, new Address(0x2209, 10));
                    outlist.AppendLine(String.Format("PeakCurrentCntOverLim3: {0} ({1})", cntOverLim, cyclesToHumanReadable(cntOverLim)));
                }
                catch (OBNELIN.SPICE3.ScannerCommunicationException e)
                {
                    outlist.AppendLine("PeakCurrentCntOverLim3: " + e.Message);
                }
                try
                {
                    var fv = String.Format(CultureInfo.InvariantCulture, "{0}", ScannerCommunication.ReadFloat(api, scs, new Address(0x2209, 11)));
                    outlist.AppendLine("GalvoTemperatureAllTimeMax: " + fv + " °C");
                }
                catch (OBNELIN.SPICE3.ScannerCommunicationException e)
                {
                    outlist.AppendLine("GalvoTemperatureAllTimeMax: " + e.Message);
                }
                try
                {
                    var fv = String.Format(CultureInfo.InvariantCulture, "{0}", ScannerCommunication.ReadFloat(api, scs, new Address(0x2209, 12)));
                    outlist.AppendLine("BoardTemperatureAllTimeMax: " + fv + " °C");
                }
                catch (OBNELIN.SPICE3.ScannerCommunicationException e)
                {
                    outlist.AppendLine("BoardTemperatureAllTimeMax: " + e.Message);
                }
                try
                {
                    var cntOverLim = ScannerCommunication.ReadUInt64(api, scs, new Address(0x2209, 13));
                    outlist.AppendLine(String.Format("SRLCntOverLim: {0} ({1})", cntOverLim, cyclesToHumanReadable(cntOverLim)));
                }
                catch (OBNELIN.SPICE3.ScannerCommunicationException e)
                {
                    outlist.AppendLine("SRLCntOverLim: " + e.Message);
                }

                // Reaching this point means every section ran, so the grid is shown; it may
                // already be visible from before the worker task started.
                setVisibility(System.Windows.Visibility.Collapsed, System.Windows.Visibility.Visible);
                return outlist.ToString();
            }
            catch (OBNELIN.MsgPack.Rpc.RpcRemoteException e)
            {
                // Remote exceptions from transceive are not caught by the per-value blocks, so any
                // one of them ends the whole list. A timeout or scanner error becomes a "No
                // response" text for the display. Any other remote exception is rethrown after the
                // no-head label is shown, and it surfaces at the await.
                if (e.InnerException != null && 
                   (e.InnerException.GetType() == typeof(OBNELIN.SPICE3.ScannerCommunicationException) ||
                    e.InnerException.GetType() == typeof(TimeoutException)))
                {
                    setVisibility(System.Windows.Visibility.Collapsed, System.Windows.Visibility.Visible);
                    return string.Format("No response for axis {0}", scs.Axis);
                }
                setVisibility(System.Windows.Visibility.Visible, System.Windows.Visibility.Collapsed);
                throw;
            }
        }

        /// <summary>
        /// Applies both values together on the UI thread; Dispatcher.Invoke blocks a worker caller
        /// until they are set and runs directly when the caller is already on the UI thread.
        /// </summary>
        private void setVisibility(Visibility noHead, Visibility textBox)
        {
            this.Dispatcher.Invoke(() =>
            {
                lbNoHead.Visibility = noHead;
                gSystemMemory.Visibility = textBox;
            });
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // Writes only when the dialog returns true, so cancelling writes nothing; an existing
            // file is overwritten.
            var dlg = new Microsoft.Win32.SaveFileDialog()
            {
                Title = "Save to file..",
                DefaultExt = "*.txt",
                Filter = "Text|*.txt"
            };
            if (dlg.ShowDialog() == true)
            {
                using (var writer = new System.IO.StreamWriter(dlg.FileName))
                {
                    writer.Write(tSysMem.Text);
                }
            }

        }
        private void cmbAxis_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With no selection FastZ is used; otherwise the chosen name is parsed back to the
            // enum. The refresh uses this value directly rather than the axis in Config.
            refreshUI(cmbAxis.SelectedIndex < 0 ? OBNELIN.SPICE3.Axis.FastZ : (OBNELIN.SPICE3.Axis)Enum.Parse(typeof(OBNELIN.SPICE3.Axis), (string)cmbAxis.SelectedItem));
        }
    }
}
