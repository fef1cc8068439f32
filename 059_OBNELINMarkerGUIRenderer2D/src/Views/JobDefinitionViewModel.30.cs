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
using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.GalvoPort;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin;
using OBNELIN.Marker.GUI.Plugin.Controls.Fillings;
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
using OBNELIN.Marker.SystemResource;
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
  private sealed partial class JobElementUISession
  {
    internal void ShowEditJobElement()
    {
      // The property memento is captured before ShowUICallback applies the dialog's values, so it
      // holds the pre-edit state for undo.
      JobElementPropertyMemento undoRedoMemento = this.ze.CreateJobElementPropertyMemento(this.jobElementHolderViewModel.Item);
      JobElementFillingMemento fillingUndoRedoMemento = null;
      this.jobElement.ShowUICallback(this.jobElementHolderViewModel.JobElementHolder, this.ui);
      bool penSetSaved = false;
      if (this.markableJobElement != null)
      {
        int penSavingOption = -1;
        bool isCopiedToBasePenSet = false;
        if (this.ui.CustomSettingsView is JobElementSettingsHolderView customSettingsView && customSettingsView.MarkerPenView != null)
        {
          penSavingOption = ((EditMultiplePensViewModel) ((FrameworkElement) customSettingsView.MarkerPenView).DataContext).PenSavingOption;
          isCopiedToBasePenSet = ((EditMultiplePensViewModel) ((FrameworkElement) customSettingsView.MarkerPenView).DataContext).IsCopiedToBasePenSet;
        }
        if (penSavingOption >= 0)
          penSetSaved = this.HandlePensChanged(penSavingOption);
        if (this.markableJobElement is BaseMarkableJobElement)
        {
          SharedMarkableJobElementSettingsView sharedMarkableSettingsView = (SharedMarkableJobElementSettingsView) ((SharedJobElementSettingsView) this.ui.SharedSettingsView).SharedSettingsView;
          ((BaseSelectedJobItem) this.jobElementHolderViewModel.Item).JobElementHolder.MarkableConfiguration.ModelMatrix = sharedMarkableSettingsView.GetModelMatrix();
          this.SaveLockTransformationRatioSetting(sharedMarkableSettingsView.LockTransformationRatio);
          if (this.vectorGraphic != null)
          {
            if (this.vectorGraphic.PersistVectorGraphic)
              this.jobElementHolderViewModel.RefreshCommands();
            if (this.fillingView != null)
            {
              // The filling memento is taken only when a filling view exists, and before the
              // filling list is cleared, so undo can restore the previous fillings.
              fillingUndoRedoMemento = this.ze.CreateJobElementFillingMemento(this.jobElementHolderViewModel.Item);
              ((BaseVectorGraphicElement) this.vectorGraphic.VectorGraphicEngine).FillingManager.ClearAllFillings();
              // Fillings are rebuilt in the dialog's list order, and each profile's
              // advanced-properties flag is remembered by profile instance.
              foreach (FillingProfileViewModel filling in this.fillingView.Fillings)
              {
                ((BaseVectorGraphicElement) this.vectorGraphic.VectorGraphicEngine).FillingManager.AddFilling(filling.Profile);
                this.ze._showFillingAdvancedPropertyMap[filling.Profile] = filling.ShowAdvancedProperties;
              }
            }
          }
        }
        else if (this.jobElement is BaseFlowJobElement)
        {
          SharedFlowJobElementSettingsView flowJobElementView = (SharedFlowJobElementSettingsView) ((SharedJobElementSettingsView) this.ui.SharedSettingsView).SharedSettingsView;
          ((BaseSelectedJobItem) this.jobElementHolderViewModel.Item).JobElementHolder.MarkableConfiguration.ModelMatrix = flowJobElementView.GetModelMatrix();
          // For flow elements the lock flag is read from the view held on the parent view model,
          // not from the local flowJobElementView.
          this.SaveLockTransformationRatioSetting(this.ze._activeSharedFlowJobElementSettingsView.LockTransformationRatio);
        }
        if (isCopiedToBasePenSet)
        {
          int penNumber;
          // Same pen-number rule as in HandlePensChanged: a markable element's own number,
          // otherwise the settings view's number, otherwise pen 1.
          if (!(this.markableJobElement is BaseMarkableJobElement baseMarkableJobElement))
          {
            if (this.jobElementSettings == null)
              penNumber = 1;
            else
              penNumber = this.jobElementSettings.PenNumber;
          }
          else
            penNumber = baseMarkableJobElement.PenNumber;
          // The element's pen set is resolved against the top pen set, so values left unset on the
          // clone are taken from the pen that pen number resolves to there.
          PenSet jobElementPenSet = ((BaseSelectedJobItem) this.jobElementHolderViewModel.Item).JobElementHolder.ResolvePenSet(this.ze._penResolutionService.GetTopPenSet(this.ze.JobDefinition, false), false);
          List<PenClipboardItem> penItems = new List<PenClipboardItem>(1)
          {
            new PenClipboardItem()
            {
              SourcePenSet = this.activePenSet,
              PenNumber = penNumber,
              Pen = new MarkerPen().CopyFrom(this.clonedMarkerPenViewModel?.MarkerPen).InheritValuesFrom(jobElementPenSet[penNumber]),
              ResolvedPen = this.clonedMarkerPenViewModel?.ResolvedMarkerPen
            }
          };
          this.ze._penClipboardService.Copy((IList<PenClipboardItem>) penItems);
          (this.ze._systemPenSetService.PenSetViewModels.FirstOrDefault<PenSetViewModel>((Func<PenSetViewModel, bool>) (x => x.PenSet.ID == this.ze.StoredPenSet?.ID)))?.PastePensCommand.Execute((object) null);
        }
        if (this.jobElement is BaseMultiCrossSectionVectorGraphic item)
          this.ze._eventAggregator.GetEvent<SliceCountChanged>().Publish(item.SliceCount);
        this.jobElementHolderViewModel.RefreshShouldMark();
      }
      // Both mementos go into one compound entry so that a single undo reverts properties and
      // fillings together.
      List<IMemento<JobDefinition>> undoRedoMementos = new List<IMemento<JobDefinition>>()
      {
        (IMemento<JobDefinition>) undoRedoMemento
      };
      if (fillingUndoRedoMemento != null)
        undoRedoMementos.Add((IMemento<JobDefinition>) fillingUndoRedoMemento);
      this.ze._mementoService.AddCompoundMemento(this.ze.UndoRedoManager, (IList<IMemento<JobDefinition>>) undoRedoMementos, "property and filling change", (Action) null, (Action) null);
      this.jobElementHolderViewModel.RefreshShortLabel();
      // Sent last, after the undo entry and label refresh, so listeners see the final state. The
      // pen-set-saved flag tells them whether pen sets changed.
      this.ze.OnJobSelectedItemsChanged(true, penSetSaved, false);
    }

    internal void SaveLockTransformationRatioSetting(bool isLocked)
    {
      // Falls back to a new configuration when none is stored for the user, so the first save
      // creates it.
      GuiConfiguration guiConfiguration = this.ze._markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.User, (JsonSerializerSettings) null, true) ?? new GuiConfiguration();
      guiConfiguration.LockTransformationRatio.JobElement = isLocked;
      this.ze._markerAPI.ConfigurationManager.SaveConfiguration<GuiConfiguration>(guiConfiguration, "Gui", ConfigurationLevel.User, (JsonSerializerSettings) null, true);
    }

    internal void OnJobElementUICancel()
    {
      this.jobElement.ShowUICancelCallback(this.jobElementHolderViewModel.JobElementHolder, this.ui);
    }

    internal void OnBitmapManagerRequestedEvent(bool doEmbed, bool showBitmapManager)
    {
      this.ze._bitmapManagerViewModel.DoEmbed = doEmbed;
      if (showBitmapManager)
      {
        // The manager is opened in browse mode instead of selection mode.
        this.ze._bitmapManagerViewModel.ShowSelect = false;
        this.ze._eventAggregator.GetEvent<ShowBitmapManagerEvent>().Publish();
      }
      else
        this.ze._bitmapManagerViewModel.OnLoadBitmap(doEmbed);
    }

    internal void OnPowerMappingDialogRequestedEvent(
      BaseMarkableBitmapGraphic.PowerMappingDialogRequest request)
    {
      this.ze.DialogService.ShowDialog("PowerMapping", (IDialogParameters) new DialogParameters()
      {
        {
          "InternalTitle",
          (object) GUIResources.Editpowermapping
        },
        {
          "ConfirmationType",
          (object) ConfirmationType.Callback
        },
        {
          "InitialSetPoints",
          (object) request.SetPoints
        },
        {
          "InitialMapping",
          (object) request.PowerMapping
        },
        {
          "MinPower",
          (object) request.MinPower
        },
        {
          "MaxPower",
          (object) request.MaxPower
        }
      }, (Action<IDialogResult>) (dialogResult =>
      {
        PowerMapping result;
        // The callback is skipped when the dialog returns no mapping, so cancelling leaves the
        // request untouched.
        if (!dialogResult.Parameters.TryGetValue<PowerMapping>("PowerMapping", out result))
          return;
        request.Callback(new BaseMarkableBitmapGraphic.PowerMappingDialogRequest()
        {
          PowerMapping = result.Mapping.Select<PowerMappingPoint, double>((Func<PowerMappingPoint, double>) (m => m.Power)).ToArray<double>(),
          SetPoints = result.SetPoints.Select<PowerMappingPoint, (int, double)>((Func<PowerMappingPoint, (int, double)>) (m => (m.PixelValue, m.Power))).ToArray<(int, double)>()
        });
      }));
    }

    internal void OnActiveTabIndexChanged(int activeTabIndex) => this.ze._activeIndex = activeTabIndex;

    internal void OnPenNumberChange(int penNumber)
    {
      if (this.jobElementSettings != null && this.jobElementSettings.MarkerPenView != null)
      {
        EditMultiplePensViewModel dataContext = (EditMultiplePensViewModel) ((FrameworkElement) this.jobElementSettings.MarkerPenView).DataContext;
        // A null holder in the resolution map means the pen comes from the job definition's own
        // pen set.
        this.activePenSet = this.penNumberResolutionMap[penNumber].Item1?.MarkableConfiguration.MarkerProfile.PenSet ?? this.ze.JobDefinition.PenSet;
        dataContext.IsJobElementPenSet = this.activePenSet == this.jobElementHolderPenSet;
        // Saving option 2 targets the element's own pen set. Option 0 is selected when the pen
        // belongs to another set.
        dataContext.PenSavingOption = dataContext.IsJobElementPenSet ? 2 : 0;
        this.ResolveMarkerPenViewModel(penNumber);
        // The dialog edits a clone so that cancelling leaves the shared pen view model unchanged;
        // HandlePensChanged copies the clone back on confirm.
        this.clonedMarkerPenViewModel = this.CopyMarkerPenViewModel(this.markerPenViewModel);
        dataContext.MarkerPenViewModel = this.clonedMarkerPenViewModel;
        this.jobElementSettings.PenNumberResolutionMap = this.penNumberResolutionMap;
      }
      if (this.fillingView == null)
        return;
      this.fillingView.DefaultPenNumber = penNumber;
    }

    internal MarkerPenViewModel CopyMarkerPenViewModel(MarkerPenViewModel source)
    {
      MarkerPenViewModel markerPenViewModel = this.ze._markerPenViewModelFactory();
      markerPenViewModel.PenNumber = source.PenNumber;
      markerPenViewModel.MarkerPen = new MarkerPen().CopyFrom(source.MarkerPen);
      markerPenViewModel.ResolvedMarkerPen = source.ResolvedMarkerPen;
      markerPenViewModel.IsCloned = true;
      markerPenViewModel.HasUserPermission = source.HasUserPermission;
      markerPenViewModel.IsInDialog = true;
      return markerPenViewModel;
    }

    internal void ResolveMarkerPenViewModel(int penNumber)
    {
      // An existing view model is reused only when the active shared pen set is the same pen set
      // this dialog edits; otherwise a fresh one is built below.
      this.markerPenViewModel = this.ze._sharedPenSetService.ActivePenSetViewModel.PenSet == this.activePenSet ? this.ze._sharedPenSetService.ActivePenSetViewModel.MarkerPenViewModels.FirstOrDefault<MarkerPenViewModel>((Func<MarkerPenViewModel, bool>) (x => x.PenNumber == penNumber)) : (MarkerPenViewModel) null;
      if (this.markerPenViewModel == null)
      {
        MarkerPen markerPen;
        if (this.penNumberResolutionMap.ContainsKey(penNumber))
        {
          PenSet penSet = this.penNumberResolutionMap[penNumber].Item1?.MarkableConfiguration.MarkerProfile.PenSet ?? this.ze.JobDefinition.PenSet;
          // A pen number absent from the owning pen set gets an empty MarkerPen instead of a
          // lookup failure.
          markerPen = !penSet.PenMap.ContainsKey(penNumber) ? new MarkerPen() : penSet[penNumber];
        }
        else
          markerPen = new MarkerPen();
        // Pen 0 resolves to the top pen set's default pen. Any other number is looked up in the
        // resolution map without a key check, so a number missing from the map throws here.
        MarkerPen resolvedMarkerPen = penNumber == 0 ? this.topPenSet.DefaultPen : this.penNumberResolutionMap[penNumber].Item3;
        this.markerPenViewModel = this.ze._markerPenViewModelFactory();
        this.markerPenViewModel.PenNumber = penNumber;
        this.markerPenViewModel.MarkerPen = markerPen;
        this.markerPenViewModel.ResolvedMarkerPen = resolvedMarkerPen;
      }
      this.markerPenViewModel.HasUserPermission = this.ze.HasUserEditPensPermission;
    }

    internal bool HandlePensChanged(int penSavingOption)
    {
      bool penSetSaved = false;
      // Option 2 writes to the job element holder's own pen set; every other option writes to the
      // currently active pen set.
      PenSet penSet = penSavingOption == 2 ? this.jobElementHolderPenSet : this.activePenSet;
      if (this.markerPenViewModel != null && this.clonedMarkerPenViewModel != null)
      {
        MarkerPen markerPen = this.clonedMarkerPenViewModel?.MarkerPen;
        int penNumber;
        if (!(this.markableJobElement is BaseMarkableJobElement markableJobElement))
        {
          if (this.jobElementSettings == null)
            penNumber = 1;
          else
            penNumber = this.jobElementSettings.PenNumber;
        }
        else
          penNumber = markableJobElement.PenNumber;
        if (penSavingOption == 1)
        {
          // A new pen takes the next number after the highest key in the pen map, e.g. keys 1, 2
          // and 5 give pen 6. Max throws if the pen map is empty.
          int key = penSet.PenMap.Max<KeyValuePair<int, MarkerPen>>((Func<KeyValuePair<int, MarkerPen>, int>) (x => x.Key)) + 1;
          penSet.AddPen(key, new MarkerPen().CopyFrom(markerPen));
          penNumber = key;
          if (this.markableJobElement is BaseMarkableJobElement newPenJobElement)
            newPenJobElement.PenNumber = key;
        }
        // When the target pen set is the one shown in the shared pen list and that pen number is
        // already listed, the existing view model is updated in place. Otherwise the pen is added
        // to the set and the caller is told the pen set was saved.
        if (this.ze._sharedPenSetService.ActivePenSetViewModel.PenSet == penSet)
        {
          if (this.ze._sharedPenSetService.ActivePenSetViewModel.MarkerPenViewModels.Any<MarkerPenViewModel>((Func<MarkerPenViewModel, bool>) (x => x.PenNumber == penNumber)))
          {
            this.markerPenViewModel?.ReplaceWith(markerPen);
          }
          else
          {
            penSetSaved = true;
            penSet.AddPen(penNumber, markerPen);
          }
        }
        else
        {
          penSetSaved = true;
          penSet.AddPen(penNumber, markerPen);
        }
      }
      return penSetSaved;
    }

    internal void OnFillingViewHasFillingsChanged(bool hasFilling)
    {
      // The filling flag also stays set when any layer already has filling profiles, even if the
      // dialog's own list is empty.
      this.ze._activeSharedMarkableJobElementSettingsView.HasFilling = hasFilling || this.vectorGraphic.VectorGraphicEngine.Layers.Any<VectorGraphicLayer>((Func<VectorGraphicLayer, bool>) (x => ((BaseVectorGraphicElement) x).GetAllFillingProfiles().Any<BaseFillingProfile>()));
    }

    internal void ShowDeviceUIRequested(BaseIOController ioController)
    {
      DeviceControllerGroupViewModel ioControllerGroupViewModel = this.ze._deviceControllerService.AllDeviceControllerViewModels.FirstOrDefault<DeviceControllerGroupViewModel>((Func<DeviceControllerGroupViewModel, bool>) (deviceGroup => deviceGroup.InterfaceType == typeof (BaseIOController)));
      // The controller is matched by reference, first among IO controllers and then through each
      // scan controller's IO controller.
      DeviceControllerViewModel controllerViewModel = ioControllerGroupViewModel?.DeviceControllerViewModels.FirstOrDefault<DeviceControllerViewModel>((Func<DeviceControllerViewModel, bool>) (viewModel => (object) viewModel.DeviceController == ioController));
      if (controllerViewModel == null)
      {
        DeviceControllerGroupViewModel scanControllerGroupViewModel = this.ze._deviceControllerService.AllDeviceControllerViewModels.FirstOrDefault<DeviceControllerGroupViewModel>((Func<DeviceControllerGroupViewModel, bool>) (deviceGroup => deviceGroup.InterfaceType == typeof (BaseScanController)));
        // This cast assumes every controller in the scan group is a BaseScanController.
        controllerViewModel = scanControllerGroupViewModel?.DeviceControllerViewModels.FirstOrDefault<DeviceControllerViewModel>((Func<DeviceControllerViewModel, bool>) (viewModel => (object) ((BaseScanController) viewModel.DeviceController).IOController == ioController));
      }
      // If no registered view model matches, a temporary non-default one is built so the device UI
      // can still be shown.
      if (controllerViewModel == null)
        controllerViewModel = new DeviceControllerViewModel()
        {
          DeviceController = (BaseDeviceController) ioController,
          IsDefault = false,
          ShortLabel = ((BasePlugin) ioController).PluginMetadata.ShortLabel,
          IsConnected = ((BaseDeviceController) ioController).IsConnected
        };
      this.ze._eventAggregator.GetEvent<ShowDeviceUIRequested>().Publish(controllerViewModel);
    }

    internal void DisposeUI()
    {
      // Closing is announced before any handlers are detached, so listeners can still reach the
      // settings view.
      this.ze._eventAggregator.GetEvent<JobElementUIClosing>().Publish(((object) this.ze, (object) this.ui.CustomSettingsView as BaseBindableView));
      if (this.jobElement is BaseImageProcessingAutomation imageProcessingAutomation)
        imageProcessingAutomation.ImageProcessingElementUIRequested -= new Action<BaseImageProcessingAutomation, object, BaseImageProcessingElement, int, Action<BaseImageProcessingElement>>(this.ze.OnImageProcessingElementUIRequested);
      if (this.ui.CustomSettingsView is JobElementSettingsHolderView customSettingsView)
      {
        customSettingsView.ActiveTabIndexChanged -= new Action<int>(this.OnActiveTabIndexChanged);
        customSettingsView.PenNumberChanged -= new Action<int>(this.OnPenNumberChange);
        // The shared-view references are cleared so later filling callbacks don't write to a
        // closed dialog.
        this.ze._activeSharedMarkableJobElementSettingsView = (SharedMarkableJobElementSettingsView) null;
        this.ze._activeSharedFlowJobElementSettingsView = (SharedFlowJobElementSettingsView) null;
      }
      if (this.jobElement is BaseWritePortAutomation baseWritePortAutomation)
        ((BasePortAutomation<Guid>) baseWritePortAutomation).ShowControllerUIDelegate = (Action<BaseIOController>) null;
      if (this.vectorGraphic != null && this.vectorGraphic.IsFillable)
      {
        this.ze._subDialogService.Caller = (Control) null;
        if (this.fillingView != null)
        {
          this.fillingView.EditPenDelegate = (Action<BaseFillingProfile>) null;
          this.fillingView.PenNumberChangedDelegate = (Action<BaseFillingProfile>) null;
          this.fillingView.PenNumberResolutionMap = (IDictionary<int, (JobElementHolder, bool, MarkerPen)>) null;
          this.fillingView.HasFillingsChanged -= new Action<bool>(this.OnFillingViewHasFillingsChanged);
        }
      }
      BaseMarkableBitmapGraphic markableBitmapGraphic = this.jobElement as BaseMarkableBitmapGraphic;
      if (markableBitmapGraphic != null)
      {
        markableBitmapGraphic.BitmapManagerRequested -= new Action<bool, bool>(this.OnBitmapManagerRequestedEvent);
        markableBitmapGraphic.PowerMappingDialogRequested -= new Action<BaseMarkableBitmapGraphic.PowerMappingDialogRequest>(this.OnPowerMappingDialogRequestedEvent);
      }
      ((BasePlugin) this.jobElement).DisposeUI((object) this.ui);
    }
  }

  private sealed partial class AddLayerUISession
  {
    public JobDefinitionViewModel viewModel;
    public FillingView fillingView;
    public LayerViewModel layerViewModel;
    public VectorGraphicLayer layer;
    public AddLayerView ui;
    public BaseMarkableVectorGraphic vectorGraphic;
    public VectorGraphicTextLayer textLayer;

    internal void ShowMassUpdatePensUI() => this.viewModel.ShowMassUpdatePensUI(this.viewModel._subDialogService, false);

    internal void OnAddLayerDialogClosed(IDialogResult dialogResult)
    {
      Guid requestId;
      // Results from older dialog requests are ignored; only the most recent request ID is
      // handled.
      if (!dialogResult.Parameters.TryGetValue<Guid>("ID", out requestId) || requestId != this.viewModel._lastUIRequestID)
        return;
      // The filling handler and UI flags are reset for every matching close, including cancel,
      // before the confirm check.
      this.fillingView.HasFillingsChanged -= new Action<bool>(this.OnFillingViewHasFillingsChanged);
      this.viewModel._isShowingUI = false;
      this.viewModel._isShowingMassUpdatePensUI = (0, (BaseFillingProfile) null);
      int selectedActionIndex;
      // Only action index 0 applies the new layer; any other action, or none at all, discards it.
      if (!dialogResult.Parameters.TryGetValue<int>("SelectedActionIndex", out selectedActionIndex) || selectedActionIndex != 0)
        return;
      this.ApplyAddLayerResult(dialogResult);
    }
  }
}
