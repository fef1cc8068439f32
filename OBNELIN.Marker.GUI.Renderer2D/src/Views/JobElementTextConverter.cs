/*
 * Converts a drag payload into display text. When the value is a DragInfoWrapper whose Content is
 * one of four tuple lists, the label of each tuple's first item is joined with newlines, and
 * holders use JobElementShortLabel instead of Label. Any other value, including a wrapper with
 * null Content, falls back to value.ToString(). A null value gives null, and ConvertBack always
 * returns null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public sealed class JobElementTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return null;

            return (value as JobDefinitionViewModel.DragInfoWrapper)?.Content switch
            {
                IList<Tuple<MetafileCommandViewModel, PathViewModel, int>> metafileCommandList => string.Join("\n", metafileCommandList.Select(x => x.Item1.Label)),
                IList<Tuple<PathViewModel, LayerViewModel, int>> pathList => string.Join("\n", pathList.Select(x => x.Item1.Label)),
                IList<Tuple<LayerViewModel, JobElementHolderViewModel, int>> layerList => string.Join("\n", layerList.Select(x => x.Item1.Label)),
                IList<Tuple<JobElementHolderViewModel, JobElementHolderViewModel, int>> jobElementHolderList => string.Join("\n", jobElementHolderList.Select(x => x.Item1.JobElementShortLabel)),
                _ => value.ToString()
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => null;
    }
}
