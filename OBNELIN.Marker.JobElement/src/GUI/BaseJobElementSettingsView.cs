using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.Device.IOController;
using System;

namespace OBNELIN.Marker.JobElement.GUI
{
    /// <summary>
    /// Base view whose hooks do nothing; derived views override them to react when a job step's
    /// condition settings change.
    /// </summary>
    public class BaseJobElementSettingsView : BaseSettingsView
    {
        /// <summary>
        /// A new item was selected from the use jump-if combo box definition
        /// </summary>
        /// <param name="useCondition">The use condition.</param>
        protected internal virtual void OnUseConditionChanged(Nullable<bool> useCondition)
        {
        }

        /// <summary>
        /// A new item was selected from the port combo box definition
        /// </summary>
        /// <param name="portDefinition">The port definition.</param>
        protected internal virtual void OnConditionSelectedPortChanged(PortDefinition portDefinition)
        {
        }
    }
}
