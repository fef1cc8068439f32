/*
 * Finishes a dialog round trip for the job definition view model. The dialog result carries the
 * request ID and the chosen action as parameters, while the caller supplies the filling view, its
 * change handler and the apply callback. Cleanup runs for any matching close, and the apply
 * callback runs after it, so the callback sees the UI flags already cleared.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GongSolutions.Wpf.DragDrop;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Common;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using OBNELIN.Marker.GUI.Plugin.Controls.Fillings;
using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin;
using OBNELIN.Marker.GUI.Plugin.Events;
using OBNELIN.Marker.GUI.Plugin.Mementos;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Marker.GUI.Renderer2D.Mementos;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.JobElement.GUI;
using OBNELIN.Marker.JobElement.ImageProcessing;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.Profile;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using OBNELIN.Marker.VectorGraphicElement.GUI;
using OBNELIN.Shared.GUI;
using DragDrop = GongSolutions.Wpf.DragDrop.DragDrop;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using Window = System.Windows.Window;

namespace OBNELIN.Marker.GUI.Renderer2D.Views;
#nullable disable
public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget
{
  /// <summary>
  /// Close handler of the layer dialog: only the close of the latest request is handled, and
  /// only its action 0 applies the dialog to the layer.
  /// </summary>
  private void OnAddLayerDialogClosed(IDialogResult dialogResult, FillingView fillingView, Action<bool> onFillingViewHasFillingsChanged, Action<IDialogResult> applyAddLayerResult)
  {
    Guid requestId;
    // A missing ID counts as a mismatch. Such a close leaves the handler subscribed and both UI
    // flags unchanged, since a newer request still owns them.
    if (!dialogResult.Parameters.TryGetValue<Guid>("ID", out requestId) || requestId != this._lastUIRequestID)
      return;
    // Removing the same delegate that was passed in stops the filling view from reporting changes
    // once its dialog has closed.
    fillingView.HasFillingsChanged -= onFillingViewHasFillingsChanged;
    this._isShowingUI = false;
    // Resets the mass-update-pens tuple to its idle value (0, null).
    this._isShowingMassUpdatePensUI = (0, null);
    int selectedActionIndex;
    // A missing index, like any index other than 0, stops here after cleanup. For example, index 1
    // closes the dialog without changing the layer.
    if (!dialogResult.Parameters.TryGetValue<int>("SelectedActionIndex", out selectedActionIndex) || selectedActionIndex != 0)
      return;
    applyAddLayerResult(dialogResult);
  }
}
