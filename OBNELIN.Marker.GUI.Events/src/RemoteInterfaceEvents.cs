using GlmSharp;
using Prism.Events;

namespace OBNELIN.Marker.GUI.Events
{
    // Requests whose answer goes back through the reply callback in the payload (the remote interface's commands).

    public class RequestJobElementsEvent : PubSubEvent<Action<string>> { }
    public class RequestJobPensEvent : PubSubEvent<Action<string>> { }
    public class RequestSelectionCenterEvent : PubSubEvent<Action<string>> { }
    public class RequestPenNumbersEvent : PubSubEvent<(string JobElementLabel, Action<string> Reply)> { }
    public class RequestPensEvent : PubSubEvent<(string JobElementLabel, Action<string> Reply)> { }
    public class GetJobElementTransformationEvent : PubSubEvent<(string ElementLabel, Action<string> Reply)> { }
    public class SetJobElementTransformationEvent : PubSubEvent<(string ElementLabel, dvec3 Offset, dvec3 Scale, double Rotation, Action<string> Reply)> { }
    /// <summary>Payload: (element label, parameter, value) triples and the reply callback.</summary>
    public class SetJobElementTransformationsEvent : PubSubEvent<((string, string, string)[] Data, Action<string> Reply)> { }
    /// <summary>Payload: the pen number, (element label, property, value) triples and the reply callback.</summary>
    public class SetPenEvent : PubSubEvent<(string PenNumber, (string Element, string Property, string Value)[] KeyValues, Action<string> Reply)> { }
}
