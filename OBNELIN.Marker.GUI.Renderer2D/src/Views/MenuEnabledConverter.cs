/*
 * Decides whether an action, named by the converter parameter, is enabled for an item view model.
 * The parameter holds tokens separated by underscores. Two flags are built: enableSplit from rules
 * that allow a token for an item type, and disableSplit from rules that forbid it. The result is
 * true only when some rule allows the token and none forbids it. Command items also depend on the
 * type of their vector graphic element and, for pathStart, on whether the parent path is closed.
 */
using System;
using System.Linq;
using System.Windows.Data;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using System.Diagnostics.CodeAnalysis;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.GUI.Common.JobItems;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    [SuppressMessage("CA1822", "CA1822:Mark members as static", Justification = "Is required")]
    public sealed class MenuEnabledConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value, or a parameter that is not a string, gives false.
            if (value == null || parameter is not string str)
                return false;

            // Contains compares whole tokens, so a parameter of splitPath does not match the split
            // rule.
            var args = str.Split(new char[] { '_' });

            // Holders, layers and paths are allowed for every token, and only the rules that
            // forbid tokens narrow them down.
            bool enableSplit = value is JobElementHolderViewModel
                || value is LayerViewModel
                || value is PathViewModel;

            // Metafile command items are allowed only for these tokens and for the
            // element-specific tokens further down.
            enableSplit |= value is MetafileCommandViewModel && args.Contains("settozero");
            enableSplit |= value is MetafileCommandViewModel && args.Contains("split");
            enableSplit |= value is MetafileCommandViewModel && args.Contains("joinsub");
            enableSplit |= value is MetafileCommandViewModel && args.Contains("joinpoints");
            enableSplit |= value is MetafileCommandViewModel && args.Contains("pathStart");
            enableSplit |= value is MetafileCommandViewModel && args.Contains("allbypaths");

            // Example: a PathViewModel with parameter sort has enableSplit true and disableSplit
            // true, so the result is false.
            bool disableSplit = value is PathViewModel && args.Contains("sort");
            disableSplit |= value is PathViewModel && args.Contains("closegaps");
            disableSplit |= value is PathViewModel && args.Contains("orientation");
            disableSplit |= (value is JobElementHolderViewModel
                || value is LayerViewModel
                || value is PathViewModel)
                && args.Contains("rearrange");
            disableSplit |= (value is LayerViewModel
                || value is PathViewModel)
                && args.Contains("emptylayers");
            disableSplit |= (value is LayerViewModel
                || value is PathViewModel)
                && args.Contains("joinlayers");
            disableSplit |= (value is JobElementHolderViewModel
                || value is LayerViewModel
                || value is PathViewModel)
                && args.Contains("splitPath");
            disableSplit |= value is PathViewModel && args.Contains("allbydrills");
            // Every item other than a holder is forbidden for sortlayername.
            disableSplit |= value is not JobElementHolderViewModel && args.Contains("sortlayername");

            if (value is MetafileCommandViewModel metafileCommandVm)
            {
                // Command items are also allowed by the type of their vector graphic element. A
                // PolyLineMetafileCommand with optimizationssub gives true, while an
                // ArcToMetafileCommand with doublepoints matches no rule and gives false.
                var element = metafileCommandVm.Item.VectorGraphicElement;

                enableSplit |= element is PolyLineMetafileCommand && args.Contains("doublepoints");
                enableSplit |= element is PolyLineMetafileCommand && args.Contains("rearrange");
                enableSplit |= element is PolyLineMetafileCommand && args.Contains("optimizationssub");
                enableSplit |= element is PolyLineMetafileCommand && args.Contains("joinstraightlines");
                enableSplit |= element is PolyLineMetafileCommand && args.Contains("removesub");
                enableSplit |= element is PolyLineMetafileCommand && args.Contains("duplicates");
                enableSplit |= element is PolyLineMetafileCommand && args.Contains("straightpoints");
                enableSplit |= element is PolyLineMetafileCommand && args.Contains("replacesub");
                enableSplit |= element is PolyLineMetafileCommand && args.Contains("polylinessub");
                enableSplit |= element is PolyLineMetafileCommand && args.Contains("circulararcs");
                enableSplit |= element is PolyLineMetafileCommand && args.Contains("quadraticcurves");
                enableSplit |= element is PolyLineMetafileCommand && args.Contains("cubiccurves");

                enableSplit |= element is ArcToMetafileCommand && args.Contains("optimizationssub");
                enableSplit |= element is ArcToMetafileCommand && args.Contains("replacesub");
                enableSplit |= element is ArcToMetafileCommand && args.Contains("circulararcssub");
                enableSplit |= element is ArcToMetafileCommand && args.Contains("lines");
                enableSplit |= element is ArcToMetafileCommand && args.Contains("polylines");
                enableSplit |= element is ArcToMetafileCommand && args.Contains("ellipticalarcs");
                enableSplit |= element is ArcToMetafileCommand && args.Contains("quadraticcurves");
                enableSplit |= element is ArcToMetafileCommand && args.Contains("cubiccurves");
                enableSplit |= element is ArcToMetafileCommand && args.Contains("joinsimilararcs");

                enableSplit |= element is EllipseToMetafileCommand && args.Contains("optimizationssub");
                enableSplit |= element is EllipseToMetafileCommand && args.Contains("replacesub");
                enableSplit |= element is EllipseToMetafileCommand && args.Contains("ellipticalarcssub");
                enableSplit |= element is EllipseToMetafileCommand && args.Contains("lines");
                enableSplit |= element is EllipseToMetafileCommand && args.Contains("polylines");
                enableSplit |= element is EllipseToMetafileCommand && args.Contains("circulararcs");
                enableSplit |= element is EllipseToMetafileCommand && args.Contains("quadraticcurves");
                enableSplit |= element is EllipseToMetafileCommand && args.Contains("cubiccurves");

                enableSplit |= element is QuadraticCurveToMetafileCommand && args.Contains("optimizationssub");
                enableSplit |= element is QuadraticCurveToMetafileCommand && args.Contains("replacesub");
                enableSplit |= element is QuadraticCurveToMetafileCommand && args.Contains("quadraticcurvessub");
                enableSplit |= element is QuadraticCurveToMetafileCommand && args.Contains("lines");
                enableSplit |= element is QuadraticCurveToMetafileCommand && args.Contains("polylines");
                enableSplit |= element is QuadraticCurveToMetafileCommand && args.Contains("circulararcs");

                enableSplit |= element is CubicCurveToMetafileCommand && args.Contains("optimizationssub");
                enableSplit |= element is CubicCurveToMetafileCommand && args.Contains("replacesub");
                enableSplit |= element is CubicCurveToMetafileCommand && args.Contains("cubiccurvessub");
                enableSplit |= element is CubicCurveToMetafileCommand && args.Contains("lines");
                enableSplit |= element is CubicCurveToMetafileCommand && args.Contains("polylines");
                enableSplit |= element is CubicCurveToMetafileCommand && args.Contains("circulararcs");

                // splitPath is allowed for every command, while an earlier rule forbids it for
                // holders, layers and paths, so only commands can have it.
                enableSplit |= args.Contains("splitPath");

                // This line assigns rather than combines, so for a command item only these two
                // rules can forbid a token. An EllipseToMetafileCommand with split is allowed by
                // the earlier command rule but forbidden here.
                disableSplit = element is EllipseToMetafileCommand && args.Contains("split");
                // For pathStart, the command's parent must be a PathViewModel, as the cast
                // assumes. The token is forbidden when that path's element is not closed.
                disableSplit |= args.Contains("pathStart")
                    && !((PathViewModel)metafileCommandVm.Parent).Item.VectorGraphicElement.IsClosed;
            }
            else if (args.Contains("pathStart"))
                disableSplit = true;

            return enableSplit && !disableSplit;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => null;
    }
}
