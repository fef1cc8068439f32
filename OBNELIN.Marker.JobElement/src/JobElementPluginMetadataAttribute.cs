using System;

namespace OBNELIN.Marker.JobElement
{
    /// <summary>
    /// Where a job element category is offered: its icon, its group and its place in the group.
    /// Derived element types inherit it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class JobElementPluginMetadataAttribute : Attribute
    {
        public JobElementPluginMetadataAttribute(string icon, string group, int order)
        {
            Icon = icon;
            Group = group;
            Order = order;
        }

        public string Icon { get; }

        public string Group { get; }

        public int Order { get; }
    }
}
