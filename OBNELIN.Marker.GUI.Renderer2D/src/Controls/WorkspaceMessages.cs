/*
 * Defines the messages a workspace shows to the user: each UIMessage holds a fixed text, severity
 * and device, and the event args copy a sequence of them into a read-only list.
 */
using System.Collections.Generic;

namespace OBNELIN.Marker.GUI.Renderer2D.Controls;

public enum MessageSeverityType
{
    Information,
    Warning,
    Critical
}

public enum MessageDevice
{
    General
}

/// <summary>A message a workspace shows to the user, with its severity and the device it concerns.</summary>
public class UIMessage
{
    public UIMessage(string text, MessageSeverityType severity, MessageDevice device)
    {
        Text = text;
        Severity = severity;
        Device = device;
    }

    public string Text { get; }

    public MessageSeverityType Severity { get; }

    public MessageDevice Device { get; }

    public override string ToString() => $"{Severity}: {Text}";
}

public class WorkspaceMessagesChangedEventArgs : System.EventArgs
{
    public WorkspaceMessagesChangedEventArgs(IEnumerable<UIMessage> messages)
    {
        // The copy enumerates the sequence once, so later changes to the caller's collection do
        // not reach handlers.
        Messages = new List<UIMessage>(messages);
    }

    public IReadOnlyList<UIMessage> Messages { get; }
}
