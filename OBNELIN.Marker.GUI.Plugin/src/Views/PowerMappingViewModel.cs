/*
 * Builds a PowerMapping from four dialog parameters when the dialog opens, forwards chart and
 * button commands to it, and returns the same object as the dialog result under the key
 * "PowerMapping". It also loads and exports set points as .rpm text files with one "pixel;power"
 * line per point. Power is written as an invariant-culture fraction, so an exported file can be
 * read back by LoadMapping.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Prism.Commands;
using Prism.Services.Dialogs;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Properties;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    public class PowerMappingViewModel : BaseDialogAwareViewModel
    {
        #region Fields

        private readonly ObrotorDialogService _dialogService;

        private readonly IConfigurationManager _configurationManager;

        private PowerMapping _powerMapping;

        #endregion

        #region ParameterNames

        /// <summary>
        /// Each key equals its identifier, so InitialSetPoints is the key "InitialSetPoints".
        /// </summary>
        public const string InitialSetPoints = nameof(InitialSetPoints);
        public const string InitialMapping = nameof(InitialMapping);
        public const string MaxPower = nameof(MaxPower);
        public const string MinPower = nameof(MinPower);

        #endregion

        #region Constructor

        public PowerMappingViewModel(ObrotorDialogService dialogService, MarkerAPI markerApi)
        {
            _dialogService = dialogService;
            _configurationManager = markerApi.ConfigurationManager;
            ResetMappingCommand = new DelegateCommand(ResetMapping);
            LoadMappingCommand = new DelegateCommand(LoadMapping);
            ExportMappingCommand = new DelegateCommand(ExportMapping);
            AddDataPointCommand = new DelegateCommand<(int, double)?>(AddDataPoint);
            RemoveDataPointCommand = new DelegateCommand<PowerMappingPoint>(RemoveDataPoint);
        }

        #endregion

        #region Properties

        public PowerMapping PowerMapping
        {
            get => _powerMapping;
            private set => SetProperty(ref _powerMapping, value);
        }

        public ICommand LoadMappingCommand { get; }
        public ICommand ExportMappingCommand { get; }
        public ICommand ResetMappingCommand { get; }
        public DelegateCommand<(int, double)?> AddDataPointCommand { get; }
        public DelegateCommand<PowerMappingPoint> RemoveDataPointCommand { get; }

        #endregion

        #region BaseDialogAwareViewModel

        public override void DoOnDialogOpened(IDialogParameters parameters)
        {
            // All four parameters must be present with exactly these types; if any is missing,
            // PowerMapping is not replaced.
            if (parameters.TryGetValue(InitialSetPoints, out (int pixelValue, double power)[] initialSetPoints) &&
                parameters.TryGetValue(InitialMapping, out double[] initialMapping) &&
                parameters.TryGetValue(MinPower, out double minPower) &&
                parameters.TryGetValue(MaxPower, out double maxPower))
            {
                PowerMapping = new PowerMapping(initialSetPoints, initialMapping, minPower, maxPower);
            }

            base.DoOnDialogOpened(parameters);
        }

        protected override void AppendResultParameters(IDialogParameters dialogParameters)
        {
            dialogParameters.Add(nameof(PowerMapping), PowerMapping);
        }

        #endregion

        #region Methods

        private void AddDataPoint((int pixelValue, double power)? point)
        {
            // The chart supplies power in percent, which is converted to the stored fraction:
            // (128, 50) becomes TryAdd(128, 0.5). A rejected add is ignored.
            if (point != null) PowerMapping.TryAdd(point.Value.pixelValue, point.Value.power / 100);
        }

        private void RemoveDataPoint(PowerMappingPoint powerMappingPoint)
        {
            PowerMapping.Remove(powerMappingPoint);
        }

        private void ResetMapping()
        {
            PowerMapping.Reset();
        }

        private void LoadMapping()
        {
            // Opens the file dialog in the last used job folder, read from the user-level GUI
            // configuration.
            var lastUsedPath = Extensions.GetLastUsedJobPathIfExisting(
                _configurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.User, null, true));
            var fileName = _dialogService.ShowOpenFileDialog(GUIResources.Loadmapping, null, ".rpm", lastUsedPath,
                "Power Mapping | *.rpm");
            // An empty selection means the dialog was cancelled, and the current mapping is kept.
            // Single below throws if several files are returned.
            if (!fileName.Any()) return;
            // Loading starts from the two endpoints; a line at 0 or 255 moves that endpoint, other
            // lines add interior points.
            PowerMapping.Reset();
            using var sr = new StreamReader(fileName.Single());
            string line;
            while ((line = sr.ReadLine()) is not null)
            {
                // Each line must be exactly an integer pixel value and a power fraction, such as
                // "128;0.4". The pixel value is parsed with the current culture and the power with
                // invariant culture. A bad line throws, and the points read before it stay
                // applied.
                var parts = line.Split(';');
                if (parts.Length != 2)
                {
#pragma warning disable S112
                    throw new InvalidOperationException("Invalid power correction file!");
#pragma warning restore S112
                }
                if (!int.TryParse(parts[0], out var xValue) ||
                    !double.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out var yValue))
                    throw new InvalidOperationException("Invalid power correction file!");
                // The 255 endpoint is first raised to a higher power of the file, so that it does not
                // clamp the points before it. Rejected points, such as out-of-range or duplicate ones,
                // are skipped without notice.
                var last = PowerMapping.SetPoints.Last();
                if (yValue > last.Power) PowerMapping.Move(last, last.PixelValue, yValue);
                // A line at 0 selects the first endpoint and a line at 255 the last, and Move
                // checks it against its neighbor and rounds it to three decimals. For example,
                // "0;0.05" moves the left endpoint to 0.05 if that does not exceed the next
                // point's power.
                var endpoint = xValue == 0 ? PowerMapping.SetPoints.First() : xValue == PowerMapping._maxIntensity ? last : null;
                if (endpoint is null) PowerMapping.TryAdd(xValue, yValue);
                else PowerMapping.Move(endpoint, xValue, yValue);
            }
        }

        private void ExportMapping()
        {
            var lastUsedPath = Extensions.GetLastUsedJobPathIfExisting(
                _configurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.User, null, true));
            var fileName = _dialogService.ShowSaveFileDialog(GUIResources.Savemapping, "power-mapping", ".rpm", lastUsedPath,
                "Power Mapping | *.rpm");
            // A cancelled save dialog gives a null or empty name, and nothing is written.
            if (string.IsNullOrEmpty(fileName)) return;
            using var sw = new StreamWriter(fileName);
            // Only set points are written, not the 256 interpolated values, so a mapping with no
            // set points, as when opened from a bare mapping, yields an empty file.
            foreach (var pmp in PowerMapping.SetPoints)
                sw.WriteLine($"{pmp.PixelValue};{pmp.Power.ToString(CultureInfo.InvariantCulture)}");
        }

        #endregion
    }
}
