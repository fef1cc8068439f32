/*
 * Holds one WPF Visibility value and raises PropertyChanged on every assignment, even when the new
 * value equals the old one, so bound elements are always told to refresh.
 */
using System.ComponentModel;
using System.Windows;

namespace OBNELIN.Marker.IlluminationControllersPlugin;

public class ChannelVisibility : INotifyPropertyChanged
{
	private Visibility _visibility;

	public event PropertyChangedEventHandler? PropertyChanged;

	public Visibility Visibility
	{
		get
		{
			return _visibility;
		}
		set
		{
			_visibility = value;
			RaisePropertyChanged(ca.cq.a());
		}
	}

	private void RaisePropertyChanged(string propertyName)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}
}
