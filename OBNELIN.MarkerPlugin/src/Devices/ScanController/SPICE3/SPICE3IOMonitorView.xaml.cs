/*
 * Draws a live LED grid of a SPICE3 client's GPIO ports with SkiaSharp, one row per port and one
 * square per pin. Start reads each port's pin directions into a bitmask, reads the pin values
 * once, sets IsRunning and starts the timer. QueryIO refreshes the value bitmasks and asks the UI
 * thread to repaint. SetPorts builds a per-port subscription bitmask from port mappings and
 * enabled special functions. OnPaintSurface outlines every pin but fills only subscribed ones,
 * choosing the colour by direction and value bit. The value, direction and subscription maps are
 * all keyed by the entries of _ports.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using Timer = System.Timers.Timer;
using static System.Linq.Enumerable;
using System.Windows;
using System.Windows.Threading;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Shared.GUI;
using Application = System.Windows.Application;
using System.Windows.Controls;
using System.Windows.Media;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
	/// <summary>
	/// Interaction logic for SPICE3IOMonitorView.xaml
	/// </summary>
	public partial class SPICE3IOMonitorView : BaseBindableView, IDisposable
	{
		private ClientAPI _client;
		public ClientAPI Client
		{
			get => _client;
			set
			{
				// A null client stops polling, and both Start and QueryIO return early while it is
				// null.
				_client = value;
				if (_client == null)
					_timer.Stop();
			}
		}

		public bool IsRunning { get; private set; }

		private readonly Timer _timer;
		private readonly SKElement _skElement;
		/// <summary>
		/// Indexed as [direction bit, value bit], each 0 or 1.
		/// </summary>
		private readonly SKPaint[,] _colors;
		private readonly SKPaint _ledOutlinePaint;
		private readonly SKPaint _labelPaint;
		private readonly Dictionary<IOPort, int> _valueMap;
		private readonly Dictionary<IOPort, int> _directionMap;
		private readonly Dictionary<IOPort, int> _subscriptionMap;
		private readonly IOPort[] _ports;

		public void Start()
		{
			if (_client == null)
				return;

			SetDirections();
			QueryIO();
			IsRunning = true;
			_timer.Start();
		}

		public void Stop() => _timer.Stop();

		private void SetDirections()
		{
			foreach (var port in _ports)
				SetDirection(port, _client.Gpio.GetDirections(port));
		}

		/// <summary>
		/// Each direction entry covers one group of pins; an Output group sets all its bits. With 4
		/// pins per group and directions [Input, Output], bits 4 to 7 are set, giving 240.
		/// </summary>
		private void SetDirection(IOPort port, IODirection[] directions)
		{
			var pinCountPerGroup = PortConfig.GetPinsPerGroup(port);
			var value = 0;
			var offset = 0;
			foreach (var direction in directions)
			{
				if (direction == IODirection.Output)
				{
					for (var i = 0; i < pinCountPerGroup; ++i)
						value |= 1 << (i + offset);
				}

				offset += pinCountPerGroup;
			}

			_directionMap[port] = value;
		}

		public void SetPorts(IList<PortMapItem> ports, IReadOnlyList<BaseSpecialFunctionSettings> specialFunctions)
		{
			// Clears every mask first, so repeated calls replace the subscriptions instead of
			// adding to them.
			foreach (var port in _ports)
				_subscriptionMap[port] = 0;

			foreach (var port in ports)
				UpdateSubscriptionMap(port.PhysicalPort, port.LogicalPort.StartingBitOffset, port.LogicalPort.DataSize);

			foreach (var specialFunction in specialFunctions)
			{
				specialFunction.GetPortPin(out var physicalPort, out var bit, out var enabled);
				if (enabled)
					UpdateSubscriptionMap(physicalPort, bit, 1);
			}
		}

		private void OnPaintSurface(object sender, SKPaintSurfaceEventArgs e)
		{

			var width = (float)_skElement.ActualWidth;
			var height = (float)_skElement.ActualHeight;

			var ioSize = Math.Min(width, height);
			var halfX = (float)(_skElement.ActualWidth / 2);
			var halfY = (float)(_skElement.ActualHeight / 2);

			var canvas = e.Surface.Canvas;

			var scale = 1f;
			var source = PresentationSource.FromVisual(Application.Current.MainWindow);
			if (source != null)
				scale = (float)source.CompositionTarget.TransformToDevice.M11;

			canvas.Scale(scale);
			canvas.Clear(SKColor.Parse("fff"));

			// 16 columns of 18 px each, with a 14 px LED inside each column.
			var packSize = 16;
			var intervalSize = packSize + 2;
			var ledSize = intervalSize - 4;

			for (var i = 0; i < packSize; ++i)
				canvas.DrawText((packSize - i - 1).ToString(), new SKPoint(intervalSize * i + 4, 12), _labelPaint);

			// Starts at 1 because row 0 holds the column labels, so the first port is drawn at y =
			// 2 + 18 = 20.
			var curYPos = 1;
			foreach (var port in _ports)
			{
				var digitValue = _valueMap[port];
				var digitDirection = _directionMap[port];
				var digitSubscription = _subscriptionMap[port];
				var pinCount = PortConfig.GetPinCount(port);

				var ypos = (2 + curYPos * intervalSize);

				for (var i = 0; i < pinCount; ++i)
				{
					var xpos = (2 + (packSize - i - 1) * intervalSize);

					// Isolates bit i; for a mask of 5 and i = 2 it gives 1.
					var isSubscribed = ((digitSubscription & (1 << i)) >> i) == 1;
					canvas.DrawRect(xpos - 1, ypos - 1, ledSize + 1, ledSize + 1, _ledOutlinePaint);
					if (isSubscribed)
					{
						// Before Start the value is drawn as 0, so the colours show direction
						// only.
						var curValue = IsRunning ? (digitValue & (1 << i)) >> i : 0;
						var direction = (digitDirection & (1 << i)) >> i;
						canvas.DrawRect(xpos, ypos, ledSize, ledSize, _colors[direction, curValue]);
					}
				}

				canvas.DrawText(port.ToString(), new SKPoint(intervalSize * packSize + 5, 10 + curYPos * intervalSize + 4), _labelPaint);
				curYPos++;
			}
		}

		/// <summary>
		/// Its parameters match a System.Timers.Timer Elapsed handler, and Start calls it directly
		/// with the defaults.
		/// </summary>
		private void QueryIO(object sender = null, ElapsedEventArgs e = null)
		{
			if (_client == null)
				return;

			foreach (var port in _ports)
			{
				var supportedDirections = PortConfig.GetSupportedDirections(port);
				var input = 0U;

				if(supportedDirections.Contains(IODirection.Output))
					input = _client.Gpio.GetOutput(port);
				if(supportedDirections.Contains(IODirection.Input))
					input |= _client.Gpio.Read(port);
				_valueMap[port] = (int)input;
			}

			// InvalidateVisual has to run on the element's UI thread, so the repaint is queued on
			// the dispatcher instead of being called here.
			Application.Current.Dispatcher.BeginInvoke(new Action(() => { _skElement.InvalidateVisual(); }));
		}

		public void Dispose() => _timer.Dispose();
		
		private void UpdateSubscriptionMap(IOPort port, int offset, int size)
        {
			// Ports outside _ports are ignored, so mappings to other ports do not add entries to
			// the map.
			if (!_ports.Contains(port))
				return;

			var ioSubscription = _subscriptionMap[port];
			// Builds a mask of size ones shifted to offset; size 3 at offset 2 gives 7 << 2 = 28,
			// which is bits 2 to 4. It is ORed in so that overlapping mappings add up.
			ioSubscription |= ((int)Math.Pow(2, size) - 1) << offset;
			_subscriptionMap[port] = ioSubscription; 
        }
	}
}
