/*
 * Backs the polygon settings panel with five nullable properties that the XAML binds to through
 * DataContext. Each property is read and written through the base class's masked accessors,
 * passing this view's runtime type. MarkablePolygon fills these properties when the panel opens
 * and reads them back in its callback, where a null means the element keeps its current value.
 */
using System.Windows;
using System.Windows.Controls;
using OBNELIN.Marker.Common.GUI;

namespace OBNELIN.MarkerPlugin.JobElements;

/// <summary>
/// Interaction logic for MarkablePolygonSettingView.xaml
/// </summary>
public partial class MarkablePolygonSettingView : BaseSettingsView, IHelpView
{
    #region Bindable properties

    private double? _jobElementRadius;
    public double? JobElementRadius
    {
        get => GetMaskedProperty(_jobElementRadius, GetType());
        set => SetMaskedProperty(ref _jobElementRadius, value, GetType());
    }
 
    private double? _jobElementCornerRadius;
    public double? JobElementCornerRadius
    {
        get => GetMaskedProperty(_jobElementCornerRadius, GetType());
        set => SetMaskedProperty(ref _jobElementCornerRadius, value, GetType());
    }
 
    private int? _jobElementSides;
    public int? JobElementSides
    {
        get => GetMaskedProperty(_jobElementSides, GetType());
        set => SetMaskedProperty(ref _jobElementSides, value, GetType());
    }
 
    private double? _jobElementSpokeRatio;
    public double? JobElementSpokeRatio
    {
        get => GetMaskedProperty(_jobElementSpokeRatio, GetType());
        set => SetMaskedProperty(ref _jobElementSpokeRatio, value, GetType());
    }
 
    private PolygonType? _jobElementPolygonType;
    public PolygonType? JobElementPolygonType
    {
        get => GetMaskedProperty(_jobElementPolygonType, GetType());
        set => SetMaskedProperty(ref _jobElementPolygonType, value, GetType());
    }

    #endregion

    /// <summary>
    /// Initializes a new instance of the <see cref="MarkablePolygonSettingView" /> class.
    /// </summary>
    public MarkablePolygonSettingView()
    {
        // Set before InitializeComponent so that bindings created while the XAML loads resolve
        // against this instance.
        DataContext = this;
        InitializeComponent();
    }

    /// <inheritdoc/>
    public string GetHelpID() => "nameddest_Chapter_Basic-Marking-Objects";
}
