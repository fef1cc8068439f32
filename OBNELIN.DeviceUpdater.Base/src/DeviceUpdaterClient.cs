/*
 * Talks HTTPS to one device at its copied host address and port. It polls Content/update.txt for a
 * percentage and maps it to UpdateStatus through ParseStatus, which FirmwareUpdateProgress shares.
 * It uploads firmware to secure/update, either through HtmlUploadFile or as a raw stream with a
 * polled progress callback. It parses status HTML by matching trimmed td text against a
 * caller-supplied dictionary of handlers. The client owns its HttpClient and handler, and both are
 * released by Dispose.
 */
using HtmlAgilityPack;
using NLog;
using OBNELIN.ProductInstaller;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace OBNELIN.DeviceUpdater.Base
{
    public class DeviceUpdaterClient : IDisposable
    {
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private IPAddress _hostIPAddress;
        protected IUpdateDevice _updateDevice;
        public IPAddress HostIPAddress
        {
            get
            {
                return _hostIPAddress;
            }
            set
            {
                // Stores a separate instance built from the value's bytes; a null value throws
                // here.
                _hostIPAddress = new IPAddress(value.GetAddressBytes());
            }
        }
        /// <summary>
        /// Becomes true after the first ParseStatusHtml call, even when the HTML was empty.
        /// </summary>
        public bool IsHtmlParsed => HtmlParsedTimeStamp != null;
        public string Firmware { get; set; }
        public string FirmwareName { get; set; }
        public string FirmwareVersion { get; set; }
        public string FirmwareTimeStamp { get; set; }
        public bool IsReleaseVersion { get; set; }


        private HttpClientHandler WebRequestHandler { get; }
        private HttpClient Http { get; }
        private static TimeSpan TimeoutProgressValue => TimeSpan.FromSeconds(2);
        private static TimeSpan TimeoutLogin => TimeSpan.FromSeconds(30);
        private static TimeSpan TimeoutUpload => TimeSpan.FromMinutes(10);
        public DateTimeOffset? HtmlParsedTimeStamp { get; set; }

        /// <summary>
        /// The constructor replaces this with the caller's dictionary, and ParseStatusHtml removes
        /// entries from it, so the caller's dictionary shrinks as values are parsed.
        /// </summary>
        private readonly Dictionary<string, Func<HtmlNode, DeviceUpdaterClient, bool>> _htmlParseDictionary = new();

        public DeviceUpdaterClient(IUpdateDevice device, Dictionary<string, Func<HtmlNode, DeviceUpdaterClient, bool>> parse)
        {
            _updateDevice = device;
            // device.IP must be non-null when the client is constructed.
            _hostIPAddress = new IPAddress(device.IP.GetAddressBytes());
            _htmlParseDictionary = parse;

            WebRequestHandler = new HttpClientHandler()
            {
                AllowAutoRedirect = true,
                ServerCertificateCustomValidationCallback = (message, cert, chain, errors) =>
                {
                    return true;
                },
            };
            // The 10-minute client timeout bounds every request; shorter limits come from the
            // per-call tokens.
            Http = new HttpClient(WebRequestHandler)
            {
                Timeout = TimeoutUpload,
            };

        }

        /// <summary>
        /// Copies from the device object, so a HostIPAddress changed afterwards is not copied.
        /// </summary>
        public void CopyToDevice(ref IUpdateDevice other)
        {
            other.FirmwareVersion = _updateDevice.FirmwareVersion;
            other.FirmwareTimeStamp = _updateDevice.FirmwareTimeStamp;
            other.IP = _updateDevice.IP;
            other.Password = _updateDevice.Password;
            other.Port = _updateDevice.Port;
            other.Username = _updateDevice.Username;
            other.LoginUrl = _updateDevice.LoginUrl;
        }
        public virtual string MakeUrl(params string[] fragments)
        {
            StringBuilder urlBuilder = new StringBuilder("https://");
            urlBuilder.Append(string.Format("{0}", _hostIPAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                          ? $"{_hostIPAddress}"
                          : _hostIPAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                          ? $"[{_hostIPAddress}]"
                          : throw new InvalidOperationException($"{_hostIPAddress} is not supported.")));
            urlBuilder.Append(string.Format($":{_updateDevice.Port}"));

            foreach (var fragment in fragments)
            {
                // Fragments are appended as given, without escaping.
                urlBuilder.Append('/').Append(fragment);
            }
            return urlBuilder.ToString();
        }
        /// <summary>
        /// Returns null on the 2-second timeout or on an exception before a response arrives,
        /// including cancellation by the caller's token, which the general catch also swallows.
        /// Otherwise it returns the parsed body, 5.0 when the body is unparsable or unreadable, 6.0
        /// for Bad Gateway and 7.0 for other failure statuses.
        /// </summary>
        public async Task<double?> GetUpdatePercentAsync(CancellationToken cancellationToken = default)
        {
            string updateResponse = string.Empty;
            double? received = null;
            HttpStatusCode? lastStatusCode = null;
            string Url = MakeUrl("Content", "update.txt");  // "https://192.168.1.130:98/Content/update.txt";
            using CancellationTokenSource timeoutCTS = new(TimeoutProgressValue);
            using CancellationTokenSource linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCTS.Token);

            try
            {
                HttpResponseMessage response = await Http.GetAsync(Url, linkedCTS.Token);
                lastStatusCode = response.StatusCode;
                received = 5.0;
                if (response?.IsSuccessStatusCode ?? false)
                {
                    updateResponse = await response.Content.ReadAsStringAsync();
                    // For example, "42.5\r\n" parses to 42.5 using invariant culture.
                    updateResponse = updateResponse.TrimEnd('\r', '\n');
                    if (double.TryParse(updateResponse,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out double d))
                    {
                        received = d;
                    }
                }
                else
                {
                    if (response.StatusCode == HttpStatusCode.BadGateway)
                    {
                        received = 6.0;
                    }
                    else
                    {
                        received = 7.0;
                    }
                }
            }
            catch (OperationCanceledException) when (timeoutCTS.Token.IsCancellationRequested)
            {
                received = null;
            }
            catch (Exception)
            {
            }

            UpdateStatus deviceStatus = ParseStatus(received);
            if (_logger.IsDebugEnabled) _logger.Debug($"{nameof(GetUpdatePercentAsync)} {_updateDevice?.ID} - {_hostIPAddress} - {Url} - response: {lastStatusCode} - [{updateResponse}]  -> {deviceStatus} ");
            // Every call updates the device's status, whatever the caller does with the returned
            // value.
            _updateDevice.ParseStatus(deviceStatus);
            return received;
        }

        public async Task UpdateCardStatusAsync(CancellationToken cancellationToken = default)
        {
            using CancellationTokenSource timeoutCTS = new(TimeoutProgressValue);
            using CancellationTokenSource linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(timeoutCTS.Token, cancellationToken);
            try
            {
                // The returned percentage is discarded; this is called only for the status update
                // on the device.
                await GetUpdatePercentAsync(linkedCTS.Token);

            }
            catch (OperationCanceledException) when (timeoutCTS.Token.IsCancellationRequested)
            {
            }

        }
        public async Task UploadFirmwareAsync(HtmlUploadFile firmware, CancellationToken cancellationToken = default)
        {
            using CancellationTokenSource timeoutCTS = new(TimeoutUpload);
            using CancellationTokenSource linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCTS.Token);

            try
            {
                string Url = MakeUrl("secure", "update"); // "https://192.168.1.130:98/secure/update";
                // The response is not checked, so HTTP error statuses do not raise here.
                HttpResponseMessage result = await firmware.PostAsync(Http, Url, "upload", cancellationToken);
            }
            catch (OperationCanceledException) when (timeoutCTS.Token.IsCancellationRequested)
            {
            }

        }
        /// <summary>
        /// Posts the raw file while a background task polls the stream position every 500 ms.
        /// Failures are logged and rethrown, and the finally block stops the tracker.
        /// </summary>
        public async Task UploadFirmwareProgressAsync(string fileName, Func<long, long, bool> callBack)
        {
            string Url = MakeUrl("secure", "update"); // "https://192.168.1.130:98/secure/update";
            FileStream fileToUpload = File.OpenRead(fileName);

            HttpContent content = new StreamContent(fileToUpload);
            HttpRequestMessage msg = new HttpRequestMessage
            {
                Method = HttpMethod.Post,
                Content = content,
                RequestUri = new Uri(Url),
            };

            bool keepTracking = true;


            // The task is created unstarted and started inside try; keepTracking is captured and
            // passed by ref, so setting it false in finally ends the loop.
            Task track = new(() => trackUploadStream(fileToUpload, ref keepTracking, callBack));

            try
            {
                track.Start();
                HttpResponseMessage result = await Http.SendAsync(msg);
                result.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"{nameof(UploadFirmwareProgressAsync)} {_hostIPAddress} - {Url}");
                throw;
            }
            finally
            {
                keepTracking = false;
            }
        }
        private void trackUploadStream(FileStream streamToTrack, ref bool keepTracking, Func<long, long, bool> callBack)
        {
            int lastPositionReport = -1;

            while (keepTracking)
            {
                // For example, position 5,000,000 of 20,000,000 reports 25.
                int currentPositionReport =
                    (int)Math.Round(100 * ((double)streamToTrack.Position / (double)streamToTrack.Length));

                // Starting from -1 guarantees a first report; the callback's return value is
                // ignored.
                if (currentPositionReport != lastPositionReport)
                {
                    callBack.Invoke(currentPositionReport, streamToTrack.Length);
                }

                lastPositionReport = currentPositionReport;
                System.Threading.Thread.Sleep(500);
            }
        }
        public void ParseStatusHtml(string htmlText, string url)
        {
            if (_logger.IsDebugEnabled) _logger.Debug($"{nameof(ParseStatusHtml)} {url} - start");
            if (htmlText?.Length > 0)
            {
                if (_logger.IsDebugEnabled) _logger.Debug($"{nameof(ParseStatusHtml)}{url} - html length {htmlText.Length} bytes");
                HtmlDocument doc = new HtmlDocument();
                doc.LoadHtml(htmlText);

                Dictionary<string, Func<HtmlNode, DeviceUpdaterClient, bool>> htmlParseDictionary = _htmlParseDictionary;
                // SelectNodes returns null when nothing matches, so an empty sequence is used
                // instead.
                foreach (HtmlNode node in doc.DocumentNode.SelectNodes($"//td") ?? Enumerable.Empty<HtmlNode>())
                {
                    string key = node.InnerText.Trim();
                    if (htmlParseDictionary.TryGetValue(key, out Func<HtmlNode, DeviceUpdaterClient, bool> store))
                    {
                        // A true result consumes the key, so later cells with the same text are
                        // skipped; false leaves the key for a later cell.
                        if (store(node, this))
                        {
                            htmlParseDictionary.Remove(key);
                            if (htmlParseDictionary.Count == 0)  // if all are parsed than end parser
                            {
                                break;
                            }
                        }
                    }
                }
            }
            // Set even when htmlText is null or empty.
            HtmlParsedTimeStamp = DateTimeOffset.Now;
            if (_logger.IsDebugEnabled) _logger.Debug($"{nameof(ParseStatusHtml)} {url} - end");
        }
        /// <summary>
        /// null maps to NotUpdated, below 0 to Error, 0 up to just under 97 to Updating and 97 or
        /// more to Updated. The 5.0, 6.0 and 7.0 markers from GetUpdatePercentAsync therefore count
        /// as Updating.
        /// </summary>
        public static UpdateStatus ParseStatus(double? receivedPercent)
        {
            if (receivedPercent == null) return UpdateStatus.NotUpdated;
            else if (receivedPercent < 0.0) return UpdateStatus.Error;
            else if (receivedPercent < 97.0) return UpdateStatus.Updating;
            else return UpdateStatus.Updated;
        }
        public void Dispose()
        {
            // Disposes the handler and then the client.
            WebRequestHandler.Dispose();
            Http.Dispose();
        }
    }
}
