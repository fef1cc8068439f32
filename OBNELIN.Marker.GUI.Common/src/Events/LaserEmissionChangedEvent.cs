/*
 * Prism event that carries a list of job definitions to subscribers.
 */
using System.Collections.Generic;

using Prism.Events;

using OBNELIN.Marker.Job;

namespace OBNELIN.Marker.GUI.Common.Events
{
    public class LaserEmissionChangedEvent : PubSubEvent<IList<JobDefinition>>
    {
    }
}
