/*
 * Supplies the host with a list of custom UI entries, each a tuple of a title, a view type and a
 * third string. The constructor adds one entry that pairs the localized illumination title with
 * IlluminationView. The getter returns the list itself, so callers can add to it or change it.
 */
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Properties;
using System;

namespace OBNELIN.Marker.IlluminationControllersPlugin;

public class CustomUIsProvider : ICustomUIsProvider
{
	private readonly global::System.Collections.Generic.IList<global::System.ValueTuple<string, global::System.Type, string>> CustomUITypesList = new global::System.Collections.Generic.List<global::System.ValueTuple<string, global::System.Type, string>>();

	public global::System.Collections.Generic.IList<global::System.ValueTuple<string, global::System.Type, string>> CustomUITypes => CustomUITypesList;

	public CustomUIsProvider()
	{
		string title = GUIResources.IlluminationTitle;
		CustomUITypes.Add(new ValueTuple<string, Type, string>(title, typeof(IlluminationView), ca.cq.A()));
	}
}
