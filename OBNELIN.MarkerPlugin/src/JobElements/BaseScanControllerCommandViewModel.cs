/*
 * View models for the scan controller command dialog; SetTraceLabelViewModel holds an optional
 * trace label and notifies bindings when it changes.
 */
using Prism.Mvvm;

namespace OBNELIN.MarkerPlugin.JobElements;

public abstract class BaseScanControllerCommandViewModel : BindableBase
{
	protected BaseScanControllerCommandViewModel()
	{
	}
}


public class SetTraceLabelViewModel : BaseScanControllerCommandViewModel
{
	private uint? _label;

	public uint? Label
	{
		get => _label;
		set => SetProperty(ref _label, value);
	}

}
