using GlmSharp;
using GongSolutions.Wpf.DragDrop;
using Prism.Common;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Marker.VectorGraphicElement.GUI;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.Assets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget
    {
        private void ShowMetafileUI(MetafileCommandViewModel metafileCommandViewModel)
        {
            var command = metafileCommandViewModel.Item.VectorGraphicElement;
            var uiTitle = $"{command.Label} {GUIResources.Propertiessmall}";
            // With actual coordinates on, points are shown through the holder's resulting model
            // matrix; otherwise the identity leaves them in command-local space.
            var transformation = _showActualCoordinates
                                        ? metafileCommandViewModel.JobElementHolderViewModel.JobElementHolder.CalculateResultingModelMatrix()
                                        : dmat4.Identity;
            var scrollBarVisibility = ScrollBarVisibility.Auto;

            BaseVectorGraphicElementView ui = null;
            switch (command)
            {
                case SetPenMetafileCommand setPenCommand:
                    var penNumberResolutionMap = _penResolutionService.GeneratePenNumberResolutionMap(JobDefinition, metafileCommandViewModel.Item.JobElementHolder);
                    ui = (BaseVectorGraphicElementView)setPenCommand.ShowUI("Settings");
                    ((SetPenView)ui).DefaultPenNumber = ((BaseMarkableVectorGraphic)metafileCommandViewModel.Item.JobElementHolder.JobElement).PenNumber;

                    ((SetPenView)ui).PenNumberResolutionMap = penNumberResolutionMap.ToDictionary(x => x.Key, x => (x.Value.Item2, x.Value.Item3));
                    // Sub-dialogs opened from the pen view, such as editing a pen, use this view
                    // as their caller.
                    _subDialogService.Caller = ui;

                    ((SetPenView)ui).EditPenClicked = SetPenView_EditPenClicked;
                    break;
                case PolyLineMetafileCommand polyLineCommand:
                    var selectedIndices = new HashSet<int>();
                    foreach (var x in _jobDefinitionService.SelectedItems.OfType<SelectedMetafileCommand>().Select(x => x.PointIndex))
                        selectedIndices.Add(x);

                    // Remove any indices which lie outside of the polyline's actual point count.
                    var toBeRemoved = selectedIndices.ToList();
                    foreach (var pIdx in toBeRemoved)
                    {
                        // Indices at or past Points.Count are dropped so the view is never asked
                        // to select a row that does not exist; an empty polyline ends up with no
                        // selection.
                        if (pIdx >= polyLineCommand.Points.Count)
                            selectedIndices.Remove(pIdx);
                    }

                    ui = (BaseVectorGraphicElementView)polyLineCommand.ShowUI("Settings");
                    ui.PointTransformation = transformation;
                    ((PolyLineView)ui).SetSelectedRows(selectedIndices);
                    ((PolyLineView)ui).SelectedIndicesChanged += MetafileCommand_SelectedIndicesChanged;

                    // Forward user action to viewmodel
                    ((PolyLineView)ui).SplitPolyLine += i => OnPolyLineSplitRequest(metafileCommandViewModel, i);
                    ((PolyLineView)ui).InsertMove += (pointindex, point) => OnMetafileCommandInsert(metafileCommandViewModel, pointindex, true, point);

                    // The polyline view handles its own scrolling, so the dialog's scroll bars are
                    // disabled; every other command keeps Auto.
                    scrollBarVisibility = ScrollBarVisibility.Disabled;
                    break;
                case ArcToMetafileCommand arcCommand:
                    ui = (BaseVectorGraphicElementView)arcCommand.ShowUI("Settings");
                    break;
                case QuadraticCurveToMetafileCommand quadraticCommand:
                    ui = (BaseVectorGraphicElementView)quadraticCommand.ShowUI("Settings");
                    break;
                case CubicCurveToMetafileCommand cubicCommand:
                    ui = (BaseVectorGraphicElementView)cubicCommand.ShowUI("Settings");
                    break;
                case EllipseToMetafileCommand ellipseCommand:
                    ui = (BaseVectorGraphicElementView)ellipseCommand.ShowUI("Settings");
                    break;
                case LaserOnMetafileCommand laserCommand:
                    ui = (BaseVectorGraphicElementView)laserCommand.ShowUI("Settings");
                    break;
            }

            // Command types without a case here leave ui null, so no dialog opens for them.
            if (ui == null) return;

            // Set again after the switch so every command view gets the transformation, not only
            // the polyline view.
            ui.PointTransformation = transformation;
            ui.HasUserEditJobsPermission = true;
            // Item1 of the segment pair is used as the start point so the view can show the
            // segment from where the previous command ended.
            ui.StartPoint = command.SegmentEndPointPair.Item1;
            Grid.SetIsSharedSizeScope(ui, true);
            ui.CommandChanged += MetafileCommand_CommandChanged;

            // A fresh ID per request lets later dialog traffic be matched to the most recent UI
            // request only.
            _lastUIRequestID = Guid.NewGuid();

            var dialogParams = new DialogParameters
            {
                { "ID", _lastUIRequestID },
                { "InternalTitle", uiTitle },
                { "ConfirmationType", ConfirmationType.OkOnly },
                { "Actions", new List<ConfirmationAction>() },
                { "Content", ui },
                { "VerticalScrollBarVisibility", scrollBarVisibility },
                { "HorizontalScrollBarVisibility", scrollBarVisibility }
            };

            // Shown non-modally with an empty callback; edits come back through CommandChanged
            // rather than the dialog result.
            DialogService.Show("ShowUIRequest", dialogParams, result => { });
        }
    }
}
