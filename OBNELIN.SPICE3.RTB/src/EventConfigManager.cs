/*
 * Answers whether an event of a given type fires for a given id, reading the per-type settings
 * from the loaded EventConfig.json on every query.
 */
using JetBrains.Annotations;
using System;

namespace OBNELIN.SPICE3.RTB;

[PublicAPI]
internal class EventConfigManager : ConfigManager<EventConfig>
{
    private const string _fileName = "EventConfig.json";

    internal static EventConfigManager Instance { get; } = new();

    private EventConfigManager() : base(_fileName) { }

    protected override void ApplyConfig()
    {
        // EventConfig is retrieved ad hoc
    }

    private static bool IsEnabled(EventStatus settings, int id)
    {
        // Exclusions invert the global switch: with EnableGlobally true an excluded id gives
        // false, and with it false only excluded ids give true.
        return !(settings.Exclusions.Contains(id) == settings.EnableGlobally);
    }

    internal bool IsIdleEnabled(int id, bool isAtLimit)
    {
        return IsEnabled(Instance.Config.EventSettings[isAtLimit ? EventType.IdleAtLimit : EventType.Idle], id);
    }

    internal bool IsDoneEnabled(int id)
    {
        return IsEnabled(Instance.Config.EventSettings[EventType.Done], id);
    }
}
