/*
 * Defines a job element that fires a laser-on shot at each point in a list of 3D points. Import
 * fills the list from a numeric table, or, when the file's first line is exactly "M48", hands the
 * whole file to the vector graphic importer's point-cloud reader. BuildContent then adds one path
 * per point to a new layer, and each path uses the current Pulses, Time and Mode. DoShowUI and
 * DoShowUICallback carry settings to and from MarkableDrillSettingView, where a property mask
 * decides which values are written back. DoCompareWith uses the same mask to flag differences
 * between elements.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Media;
using GlmSharp;
using Newtonsoft.Json;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Importer;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Shared;

namespace OBNELIN.MarkerPlugin.JobElements
{
	[PluginMetadata("Drill", "Drill Matrix")]
	public class MarkableDrill : BaseMarkableVectorGraphic
    {
		#region Properties

		/// <summary>
		/// Pulse count passed to LaserOn for every point, 100 unless changed.
		/// </summary>
		public int Pulses
		{
			get { return _pulses; }
			set { UpdateField(ref _pulses, value); }
		}
		private int _pulses = 100;

		/// <summary>
		/// Duration passed to LaserOn for every point. Its unit is not set here.
		/// </summary>
		public double Time
		{
			get { return _time; }
			set { UpdateField(ref _time, value); }
		}
		private double _time = 1000;

		public LaserOnMode Mode
		{
			get { return _mode; }
			set { UpdateField(ref _mode, value); }
		}
		private LaserOnMode _mode;

		/// <summary>
		/// Get-only list of scaled coordinates. Two-column rows get z = 0, and an empty list makes
		/// BuildContent place one shot at the origin.
		/// </summary>
		public IList<dvec3> Points { get; }

		#endregion

		/// <summary>
		/// A drill is a set of single shots, so filling is switched off and the profile marks
		/// outlines only.
		/// </summary>
		public MarkableDrill()
		{
			IsFillable = false;
			MarkerProfile.MarkingMode = MarkingMode.Outline;
			EnvelopingOutline = EnvelopingOutline.None;
			Points = new List<dvec3>();
		}

		public override void Initialize()
		{
			BuildContent();
		}

		/// <summary>
		/// Points are cleared before the file check, so a missing or malformed file leaves the list
		/// empty or partly filled. Each coordinate is multiplied by scale: with scale 1e3 the row
		/// "1.5,2" gives (1500, 2000, 0). The folder is saved to the user configuration only after
		/// a successful parse.
		/// </summary>
		public void Import(string filePath, double scale = 1)
		{
			Points.Clear();
			if (!File.Exists(filePath))
				throw new FileNotFoundException($"Points file not found:\n{filePath}");
			// On an "M48" header ImportTable returns at once without adding any points.
			ImportTable(filePath, scale, out var isExellon);
			if (isExellon)
			{
				var importer = new VectorGraphicImporter();
				var layers = importer.ImportPointCloud(new ImportSettings {FilePath = filePath, UnitScale = scale}, VectorGraphicEngine.PenSet);
				Points.AddRange(layers?.SelectMany(x => x.Paths).Select(x => x.Location));
				foreach (var layer in layers)
					layer.Dispose();
			}
			// The folder saved here is shown again as DrillPath by DoShowUI, so the file dialog
			// reopens there.
			var path = Path.GetDirectoryName(filePath);
			var configuration = ConfigurationManager.LoadConfiguration<PluginConfiguration>("Plugin", ConfigurationLevel.User) ?? new PluginConfiguration();
			configuration.LastUsedPaths.Drill = path;
			ConfigurationManager.SaveConfiguration(configuration, "Plugin", ConfigurationLevel.User);
		}

		/// <summary>
		/// Splits each line on ';', ',' or tab, where a separator may be followed by one whitespace
		/// character. "1.5, 2\t0.3" gives the three values 1.5, 2 and 0.3. A blank line yields a
		/// single empty field, which fails to parse and raises FileFormatException.
		/// </summary>
		private void ImportTable(string filePath, double scale, out bool isExellon)
		{
			bool fistRow = true;
			var errorMessage = "An error occurred parsing the points file.\n" +
							   "The expected format is two or three points per row, separated by colon, comma, tab or whitespace. The decimal separator must be point.";
			using (var streamReader = new StreamReader(filePath))
			{
				while (streamReader.ReadLine() is {} lineRead)
				{
					// Only the first line is tested for the header, and it must match "M48"
					// exactly, with no trimming.
					if (fistRow)
					{
						if (lineRead == "M48")
						{
							isExellon = true;
							return;
						}

						fistRow = false;
					}

					List<double> points;
					try
					{
						// Parsing with the invariant culture makes '.' the decimal separator on
						// every machine. Leading and trailing spaces around each field are
						// accepted.
						points = Regex.Split(lineRead, @"[;,\t]\s|[;,\t]")
							.Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToList();
					}
					catch (Exception e)
					{
						throw new FileFormatException(errorMessage, e);
					}

					// A row with any count other than 2 or 3 values aborts the whole import. The
					// rows already read stay in Points.
					switch (points.Count)
					{
						case 2:
							Points.Add(new dvec3(points[0] * scale, points[1] * scale, 0));
							break;
						case 3:
							Points.Add(new dvec3(points[0] * scale, points[1] * scale, points[2] * scale));
							break;
						default:
							throw new FileFormatException(errorMessage);
					}
				}
			}
			isExellon = false;
		}

		protected override void BuildContent()
		{
			lock (DirtyFlagLocker)
			{
				// With no points, one shot at the origin is produced. This is how the single-drill
				// choice in the view shows up.
				var points = Points.Count == 0 ? new[] { dvec3.Zero } : Points;
				Logger.Debug($"Rebuilding drill containing {points.Count} points with center at {MarkableConfiguration.Offset}");
				var layer = VectorGraphicEngine.AddLayer();
				foreach (var point in points)
					layer.AddPath(point).LaserOn(Pulses, Time, Mode);
			}
		}

		/// <summary>
		/// A null mask means a single element is being edited, so the callback writes back every
		/// value.
		/// </summary>
		protected override Control DoShowUI(JobElementHolder jobElementHolder, string id)
		{
			return DoShowUI(jobElementHolder, id, null);
		}

		protected override Control DoShowUI(JobElementHolder jobElementHolder, string id, PropertyMask dirtyStatusMask)
		{
			var configuration = ConfigurationManager.LoadConfiguration<PluginConfiguration>("Plugin", ConfigurationLevel.User) ?? new PluginConfiguration();
	        var settingsView = new MarkableDrillSettingView
	        {
		        Mask = dirtyStatusMask,
		        Pulses = Pulses,
				Time = Time,
				Mode = Mode,
				DrillPath = configuration.LastUsedPaths.Drill,
			};
			return settingsView;
		}

		/// <summary>
		/// Writes back Pulses, Time and Mode only when there is no mask or the mask flags the value
		/// as Different. Then it imports the chosen file, if any. Last, it empties Points when a
		/// single drill was chosen.
		/// </summary>
		protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
		{
			if (!(settingsView.CustomSettingsView is MarkableDrillSettingView settings))
				return;
			var mask = settings.Mask as MarkableJobElementMask;
			var mode = MultipleValuesFlag.None;
			var pulses = MultipleValuesFlag.None;
			var time = MultipleValuesFlag.None;
			if (mask != null)
			{
				var key = mask.GetPropertyFullName(typeof(MarkableDrillSettingView), nameof(MarkableDrillSettingView.Mode));
				mode = mask.PropertyMap[key];
				key = mask.GetPropertyFullName(typeof(MarkableDrillSettingView), nameof(MarkableDrillSettingView.Pulses));
				pulses = mask.PropertyMap[key];
				key = mask.GetPropertyFullName(typeof(MarkableDrillSettingView), nameof(MarkableDrillSettingView.Time));
				time = mask.PropertyMap[key];
			}
			if (mask == null || pulses.HasFlag(MultipleValuesFlag.Different))
				Pulses = settings.Pulses ?? _pulses;
			if (mask == null || time.HasFlag(MultipleValuesFlag.Different))
				Time = settings.Time ?? _time;
			if (mask == null || mode.HasFlag(MultipleValuesFlag.Different))
				Mode = settings.Mode ?? _mode;
			if (!string.IsNullOrWhiteSpace(settings.FilePath))
		        Import(settings.FilePath, settings.Unit);
			if (settings.SingleDrill)
				Points.Clear();
        }

		protected override PropertyMask DoGetUIMask()
		{
			return new MarkableJobElementMask();
		}

		/// <summary>
		/// Flags Mode, Pulses or Time as Dirty when this element differs from the other one. A flag
		/// that is already Dirty is left as it is.
		/// </summary>
		protected override void DoCompareWith(JobElementHolder jobElementHolder, JobElementHolder other, PropertyMask dirtyStatusMask)
		{
			if (!(dirtyStatusMask is MarkableJobElementMask mask
				  && other.JobElement is MarkableDrill jobElement))
			    return;

		    var key = mask.GetPropertyFullName(typeof(MarkableDrillSettingView), nameof(MarkableDrillSettingView.Mode));
		    var flag = mask.PropertyMap[key];
		    if (!flag.HasFlag(MultipleValuesFlag.Dirty) && !Equals(Mode, jobElement.Mode))
			    mask.AddFlag(key, MultipleValuesFlag.Dirty);
		    key = mask.GetPropertyFullName(typeof(MarkableDrillSettingView), nameof(MarkableDrillSettingView.Pulses));
		    flag = mask.PropertyMap[key];
		    if (!flag.HasFlag(MultipleValuesFlag.Dirty) && !Equals(Pulses, jobElement.Pulses))
			    mask.AddFlag(key, MultipleValuesFlag.Dirty);
		    key = mask.GetPropertyFullName(typeof(MarkableDrillSettingView), nameof(MarkableDrillSettingView.Time));
		    flag = mask.PropertyMap[key];
		    // Time is compared with a tolerance, so 1000 and 1000.0000004 count as equal.
		    if (!flag.HasFlag(MultipleValuesFlag.Dirty) && Math.Abs(Time - jobElement.Time) >= 0.0000005)
			    mask.AddFlag(key, MultipleValuesFlag.Dirty);
        }

		/// <summary>
		/// Empties Points before stored data is read, so restored points are not added to points
		/// already in the get-only list.
		/// </summary>
		[OnDeserializing]
		internal void OnDeserializingMethod(StreamingContext context)
		{
			Points.Clear();
		}
    }
}
