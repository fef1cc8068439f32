// Left out of the build (see the csproj): the pen-icon step of the settings dialog's dispose delegate
// in JobDefinitionViewModel.JobElementUI.cs, moved here unchanged. It uses a pen-icon API (PenSettingsValues,
// LastSelectedSettingsValues, GetPenIcons, PenSettings, PenIconSetting, GetPenColorHash) that no part holds.
using System.Linq;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin.GUI;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel
    {
        private void UpdatePenIcons(BaseJobElement jobElement, PluginSettingsView ui, MarkerPenViewModel markerPenViewModel, MarkerPenViewModel clonedMarkerPenViewModel)
        {
                if (clonedMarkerPenViewModel is not null)
                    clonedMarkerPenViewModel.LastSelectedSettingsValues = ui.SharedSettingsView.PenSettingsValues;
                if (markerPenViewModel is not null && ui.SharedSettingsView.PenSettingsValues is not null)
                {
                    // For a markable element with a pen number, only that pen's icons get the new
                    // fill hash; otherwise every pen setting does.
                    var penIcons = jobElement is BaseMarkableJobElement { PenNumber: { } pen }
                        ? clonedMarkerPenViewModel?.GetPenIcons(pen).Select(viewModel => new PenIconSetting(viewModel))
                        : markerPenViewModel.PenSettings.Select(s => new PenIconSetting(s));

                    penIcons?.ForEach(s => s.FillHash = ui.SharedSettingsView.PenSettingsValues.GetPenColorHash());
                }
        }
    }
}
