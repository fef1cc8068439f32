using Prism.Mvvm;

namespace OBNELIN.MarkerPlugin.JobElements;

/// <summary>
/// Abstract base for enhanced-command view models; adds nothing beyond Prism property-change
/// support.
/// </summary>
public abstract class BaseEnhancedCommandViewModel : BindableBase
{
	protected BaseEnhancedCommandViewModel() { }
}
