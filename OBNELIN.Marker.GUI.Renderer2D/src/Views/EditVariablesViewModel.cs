/*
 * Grid of variable rows whose rows come from the injected factory. It offers a command that asks
 * the rest of the application to refresh the variables.
 */
using System;
using System.Windows.Input;
using Prism.Commands;
using Prism.Events;
using OBNELIN.Marker.GUI.Common.Views;
using OBNELIN.Marker.GUI.Events;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
	public class EditVariablesViewModel : BaseSimpleGridViewModel<VariableViewModel>
	{
		public ICommand RefreshVariablesCommand { get; }
		
		public EditVariablesViewModel(IEventAggregator eventAggregator, Func<VariableViewModel> rowFactory) : base(rowFactory)
		{
			// The event carries no payload, so any subscriber reloads the variables on its own.
			RefreshVariablesCommand = new DelegateCommand(() => eventAggregator.GetEvent<RefreshVariablesEvent>().Publish());
		}
	}
}
