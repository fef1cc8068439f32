/*
 * Exposes the shared DebugConfiguration singleton for data binding.
 */
using Prism.Mvvm;

namespace OBNELIN.ScanfieldManager
{
    public class DebugConfigurationViewModel : BindableBase
    {
        public DebugConfiguration Configuration { get => DebugConfiguration.Instance; }
    }
}
