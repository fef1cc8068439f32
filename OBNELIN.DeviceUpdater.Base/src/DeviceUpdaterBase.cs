/*
 * Gives device updaters a shared way to reach a device and to report firmware update progress.
 * DoLogin pings every candidate address in parallel and prefers a reachable IPv6 address over
 * IPv4, taking a DNS host name from the first reachable IPv4 address that resolves. It then
 * retries the subclass's TestDefaultLoginCredentials, switching to other addresses along the way,
 * and marks the device OFFLINE if no attempt succeeds. FirmwareUpdateProgress turns the
 * percentages polled by DeviceUpdaterClient into Progress events raised through its parent. When
 * the polled value stalls, it raises a steadily rising simulated value instead.
 */
using HtmlAgilityPack;
using NLog;
using OBNELIN.ProductInstaller;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace OBNELIN.DeviceUpdater.Base
{
    public abstract class DeviceUpdaterBase
    {
        /// <summary>
        /// With the 10-second polling interval above, 1800 seconds spans 180 polls.
        /// </summary>
        protected const int pollingTimespanInSeconds = 10;   // Standard polling is every 10 seconds. 
        protected const int tTotal = 1800;                    // Timeout of 30 minutes

        // Logging
        protected string _DeviceType = "";
        protected readonly Logger Logger = LogManager.GetCurrentClassLogger();

        // General
        public string[] DeviceFilter { get; set; } = Array.Empty<string>();

        // Event
        public event EventHandler<ProgressEventArgs> Progress;
        public event EventHandler<CompletedEventArgs> Completed;

        // Format data
        protected static bool TryGetRow(HtmlNode tr, int minColumns, out HtmlNode[] row)
        {
            // Only direct td children count, so th cells and cells nested deeper are ignored; row
            // is assigned even when the method returns false.
            row = tr.ChildNodes.Where(n => n.Name == "td").ToArray();
            return row.Length >= minColumns;
        }

        protected static bool TryMatch(Regex regex, string input, out Match match)
        {
            // match is always assigned, even when it is unsuccessful, so callers can read it on
            // either result.
            match = regex.Match(input);
            return match.Success;
        }

        // Login
        protected abstract Task<bool> TestDefaultLoginCredentials(UpdateDevice updaterDevice, CancellationToken cancellationToken);
        protected void OnProgress(object sender, ProgressEventArgs progressArgs)
        {
            // With no subscribers this does nothing; handlers run synchronously on the calling
            // thread.
            Progress?.Invoke(sender, progressArgs);
        }

        protected void OnCompleted(object sender, CompletedEventArgs args)
        {
            Completed?.Invoke(sender, args);
        }


        /// <summary>
        /// Carries one device ID and its candidate addresses; FindBestIPAsync fills in ValidIP and
        /// DNSHostName, which DoLogin then reads.
        /// </summary>
        public class IPHelper
        {
            public IPHelper(string id)
            {
                ID = id;
                IPs = new List<IPAddress>();
            }
            public string ID { get; set; }
            public List<IPAddress> IPs { get; set; }
            public IPAddress ValidIP { get; set; }
            public string DNSHostName { get; set; }
        }
        /// <summary>
        /// Sets ValidIP to the first reachable IPv6 address, otherwise the first reachable IPv4
        /// address, otherwise null, and sets DNSHostName when a reachable IPv4 address resolves.
        /// </summary>
        private async Task FindBestIPAsync(IPHelper deviceHelper)
        {
            // Check - Ping all IPs
            List<Task<IPAddress>> tasks = new List<Task<IPAddress>>();
            foreach (IPAddress IP in deviceHelper.IPs)
            {
                // All pings run concurrently, so the wait is bounded by the slowest ping's
                // 2-second timeout rather than by their sum.
                Task<IPAddress> task = Task.Run(() => PingIPAsync(IP));
                tasks.Add(task);
            }

            IPAddress[] availableIPs_ = await Task.WhenAll(tasks);
            // WhenAll keeps input order, and unreachable addresses come back as null and are
            // dropped here.
            IPAddress[] availableIPs = availableIPs_.Where(ip => ip != null).ToArray();
            IPAddress[] availableIPv6s = availableIPs.Where(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6).ToArray();
            IPAddress[] availableIPv4s = availableIPs.Where(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToArray();

            foreach (var ip4 in availableIPv4s)
            {
                try
                {
                    // Synchronous reverse lookup whose failures are swallowed; the first address
                    // that resolves wins, even when an IPv6 address is later chosen as ValidIP.
                    var host = Dns.GetHostEntry(ip4);
                    if (host != null)
                    {
                        deviceHelper.DNSHostName = host.HostName;
                        Logger.Info($"FindBestIPAsync - DNS host name - {deviceHelper.ID} => {deviceHelper.DNSHostName}");
                        break;
                    }
                }
                catch (Exception) { }
            }

            if (availableIPv6s.Length > 0)
            {
                deviceHelper.ValidIP = availableIPv6s[0];
            }
            else if (availableIPv4s.Length > 0)
            {
                deviceHelper.ValidIP = availableIPv4s[0];
            }
            else
            {
                deviceHelper.ValidIP = null;
            }
        }
        /// <summary>
        /// Returns the same address on a successful reply and null on any other status or
        /// exception, with a 2000 ms timeout.
        /// </summary>
        private static async Task<IPAddress> PingIPAsync(IPAddress IP)
        {
            int pingTimeout = 2000;
            Ping ping = new Ping();
            try
            {
                PingReply pingResult = await ping.SendPingAsync(IP, pingTimeout);
                bool success = pingResult.Status == IPStatus.Success;
                return success ? IP : null;
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Throws if updaterDevices has no entry with uh.ID. For 3 addresses it makes 6 attempts: 0
        /// and 1 use ValidIP, which may be null when no ping succeeded; 2 and 3 use the first
        /// alternate; 4 and 5 use the second.
        /// </summary>
        protected async Task<UpdateDevice> DoLogin(List<UpdateDevice> updaterDevices, IPHelper uh)
        {
            int idx = 0;
            await FindBestIPAsync(uh);
            List<IPAddress> deviceAlternateIps = uh.IPs.Where(i => i != uh.ValidIP).ToList();
            UpdateDevice updaterDevice = updaterDevices.First(x => x.ID == uh.ID);
            updaterDevice.IP = uh.ValidIP;
            string allIps = string.Join("; ", uh.IPs);
            int iMaxRetries = uh.IPs.Count * 2;
            do
            {
                try
                {
                    // Each attempt gets a fresh 15-second limit for the login check.
                    CancellationTokenSource cancel = new(TimeSpan.FromSeconds(15));
                    // The switch happens only on even attempts from 2 upward, so each address is
                    // tried twice before moving on.
                    if (idx > 1 && idx % 2 == 0 && deviceAlternateIps.Count > 0)
                    {
                        updaterDevice.IP = deviceAlternateIps.First();
                        deviceAlternateIps.RemoveAt(0);
                    }

                    if (Logger.IsWarnEnabled) Logger.Warn($"{_DeviceType} - ## Check host login ({idx + 1}/{iMaxRetries}): {updaterDevice.ID} {allIps}");

                    if (!string.IsNullOrEmpty(uh.DNSHostName))
                        updaterDevice.HostName = uh.DNSHostName;

                    // A false result moves straight to the next attempt, while an exception is
                    // logged and waits one second first.
                    if (await TestDefaultLoginCredentials(updaterDevice, cancel.Token))
                    {
                        if (Logger.IsWarnEnabled) Logger.Warn($"{_DeviceType} - ## Finished check host login ({idx + 1}/{iMaxRetries}): {updaterDevice.ID}, {updaterDevice.Status}");
                        return updaterDevice;
                    }
                }
                catch (Exception ex)
                {

                    Logger.Error(ex, $"{_DeviceType} - {updaterDevice?.ID}, {updaterDevice?.IP}");
                    // This blocks the calling thread rather than yielding.
                    System.Threading.Thread.Sleep(1000);
                }

                idx++;
            }
            while (idx < iMaxRetries);
            // Reached only after every attempt has failed or thrown.
            updaterDevice.Status = DeviceStatus.OFFLINE;

            return updaterDevice;
        }
        /// <summary>
        /// Tracks one device's update, moving a displayed percentage and an UpdateStatus forward on
        /// each poll and raising Progress events through the parent.
        /// </summary>
        protected class FirmwareUpdateProgress
        {
            /// <summary>
            /// Changed through the Status setter and cleared directly when simulation passes 100.
            /// </summary>
            public bool IsUpdating { get; private set; } = false;

            private readonly DeviceUpdaterBase _parent;
            private readonly Device _device;

            private readonly ProgressEventArgs _progressArgs;
            private double? _lastReceivedProgress = null;
            /// <summary>
            /// Each stalled poll adds about 0.56 points, so nine stalled polls advance the display
            /// by 5.
            /// </summary>
            private readonly double _granularity = 5.0 / 9.0;
            /// <summary>
            /// null marks that simulation passed 100 and was reset to Loading.
            /// </summary>
            private double? _displayProgress = 0.0;
            private UpdateStatus _status = UpdateStatus.NotUpdated;
            public FirmwareUpdateProgress(DeviceUpdaterBase parent, Device device)
            {
                _parent = parent;
                _device = device;
                _progressArgs = new ProgressEventArgs()
                {
                    Device = _device,
                    Progress = 0,
                };
            }
            /// <summary>
            /// Only a change of value acts: Updating sets IsUpdating, NotUpdated leaves it as it
            /// is, and any other status clears it.
            /// </summary>
            public UpdateStatus Status
            {
                get => _status;
                private set
                {
                    if (_status != value)
                    {
                        _status = value;
                        if (value == UpdateStatus.Updating)
                        {
                            IsUpdating = true;
                        }
                        else if (value != UpdateStatus.NotUpdated)
                        {
                            IsUpdating = false;
                        }
                    }
                }
            }
            public void SetUploading()
            {
                Status = UpdateStatus.Uploading;
                _displayProgress = 0.0;
                _progressArgs.Progress = (int)_displayProgress;
                _parent.OnProgress(this, _progressArgs);
            }

            /// <summary>
            /// Adds 5 to the last reported value instead of replacing it; right after SetUploading
            /// this reports 5.
            /// </summary>
            public void SetUpdating()
            {
                Status = UpdateStatus.Updating;
                _displayProgress = 5.0;
                _progressArgs.Progress += (int)_displayProgress;
                _parent.OnProgress(this, _progressArgs);
            }

            public async Task GetUpdateTxtAsync(DeviceUpdaterClient updaterClient)
            {
                // This call also pushes the parsed status to the device inside the client.
                double? receivedUpdateValue = await updaterClient.GetUpdatePercentAsync().ConfigureAwait(false);
                UpdateStatus status = DeviceUpdaterClient.ParseStatus(receivedUpdateValue);

                if (status == UpdateStatus.NotUpdated)
                {
                    // While an update is running, a missing reading does not drop back to
                    // NotUpdated.
                    if (IsUpdating)
                    {
                        // assume we will never get back to device update without an update.
                        // For now just downgrade the required status to an updating status.
                        status = UpdateStatus.Updating;
                    }
                }
                else if (status == UpdateStatus.Updated)
                {
                    // Either our first shot
                    // or last shot was failed
                    if (_displayProgress == null)
                    {
                        // A reading of 97 or more right after a simulation reset restarts at
                        // Loading.
                        status = UpdateStatus.Loading;
                    }
                    else if ((_displayProgress ?? 0.0) < 1.0)
                    {
                        // A high reading before any real progress is shown is treated as still
                        // uploading.
                        status = UpdateStatus.Uploading;
                    }
                }
                else if (status == UpdateStatus.Error)
                {
                    if (_displayProgress < 1.0)
                    {
                        // A negative reading early on is treated as uploading; with a null display
                        // the comparison is false and Error stands.
                        status = UpdateStatus.Uploading;
                    }
                }

                // Updated counts here too, so progress keeps being reported until the caller stops
                // polling.
                bool isUpdating = (status == UpdateStatus.Uploading || status == UpdateStatus.Updating || status == UpdateStatus.Updated);
                if (isUpdating)
                {
                    // The client returns 5.0 when a response succeeded but its body did not parse,
                    // so that value, null or an unchanged value all count as a stall.
                    if (receivedUpdateValue == null || (receivedUpdateValue == _lastReceivedProgress) || (receivedUpdateValue == 5.0))
                    {
                        SimulateAndUpdateProgress(ref status);
                    }
                    else
                    {
                        _displayProgress = receivedUpdateValue.Value;
                        // Real values are truncated, while simulated ones are rounded.
                        _progressArgs.Progress = (int)_displayProgress;
                        _parent.OnProgress(this, _progressArgs);
                    }
                }
                // Kept so the next poll can detect an unchanged value.
                _lastReceivedProgress = receivedUpdateValue;
                // Applied last because simulation may have changed status through ref, and the
                // setter updates IsUpdating from the final value.
                Status = status;
            }

            // When the the received update.txt progress is not changing
            // (e.g. uploading the file to the host is taking a long time due
            // to connections or not initialized yet)
            // then simulate it.
            // Do this by increamenting the progress steadily
            // so it will take a long time to get from LOADING to UPDATING.
            private void SimulateAndUpdateProgress(ref UpdateStatus status)
            {

                // Below the Loading threshold the display stays as it is and a fixed 7 is
                // reported. From the threshold up to 100 it climbs one step per stalled poll. Past
                // 100 it resets.
                if ((_displayProgress ?? 0) >= (double)UpdateStatus.Loading
                    && (_displayProgress ?? 0) < 100.0)
                {
                    _displayProgress += _granularity;
                    _progressArgs.Progress = (int)Math.Round((double)_displayProgress);
                    _parent.OnProgress(this, _progressArgs);
                }
                else if ((_displayProgress ?? 0) >= 100.0)
                {
                    _displayProgress = null;
                    status = UpdateStatus.Loading;
                    IsUpdating = false;
                }
                else
                {
                    _progressArgs.Progress = 7;
                    _parent.OnProgress(this, _progressArgs);
                }
            }
        }
    }
}
