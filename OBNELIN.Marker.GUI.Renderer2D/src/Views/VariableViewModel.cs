using Prism.Mvvm;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
	/// <summary>
	/// One row of the job variable grid (EditVariablesViewModel builds the rows through its factory).
	/// </summary>
	public class VariableViewModel : BindableBase
	{
		private string _name;
		private string _value;

		public string Name
		{
			get => _name;
			set => SetProperty(ref _name, value);
		}

		public string Value
		{
			get => _value;
			set => SetProperty(ref _value, value);
		}
	}
}
