using Prism.Ioc;
using Prism.Services.Dialogs;
using Prism.Unity;

using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Services;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace OBNELIN.Marker.GUI.Wrapper
{
	public abstract class ObrotorPrismApplicationBase : PrismBootstrapper
	{
		protected string SystemDirectory { get; set; }
		protected string UserDirectory { get; set; }
		
		public bool IsSafeMode { get; set; }
		public bool ShouldIgnoreDomain { get; set; }
		public bool ShouldForceLocalAuthenticationType { get; set; }
		/// <summary>
		/// When unset, the container from the base bootstrapper is used.
		/// </summary>
		public Func<IContainerExtension> CreateContainerExtensionDelegate { get; set; }
		/// <summary>
		/// When unset, no shell is created.
		/// </summary>
		public Func<System.Windows.DependencyObject> CreateShellDelegate { get; set; }
		public IList<string> Files { get; } = new List<string>();
		/// <summary>
		/// Captured when this object is constructed; the background permission task runs on this
		/// scheduler.
		/// </summary>
		public TaskScheduler TaskScheduler { get; set; } = TaskScheduler.Current;
		
		/// <summary>
		/// Empty directories are passed on to MarkerAPI as they are.
		/// </summary>
		public void OnStartup() => OnStartup(string.Empty, string.Empty);
		
		public void OnStartup(string systemDirectory, string userDirectory)
		{
			SystemDirectory = systemDirectory;
			UserDirectory = userDirectory;

			Run();
		}

		protected override IContainerExtension CreateContainerExtension()
		{
			return CreateContainerExtensionDelegate?.Invoke() ?? base.CreateContainerExtension();
		}

		protected override System.Windows.DependencyObject CreateShell()
		{
			return CreateShellDelegate?.Invoke();
		}

		/// <summary>
		/// As Prism's application does, the dialog service is one of the required types; the GUI's
		/// dialogs ("ShowPastePensConflictRequest", ...) are the ObrotorDialogService's. There is one
		/// list of custom UIs: the one LoadCustomUI fills is the one the main view and tool bar read.
		/// </summary>
		protected override void RegisterRequiredTypes(IContainerRegistry containerRegistry)
		{
			base.RegisterRequiredTypes(containerRegistry);
			containerRegistry.Register<IDialogService, ObrotorDialogService>();
			containerRegistry.RegisterSingleton<CustomUIService>();
		}

	}
}
