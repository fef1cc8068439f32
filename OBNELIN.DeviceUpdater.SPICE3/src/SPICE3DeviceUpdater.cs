/*
 * Discovers SPICE3 cards on the network and drives firmware updates on them through the
 * IDeviceUpdater contract. Discover merges reports of the same serial, picks a reachable address,
 * probes the default login and turns each card into a Device whose Properties JSON carries IP and
 * port. Update, RetrieveVersion and MonitorUpdate turn Devices back into cards with Device2Card.
 * Each public operation starts one task per device, blocks until all of them finish, and reports
 * per-device results through Completed and Progress. One cancellation source is shared by all
 * operations, and the nested FirmwareUpdateProgress carries the upload state into monitoring.
 */
using NLog;
using OBNELIN.DeviceUpdater.SPICE3.Lib;
using OBNELIN.ProductInstaller;
using OBNELIN.SPICE3.ClientLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Version = OBNELIN.ProductInstaller.Version;

namespace OBNELIN.DeviceUpdater.SPICE3
{
    public class SPICE3DeviceUpdater : IDeviceUpdater
    {
        public event EventHandler<ProgressEventArgs> Progress;
        public event EventHandler<CompletedEventArgs> Completed;

        /// <summary>
        /// TestDefaultLoginCredentials tries these credentials during discovery, and a card that
        /// accepts them is marked as not requiring login.
        /// </summary>
        private const string DefaultUsername = "spice3";
        private const string DefaultPassword = "obnelin";
        /// <summary>
        /// Seconds between status polls in MonitorUpdateAsync. UpdateSPICE3Parallel also uses this
        /// value as the number of concurrent uploads.
        /// </summary>
        private const int tPolling = 10;
        private const int tTotal = 1800;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared by every login, upload and polling delay of this instance. It is never replaced,
        /// so once Cancel is called the token stays cancelled for every later operation on the same
        /// updater.
        /// </summary>
        private CancellationTokenSource clientCTS = new CancellationTokenSource();

        public void Cancel()
        {
            clientCTS.Cancel();
        }

        /// <summary>
        /// Find spice3 devices and construct device.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<Device> Discover()
        {
            Logger.Debug("Discover");
            var cards = ClientAPI.Discover();
            List<CardInfoExtended> cardList = new List<CardInfoExtended>();
            // Cards whose serial number does not parse are skipped. Cards reporting the same
            // serial, such as one card answering on two addresses, are merged into one entry whose
            // IPs list gathers every address.
            foreach (var card in cards)
            {
                if (Spice3Serial.TryParse(card.SerialNumber, out Spice3Serial serial))
                {
                    var dup = cardList.Where(c => { return c.SerialNumber == serial; }).FirstOrDefault();
                    if (dup == null)//ÜbereinstimmendeKarten zusammenführen
                    {
                        dup = new CardInfoExtended(card);
                        dup.IPs.Add(card.IP);
                        cardList.Add(dup);
                    }
                    else
                    {
                        dup.IPs.Add(card.IP);
                    }
                }
            }
            // Each merged card is probed on its own task: pick an address, then try the default
            // login. A card is dropped (null) when no address answers a ping or when any step
            // throws. A failed login alone keeps the card, with RequiresLogin set.
            List<Task<CardInfoExtended>> fetchingTasks = new List<Task<CardInfoExtended>>();
            foreach (var card in cardList)
            {
                fetchingTasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        await FindBestIPAsync(card);
                        if (await TestDefaultLoginCredentials(card, clientCTS.Token))
                        {
                            return card;
                        }
                        else
                        {
                            return null;
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e);
                        return null;
                    }
                }));
            }
            // Blocks the calling thread until every probe finishes. Port is then forced to 443 for
            // all kept cards, so every Device carries that value in its Properties.
            cardList = Task.WhenAll(fetchingTasks).Result.Where(c => c != null).ToList();
            cardList.ForEach(card => card.Port = 443);
            return Cards2Devices(cardList.ToArray());
        }

        /// <summary>
        /// Create a device object with infos.
        /// </summary>
        private static Device Card2Device(CardInfoExtended card)
        {
            // Description keeps the "SPICE3:" prefix that Update later matches to pick the devices
            // it handles. ID is the serial's text, which Device2Card parses back. card.IP is not
            // null here because Discover only keeps cards with a reachable address.
            var d = new Device();
            d.Description = $"SPICE3: SerialNumber {card.SerialNumber}";
            d.Version = card.FirmwareVersion;
            d.ID = card.SerialNumber.ToString();
            //Zusätzliche Infos als JSON
            var props = new Dictionary<string, string>();
            props.Add("IP", card.IP.ToString());
            props.Add("Port", card.Port.ToString());
            d.Properties = Newtonsoft.Json.JsonConvert.SerializeObject(props);
            d.Status = card.Status;
            d.Username = card.Username;
            d.Password = card.Password;
            return d;
        }

        private static Device[] Cards2Devices(CardInfoExtended[] cards)
        {
            List<Device> devices = new List<Device>();
            foreach (var card in cards)
            {
                var d = Card2Device(card);
                devices.Add(d);
            }
            return devices.ToArray();
        }

        private static CardInfoExtended Device2Card(Device device)
        {
            // Inverse of Card2Device. All three parses run before the check, so the fields get
            // filled even when a parse fails, but such a card is never returned: any failure
            // throws UpdateException for the device. A Properties map lacking the IP or Port key
            // throws KeyNotFoundException from the dictionary indexer instead.
            var Card = new CardInfoExtended();
            var props = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(device.Properties);
            Card.FirmwareVersion = device.Version;
            bool parseDevice = Spice3Serial.TryParse(device.ID, out Spice3Serial serial);
            Card.SerialNumber = serial;
            bool parseIP = IPAddress.TryParse(props["IP"], out IPAddress IP);
            Card.IP = IP;
            bool parsePort = int.TryParse(props["Port"], out int port);
            Card.Port = port;
            Card.Status = device.Status;
            Card.Username = device.Username;
            Card.Password = device.Password;

            if (!parseDevice || !parseIP || !parsePort)
            { throw new UpdateException(device, "Cannot parse device infos."); }
            return Card;
        }

        private static CardInfoExtended[] Devices2Cards(Device[] devices)
        {
            // Keeps input order, so the result lines up index by index with the input array, and
            // UpdateSPICE3Parallel relies on that pairing. The first device that fails to convert
            // throws, and no array is returned.
            List<CardInfoExtended> Cards = new List<CardInfoExtended>();
            foreach (var device in devices)
            {
                var card = Device2Card(device);
                Cards.Add(card);
            }
            return Cards.ToArray();
        }

        /// <summary>
        /// Updates FirmwareVersion field
        /// </summary>
        /// <param name="devices"></param>
        public void RetrieveVersion(IEnumerable<Device> devices)
        {
            // Starts every device's version query at once and blocks until all finish. A
            // conversion or session exception on any device surfaces from Wait as an
            // AggregateException.
            var fetchingTasks = new List<Task>();
            foreach (var device in devices)
            {
                fetchingTasks.Add(RetrieveVersionAsync(device));
            }
            Task.WhenAll(fetchingTasks).Wait();
        }

        private async Task RetrieveVersionAsync(Device device)
        {
            var card = Device2Card(device);
            using (var session = new WebSession(card))
            {
                // A cancelled login is swallowed, so the query falls through to the IsHtmlParsed
                // check below instead of failing the whole batch.
                try
                {
                    await session.LoginAsync(card.Username, card.Password, clientCTS.Token);
                }
                catch (OperationCanceledException)
                { }
                // A parsed page means the login worked, and the firmware version is read from it.
                // Otherwise the device gets an empty Version and a login-failure Completed event,
                // even though no update ran.
                if (session.Fields.IsHtmlParsed)
                {
                    device.Version = new Version(session.Fields.Spice3FirmwareVersion);
                }
                else
                {
                    device.Version = new Version();
                    var eventArgs = new CompletedEventArgs()
                    {
                        Device = device,
                        Success = false,
                        ErrorMessage = StandardMessages.Error_LoginFailed
                    };
                    Completed?.Invoke(this, eventArgs);
                }
            }
        }

        /// <summary>
        /// Finds reachable and perferred IP.
        /// </summary>
        /// <param name="card"></param>
        private async Task FindBestIPAsync(CardInfoExtended card)
        {
            // Pings every known address concurrently. Task.WhenAll keeps the order of card.IPs, so
            // "first" below means the earliest reachable address of that family in the order the
            // addresses were collected.
            var ips = card.IPs.ToArray();
            var pingTasks = new List<Task<IPAddress>>();
            foreach (var IP in ips)
            {
                var pingTask = Task.Run(() => { return PingIPAsync(IP); });
                pingTasks.Add(pingTask);
            }
            var reachableIPs = (await Task.WhenAll(pingTasks)).Where(ip => ip != null).ToArray();
            var ips6 = reachableIPs.Where(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6).ToArray();
            var ips4 = reachableIPs.Where(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToArray();
            // Example: with one reachable IPv4 address and one reachable IPv6 address, the IPv6
            // one is chosen. If none is reachable, IP becomes null, so TestDefaultLoginCredentials
            // returns false and Discover drops the card.
            if (ips6.Any())
            { //IPv6 preferred
                card.IP = ips6[0];
            }
            else if (ips4.Any())
            { //fallback to IPv4
                card.IP = ips4[0];
            }
            else
            {
                card.IP = null;
            }
        }

        private static async Task<bool> TestDefaultLoginCredentials(CardInfoExtended card, CancellationToken cancellationToken)
        {
            // Returns true for any card with an address, whether or not the default login works.
            // The login result only decides whether the card keeps the default credentials or gets
            // empty ones with RequiresLogin set. Exceptions from LoginAsync, including
            // cancellation, propagate to Discover's catch, which drops the card.
            if (card.IP != null)
            {
                using (var session = new WebSession(card))
                {
                    await session.LoginAsync(DefaultUsername, DefaultPassword, cancellationToken);

                    if (session.Fields.IsHtmlParsed)
                    {
                        card.Username = DefaultUsername;
                        card.Password = DefaultPassword;
                        card.RequiresLogin = false;
                    }
                    else
                    {
                        card.Username = "";
                        card.Password = "";
                        card.RequiresLogin = true;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Utilisises Ping-Command to check if IP is reachable.
        /// </summary>
        /// <param name="IP"></param>
        /// <returns>The IP, if Ping was successful, null otherwise.</returns>
        private async Task<IPAddress> PingIPAsync(IPAddress IP)
        {
            // Timeout in milliseconds. A ping that throws is logged as a warning and treated like
            // an unreachable address.
            int timeout = 2000;
            var pingSender = new Ping();
            try
            {
                var result = await pingSender.SendPingAsync(IP, timeout);
                return result.Status == IPStatus.Success ? IP : null;
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Failed to ping IP:" + IP.ToString());
                return null;
            }
        }

        /// <summary>
        /// Monitors update for all devices.
        /// </summary>
        /// <param name="devices"></param>
        public void MonitorUpdate(IEnumerable<Device> devices)
        {
            // Monitors devices that are already updating, each with a fresh progress tracker.
            // Blocks until every device has raised its Completed event or thrown.
            var tasks = new List<Task>();
            foreach (var device in devices)
            {
                tasks.Add(MonitorUpdateAsync(device));
            }
            Task.WhenAll(tasks).Wait();
        }

        /// <summary>
        /// Monitor update, FirmwareUpdate object should be inited.
        /// CTS and CompletedEventHandler are used.
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        private Task MonitorUpdateAsync(Device device)
        {
            return MonitorUpdateAsync(device, new FirmwareUpdateProgress(this, device));
        }

        private async Task MonitorUpdateAsync(Device device, FirmwareUpdateProgress progress)
        {
            // UpdateSPICE3Async also calls this with the tracker it already moved to Updating, so
            // polling continues from a display progress of 5 instead of starting over.
            var card = Device2Card(device);

            // Shared by the cancel path and the failed-update path; only ErrorMessage differs
            // between them.
            var failedArgs = new CompletedEventArgs()
            {
                Device = device,
                Success = false
            };
            using (WebSession session = new WebSession(card))
            {
                // Polls at least once, then every tPolling seconds while the tracker reports
                // updating. Cancellation is only noticed during the delay, and it ends monitoring
                // only, which is why the message warns that the update may still run.
                do
                {
                    await progress.GetUpdateTxtAsync(session);
                    try
                    {

                        await Task.Delay(TimeSpan.FromSeconds(tPolling), clientCTS.Token);
                    }
                    catch (OperationCanceledException) when (clientCTS.IsCancellationRequested)
                    {
                        failedArgs.ErrorMessage = StandardMessages.Error_UserCancelDuringUpdate;
                        Completed?.Invoke(this, failedArgs);
                        return;
                    }
                } while (progress.IsUpdating);
            }
            // After the loop, Idle means success and LastUpdateFailed means failure. Any other
            // status, for example Error read on the first poll of a fresh tracker, throws
            // UpdateException, which surfaces from the caller's blocking Wait.
            if (progress.Status == UpdateStatus.Idle)
            { //Update was successful
                var eventArgs = new CompletedEventArgs()
                {
                    Device = device,
                    Success = true,
                    ErrorMessage = StandardMessages.Success
                };
                Completed?.Invoke(this, eventArgs);
            }
            else if (progress.Status == UpdateStatus.LastUpdateFailed)
            { //Update was not successful
                failedArgs.ErrorMessage = StandardMessages.Error_UpdateFailed;
                Completed?.Invoke(this, failedArgs);
            }
            else
            {
                throw new UpdateException(device, "Unknown SPICE3 Card state after update.");
            }
            return;
        }

        public void Update(IEnumerable<Device> devices, string imageFilename)
        {
            // Selection relies on the "SPICE3:" prefix that Card2Device writes into Description.
            // Conversion runs before the rejection events below, so a SPICE3 device with
            // unparseable properties throws UpdateException before any event is raised.
            var spice3Devices = devices.Where(d => Regex.Match(d.Description, @"^SPICE3:").Success).ToArray();
            var cards = Devices2Cards(spice3Devices);
            // Devices whose description is not a SPICE3 one get a failure event and are filtered
            // out. Cards are built only for SPICE3 devices, and only those are passed on.
            foreach (var device in devices)
            {
                if (!Regex.Match(device.Description, @"^SPICE3:").Success)
                {
                    var eventArgs = new CompletedEventArgs()
                    {
                        Device = device,
                        Success = false,
                        ErrorMessage = $"OBNELIN.DeviceUpdater.SPICE3 can only update SPICE3 cards."
                    };
                    Completed?.Invoke(this, eventArgs);
                }
            }

            UpdateSPICE3Parallel(cards, spice3Devices, imageFilename);
        }

        private void UpdateSPICE3Parallel(CardInfoExtended[] cards, Device[] devices, string imageFilename)
        {
            var fetchingTasks = new List<Task>();
            // At most 10 uploads (the tPolling value) hold the semaphore at once, while logins and
            // monitoring are not limited. cards and devices are paired by index because
            // Devices2Cards keeps the order.
            int limit = tPolling;
            var uploadLimiter = new System.Threading.Semaphore(limit, limit);
            for (int i = 0; i < cards.Count(); i++)
            {
                var card = cards[i];
                var device = devices[i];
                fetchingTasks.Add(UpdateSPICE3Async(imageFilename, card, device, uploadLimiter));
            }
            Task.WhenAll(fetchingTasks).Wait();
            return;
        }

        private async Task UpdateSPICE3Async(string filePath, CardInfoExtended card, Device device, System.Threading.Semaphore uploadLimiter)
        {
            // Per-device flow: open the image, log in, upload while holding a limiter slot, then
            // hand the same tracker to MonitorUpdateAsync. Each early exit raises one failed
            // Completed event and returns.
            var progress = new FirmwareUpdateProgress(this, device);
            var failedArgs = new CompletedEventArgs()
            {
                Device = device,
                Success = false,
                ErrorMessage = ""
            };

            // The image is opened separately for each device, so an unreadable file fails every
            // device, each with its own event.
            if (!HtmlUploadFile.TryOpenFile(filePath, out var uploader))
            {
                failedArgs.ErrorMessage = "Cannot open file.";
                Completed?.Invoke(this, failedArgs);
                return;
            }
            Logger.Debug("Logging in...");
            using (WebSession session = new WebSession(card))
            {
                try
                {
                    await session.LoginAsync(card.Username, card.Password, clientCTS.Token);
                }
                catch (OperationCanceledException) when (clientCTS.IsCancellationRequested)
                {
                    failedArgs.ErrorMessage = StandardMessages.Error_UserCancel;
                    Completed?.Invoke(this, failedArgs);
                    return;
                }
                if (!session.Fields.IsHtmlParsed)
                {
                    failedArgs.ErrorMessage = StandardMessages.Error_LoginFailed;
                    Completed?.Invoke(this, failedArgs);
                    return;//Login failed
                }
                Logger.Debug("Firmware Uploading...");
                // WaitOne blocks the worker thread until a slot is free. Every path after it
                // releases the slot exactly once: on cancel, on any other exception (which is
                // rethrown), and after a successful upload.
                uploadLimiter.WaitOne();
                progress.SetUploading();
                try
                {
                    await session.UploadFirmwareAsync(uploader, clientCTS.Token);
                }
                catch (OperationCanceledException) when (clientCTS.IsCancellationRequested)
                {
                    failedArgs.ErrorMessage = StandardMessages.Error_UserCancelDuringUpdate;
                    Completed?.Invoke(this, failedArgs);
                    uploadLimiter.Release();
                    return;
                }
                catch
                {
                    uploadLimiter.Release();
                    throw;
                }
                // SetUpdating reports 5% and marks the tracker as updating, so the monitoring loop
                // keeps polling until the card reports an end state.
                progress.SetUpdating();
                uploadLimiter.Release();
                Logger.Debug("Firmware Upload Done.");
            }
            // The upload session is already disposed here, and monitoring opens its own session
            // from the same card.
            await MonitorUpdateAsync(device, progress);
            return;
        }

        /// <summary>
        /// Tracks one device's update. It turns each polled percentage and status into a smoothed
        /// display value and Progress events, and decides through IsUpdating when polling stops.
        /// The same ProgressEventArgs instance is changed and sent each time, with this tracker,
        /// not the updater, as sender.
        /// </summary>
        private class FirmwareUpdateProgress
        {
            private SPICE3DeviceUpdater Parent;
            private Device Device;
            private ProgressEventArgs progressArgs;
            /// <summary>
            /// Written by the Status setter and by CountManual, and read by MonitorUpdateAsync as
            /// its loop condition. It starts false for a fresh tracker.
            /// </summary>
            public bool IsUpdating;

            //Progress and its granulariy is changing with the status and delayed signaling, thus has to be synchronized.
            private double? DisplayProgress = 0; //Progress Display
            /// <summary>
            /// Manual step per stalled poll: 180 steps cover 0 to 100. Counting from 5 to 100
            /// therefore takes about 171 polls, roughly 28 minutes at the 10-second polling
            /// interval.
            /// </summary>
            private double Granularity = 100.0 / 180.0; //0.5555555556
            /// <summary>
            /// Compared with the next reading to detect a stalled value; two null readings count as
            /// equal.
            /// </summary>
            private double? LastReceivedProgress; //Last received progress (percent)

            private UpdateStatus _Status;

            public FirmwareUpdateProgress(SPICE3DeviceUpdater parent, Device device)
            {
                Parent = parent;
                Device = device;
                progressArgs = new ProgressEventArgs()
                {
                    Device = Device,
                    Progress = 0
                };
            }

            /// <summary>
            /// Setting the value already held is ignored, so IsUpdating then keeps whatever
            /// CountManual last wrote.
            /// </summary>
            public UpdateStatus Status
            {
                get { return _Status; }
                private set
                {
                    // Idle and LastUpdateFailed end the polling loop. Setting Error never changes
                    // IsUpdating, so a read error in the middle of an update does not end it.
                    if (_Status != value)
                    {
                        _Status = value;
                        if (value == UpdateStatus.Idle || value == UpdateStatus.LastUpdateFailed)
                        {
                            IsUpdating = false;
                        }
                        else if (value != UpdateStatus.Error)
                        {
                            IsUpdating = true;
                        }
                    }
                }
            }

            public void SetUploading()
            {
                // Called right before the upload starts. It reports 0% and, through the setter,
                // marks the tracker as updating.
                Status = UpdateStatus.Uploading;
                DisplayProgress = 0;
                progressArgs.Progress = (int)DisplayProgress;
                Parent.Progress?.Invoke(this, progressArgs);
            }

            public void SetUpdating()
            {
                // Starts the display at 5%. A card reading of exactly 5 is later treated as
                // stalled, so the display does not stick at this starting value.
                Status = UpdateStatus.Updating;
                DisplayProgress = 5;
                progressArgs.Progress = (int)DisplayProgress;
                Parent.Progress?.Invoke(this, progressArgs);
            }

            public async Task GetUpdateTxtAsync(WebSession session)
            {
                // The reading may be null, and WebSession.ParseStatus maps it to a status. The
                // branches below correct statuses left over from a previous update before the
                // display is touched.
                var received = await session.GetUpdatePercentAsync().ConfigureAwait(false);
                UpdateStatus status = WebSession.ParseStatus(received);

                // When not updating, Error is kept and passed to Status, whose setter then leaves
                // IsUpdating unchanged.
                if (status == UpdateStatus.Error)
                {
                    if (IsUpdating) //The card first sends "null" from last update then does the new update
                    { //The card guarantees progress into the right direction.
                        status = UpdateStatus.Updating;
                    }
                }
                else if (status == UpdateStatus.Finishing)
                {
                    // DisplayProgress is null only after CountManual counted past 100, so a
                    // Finishing report then ends the update as Idle. Below 1, the display has not
                    // moved past the upload start, so Finishing is taken as stale and read as
                    // Uploading.
                    if (!DisplayProgress.HasValue) //Empty card can then represent "idle", thus error
                    {
                        status = UpdateStatus.Idle;
                    }
                    else if (DisplayProgress < 1) //Card sometimes says Finishing from last update
                    {
                        status = UpdateStatus.Uploading;
                    }
                }
                else if (status == UpdateStatus.LastUpdateFailed) //Card sometimes says LastUpdateFailed sbove 10%
                {
                    // Same guard as for Finishing: a failure reported while the display is still
                    // below 1 is read as Uploading. A null display fails the comparison, so
                    // LastUpdateFailed then stands.
                    if (DisplayProgress < 1)
                    {
                        status = UpdateStatus.Uploading;
                    }
                }
                //Here, display update and read from SPICE3-Card.
                if (status == UpdateStatus.Uploading || status == UpdateStatus.Updating || status == UpdateStatus.Finishing)
                {
                    // Example: after SetUpdating the display is 5. A reading of 5 counts as
                    // stalled and moves it to about 5.56 (sent as 6). A reading of 12 is applied
                    // as is. A second 12 equals the last reading and moves the display to about
                    // 12.56 (sent as 13).
                    if (received == null || received == LastReceivedProgress || received == 5)
                    { //Count up by ourselves if value is stall.
                        CountManual(ref status);
                    }
                    else //Apply real value
                    {
                        DisplayProgress = received.Value;
                        progressArgs.Progress = (int)DisplayProgress;
                        Parent.Progress?.Invoke(this, progressArgs);
                    }
                }
                // Stored after the comparison so the next poll compares against this reading.
                // Status is assigned last so the setter sees the corrected status.
                LastReceivedProgress = received;
                Status = status;
            }

            private void CountManual(ref UpdateStatus status)
            {
                // Counts up only once the display is at 1 or above, and a display that is null or
                // below 1 falls to the last branch. Reaching 100 ends the update as Idle through
                // both the ref status and IsUpdating, since GetUpdateTxtAsync assigns that status
                // afterwards.
                if (DisplayProgress >= 1 && DisplayProgress < 100)
                {
                    //Count Forwards
                    DisplayProgress += Granularity;
                    progressArgs.Progress = (int)Math.Round((double)DisplayProgress);
                    Parent.Progress?.Invoke(this, progressArgs);
                }
                else if (DisplayProgress >= 100)
                { //Count finished go idle
                    DisplayProgress = null;
                    status = UpdateStatus.Idle;
                    IsUpdating = false;
                }
                else
                { //Fallback 
                    // Before real progress exists, a fixed 7% is sent without changing the display
                    // value, so later stalled polls keep taking this branch until a real reading
                    // arrives.
                    progressArgs.Progress = 7;
                    Parent.Progress?.Invoke(this, progressArgs);
                }
            }
        }

    }
}
