/*
 * Carries the tooltip values that JobElementHolderViewModel.ToolTip computes, all set once at
 * construction. Nullable members are left null where a value does not apply to the element, such
 * as the bitmap fields for non-bitmap elements or NumberOfChildren for elements that are not loop
 * flows.
 */
using System;
using Prism.Mvvm;
using OBNELIN.Marker.Profile.Model;

namespace OBNELIN.Marker.GUI.Renderer2D.Views;

public class JobElementTooltipViewModel : BindableBase
{
    public string JobElementLabel { get; init; }
    public bool IsBinningEnabled { get; init; }
    public bool? IsMarkEnabled { get; init; }
    public string? Pens { get; init; }
    public string? Passes { get; init; }
    public TimeSpan? ExecutionTime { get; init; }
    public int? NumberOfLayers { get; init; }
    public int? NumberOfPaths { get; init; }
    public string? BitmapDpi { get; init; }
    public BitmapMode? BitmapMode { get; init; }
    public bool? IsBidirectionalBitmap { get; init; }
    public int? NumberOfScanLines { get; init; }
    public int? NumberOfChildren { get; init; }
    public bool? SingleOutput { get; init; }
}
