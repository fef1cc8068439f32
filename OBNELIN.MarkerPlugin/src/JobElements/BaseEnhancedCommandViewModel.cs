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

/// <summary>
/// Dialog model of one enhanced command: the single axis it goes to and its value.
/// </summary>
public class EnhancedCommandViewModel : BaseEnhancedCommandViewModel
{
	private OBNELIN.Marker.Common.Axes _axes = OBNELIN.Marker.Common.Axes.X;
	private uint _value;

	public OBNELIN.Marker.Common.Axes Axes
	{
		get => _axes;
		set => SetProperty(ref _axes, value);
	}

	public uint Value
	{
		get => _value;
		set => SetProperty(ref _value, value);
	}
}
