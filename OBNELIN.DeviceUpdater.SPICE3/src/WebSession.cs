using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using OBNELIN.DeviceUpdater.SPICE3.Lib;
using OBNELIN.ProductInstaller;
using Timeout = System.Threading.Timeout;

namespace OBNELIN.DeviceUpdater.SPICE3
{
	sealed class WebSession : IDisposable
	{
		private readonly CardInfoExtended Card;

		public IPAddress Host { get; }
		private HttpClientHandler WebRequestHandler { get; }
		public HttpClient Http { get; }
		public TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromSeconds(15.0);
		public WebFields Fields { get; private set; } = new WebFields();

		// The request to update progress is unreliable.
		// When the card is busy updating firmware, it often ignores this request.
		// It also tends to crash the web server, which then needs a restart.
		// However, there's no other way to get the progress right now, so we have to rely on it.
		private readonly TimeSpan GetProgressTimeout = TimeSpan.FromSeconds(2.0);

		private readonly TimeSpan LoginTimeout = TimeSpan.FromSeconds(10.0);

		// The upload takes a long time, 3.56MB at 10KiB/s is about 6 minutes.
		// Though, it seems some update packs are bigger, and slower.
		private readonly TimeSpan UploadTimeout = TimeSpan.FromMinutes(5);

		public WebSession(CardInfoExtended card)
		{
			Card = card;
			Host = Card.IP;
			WebRequestHandler = new HttpClientHandler
			{
				ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => true,
			};
			Http = new HttpClient(WebRequestHandler)
			{
				Timeout = Timeout.InfiniteTimeSpan,
			};
		}

		public string MakeUrl(params string[] fragments)
		{
			var sb = new StringBuilder("https://");

			var hostString = Host.AddressFamily switch
			{
				AddressFamily.InterNetwork => $"{Host}:{Card.Port}",
				AddressFamily.InterNetworkV6 => $"[{Host}]:{Card.Port}",
				_ => throw new InvalidOperationException($"{Host} is not supported."),
			};

			sb.Append(hostString);

			foreach (var s in fragments)
			{
				sb.Append("/");
				sb.Append(s);
			}
			return sb.ToString();
		}

		public async Task<double?> GetUpdatePercentAsync(CancellationToken cancellationToken = default)
		{
			using var timeoutCTS = new CancellationTokenSource(GetProgressTimeout);
			using var linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(
					cancellationToken,
					timeoutCTS.Token);

			double? received = null;

			try
			{
				using var response = await Http.GetAsync(MakeUrl("Content", "update.txt"), linkedCTS.Token);
				if (response?.IsSuccessStatusCode == true)
				{
					var responseContent = await response.Content.ReadAsStringAsync();
					if (double.TryParse(responseContent, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out var x))
					{
						received = x;
					}
					else
					{
						received = null;
					}
				}
			}
			// Update percent is the only request that prevents the busy card from locking us out.
			// Most of the times it fails without an error response.
			catch (OperationCanceledException) when (timeoutCTS.Token.IsCancellationRequested)
			{
				received = null;
			}
			catch (Exception ex)
			{
				_ = ex.Message;
			}

			Card.ParseStatus(ParseStatus(received));
			return received;
		}

		public async Task LoginAsync(string username = null, string password = null, CancellationToken cancellationToken = default)
		{
			var content = new FormUrlEncodedContent(new Dictionary<string, string>
			{
				{ "Username" , username ?? "spice3" },
				{ "Password" , password ?? "<default-password>" },
			});

			using var timeoutCTS = new CancellationTokenSource(LoginTimeout);
			using var linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(
					cancellationToken,
					timeoutCTS.Token);
			try
			{
				using var response = await Http.PostAsync(this.MakeUrl("login/"), content, linkedCTS.Token);
				if (response == null)
				{
					Fields = new WebFields();
				}
				else if (response.IsSuccessStatusCode
						&& response.RequestMessage.RequestUri.AbsolutePath.StartsWith("/secure"))
				{
					var s = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
					Fields.ParseStatusHtml(s);
				}
			}
			catch (OperationCanceledException) when (timeoutCTS.Token.IsCancellationRequested)
			{
				// Timed out.
				Fields = new WebFields();
			}
			catch (HttpRequestException)
			{
				// The card is busy with a firmware update.
				// If we are already logged in the card auto logs us out.
				// If we want to update it we'd not even reach this code.
				Fields = new WebFields();
			}

			if (Fields.IsHtmlParsed)
			{
				await UpdateCardStatusAsync(cancellationToken);
			}
			else
			{
				Card.ParseStatus(UpdateStatus.Unknown);
			}
		}

		public async Task UpdateCardStatusAsync(CancellationToken cancellationToken = default)
		{
			using var timeoutCTS = new CancellationTokenSource(GetProgressTimeout);
			using var linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(
					timeoutCTS.Token,
					cancellationToken);

			try
			{
				await GetUpdatePercentAsync(linkedCTS.Token);
			}
			catch (OperationCanceledException) when (timeoutCTS.Token.IsCancellationRequested)
			{
				return;
			}
		}

		public async Task UploadFirmwareAsync(HtmlUploadFile firmware, CancellationToken cancellationToken = default)
		{
			using var timeoutCTS = new CancellationTokenSource(UploadTimeout);
			using var linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(
					cancellationToken,
					timeoutCTS.Token);

			try
			{
				await firmware.PostAsync(
					Http,
					MakeUrl("secure", "update"),
					"upload",
					cancellationToken);
				return;
			}
			catch (OperationCanceledException) when (timeoutCTS.Token.IsCancellationRequested)
			{
				// Timed out.
				return;
			}
		}

		public void Dispose()
		{
			this.Http.Dispose();
			this.WebRequestHandler.Dispose();
		}

		public static UpdateStatus ParseStatus(double? receivedPercent)
		{
			if (receivedPercent is double x)
			{
				// An update in progress is a value from 0 to 100.
				if (x >= 0 && x < 97)
				{
					return UpdateStatus.Updating;
				}
				// Last update failed is indicated with a -1.
				if (x < 0)
				{
					return UpdateStatus.LastUpdateFailed;
				}

				return UpdateStatus.Finishing;
			}

			return UpdateStatus.Unknown;
		}
	}
}
