/*
 * Picks a WPF data template for a job element item. Metadata items are mapped by loading their
 * SourceType name from the assembly that holds BaseJobElement and testing which base class it
 * derives from. Any other item gets HeaderTemplate.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement;


namespace OBNELIN.Marker.GUI.Plugin
{
    public class JobElementTemplateSelector : DataTemplateSelector
    {
        public DataTemplate HeaderTemplate { get; set; }
        public DataTemplate MarkableJobElementTemplate { get; set; }
        public DataTemplate AutomationJobElementTemplate { get; set; }

        public DataTemplate FlowJobElementTemplate { get; set; }
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is Metadata metadata)
            {
                string assemblyName = typeof(BaseJobElement).Assembly.GetName().Name;
                // If the name cannot be found in that assembly, Type.GetType returns null, every
                // IsAssignableFrom test below is false, and the item falls through to
                // HeaderTemplate.
                Type type = Type.GetType(metadata.SourceType + ", " + assemblyName);
                // The tests run in this order, so a type that satisfies more than one test gets
                // the first matching template.
                if (typeof(BaseMarkableJobElement).IsAssignableFrom(type))
                    return MarkableJobElementTemplate;

                if (typeof(BaseFlowJobElement).IsAssignableFrom(type))
                    return FlowJobElementTemplate;

                if (typeof(BaseAutomationJobElement).IsAssignableFrom(type))
                    return AutomationJobElementTemplate;
            }

            return HeaderTemplate;
        }
    }
}
