/*
 * Settings panel that binds to itself and exposes a SerialPortDefinitionViewModel, which is
 * created before InitializeComponent so XAML bindings find it on load.
 */
using OBNELIN.Shared.GUI;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3;

public partial class SPICE3SerialControllerSettingView : BaseBindableView
{
    private SerialPortDefinitionViewModel _serialPortDefinitionViewModel;

    public SPICE3SerialControllerSettingView()
    {
        SerialPortDefinitionViewModel = new SerialPortDefinitionViewModel();
        DataContext = this;
        InitializeComponent();
    }

    public SerialPortDefinitionViewModel SerialPortDefinitionViewModel
    {
        get => _serialPortDefinitionViewModel;
        set => SetProperty(ref _serialPortDefinitionViewModel, value);
    }
}
