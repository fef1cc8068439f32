/*
 * Adds a layer, path or metafile command under the selected job tree item, and also appends
 * metafile commands that arrive from elsewhere. OnAddMetafileCommand picks a dialog view from the
 * kind of item selected: a holder gets a layer, a layer gets a path, and a path gets a command. It
 * prefills that view with an end-of-list index, a default pen and a pen resolution map, then shows
 * it. When the user confirms, it switches on the same item again, performs the insert, and records
 * undo mementos. It then marks the element dirty and publishes a workspace refresh.
 * ShowMassUpdatePensUI sets _isShowingMassUpdatePensUI, which the dialog's CommandChanged hook
 * reads to decide whether to re-show the pen dialog.
 */
using GlmSharp;
using GongSolutions.Wpf.DragDrop;
using Newtonsoft.Json;
using Prism.Common;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using OBNELIN.Marker.GUI.Plugin.Controls.Fillings;
using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Common.TextGenerator;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Controls;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.GUI.Renderer2D.Events;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using OBNELIN.Marker.VectorGraphicElement.GUI;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Shared.GUI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using Unity;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using DragDrop = GongSolutions.Wpf.DragDrop.DragDrop;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget
    {
        #region Private

        /// <summary>
        /// Builds the add dialog in two phases. The switch below fills header, content and
        /// jobElement, and every case either sets all three or throws. The confirmation callback
        /// then reuses them through its closure, together with fillingView.
        /// </summary>
        private void OnAddMetafileCommand(BaseJobItemViewModel commandViewModel)
        {
            // Only the layer and path cases assign this, so it stays null for commands. The
            // callback's null checks then skip copying fillings for commands.
            FillingView? fillingView = null;
            string header;
            System.Windows.Controls.Control content;
            BaseMarkableVectorGraphic jobElement;
            switch (commandViewModel)
            {
                case JobElementHolderViewModel vm:
                {
                    header = GUIResources.Layer;
                    // The dialog index is 1-based, so count + 1 means "append at end". For
                    // example, with 3 layers Index and MaxIndex start at 4, and the callback
                    // stores layer 3 zero-based.
                    int index = vm.Layers.Count;

                    // The holder's element pen is the only fallback for a new layer, because a
                    // layer has no parent element with its own pen.
                    int currentPenNumber = ((BaseMarkableVectorGraphic)commandViewModel.JobElementHolderViewModel
                        .JobElementHolder.JobElement).PenNumber;
                    var penResolutionMap = _penResolutionService.GeneratePenNumberResolutionMap(JobDefinition,
                        vm.JobElementHolder);

                    var addLayerView = _container.Resolve<AddLayerView>();
                    content = addLayerView;
                    // The view receives only the second and third tuple items of each map entry;
                    // the first item is used only by CreateFillingView.
                    addLayerView.PenNumberResolutionMap = penResolutionMap.ToDictionary(x => x.Key, x => (x.Value.Item2, x.Value.Item3));
                    addLayerView.MaxIndex = index + 1;
                    addLayerView.Index = index + 1;
                    // No explicit pen is set, while DefaultPenNumber shows the holder's pen. On
                    // confirm the chosen PenNumber, possibly still null, is written to the new
                    // layer.
                    addLayerView.PenNumber = null;
                    addLayerView.DefaultPenNumber = currentPenNumber;
                    addLayerView.LayerShouldMark = true;
                    addLayerView.IsNewLayer = true;
                    addLayerView.IsTextLayer = false;
                    // Cell filling support comes from the holder's element. The same view instance
                    // is kept in fillingView so the callback can read its fillings.
                    addLayerView.FillingView = fillingView = CreateFillingView(currentPenNumber, penResolutionMap,
                        ((BaseMarkableVectorGraphic) commandViewModel.JobElementHolderViewModel.JobElementHolder.JobElement)
                        .SupportsCellFilling, null);
                    jobElement = (BaseMarkableVectorGraphic)vm.JobElementHolder.JobElement;
                    // Falls back to a fresh SharedConfiguration when nothing is stored under
                    // "Shared", so the font lists below can always be read.
                    var sharedConfiguration = _markerAPI.ConfigurationManager.LoadConfiguration<SharedConfiguration>("Shared") ?? new SharedConfiguration();
                    // These text defaults are used only if the user turns the new layer into a
                    // text layer. IsTextLayer starts false, and CopyToTextLayer runs only when
                    // DoAddLayer yields a VectorGraphicTextLayer.
                    addLayerView.TextSettingView = new TextSettingView(_markerAPI.VariableManager)
                    {
                        VariableScopeName = _markerAPI.JobManager.GetOrRegisterVariableScope(JobDefinition),
                        Text = "OBROTOR",
                        VectorGraphicEngine = jobElement.VectorGraphicEngine,

                        FixedSize = new BindablePoint(),
                        Start = 1,
                        Increment = 1,
                        Batch = 1,
                        Digits = 1,
                        ResetType = IncrementalTextResetType.None,
                        Cache = true,
                        WrapAround = false,

                        DateFormat = "yyyy'-'MM'-'dd HH':'mm':'ss",

                        HasTransformation = true,
                        Scale = new BindablePoint(1) { LockXyRatio = true },
                        Offset = new BindablePoint(),
                        Rotation = 0
                    };
                    // Each font list is cleared before refilling from shared configuration, and
                    // UpdateFonts runs only after both lists are loaded.
                    addLayerView.TextSettingView.LastUsedStrokeFonts.Clear();
                    addLayerView.TextSettingView.LastUsedStrokeFonts.AddRange(sharedConfiguration.LastUsedStrokeFonts);
                    addLayerView.TextSettingView.LastUsedTrueTypeFonts.Clear();
                    addLayerView.TextSettingView.LastUsedTrueTypeFonts.AddRange(sharedConfiguration.LastUsedTrueTypeFonts);
                    addLayerView.TextSettingView.UpdateFonts();
                    break;
                }

                case LayerViewModel vm:
                {
                    header = GUIResources.Path;
                    int index = vm.Paths.Count;

                    // Pen fallback: the layer's own pen if set, otherwise the holder's pen.
                    int currentPenNumber = vm.Item.VectorGraphicElement.PenNumber ??
                                           ((BaseMarkableVectorGraphic)vm.JobElementHolderViewModel.JobElementHolder.JobElement).PenNumber;
                    var penResolutionMap = _penResolutionService.GeneratePenNumberResolutionMap(JobDefinition, vm.Item.JobElementHolder);

                    var addPathView = _container.Resolve<AddPathView>();
                    addPathView.PenNumberResolutionMap = penResolutionMap.ToDictionary(x => x.Key, x => (x.Value.Item2, x.Value.Item3));
                    addPathView.MaxIndex = index + 1;
                    addPathView.Index = index + 1;
                    addPathView.DefaultPenNumber = currentPenNumber;
                    addPathView.FillingView = fillingView = CreateFillingView(currentPenNumber, penResolutionMap,
                        ((BaseMarkableVectorGraphic) commandViewModel.JobElementHolderViewModel.JobElementHolder.JobElement)
                        .SupportsCellFilling, null);
                    content = addPathView;
                    jobElement = vm.MarkableVectorGraphic;
                    break;
                }

                case PathViewModel vm:
                {
                    header = GUIResources.Command;
                    int index = vm.MetafileCommands.Count;

                    int? lastPenNumber = vm.Item.VectorGraphicElement.PenNumber;
                    // Pen fallback chain runs path, then parent layer, then holder. For example, a
                    // path with no pen under a layer with pen 2 defaults to 2. The cast assumes a
                    // path's Parent is a LayerViewModel.
                    int currentPenNumber = lastPenNumber ??
                                           ((LayerViewModel)vm.Parent).Item.VectorGraphicElement.PenNumber ??
                                           ((BaseMarkableVectorGraphic)vm.JobElementHolderViewModel.JobElementHolder.JobElement).PenNumber;
                    var penResolutionMap = _penResolutionService.GeneratePenNumberResolutionMap(JobDefinition, vm.Item.JobElementHolder);

                    var addMetafileCommandView = _container.Resolve<AddMetafileCommandView>();
                    addMetafileCommandView.PenNumberResolutionMap = penResolutionMap.ToDictionary(x => x.Key, x => (x.Value.Item2, x.Value.Item3));
                    addMetafileCommandView.MaxIndex = index + 1;
                    addMetafileCommandView.Index = index + 1;
                    // The path's current end point is passed on so a new command can continue from
                    // where the path stops.
                    addMetafileCommandView.LastPosition = vm.Item.VectorGraphicElement.EndPoint;
                    addMetafileCommandView.DefaultPenNumber = currentPenNumber;
                    content = addMetafileCommandView;
                    jobElement = vm.MarkableVectorGraphic;
                    break;
                }

                default:
                    // Any other item kind cannot be extended, so no dialog is shown.
                    throw new ApplicationException("Unknown view model.");
            }

            // The pen hooks are attached only when the view derives from
            // BaseVectorGraphicElementView.
            if (content is BaseVectorGraphicElementView view)
            {
                view.CommandChanged = commandAdded =>
                {
                    // A nonzero first item means ShowMassUpdatePensUI has been opened (it sets 1).
                    // The pen dialog is then re-shown so it reflects the changed command.
                    if (_isShowingMassUpdatePensUI.Item1 != 0)
                        ShowMassUpdatePensUI(_subDialogService, false);
                };

                // Makes the add view the caller of the sub dialog service that the pen hooks use.
                _subDialogService.Caller = view;
                // Pen editing from inside the add dialog hides the pen saving option, unlike the
                // parameterless overload.
                view.EditPenClicked = () => ShowMassUpdatePensUI(_subDialogService, true);
            }

            // The title becomes "Add " followed by the Layer, Path or Command resource chosen
            // above.
            var parameters = new DialogParameters { { "InternalTitle", GUIResources.Add + " " + header }, { "Content", content } };
            DialogService.Show("ShowNewMetafileCommandUIRequest", parameters, x =>
            {
                // Only action index 0 applies the change. If the index is missing or has any other
                // value, nothing is inserted and no memento is recorded.
                if (!x.Parameters.TryGetValue<int>("SelectedActionIndex", out var actionIndex) || actionIndex != 0) return;

                int targetIndex;
                var mementoList = new List<IMemento<JobDefinition>>();
                // The name is used only when more than one memento is collected.
                string mementoName = string.Empty;
                switch (commandViewModel)
                {
                    case JobElementHolderViewModel vm:
                    {
                        var addLayerView = (AddLayerView) content!;

                        // Executes action and store memento.
                        targetIndex = addLayerView.Index - 1;
                        // Converts the dialog's 1-based index back to a zero-based position before
                        // inserting.
                        var viewModel = DoAddLayer(vm, targetIndex, addLayerView.IsTextLayer);
                        // Pen, label and mark flag are applied to the layer view model that
                        // DoAddLayer returns, after the insert.
                        viewModel.Item.VectorGraphicElement.PenNumber = addLayerView.PenNumber;
                        viewModel.Label = addLayerView.Label;
                        viewModel.ShouldMark = addLayerView.LayerShouldMark;
                        if (viewModel.Item.VectorGraphicElement is VectorGraphicTextLayer textLayer)
                            CopyToTextLayer(addLayerView, textLayer, jobElement);

                        // Adding a layer records two mementos, the insert and the layer filling.
                        // This leads to a compound undo entry named "add layer".
                        mementoList.Add(CreateAddLayerMemento(viewModel, targetIndex, true));
                        mementoList.Add(CreateLayerFillingMemento(viewModel.Item));
                        mementoName = "add layer";

                        if (fillingView is not null)
                        {
                            foreach (var filling in fillingView.Fillings)
                            {
                                viewModel.Item.VectorGraphicElement.FillingManager.AddFilling(filling.Profile);
                            }
                        }

                        break;
                    }

                    case LayerViewModel vm:
                    {
                        // Executes action and store memento.
                        targetIndex = ((AddPathView) content!).Index - 1;
                        // The location entered in the dialog is passed to DoAddPath with the
                        // zero-based index.
                        var position = ((AddPathView) content!).Location;
                        var viewModel = DoAddPath(vm, targetIndex, position);
                        viewModel.Item.VectorGraphicElement.PenNumber = ((AddPathView) content!).PenNumber;

                        // As with layers, a path produces two mementos and therefore a compound
                        // entry.
                        mementoList.Add(CreateAddPathMemento(viewModel, targetIndex, true));
                        mementoList.Add(CreatePathFillingMemento(viewModel.Item));
                        mementoName = "add path";

                        if (fillingView is not null)
                        {
                            foreach (var filling in fillingView.Fillings)
                            {
                                viewModel.Item.VectorGraphicElement.FillingManager.AddFilling(filling.Profile);
                            }
                        }

                        break;
                    }

                    case PathViewModel vm:
                    {
                        // Executes action and store memento.
                        targetIndex = ((AddMetafileCommandView) content!).Index - 1;
                        ((AddMetafileCommandView) content!).UpdateCommand();
                        var command = ((AddMetafileCommandView) content!).Command;
                        // Passes false as the last argument, where OnMetafileCommandAdded passes
                        // true.
                        var viewModel = DoInsertMetafileCommand(vm, targetIndex, command, false);

                        // A command insert records a single memento, so the plain AddMemento
                        // branch is taken.
                        mementoList.Add(CreateAddMetafileCommandMemento(viewModel, targetIndex, true));

                        // Refreshes label to that it reflects current state.
                        vm.RefreshLabel();
                        break;
                    }

                    default:
                        throw new ApplicationException("Unknown view model.");
                }

                // Stores in undo/redo.
                if (mementoList.Count == 1)
                    _mementoService.AddMemento(UndoRedoManager, mementoList[0]);
                else
                    _mementoService.AddCompoundMemento(UndoRedoManager, mementoList, mementoName, null, null);

                // The element is marked dirty and the workspace refreshed only after the change
                // and its undo entry are in place.
                jobElement.IsDirty = true;
                _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
            });
        }

        /// <summary>
        /// The tuple holds the command, the target path and its holder. The command is appended to
        /// that path and recorded as one undo step.
        /// </summary>
        private void OnMetafileCommandAdded((BaseMetafileCommand, VectorGraphicPath, JobElementHolder) args)
        {
            // An unknown holder is treated as an error, while an unknown path below only returns.
            var targetViewModel =
                JobElementHolderViewModels.FirstOrDefault(x => x.JobElementHolder == args.Item3)
                ?? throw new ArgumentException($"Unknown TargetJobElementHolder: {args.Item3}");
            // The search stops at the first path whose element is the given path. The inner break
            // and the check after it together end both loops.
            PathViewModel? targetPath = null;
            foreach (var layer in targetViewModel.Layers)
            {
                foreach (var path in layer.Paths.Where(path => path.Item.VectorGraphicElement == args.Item2))
                {
                    targetPath = path;
                    break;
                }

                if (targetPath is not null)
                    break;
            }

            // Returns quietly if the path is not shown in this holder's tree.
            if (targetPath is null)
                return;

            // Count is already the zero-based position after the last command, so no -1 is needed
            // here, unlike the dialog flow.
            int index = targetPath.MetafileCommands.Count;
            var viewModel = DoInsertMetafileCommand(targetPath, index, args.Item1, true);
            var memento = CreateAddMetafileCommandMemento(viewModel, index, true);
            _mementoService.AddMemento(UndoRedoManager, memento);
            targetPath.RefreshLabel();
        }

        /// <summary>
        /// Rebuilds the labels of the selected commands from their current properties, and re-shows
        /// the UI only if it is already open.
        /// </summary>
        private void OnMetafileCommandPropertiesChanged()
        {
            foreach (var metafileCommandViewModel in SelectedJobItems.OfType<MetafileCommandViewModel>())
                metafileCommandViewModel.Label = metafileCommandViewModel.DoGetLabel();

            // Checks if currently showing UI.
            if (_isShowingUI)
                ShowUI(false);
        }

        /// <summary>
        /// Uses the main dialog service and keeps the pen saving option visible.
        /// </summary>
        private void ShowMassUpdatePensUI() => ShowMassUpdatePensUI(DialogService, false);

        private void ShowMassUpdatePensUI(ObrotorDialogService dialogService, bool hidePenSavingOption)
        {
            // Set before showing, so that CommandChanged hooks see the pen dialog as open.
            _isShowingMassUpdatePensUI = (1, null);
            // Passes a snapshot of the selection together with get and set delegates, so pen
            // changes are read from and written to each selected job item.
            DoShowMassUpdatePensUI(
                SelectedJobItems.ToList(),
                GetPenNumberFromJobItem,
                SetPenNumberToJobItem,
                hidePenSavingOption,
                dialogService);
        }
        #endregion
    }
}
