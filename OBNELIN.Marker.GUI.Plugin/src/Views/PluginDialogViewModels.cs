/*
 * Dialog view models built on BaseDialogAwareViewModel: one saves a job element as a template
 * through the marker API's template manager, one exposes the API to the stand-alone view, and one
 * holds line profiler bounds pushed in by an event and runs the action sent with them. The
 * template dialog reads its holder from the dialog parameters when it opens, fills the name from
 * the element's plug-in label, and its action returns false when it cannot save.
 */
using System;
using System.Threading.Tasks;
using GlmSharp;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.JobElement;
using Prism.Events;
using Prism.Services.Dialogs;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    /// <summary>Saves the job element passed in as "JobElementHolder" as a template under the entered name.</summary>
    public class SaveTemplateViewModel : BaseDialogAwareViewModel
    {
        private readonly MarkerAPI _markerAPI;
        private string _templateName;

        public JobElementHolder JobElementHolder { get; private set; }
        public string TemplateName { get => _templateName; set => SetProperty(ref _templateName, value); }
        public bool IsDefault { get; set; }
        public bool IncludeFilling { get; set; } = true;
        public bool IncludeTransformation { get; set; }

        public SaveTemplateViewModel(MarkerAPI markerAPI)
        {
            _markerAPI = markerAPI;
        }

        public override void DoOnDialogOpened(IDialogParameters parameters)
        {
            if (parameters.TryGetValue("JobElementHolder", out JobElementHolder jobElementHolder))
                JobElementHolder = jobElementHolder;
            // This runs even when no holder was passed, so the name becomes null in that case. A
            // holder from an earlier opening is kept, because the property is not reset.
            TemplateName = JobElementHolder?.JobElement?.PluginMetadata?.ShortLabel;
        }

        protected override Task<bool> DoAction()
        {
            // A blank or whitespace name, or a missing holder, returns false without calling the
            // template manager.
            if (string.IsNullOrWhiteSpace(TemplateName) || JobElementHolder == null) return Task.FromResult(false);
            _markerAPI.TemplateManager.SaveJobElementTemplate(TemplateName, JobElementHolder, IsDefault, IncludeFilling, IncludeTransformation);
            return Task.FromResult(true);
        }
    }

    /// <summary>The stand-alone configurations of the scan controllers.</summary>
    public class StandAloneManagerViewModel : BaseDialogAwareViewModel
    {
        public MarkerAPI MarkerAPI { get; }

        public StandAloneManagerViewModel(MarkerAPI markerAPI)
        {
            MarkerAPI = markerAPI;
        }
    }

    /// <summary>The line profiler's bounds; applying runs the caller's apply action.</summary>
    public class RDMLineProfilerViewModel : BaseDialogAwareViewModel
    {
        private dvec2 _minBound;
        private dvec2 _maxBound;
        private Action _apply;

        public dvec2 MinBound { get => _minBound; set => SetProperty(ref _minBound, value); }
        public dvec2 MaxBound { get => _maxBound; set => SetProperty(ref _maxBound, value); }

        public RDMLineProfilerViewModel(IEventAggregator eventAggregator)
        {
            // Each publish replaces both bounds and the apply action, so DoAction runs the action
            // from the latest event. Until an event arrives, _apply is null and DoAction only
            // returns true.
            eventAggregator.GetEvent<UpdateRDMLineProfilerPositionsEvent>().Subscribe(x =>
            {
                MinBound = x.MinBound;
                MaxBound = x.MaxBound;
                _apply = x.Apply;
            });
        }

        protected override Task<bool> DoAction()
        {
            _apply?.Invoke();
            return Task.FromResult(true);
        }
    }

    /// <summary>The laser diagnostics dialog.</summary>
    public class LaserDiagnosticsViewModel : BaseDialogAwareViewModel
    {
    }
}
