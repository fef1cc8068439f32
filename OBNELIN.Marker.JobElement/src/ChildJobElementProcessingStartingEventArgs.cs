/*
 * Event data carrying the parent and child processing holders and a markable configuration. Its
 * owner ID is visible only inside this assembly.
 */
using System;

namespace OBNELIN.Marker.JobElement
{
    public class ChildJobElementProcessingStartingEventArgs : EventArgs
    {
        public ProcessingHolder ParentJobElement { get; set; }
        public ProcessingHolder JobElement { get; set; }
        public MarkableConfiguration ProcessMarkableConfiguration { get; set; }
        internal Guid OwnerID { get; set; }
    }
}
