/*
 * Wraps one job element holder for the 2D renderer's tree view and builds child view models for
 * flow elements and layer view models for vector graphics. Every child and layer view model is
 * registered in the shared JobItemHolderService map, keyed by its selected item, so other code can
 * look it up. Dispose removes those entries again, starting from this node and working down.
 * FindPensInUse collects pen numbers across the tree, and ToolTip reuses them together with the
 * active job definition's statistics.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Prism.Mvvm;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Renderer2D.Services;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement;
using Unity;

namespace OBNELIN.Marker.GUI.Renderer2D.Views;

public class JobElementHolderViewModel : BaseJobItemViewModel<SelectedJobElementHolder>, IDisposable
{
    /// <summary>
    /// Used to resolve new child and layer view models, so that each one gets its own dependencies.
    /// </summary>
    private readonly IUnityContainer _container;
    private readonly JobItemHolderService _jobItemHolderService;
    private readonly JobDefinitionService _jobDefinitionService;
    /// <summary>
    /// Not raised through property change notification; it is assigned once, when JobElementHolder
    /// is set.
    /// </summary>
    public override bool IsEditable => true;
    public Visibility RenderOptionsVis { get; private set; }

    public bool ShouldMark
    {
        // Returns false when no holder is set and for element types that are not in the switch.
        get
        {
            if (JobElementHolder == null)
                return false;
            switch (JobElementHolder.JobElement)
            {
                case BaseMarkableJobElement baseMarkableJobelement:
                    return baseMarkableJobelement.MarkableConfiguration.MarkerProfile.ShouldMark;
                case BaseAutomationJobElement baseAutomationJobElement:
                    return baseAutomationJobElement.ShouldExecute;
                case BaseFlowJobElement baseFlowJobElement:
                    return baseFlowJobElement.MarkableConfiguration.MarkerProfile.ShouldMark;
                default:
                    return false;
            }
        }
        set
        {
            // There is no null check here, so JobElementHolder must be set before this setter is
            // used. For other element types nothing is stored, but the element is still marked
            // dirty and the change is still raised.
            switch (JobElementHolder.JobElement)
            {
                case BaseMarkableJobElement baseMarkableJobelement:
                    baseMarkableJobelement.MarkableConfiguration.MarkerProfile.ShouldMark = value;
                    break;
                case BaseAutomationJobElement baseAutomationJobElement:
                    baseAutomationJobElement.ShouldExecute = value;
                    break;
                case BaseFlowJobElement baseFlowJobElement:
                    baseFlowJobElement.MarkableConfiguration.MarkerProfile.ShouldMark = value;
                    break;
            }

            JobElementHolder.JobElement.IsDirty = true;
            RaisePropertyChanged();
        }
    }

    public string JobElementShortLabel
    {
        // Writing here changes the plugin metadata in place and does not mark the element dirty.
        get => InternalItem?.JobElementHolder.JobElement.PluginMetadata.ShortLabel;
        set
        {
            InternalItem.JobElementHolder.JobElement.PluginMetadata.ShortLabel = value;
            RaisePropertyChanged();
        }
    }

    public JobElementHolder JobElementHolder
    {
        get => InternalItem?.JobElementHolder;
        set
        {
            // The holder is used both as the selection's holder and as its vector graphic element.
            Item = new SelectedJobElementHolder
            {
                JobElementHolder = value,
                VectorGraphicElement = value
            };

            if (value.JobElement is BaseFlowJobElement)
            {
                IsExpanded = true;
                // Flow elements expand and get one child view model for each child holder, in the
                // holders' order.
                foreach (var jobElementHolder in value.Children)
                {
                    var selectedJobElementHolder = new SelectedJobElementHolder
                    {
                        JobElementHolder = jobElementHolder,
                        VectorGraphicElement = jobElementHolder
                    };
                    // The lookup uses a freshly built key, so an existing view model is found only
                    // through SelectedJobElementHolder's equality. A child flow is always rebuilt,
                    // which rebuilds its own subtree in turn.
                    if (!_jobItemHolderService.JobItemHolderMap.ContainsKey(selectedJobElementHolder) ||
                        jobElementHolder.JobElement is BaseFlowJobElement)
                    {
                        var vm = _container.Resolve<JobElementHolderViewModel>();
                        vm.JobElementHolder = jobElementHolder;
                        // Parent has to be set after JobElementHolder, because the child's setter
                        // does not touch it.
                        vm.Parent = this;
                        _jobItemHolderService.JobItemHolderMap[selectedJobElementHolder] = vm;
                    }

                    ChildJobElementHolderViewModels.Add(
                        (JobElementHolderViewModel)
                        _jobItemHolderService.JobItemHolderMap[selectedJobElementHolder]);
                }
            }

            // Runs after Item is assigned, because the layer selections copy
            // Item.JobElementHolder.
            RefreshCommands();
            RenderOptionsVis = (value.JobElement is BaseAutomationJobElement) ? Visibility.Hidden : Visibility.Visible;
            RefreshShouldMark();
        }
    }

    public ObservableCollection<JobElementHolderViewModel> ChildJobElementHolderViewModels { get; }
    public ObservableCollection<LayerViewModel> Layers { get; }
    public JobElementHolderViewModel Parent { get; set; }

    public JobElementHolderViewModel(IUnityContainer container, JobItemHolderService jobItemHolderService,
        JobDefinitionService jobDefinitionService) : base(jobItemHolderService)
    {
        _container = container;
        _jobItemHolderService = jobItemHolderService;
        _jobDefinitionService = jobDefinitionService;
        ChildJobElementHolderViewModels = new ObservableCollection<JobElementHolderViewModel>();
        Layers = new ObservableCollection<LayerViewModel>();
        // Points the base class's view model reference at this instance, as the layer view models
        // do.
        this.JobElementHolderViewModel = this;
    }

    public void RefreshShortLabel()
    {
        RaisePropertyChanged(nameof(JobElementShortLabel));
    }

    public void RefreshShouldMark()
    {
        RaisePropertyChanged(nameof(ShouldMark));
    }

    public void RefreshCommands()
    {
        // Only markable vector graphics have layers. For any other element, Layers stays as it is.
        if (JobElementHolder.JobElement is not BaseMarkableVectorGraphic markableVectorGraphic) return;

        // Old layer view models are disposed before the collection is cleared, so their map
        // entries do not outlive them.
        foreach (var layerViewModel in Layers)
            layerViewModel.Dispose();
        Layers.Clear();
        // ToList takes a snapshot of the engine's layers before view models are created for them.
        foreach (var layer in markableVectorGraphic.VectorGraphicEngine.Layers.ToList())
        {
            var layerViewModel = _container.Resolve<LayerViewModel>();
            layerViewModel.JobElementHolderViewModel = this;
            layerViewModel.Parent = this;
            // Item must be set before the map write below, because it serves as the key.
            layerViewModel.Item = new SelectedLayer
            {
                JobElementHolder = Item.JobElementHolder,
                VectorGraphicElement = layer
            };

            Layers.Add(layerViewModel);

            _jobItemHolderService.JobItemHolderMap[layerViewModel.Item] = layerViewModel;
            layerViewModel.RefreshCommands();
        }
    }

    public override (ISet<int>, ISet<int>) FindPensInUse()
    {
        var allPens = new HashSet<int>();
        var allFillingPens = new HashSet<int>();

        switch (JobElementHolder.JobElement)
        {
            case BaseFlowJobElement:
                foreach (var jobElementViewModel in ChildJobElementHolderViewModels)
                {
                    // The first element of the child's tuple is its outline set, whatever the
                    // local names say, and it goes into allPens.
                    var (fillPens, outlinePens) = jobElementViewModel.FindPensInUse();
                    allPens.UnionWith(fillPens);
                    allFillingPens.UnionWith(outlinePens);
                }

                break;

            case BaseMarkableVectorGraphic markableVectorGraphic:
            {
                // Each execution sequence's outline pen falls back to the engine's default pen.
                // For example, sequences with outline 3 and with none, and default 1, give [3, 1].
                var pens = markableVectorGraphic.ExecutionSequences
                    .Select(x => x.OutlinePenNumber ?? markableVectorGraphic.VectorGraphicEngine.DefaultPenNumber)
                    .ToList();
                allPens.UnionWith(markableVectorGraphic.VectorGraphicEngine.GetPenNumbers(pens).Item1);
                // For filling, the fallback order is the filling pen, then the outline pen, then
                // the default. With filling 5 and outline 3, the pen is 5. With neither set and
                // default 1, it is 1.
                pens = markableVectorGraphic.ExecutionSequences
                    .Select(x => x.FillingPenNumber ??
                                x.OutlinePenNumber ??
                                markableVectorGraphic.VectorGraphicEngine.DefaultPenNumber)
                    .ToList();
                allFillingPens.UnionWith(
                    markableVectorGraphic.VectorGraphicEngine.GetFillingPenNumbers(pens));
                break;
            }

            case BaseMarkableBitmapGraphic markableBitmapGraphic:
            {
                // Bitmaps contribute only outline pens, using the bitmap's own pen as the
                // fallback, so their filling set stays empty.
                var pens = markableBitmapGraphic.ExecutionSequences
                    .Select(x => x.OutlinePenNumber ?? markableBitmapGraphic.PenNumber).ToList();
                allPens.UnionWith(pens);
                break;
            }
        }

        return (allPens, allFillingPens);
    }

    public void Dispose()
    {
        // The entry is removed first, then the subtree is disposed recursively through the
        // children and the layers.
        _jobItemHolderService.JobItemHolderMap.TryRemove(Item, out _);

        foreach (var jobElementHolderViewModel in ChildJobElementHolderViewModels)
            jobElementHolderViewModel.Dispose();

        foreach (var layerViewModel in Layers)
            layerViewModel.Dispose();
    }

    public JobElementTooltipViewModel ToolTip
    {
        // A new tooltip is built on every read, from current statistics and from the pen search
        // over the tree.
        get
        {
            var jobElementStatistics = _jobDefinitionService.ActiveJobDefinition
                .GetJobElementStatistics(Item.JobElementHolder.JobElement.JobElementID).ToArray();
            var markableJobElement = JobElementHolder.JobElement as BaseMarkableJobElement;
            var markableBitmapGraphic = markableJobElement as BaseMarkableBitmapGraphic;
            // Contour and filling scan lines are added over all statistics. Missing parts count as
            // 0, and an empty statistics list gives 0.
            var scanLineCount =
                jobElementStatistics.Select(s => s.Contour?.ScanLines ?? 0).DefaultIfEmpty(0).Sum() +
                jobElementStatistics.Select(s => s.Filling?.ScanLines ?? 0).DefaultIfEmpty(0).Sum();
            var (pensInUse, fillingPensInUse) = FindPensInUse();

            var jobElementTooltipViewModel = new JobElementTooltipViewModel
            {
                JobElementLabel = JobElementHolder.JobElement.GetType().Name,
                IsBinningEnabled = JobElementHolder.JobElement.Condition.UseCondition,
                IsMarkEnabled = markableJobElement?.MarkableConfiguration.MarkerProfile.ShouldMark,
                Passes = markableJobElement?.ExecutionSequences is { } es &&
                         es.Any(e => e.Executions == -1)
                    ? "∞"
                    : markableJobElement?.ExecutionSequences?.Sum(e => e.Executions).ToString(),
                Pens = markableJobElement?.ExecutionSequences is null
                    ? null
                    : string.Join(",",
                        pensInUse.Concat(fillingPensInUse).Distinct().OrderBy(i => i)
                            .Select(i => $"#{i}")),
                ExecutionTime = TimeSpan.FromMilliseconds(jobElementStatistics
                    .Select(s => s.GetExecutionTime().TotalMilliseconds).DefaultIfEmpty().Sum()),
                NumberOfLayers = Layers.Count == 0 ? null : Layers.Count,
                NumberOfPaths = jobElementStatistics.Select(s => s.Contour?.PathCount).DefaultIfEmpty().Sum() is
                    0 or null && markableBitmapGraphic is null
                    ? null
                    : jobElementStatistics.Select(s => s.Contour?.PathCount).DefaultIfEmpty().Sum(),
                BitmapDpi = markableBitmapGraphic?.MarkerProfile.Resolution.ToString(", "),
                BitmapMode = markableBitmapGraphic?.MarkerProfile.BitmapMode,
                IsBidirectionalBitmap = markableBitmapGraphic?.MarkerProfile.Bidirectional,
                NumberOfScanLines = scanLineCount == 0 ? null : scanLineCount,
                NumberOfChildren = (JobElementHolder.JobElement as BaseLoopFlow)?.Children.Count() == 0
                    ? null
                    : (JobElementHolder.JobElement as BaseLoopFlow)?.Children.Count(),
                SingleOutput = (JobElementHolder.JobElement as BaseLoopFlow)?.OutputSingleJobElement
            };

            return jobElementTooltipViewModel;
        }
    }

    /// <summary>
    /// Reads the label straight from the plugin metadata, the same source that JobElementShortLabel
    /// reads and writes.
    /// </summary>
    internal override string DoGetLabel()
    {
        return Item.JobElementHolder.JobElement.PluginMetadata.ShortLabel;
    }
}
