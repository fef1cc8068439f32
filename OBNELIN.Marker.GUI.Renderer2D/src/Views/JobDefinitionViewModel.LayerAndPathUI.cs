/*
 * Builds and shows the property dialogs for a layer and for a path of a markable vector graphic,
 * and writes the dialog values back into the job definition with undo mementos. The layer dialog
 * fills an AddLayerView and changes nothing until OnLayerDialogClosed runs; the Apply button calls
 * it, and it is also passed to OnAddLayerDialogClosed. The path dialog has no buttons: each change
 * in an AddPathView is written back at once by performPropertyUpdate, each as its own undo step.
 * Both dialogs resolve execution sequences through the graphic's engine and build their filling
 * editor with CreateFillingView. They share the fields _lastUIRequestID, _subDialogService,
 * _isShowingUI and _showFillingAdvancedPropertyMap with the rest of the class.
 */
using System.ComponentModel;
using OBNELIN.Marker.GUI.Plugin.Controls.Fillings;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using GlmSharp;
using GongSolutions.Wpf.DragDrop;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Common.TextGenerator;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.GUI;
using OBNELIN.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity;
using CommonResources = OBNELIN.Marker.GUI.Common.Properties.GUIResources;

namespace OBNELIN.Marker.GUI.Renderer2D.Views;

public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget
{
    /// <summary>
    /// Opens the layer dialog. The fields are filled from the layer, from the vector graphic that
    /// holds it and from the resolved pen map, and the layer only changes when OnLayerDialogClosed
    /// copies the dialog state back.
    /// </summary>
    private void ShowMetafileUI(LayerViewModel layerViewModel)
    {
        var layer = layerViewModel.Item.VectorGraphicElement;
        var label = layerViewModel.Label + " " + GUIResources.Propertiessmall;

        // resolve pen number nesting
        var penNumberResolutionMap = _penResolutionService.GeneratePenNumberResolutionMap(JobDefinition, layerViewModel.Item.JobElementHolder);

        // The holder's job element is cast directly, so this dialog needs the layer to sit in a
        // BaseMarkableVectorGraphic; any other element type throws InvalidCastException here.
        var vectorGraphic = (BaseMarkableVectorGraphic)layerViewModel.JobElementHolderViewModel.JobElementHolder.JobElement;
        var defaultPen = vectorGraphic.PenNumber;

        var ui = _container.Resolve<AddLayerView>();
        // The resolution map holds triples of (holder, flag, pen) keyed by pen number; the view
        // gets only the flag and the pen, under the same keys.
        ui.PenNumberResolutionMap = penNumberResolutionMap.ToDictionary(x=> x.Key,x=>(x.Value.Item2, x.Value.Item3));
        ui.DefaultPenNumber = defaultPen;
        ui.Index = -1;
        ui.Label = layer.Label;
        ui.HasUserEditJobsPermission = true;
        ui.LayerShouldMark = layer.VectorGraphicElementMarkerProfile.ShouldMark;

        if (layer is VectorGraphicTextLayer textLayer)
        {
            // If no shared configuration is stored, a new default instance is used, so the
            // last-used font lists below can be read without a null check.
            var sharedConfiguration = _markerAPI.ConfigurationManager.LoadConfiguration<SharedConfiguration>(nameof(SharedConfiguration)) ?? new SharedConfiguration();
            var variableScope = _markerAPI.JobManager.GetOrRegisterVariableScope(JobDefinition);

            ui.IsTextLayer = true;
            // Each generator field is read through an 'as' cast, so a field that does not fit the
            // current source gets the value after '??'. A source that is not a
            // BaseIncrementalTextGenerator leaves Start, Increment, Batch and Digits at 1.
            // CurrentIteration is shown one lower than the generator's value (5 shows as 4), or 0
            // when there is no incremental source.
            ui.TextSettingView = new TextSettingView(_markerAPI.VariableManager)
            {
                VariableScopeName = variableScope,
                Text = textLayer.Text,
                FixedSize = textLayer.FixedSize.ToBindablePoint(),
                IsSizeFixed = textLayer.IsSizeFixed,
                VectorGraphicEngine = vectorGraphic.VectorGraphicEngine,
                SourceType = textLayer.Source?.Type ?? default,
                FilePath = (textLayer.Source as FileTextGenerator)?.Path ?? "",
                Start = (textLayer.Source as BaseIncrementalTextGenerator)?.Start ?? 1,
                Increment = (textLayer.Source as BaseIncrementalTextGenerator)?.Increment ?? 1,
                Batch = (textLayer.Source as BaseIncrementalTextGenerator)?.Batch ?? 1,
                Digits = (textLayer.Source as BaseIncrementalTextGenerator)?.MinDigits ?? 1,
                ResetType = (textLayer.Source as BaseIncrementalTextGenerator)?.ResetType ?? default,
                Cache = (textLayer.Source as FileTextGenerator)?.CacheFile ?? true,
                WrapAround = (textLayer.Source as FileTextGenerator)?.WrapAround ?? false,
                CurrentIteration = (textLayer.Source as BaseIncrementalTextGenerator)?.CurrentIteration - 1 ?? 0,
                ResetCounter = () =>
                {
                    // Resetting the counter from the dialog is its own undo step, apart from the
                    // other edits in the dialog.
                    _mementoService.AddMemento(UndoRedoManager, CreateLayerPropertyMemento(layerViewModel.Item));
                    // The memento above is recorded even when OnResetCounter finds a source that
                    // is not incremental and changes nothing.
                    OnResetCounter();
                },
                DateFormat = (textLayer.Source as DateTextGenerator)?.Format ?? "yyyy'-'MM'-'dd HH':'mm':'ss",
                LogPath = textLayer.Source?.LogPath,
                FontInformation = new VectorGraphicElement.FontInformation().CopyFrom(textLayer.FontInformation),
                HasTransformation = true,
                Scale = textLayer.Scale.ToBindablePoint(),
                Offset = textLayer.Offset.ToBindablePoint(),
                Rotation = textLayer.Rotation
            };

            // Each list is cleared before it is filled, so the view shows only the stored entries.
            // UpdateFonts runs once both lists are in place.
            ui.TextSettingView.LastUsedStrokeFonts.Clear();
            ui.TextSettingView.LastUsedStrokeFonts.AddRange(sharedConfiguration.LastUsedStrokeFonts);
            ui.TextSettingView.LastUsedTrueTypeFonts.Clear();
            ui.TextSettingView.LastUsedTrueTypeFonts.AddRange(sharedConfiguration.LastUsedTrueTypeFonts);
            ui.TextSettingView.UpdateFonts();

            ui.TextSettingView.Scale.LockXyRatio = true;
        }

        // Only the layer's own sequences are resolved here, which gives its effective values by
        // index. The loop below runs over the graphic's sequence count, so the resolved list must
        // have at least that many entries.
        var resolvedLayerESs = vectorGraphic.VectorGraphicEngine.ResolveExecutionSequences(new List<IList<ExecutionSequence>>() { layer.ExecutionSequences });

        for (var iExecutionSequence = 0; iExecutionSequence < vectorGraphic.ExecutionSequences.Count; iExecutionSequence++)
        {
            var resultES = resolvedLayerESs[iExecutionSequence];

            // Defaults cascade from the graphic. The outline pen default is the sequence outline
            // pen, else the graphic pen. The filling pen default is the sequence filling pen, else
            // the sequence outline pen, else the graphic pen. With graphic pen 3, outline 5 and no
            // filling pen, both defaults are 5. A negative execution count is shown as infinite
            // passes.
            var executionSequenceViewModel = new ExecutionSequenceViewModel()
            {
                Executions = resultES.Executions,
                IsInfinitePasses = resultES.Executions < 0,
                DefaultOutlinePenNumber = vectorGraphic.ExecutionSequences[iExecutionSequence].OutlinePenNumber
                    ?? defaultPen,
                DefaultFillingPenNumber = vectorGraphic.ExecutionSequences[iExecutionSequence].FillingPenNumber
                    ?? vectorGraphic.ExecutionSequences[iExecutionSequence].OutlinePenNumber
                    ?? defaultPen,
                OutlinePenNumber = resultES.OutlinePenNumber,
                FillingPenNumber = resultES.FillingPenNumber,
            };
            ui.ExecutionSequences.Add(executionSequenceViewModel);
        }

        // The filling editor works on profiles made by fillingManager.CloneProfile. The layer's
        // own filling manager is only cleared and refilled in OnLayerDialogClosed.
        var fillingView = CreateFillingView(defaultPen, penNumberResolutionMap, vectorGraphic.SupportsCellFilling, layer.FillingManager);
        fillingView.HasFillingsChanged += OnFillingViewHasFillingsChanged;

        // The starting value counts only the layer's profiles. Later, OnHasFillingsChanged also
        // counts fillings on the layer's paths.
        ui.HasFilling = layer.GetAllFillingProfiles().Any();
        ui.FillingView = fillingView;

        // The sub-dialog service gets this view as its Caller before editPens can open the mass
        // pen update dialog through it.
        _subDialogService.Caller = ui;
        ui.EditPenClicked = () => editPens(ui);


        // A new request ID goes into the dialog parameters. Each dialog opened by this class
        // replaces the field, and the path dialog's result handler compares the returned ID with
        // it.
        _lastUIRequestID = Guid.NewGuid();

        // OK and Apply depend on the view model's HasUserEditJobsPermission, even though the
        // view's own flag is set to true above. Cancel ends the dialog and needs a long press.
        var actions = new List<ConfirmationAction>(3)
        {
            new ConfirmationAction()
            {
                Title = CommonResources.Dashok,
                IsInteractionEnd = true,
                IsDefaultHandler = true,
                IsEnabled = HasUserEditJobsPermission,
            },
            new ConfirmationAction()
            {
                Title = CommonResources.Dashcancel,
                IsInteractionEnd = true,
                IsCancelHandler = true,
                LongPress = true,
            },
            new ConfirmationAction()
            {
                Title = CommonResources.Dashapply,
                IsInteractionEnd = false,
                IsCancelHandler = false,
                IsEnabled = HasUserEditJobsPermission,
                // Apply writes the dialog's values to the layer as an undo step, as OK does, and
                // leaves the dialog open.
                Callback = OnLayerDialogClosed

            },
        };

        // The dialog is requested by the name "ShowUIRequest" with a custom confirmation type, and
        // the actions above are its buttons.
        var parameters = new DialogParameters
        {
            { "ID", _lastUIRequestID },
            { "InternalTitle", label },
            { "ConfirmationType", ConfirmationType.Custom },
            { "Actions", actions },
            { "Content", ui},
        };

        // OnAddLayerDialogClosed receives the dialog result, the filling view, the local
        // filling-change handler and the write-back routine.
        DialogService.Show("ShowUIRequest", parameters, x => OnAddLayerDialogClosed(x, fillingView, OnFillingViewHasFillingsChanged, OnLayerDialogClosed));

        void OnFillingViewHasFillingsChanged(bool hasFilling)
        {
            // Tab index 1 shows the number of filling profiles, and every other tab count stays as
            // it was. For example, [2, 0, 1] with three profiles becomes [2, 3, 1].
            ui.TabNumbers = ui.TabNumbers.Select((n, index) => index == 1 ? fillingView.Profiles.Count : n).ToArray();
            OnHasFillingsChanged(hasFilling);
        }

        void editPens(AddLayerView view)
        {
            ShowMassUpdatePensUI(_subDialogService, false);
        }

        // Both mementos are created before any change, so they hold the layer's state from before
        // the edit. Rendering stays suspended for the whole write-back and resumes just before the
        // workspace refresh.
        void OnLayerDialogClosed(IDialogResult dialogResult)
        {
            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);

            var mementos = new List<IMemento<JobDefinition>>()
            {
                CreateLayerPropertyMemento(layerViewModel.Item),
                CreateLayerFillingMemento(layerViewModel.Item),
            };
            string mementoName = "edit layer";

            // The layer's sequences are rebuilt in order, one per view model, from the outline and
            // filling pen numbers only.
            layer.ExecutionSequences.Clear();
            foreach (var executionSequenceViewModel in ui.ExecutionSequences)
            {
                var executionSequence = new ExecutionSequence()
                {
                    OutlinePenNumber = executionSequenceViewModel.OutlinePenNumber,
                    FillingPenNumber = executionSequenceViewModel.FillingPenNumber,
                };
                layer.ExecutionSequences.Add(executionSequence);
            }

            layerViewModel.Label = ui.Label;
            layerViewModel.ShouldMark = ui.LayerShouldMark;

            // Text properties are copied only for a text layer, the same case in which IsTextLayer
            // and TextSettingView were set up.
            if (layerViewModel.Item.VectorGraphicElement is VectorGraphicTextLayer vectorGraphicTextLayer)
                CopyToTextLayer(ui, vectorGraphicTextLayer, vectorGraphic);

            // Clearing first means profiles removed in the dialog also leave the layer. The
            // profiles added back are the instances the filling view holds.
            layer.FillingManager.ClearAllFillings();
            foreach (var fillingProfileViewModel in fillingView.Fillings)
                layerViewModel.Item.VectorGraphicElement.FillingManager.AddFilling(fillingProfileViewModel.Profile);
            ui.HasFilling = fillingView.Fillings.Any();

            // A single memento is added directly. Several are grouped under the "edit layer" name,
            // so a single undo reverts all of them.
            if (mementos.Count == 1)
                _mementoService.AddMemento(UndoRedoManager, mementos[0]);
            else
                _mementoService.AddCompoundMemento(UndoRedoManager, mementos, mementoName);

            // Marking the graphic dirty and refreshing the labels and icon makes the tree show the
            // new label, ShouldMark and filling state.
            layerViewModel.MarkableVectorGraphic.IsDirty = true;
            layerViewModel.RefreshLabels();
            layerViewModel.RefreshIcon();

            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }

        void OnResetCounter()
        {
            // The direct cast holds because ResetCounter, the only caller, is only set up for text
            // layers. Sources that are not incremental are left as they are.
            var textLayer = (VectorGraphicTextLayer)layer;
            if (textLayer.Source is BaseIncrementalTextGenerator incrementalTextGenerator)
            {
                incrementalTextGenerator.ResetCounter();
                // After the reset, the layer's dynamic content is updated with a new GUID.
                textLayer.UpdateDynamicContent(true, false, Guid.NewGuid());
            }
        }

        void OnHasFillingsChanged(bool hasFilling)
        {
            // The layer counts as having a filling if its own editor has one or any of its paths
            // does.
            ui.HasFilling = hasFilling || layer.Paths.Any(x => x.GetAllFillingProfiles().Any());
        }
    
    }

    /// <summary>
    /// Copies the text dialog into the layer. SetTextGenerator runs first and may set Source for
    /// the chosen type, so the type-specific fields below are written to the source as it is after
    /// that call.
    /// </summary>
    void CopyToTextLayer(AddLayerView layerView, VectorGraphicTextLayer textLayer, BaseMarkableVectorGraphic vectorGraphic)
    {
        textLayer.Rotation = layerView.TextSettingView.Rotation;
        textLayer.Offset = layerView.TextSettingView.Offset.ToDvec3();
        textLayer.Scale = layerView.TextSettingView.Scale.ToDvec2();
        textLayer.Text = layerView.TextSettingView.Text;
        textLayer.FontInformation.CopyFrom(layerView.TextSettingView.GetFontInformation());
        textLayer.FixedSize = layerView.TextSettingView.FixedSize.ToDvec2();
        textLayer.IsSizeFixed = layerView.TextSettingView.IsSizeFixed;

        SetTextGenerator(layerView.TextSettingView.SourceType, textLayer);

        // With no source, only the transformation, text, font and size settings above are applied.
        if (textLayer.Source != null)
        {
            textLayer.Source.LogPath = layerView.TextSettingView.LogPath;

            switch (textLayer.Source.Type)
            {
                // Custom, File and Incremental sources each get their own fields first. After that
                // they all get the shared counter fields through a BaseIncrementalTextGenerator
                // cast.
                case TextGeneratorType.Custom:
                case TextGeneratorType.File:
                case TextGeneratorType.Incremental:
                    {
                        switch (textLayer.Source.Type)
                        {
                            case TextGeneratorType.Custom:
                                (textLayer.Source as CustomTextGenerator).Text = layerView.TextSettingView.Text;
                                break;
                            case TextGeneratorType.File:
                                (textLayer.Source as FileTextGenerator).Path = layerView.TextSettingView.FilePath;
                                (textLayer.Source as FileTextGenerator).CacheFile = layerView.TextSettingView.Cache;
                                (textLayer.Source as FileTextGenerator).WrapAround = layerView.TextSettingView.WrapAround;
                                break;
                        }

                        (textLayer.Source as BaseIncrementalTextGenerator).Start = layerView.TextSettingView.Start;
                        (textLayer.Source as BaseIncrementalTextGenerator).Increment = layerView.TextSettingView.Increment;
                        (textLayer.Source as BaseIncrementalTextGenerator).Batch = layerView.TextSettingView.Batch;
                        (textLayer.Source as BaseIncrementalTextGenerator).ResetType = layerView.TextSettingView.ResetType;
                        (textLayer.Source as BaseIncrementalTextGenerator).MinDigits = layerView.TextSettingView.Digits;

                        // When the dialog asked for a reset, the counter is reset during this same
                        // write-back, after the new start and increment values are in place.
                        if (layerView.TextSettingView.ResetCounterRequired)
                            (textLayer.Source as BaseIncrementalTextGenerator).ResetCounter();
                    }
                    break;
                case TextGeneratorType.DateTime:
                    {
                        (textLayer.Source as DateTextGenerator).Format = layerView.TextSettingView.DateFormat;
                    }
                    break;
            }
        }

        // Both updates use the same GUID and differ only in their second argument: true first,
        // then false.
        var lastGuid = Guid.NewGuid();

        textLayer.UpdateDynamicContent(true, true, lastGuid);
        textLayer.UpdateDynamicContent(true, false, lastGuid);

        // The last-used font lists are updated from the layer after its font information has been
        // replaced.
        UpdateLastUsedFonts(textLayer);
    }

    /// <summary>
    /// Opens the path dialog. It has no buttons: every change is written straight to the path by
    /// performPropertyUpdate, and each write is its own undo step.
    /// </summary>
    private void ShowMetafileUI(PathViewModel pathViewModel)
    {
        var path = pathViewModel.Item.VectorGraphicElement;
        var label = pathViewModel.Label + " " + GUIResources.Propertiessmall;

        // With _showActualCoordinates set, points and lengths go through the holder's model
        // matrix; otherwise the identity matrix shows raw element coordinates.
        var transformationMatrix = (_showActualCoordinates ? pathViewModel.JobElementHolderViewModel.JobElementHolder.MarkableConfiguration.ModelMatrix : dmat4.Identity);

        // resolve pen number nesting
        var penNumberResolutionMap = _penResolutionService.GeneratePenNumberResolutionMap(JobDefinition, pathViewModel.Item.JobElementHolder);

        // The path's parent must be a LayerViewModel, or this cast throws.
        var layer = ((LayerViewModel)pathViewModel.Parent).Item.VectorGraphicElement;
        var vectorGraphic = (BaseMarkableVectorGraphic)pathViewModel.JobElementHolderViewModel.JobElementHolder.JobElement;

        // A pen number set on the layer takes priority over the vector graphic's pen as the
        // default.
        var defaultPen = layer.PenNumber ?? vectorGraphic.PenNumber;

        var ui = _container.Resolve<AddPathView>();
        ui.PenNumberResolutionMap = penNumberResolutionMap.ToDictionary(x => x.Key, x => (x.Value.Item2, x.Value.Item3));
        ui.DefaultPenNumber = defaultPen;
        ui.Location = path.Location;
        ui.Index = -1;
        ui.HasUserEditJobsPermission = true;
        ui.PointTransformation = transformationMatrix;

        ui.ShowLength = true;
        ui.Length = path.GetTransformedLength(transformationMatrix);

        // Layer and path sequences are resolved together to get the path's effective values.
        // Inside the loop the layer is resolved again on its own to get the values the path would
        // inherit.
        var resolvedLayerESs = vectorGraphic.VectorGraphicEngine.ResolveExecutionSequences(new List<IList<ExecutionSequence>>() { layer.ExecutionSequences, path.ExecutionSequences });

        for (var iExecutionSequence = 0; iExecutionSequence < vectorGraphic.ExecutionSequences.Count; iExecutionSequence++)
        {
            var resultES = resolvedLayerESs[iExecutionSequence];

            var layerES = vectorGraphic.VectorGraphicEngine.ResolveExecutionSequences(new List<IList<ExecutionSequence>>() { layer.ExecutionSequences });
            var layerOutlinePen = layerES[iExecutionSequence].OutlinePenNumber;

            var layerFillingPen = layerES.Count > iExecutionSequence ? layerES[iExecutionSequence].FillingPenNumber : null;

            // The outline default is the layer's resolved outline pen, else the default pen. The
            // filling default is the layer's filling pen, else the graphic sequence's filling pen,
            // else its outline pen, else the default pen. With a layer filling of null, a graphic
            // filling of null and a graphic outline of 4, the filling default is 4.
            var executionSequenceViewModel = new ExecutionSequenceViewModel()
            {
                Executions = resultES.Executions,
                IsInfinitePasses = resultES.Executions < 0,
                DefaultOutlinePenNumber = layerOutlinePen
                    ?? defaultPen,
                DefaultFillingPenNumber = layerFillingPen
                    ?? vectorGraphic.ExecutionSequences[iExecutionSequence].FillingPenNumber
                    ?? vectorGraphic.ExecutionSequences[iExecutionSequence].OutlinePenNumber
                    ?? defaultPen,
                OutlinePenNumber = resultES.OutlinePenNumber,
                FillingPenNumber = resultES.FillingPenNumber,
            };
            // Any property change on a sequence view model writes the whole dialog state back and
            // adds an undo step.
            executionSequenceViewModel.PropertyChanged += (o, e) => performPropertyUpdate();
            ui.ExecutionSequences.Add(executionSequenceViewModel);
        }

        var fillingView = CreateFillingView(defaultPen, penNumberResolutionMap, vectorGraphic.SupportsCellFilling, path.FillingManager);
        // A change in the filling count updates tab 1 and the view's filling hash, then runs the
        // general write-back.
        fillingView.HasFillingsChanged += new Action<bool>((hasFilling) =>
        {
            ui.TabNumbers = ui.TabNumbers.Select((n, index) => index == 1 ? fillingView.Profiles.Count : n).ToArray();
            ui.UpdateFillingHash();

            performPropertyUpdate();
        });

        ui.HasFilling = path.GetAllFillingProfiles().Any();
        ui.FillingView = fillingView;

        // Each profile's apply request runs first, and then the general write-back.
        ui.ApplyFillingRequested = () =>
        {
            foreach (var fillingProfileViewModel in fillingView.Profiles)
                fillingProfileViewModel.ApplyProfileRequested();

            performPropertyUpdate();
        };

        // This handler is added to CommandChanged rather than replacing the delegate already
        // there. The locationChanged argument is ignored.
        ui.CommandChanged = ui.CommandChanged + new Action<bool>((locationChanged) => performPropertyUpdate());

        _subDialogService.Caller = ui;
        ui.EditPenClicked = () => editPens(ui);


        _lastUIRequestID = Guid.NewGuid();

        // An empty action list gives a dialog with no confirmation buttons.
        var parameters = new DialogParameters
        {
            { "ID", _lastUIRequestID },
            { "InternalTitle", label },
            { "ConfirmationType", ConfirmationType.Custom },
            { "Actions", new List<ConfirmationAction>() },
            { "Content", ui },
        };

        DialogService.Show("ShowUIRequest", parameters, OnShowUIResult);


        // The memento is taken before the path's fillings are cleared and refilled from the
        // filling view, and added afterwards, so an undo restores the previous fillings.
        void OnFillingsApplied()
        {
            var memento = CreatePathFillingMemento(pathViewModel.Item);

            path.FillingManager.ClearAllFillings();
            foreach (var fillingProfileViewModel in fillingView.Fillings)
                path.FillingManager.AddFilling(fillingProfileViewModel.Profile);

            pathViewModel.MarkableVectorGraphic.IsDirty = true;
            pathViewModel.RefreshLabel();

            _mementoService.AddMemento(UndoRedoManager, memento);

            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }

        // A memento is recorded before the path is changed, and rendering is suspended during the
        // write. The location and the pen sequences are rewritten, and the shown length is
        // recomputed with the current matrix setting.
        void performPropertyUpdate(bool doRerender = true)
        {
            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);

            _mementoService.AddMemento(UndoRedoManager, CreatePathPropertyMemento(pathViewModel.Item, false));

            path.Location = ui.Location;

            path.ExecutionSequences.Clear();
            foreach (var executionSequenceViewModel in ui.ExecutionSequences)
            {
                var executionSequence = new ExecutionSequence()
                {
                    OutlinePenNumber = executionSequenceViewModel.OutlinePenNumber,
                    FillingPenNumber = executionSequenceViewModel.FillingPenNumber,
                };
                path.ExecutionSequences.Add(executionSequence);
            }

            pathViewModel.MarkableVectorGraphic.IsDirty = true;
            pathViewModel.RefreshLabel();

            var modelMatrix = _showActualCoordinates
                ? pathViewModel.JobElementHolderViewModel.JobElementHolder.MarkableConfiguration.ModelMatrix
                : dmat4.Identity;
            ui.Length = path.GetTransformedLength(modelMatrix);

            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);

            if (doRerender)
                _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));

            // If the mass pen update dialog is marked as showing (first item not 0), it is shown
            // again so it reflects the new pens.
            if (_isShowingMassUpdatePensUI.Item1 != 0)
            {
                ShowMassUpdatePensUI(_subDialogService, false);
            }

            // _isShowingUI is false only while the event is published, and is restored afterwards,
            // so the event's handlers see the dialog as not showing.
            var isShowingUI = _isShowingUI;
            _isShowingUI = false;
            _eventAggregator.GetEvent<MetafileCommandPropertiesChangedEvent>().Publish();
            _isShowingUI = isShowingUI;
        }

        void editPens(AddPathView view)
        {
            ShowMassUpdatePensUI(_subDialogService, false);
        }

        // A result whose ID is missing or differs from the latest request stops here; for example,
        // an older dialog closing after a newer one opened. Only a matching result clears
        // _isShowingUI and resets _isShowingMassUpdatePensUI to (0, null).
        void OnShowUIResult(IDialogResult x)
        {
            foreach (var executionSequenceViewModel in ui.ExecutionSequences)
                executionSequenceViewModel.PropertyChanged -= OnExecutionSequencePropertyChanged;

            if (x.Parameters.TryGetValue<Guid>("ID", out var id) == false || id != _lastUIRequestID)
                return;

            fillingView.HasFillingsChanged -= OnHasFillingsChanged;

            _isShowingUI = false;
            _isShowingMassUpdatePensUI = (0, null);
        }

        void OnExecutionSequencePropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            switch (propertyChangedEventArgs.PropertyName)
            {
                // Only pen number changes are passed on, as CommandChanged(true).
                case nameof(ExecutionSequenceViewModel.OutlinePenNumber):
                case nameof(ExecutionSequenceViewModel.FillingPenNumber):
                    ui.CommandChanged.Invoke(true);
                    break;
            }
        }

        void OnHasFillingsChanged(bool hasFilling)
        {
            ui.HasFilling = hasFilling;
        }
    
    }

    /// <summary>
    /// Builds a filling editor that starts with clones of the manager's profiles; a null manager
    /// gives an empty editor. The advanced-properties flag is kept per original profile in a shared
    /// map: it is added as false the first time a profile is seen, and later editors for the same
    /// profile reuse it.
    /// </summary>
    private FillingView CreateFillingView(int defaultPen, IDictionary<int, (JobElementHolder, bool, MarkerPen)> penNumberResolutionMap, bool cellFilling, IFillingManager fillingManager)
    {
        var fillingView = _container.Resolve<FillingView>();
        fillingView.TemplateManager = _markerAPI.TemplateManager;
        fillingView.DefaultPenNumber = defaultPen;
        fillingView.PenNumberResolutionMap = penNumberResolutionMap;
        fillingView.CanEditPen = true;
        fillingView.ShowCellFilling = cellFilling;

        if (fillingManager != null)
            foreach (var baseFillingProfile in fillingManager.FillingProfiles)
            {
                var originFilling = baseFillingProfile;
                var filling = fillingManager.CloneProfile(originFilling);
                var addFillingViewModel = fillingView.AddFilling(filling);
                if (!_showFillingAdvancedPropertyMap.ContainsKey(originFilling))
                    _showFillingAdvancedPropertyMap.Add(originFilling, false);

                addFillingViewModel.ShowAdvancedProperties = _showFillingAdvancedPropertyMap[originFilling];
            }

        return fillingView;
    }
}
