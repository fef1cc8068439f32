/*
 * Backs a dialog that lists licence containers and lets the user pick one. When the dialog opens,
 * the containers passed in the "Containers" parameter replace the list, ordered by licence type
 * and then by serial number. When it closes, the ID of the first selected container is returned as
 * "ContainerID". If no container is selected, nothing is added.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Prism.Services.Dialogs;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Shared;

namespace OBNELIN.Marker.GUI.Main.Views
{
    internal class SelectLicenceContainerViewModel : BaseDialogAwareViewModel
    {
        /// <summary>
        /// Plain row object with no change notification: the view can write IsSelected, but changes
        /// made in code are not pushed back to the view.
        /// </summary>
        public class ContainerViewModel
        {
            public string ID { get; set; }

            public string Status { get; set; }

            public LicenseType Type { get; set; }

            public bool IsSelected { get; set; }
        }

        public override void DoOnDialogOpened(IDialogParameters parameters)
        {
            var hasPassiveState = parameters.TryGetValue("Containers", out ISet<(string SerialNumber, string Status, LicenseType LicenseType)> containers);

            // Without a "Containers" parameter of this exact set type, the list keeps its earlier
            // contents.
            if (!hasPassiveState)
                return;

            Containers.Clear();

            foreach (var container in containers.OrderBy(x => x.LicenseType).ThenBy(x => x.SerialNumber))
                Containers.Add(new ContainerViewModel
                {
                    ID = container.SerialNumber,
                    Status = container.Status,
                    Type = container.LicenseType
                });
        }

        protected override void AppendResultParameters(IDialogParameters dialogParameters)
        {
            if (Containers.Any(x => x.IsSelected))
                dialogParameters.Add("ContainerID", Containers.FirstOrDefault(x => x.IsSelected).ID);
        }

        #region Properties

        public ObservableCollection<ContainerViewModel> Containers { get; } = new ObservableCollection<ContainerViewModel>();

        #endregion
    }
}
