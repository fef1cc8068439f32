using System.Collections.Generic;
using Prism.Events;
using OBNELIN.Marker.GUI.Common.JobItems;

namespace OBNELIN.Marker.GUI.Events
{
    /// <summary>Payload: the metafile command whose point becomes the start of its path.</summary>
    public class PathStartChangedEvent : PubSubEvent<SelectedMetafileCommand> { }

    /// <summary>Payload: the items selected on the workspace canvas.</summary>
    public class WorkspaceSelectedItemsChangedEvent : PubSubEvent<IList<BaseSelectedJobItem>> { }
}
