using System.Threading.Tasks;
using System.Windows;
using Prism.Services.Dialogs;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Properties;

namespace OBNELIN.Marker.GUI.Main.Views
{
    /// <summary>
    /// The dialog the marking view model shows before an execution when jobs failed validation:
    /// the summary, the full results, and the Copy action that puts the full results on the
    /// clipboard.
    /// </summary>
    public class JobsValidationViewModel : BaseDialogAwareViewModel
    {
        private string _shortMessage;
        private string _longMessage;

        public string ShortMessage { get => _shortMessage; set => SetProperty(ref _shortMessage, value); }

        public string LongMessage { get => _longMessage; set => SetProperty(ref _longMessage, value); }

        public override void DoOnDialogOpened(IDialogParameters parameters)
        {
            ShortMessage = parameters.GetValue<string>("ShortMessage");
            LongMessage = parameters.GetValue<string>("LongMessage");
        }

        protected override Task<bool> DoAction()
        {
            if (Actions[SelectedActionIndex].Title == GUIResources.Copy)
                Clipboard.SetText(LongMessage ?? string.Empty);
            return Task.FromResult(true);
        }
    }
}
