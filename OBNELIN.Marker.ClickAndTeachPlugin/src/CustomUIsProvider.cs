/*
 * Supplies the host with custom UI entries through ICustomUIsProvider. The constructor adds one
 * entry: the Click and Teach tab.
 */
using System.Collections.Generic;
using OBNELIN.Marker.GUI.Common;

namespace OBNELIN.Marker.ClickAndTeachPlugin
{
    public class CustomUIsProvider : ICustomUIsProvider
    {
        public IList<(string, System.Type, string)> CustomUITypes => _customUITypes;

        private readonly IList<(string, System.Type, string)> _customUITypes = new List<(string, System.Type, string)>();

        public CustomUIsProvider()
        {
            string clickAndTeachTabHeadline = OBNELIN.Marker.GUI.Common.Properties.GUIResources.ClickAndTeachTitle;
            // The tuple holds the tab headline, the view type and the tab image URI, in that
            // order. It is added through the public property, which returns the same list.
            CustomUITypes.Add((clickAndTeachTabHeadline, typeof(ClickAndTeachView), OBNELIN.Marker.ClickAndTeachPlugin.Properties.Resources.ImageSourceUriClickAndTeachTab));
        }
    }
}
