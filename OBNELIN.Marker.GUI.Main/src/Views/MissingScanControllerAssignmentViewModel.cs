using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Prism.Services.Dialogs;
using OBNELIN.Marker.GUI.Common.Interactivity;

namespace OBNELIN.Marker.GUI.Main.Views
{
    /// <summary>
    /// Asks which present device takes the place of each device a job names but the system lacks:
    /// each list maps a missing name to the names it may be given. The chosen pairs are returned as
    /// "Assignments".
    /// </summary>
    public class MissingScanControllerAssignmentViewModel : BaseDialogAwareViewModel
    {
        public Dictionary<string, List<string>> MissingLsCs { get; private set; } = new Dictionary<string, List<string>>();
        public Dictionary<string, List<string>> MissingScCs { get; private set; } = new Dictionary<string, List<string>>();
        public Dictionary<string, List<string>> MissingIoCs { get; private set; } = new Dictionary<string, List<string>>();
        public Dictionary<string, List<string>> MissingSrCs { get; private set; } = new Dictionary<string, List<string>>();
        public Dictionary<string, List<string>> MissingPortMappings { get; private set; } = new Dictionary<string, List<string>>();
        public Dictionary<string, List<string>> MissingCameras { get; private set; } = new Dictionary<string, List<string>>();
        public Dictionary<string, List<string>> MissingIlluminationControllers { get; private set; } = new Dictionary<string, List<string>>();

        public string Message { get; private set; }

        /// <summary>Missing name to chosen name, filled by the view when an action is taken.</summary>
        public Dictionary<string, string> Assignments { get; } = new Dictionary<string, string>();

        /// <summary>Set by the view: reads the selections into <see cref="Assignments"/>.</summary>
        public Action ExtractDataDelegate { get; set; }

        public override void DoOnDialogOpened(IDialogParameters parameters)
        {
            MissingLsCs = Get(parameters, nameof(MissingLsCs));
            MissingScCs = Get(parameters, nameof(MissingScCs));
            MissingIoCs = Get(parameters, nameof(MissingIoCs));
            MissingSrCs = Get(parameters, nameof(MissingSrCs));
            MissingPortMappings = Get(parameters, nameof(MissingPortMappings));
            MissingCameras = Get(parameters, nameof(MissingCameras));
            MissingIlluminationControllers = Get(parameters, nameof(MissingIlluminationControllers));
            if (parameters.TryGetValue(nameof(Message), out string message))
                Message = message;
            RaisePropertyChanged(string.Empty);
        }

        protected override Task<bool> DoAction()
        {
            ExtractDataDelegate?.Invoke();
            return Task.FromResult(true);
        }

        protected override void AppendResultParameters(IDialogParameters dialogParameters)
        {
            base.AppendResultParameters(dialogParameters);
            dialogParameters.Add(nameof(Assignments), new Dictionary<string, string>(Assignments));
        }

        private static Dictionary<string, List<string>> Get(IDialogParameters parameters, string key) =>
            parameters.TryGetValue(key, out Dictionary<string, List<string>> value) && value != null ? value : new Dictionary<string, List<string>>();
    }
}
