/*
 * Picks which context menu a workspace item shows, based on the kind of view model bound and, for
 * job elements, on the element type. The menus are plain settable properties, so whoever declares
 * the converter supplies them. Checks run in a fixed order and the first match wins; anything
 * unmatched, including null, gets OtherJobElementContextMenu.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using OBNELIN.Marker.GUI.Renderer2D.Views;
using OBNELIN.Marker.JobElement;

namespace OBNELIN.Marker.GUI.Renderer2D.Converters
{
    public class JobElementToContextMenuConverter : IValueConverter
    {
        public ContextMenu OtherJobElementContextMenu { get; set; }

        public ContextMenu MarkableVectorGraphicContextMenu { get; set; }

        public ContextMenu PersistentVectorGraphicContextMenu { get; set; }

        public ContextMenu MarkableJobElementContextMenu { get; set; }

        public ContextMenu FlowJobElementContextMenu { get; set; }

        public ContextMenu AutomationJobElementContextMenu { get; set; }

        public ContextMenu LayerContextMenu { get; set; }

        public ContextMenu TextLayerContextMenu { get; set; }

        public ContextMenu PathContextMenu { get; set; }

        public ContextMenu MetafileCommandContextMenu { get; set; }

        /// <summary>
        /// Tests are ordered from most specific to most general, so the markable vector graphic
        /// test comes first and wins over the markable job element test for an element that passes
        /// both.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // JobItem
            if (value is JobElementHolderViewModel jobElementHolderViewModel)
            {
                var jobElement = jobElementHolderViewModel.JobElementHolder.JobElement;
                // Markable vector graphic
                if (jobElement is BaseMarkableVectorGraphic baseMarkableVectorGraphic)
                {
                    // A vector graphic marked to persist gets its own menu; otherwise the ordinary
                    // markable vector graphic menu is used.
                    return baseMarkableVectorGraphic.PersistVectorGraphic ? PersistentVectorGraphicContextMenu : MarkableVectorGraphicContextMenu;
                }
                // Markable job element
                if (jobElement is BaseMarkableJobElement)
                {
                    return MarkableJobElementContextMenu;
                }
                // Flow job element
                if (jobElement is BaseFlowJobElement)
                {
                    return FlowJobElementContextMenu;
                }
                // Automation job element
                if (jobElement is BaseAutomationJobElement)
                {
                    return AutomationJobElementContextMenu;
                }
                // Other job element
                return OtherJobElementContextMenu;
            }
            // Layer
            if (value is LayerViewModel layerViewModel)
            {
                // Text layers get a separate menu from ordinary layers.
                return layerViewModel.IsTextLayer ? TextLayerContextMenu : LayerContextMenu;
            }
            // Path
            if (value is PathViewModel)
            {
                return PathContextMenu;
            }
            // MetafileCommand
            if (value is MetafileCommandViewModel)
            {
                return MetafileCommandContextMenu;
            }
            // Anything else
            return OtherJobElementContextMenu;
        }

        /// <summary>
        /// One-way only: a menu cannot be turned back into an item, so null is returned.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
