/*
 * Decides, when the mass-update pens dialog closes, whether its pens should be applied; only a
 * close carrying the latest request's ID and a selected action index of 0 yields true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using GlmSharp;

using GongSolutions.Wpf.DragDrop;

using Prism.Mvvm;
using Prism.Services.Dialogs;

using OBNELIN.Marker.GUI.Plugin.Controls.Fillings;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Common.TextGenerator;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.GUI;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget
    {
        /// <summary>
        /// Close handler of the mass-update pens dialog: tells whether the close is the latest
        /// request's and confirmed, so its pens are to be applied.
        /// </summary>
        private bool OnMassUpdatePensDialogClosed(IDialogResult x)
        {
            var found = x.Parameters.TryGetValue<Guid>("ID", out var id);

            // A missing ID or one from an older request returns false before any state is touched,
            // so a stale close cannot reset the current request's showing state.
            if (found == false || id != _lastMassUpdatePensUIRequestID)
                return false;

            // Reset as soon as the close is matched, even if the action check below then rejects
            // it.
            _isShowingMassUpdatePensUI = (0, null);

            found = x.Parameters.TryGetValue<int>("SelectedActionIndex", out var selectedActionIndex);
            // Only index 0 is accepted; a missing index or any other value returns false.
            if (found == false || selectedActionIndex != 0)
                return false;

            return true;
        }
    }
}
