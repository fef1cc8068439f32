/*
 * Builds the remote interface tab. It reads the base configuration only for its instance count,
 * creating a default file when none exists, then creates that many RemoteInstance controls and
 * sets them as its data context.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using Prism.Events;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.GUI.Common.Services;

namespace OBNELIN.Marker.RemoteInterfacePlugin
{
    /// <summary>
    ///     Interaction logic for RemoteInterfaceView.xaml
    /// </summary>
    public partial class RemoteInterfaceView : UserControl
    {
        public ObservableCollection<RemoteInstance> RemoteInstances { get; private set; } = new ObservableCollection<RemoteInstance>();

        public RemoteInterfaceView(IEventAggregator eventAggregator, MarkerAPI markerAPI, JobDefinitionService jobDefinitionService)
        {
            InitializeComponent();
            var config = markerAPI.ConfigurationManager.LoadConfiguration<RiConfiguration>(RiConfiguration.ConfigurationFileName);
            if (config == null)
            {
                config = new RiConfiguration();
                markerAPI.ConfigurationManager.SaveConfiguration(config, RiConfiguration.ConfigurationFileName);
            }
            // At least one instance is created, even for a zero or negative count. A count of 3
            // gives indices 0, 1 and 2, and index 0 uses the same base configuration file read
            // here.
            var noOfInst = Math.Max(1, config.Instances);
            for (var i = 0; i < noOfInst; i++)
            {
                RemoteInstances.Add(new RemoteInstance(eventAggregator, markerAPI, jobDefinitionService, i));
            }
            DataContext = RemoteInstances;
        }

        /// <summary>
        /// Saves the connection settings of every remote instance (GuiElements' setters call it).
        /// </summary>
        internal void SaveSettings()
        {
            foreach (var instance in RemoteInstances)
            {
                instance.SaveSettings();
            }
        }
    }
}
