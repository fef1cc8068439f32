/*
 * Settings view that acts as its own binding source and holds a single ShouldExecute flag, stored
 * through the base view's SetProperty.
 */
using OBNELIN.Shared.GUI;

namespace OBNELIN.Marker.JobElement.GUI;

public partial class SharedAutomationJobElementSettingsView : BaseBindableView
{
    private bool _shouldExecute;
    public bool ShouldExecute { get => _shouldExecute; set => SetProperty(ref _shouldExecute, value, nameof(ShouldExecute)); }

    public SharedAutomationJobElementSettingsView()
    {
        // Bindings declared in the markup resolve against this view's own properties, such as
        // ShouldExecute.
        DataContext = this;
        InitializeComponent();
    }
}
