using System;

namespace OBNELIN.SPICE3
{
    /// <summary>
    /// Power controller selection, a bit per controller (the server tests PowerController1 as a
    /// mask, and 1 is its default channel).
    /// </summary>
    [Flags]
    public enum PowerChannels
    {
        DontCare = 0,
        PowerController1 = 1, Channel1 = PowerController1, PowerChannel1 = PowerController1, POWER_P1 = PowerController1,
        Engine0 = PowerController1, Main = PowerController1, Default = PowerController1,
        PowerController2 = 2, Channel2 = PowerController2, Engine1 = PowerController2, Auxiliary = PowerController2,
        PowerControllerAll = 3, All = PowerControllerAll, Both = PowerControllerAll,
    }
}
