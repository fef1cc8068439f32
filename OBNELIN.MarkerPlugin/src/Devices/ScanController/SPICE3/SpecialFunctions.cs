/*
 * Defines per-function pin enums, settings types for the card's special functions and a container
 * holding one instance of each. PinSettings keeps a pin whose encoded number carries both port and
 * pin and returns it unchanged as its value. DistanceSensorTriggerSettings instead pairs a freely
 * chosen port with the low byte of its pin. It reports port, pin and an enabled flag through
 * GetPortPin. SpecialFunctions creates all instances once, and GetSettings hands them out in a
 * fixed order.
 */
using System;
using System.Collections.Generic;
using OBNELIN.SPICE3;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
    // Pin values: port in bits 8 and up, pin in the low byte; None (bit 16) matches no pin.
    public enum StartMarkPin { None = 1 << 16, LaserIn0 = IOPort.LaserIn << 8, LaserIn1 = (IOPort.LaserIn << 8) + 1 }
    public enum AbortMarkPin { None = 1 << 16, LaserIn0 = IOPort.LaserIn << 8, LaserIn1 = (IOPort.LaserIn << 8) + 1 }
    public enum PartSensorPin { None = 1 << 16, LaserIn0 = IOPort.LaserIn << 8, LaserIn1 = (IOPort.LaserIn << 8) + 1 }
    public enum LaserAlarmPin { None = 1 << 16, LaserIn0 = IOPort.LaserIn << 8, LaserIn1 = (IOPort.LaserIn << 8) + 1 }
    public enum LaserSyncPin { None = 1 << 16, LaserIn0 = IOPort.LaserIn << 8, LaserIn1 = (IOPort.LaserIn << 8) + 1 }
    /// <summary>
    /// Output pin enums offer three pins and input ones two. Every enum here gives None the same
    /// number 1 &lt;&lt; 16, which PinSettings relies on.
    /// </summary>
    public enum ArmLaserPin { None = 1 << 16, LaserOut0 = IOPort.LaserOut << 8, LaserOut1 = (IOPort.LaserOut << 8) + 1, LaserOut2 = (IOPort.LaserOut << 8) + 2 }
    public enum PilotPin { None = 1 << 16, LaserOut0 = IOPort.LaserOut << 8, LaserOut1 = (IOPort.LaserOut << 8) + 1, LaserOut2 = (IOPort.LaserOut << 8) + 2 }

    /// <summary>
    /// A special function of the card placed on one pin of the laser connector.
    /// </summary>
    public class PinSettings<TPin> : BaseSpecialFunctionSettings where TPin : struct, Enum
    {
        private readonly IODirection _direction;
        private readonly string _label;

        public PinSettings(string label, IODirection direction)
        {
            _label = label;
            _direction = direction;
            // A generic TPin cannot name its None member, so the default is built from the shared
            // number 1 << 16. Every pin enum in this file maps that number to None.
            Pin = (TPin)Enum.ToObject(typeof(TPin), 1 << 16);
        }

        public TPin Pin { get; set; }
        public override IODirection Direction => _direction;
        /// <summary>
        /// The raw encoded number, with port and pin together; None yields 65536.
        /// </summary>
        internal override int GetValue => Convert.ToInt32(Pin);
        public override string Label => _label;
    }

    /// <summary>
    /// Distance sensor trigger on a general purpose port: plain IO driven by the lists.
    /// </summary>
    public class DistanceSensorTriggerSettings<TPin> : BaseSpecialFunctionSettings where TPin : struct, Enum
    {
        private readonly IODirection _direction;
        private readonly string _label;

        public DistanceSensorTriggerSettings(string label, IODirection direction, TPin pin)
        {
            _label = label;
            _direction = direction;
            Pin = pin;
        }

        public bool IsEnabled { get; set; }
        /// <summary>
        /// Starts at the IOPort value numbered 0.
        /// </summary>
        public IOPort Port { get; set; } = 0;
        public TPin Pin { get; set; }
        public override IODirection Direction => _direction;
        /// <summary>
        /// The pin enum contributes only its low byte, and the port comes from Port. For example,
        /// Port numbered 3 with a pin whose low byte is 2 gives 2 + 3 * 256 = 770. None masks to
        /// pin 0, so this value alone does not tell it apart from a real pin 0.
        /// </summary>
        internal override int GetValue => (Convert.ToInt32(Pin) & 0xFF) + ((int)Port << 8);
        internal override int Function => 0;
        public override string Label => _label;

        internal override void GetPortPin(out IOPort port, out int pin, out bool enabled)
        {
            port = Port;
            pin = Convert.ToInt32(Pin) & 0xFF;
            // Enabled needs both IsEnabled and a pin other than None. Without the None test, a
            // None pin would be reported as an enabled pin 0.
            enabled = IsEnabled && Convert.ToInt32(Pin) != 1 << 16;
        }
    }

    /// <summary>
    /// The special functions of the card's IO: laser connector signals, mark and execution in
    /// progress outputs, camera and distance sensor triggers.
    /// </summary>
    public class SpecialFunctions
    {
        /// <summary>
        /// All PinSettings start at None; the strings are the display labels.
        /// </summary>
        public PinSettings<StartMarkPin> StartMark { get; } = new PinSettings<StartMarkPin>("Start mark", IODirection.Input);
        public PinSettings<AbortMarkPin> AbortMark { get; } = new PinSettings<AbortMarkPin>("Abort mark", IODirection.Input);
        public PinSettings<PartSensorPin> PartSensor { get; } = new PinSettings<PartSensorPin>("Part sensor", IODirection.Input);
        public PinSettings<LaserAlarmPin> LaserAlarm { get; } = new PinSettings<LaserAlarmPin>("Laser alarm", IODirection.Input);
        public LaserSyncSettings LaserSync { get; } = new LaserSyncSettings();
        public PinSettings<ArmLaserPin> ArmLaser { get; } = new PinSettings<ArmLaserPin>("Arm laser", IODirection.Output);
        public PinSettings<PilotPin> Pilot { get; } = new PinSettings<PilotPin>("Pilot", IODirection.Output);
        /// <summary>
        /// Mark and execution in progress share one settings type and differ only by label.
        /// </summary>
        public MIPSettings Mip { get; } = new MIPSettings("Mark in progress");
        public MIPSettings Eip { get; } = new MIPSettings("Execution in progress");
        public CameraTriggerInSettings CameraTriggerIn { get; } = new CameraTriggerInSettings();
        public CameraTriggerOutSettings CameraTriggerOut { get; } = new CameraTriggerOutSettings();
        /// <summary>
        /// Unlike PinSettings, these take their starting pin from the caller. Both start at None
        /// with IsEnabled false.
        /// </summary>
        public DistanceSensorTriggerSettings<DistanceSensorTriggerInPin> DistanceSensorTriggerIn { get; } =
            new DistanceSensorTriggerSettings<DistanceSensorTriggerInPin>("Distance sensor trigger in", IODirection.Input, DistanceSensorTriggerInPin.None);
        public DistanceSensorTriggerSettings<DistanceSensorTriggerOutPin> DistanceSensorTriggerOut { get; } =
            new DistanceSensorTriggerSettings<DistanceSensorTriggerOutPin>("Distance sensor trigger out", IODirection.Output, DistanceSensorTriggerOutPin.None);

        /// <summary>
        /// Builds a new list of the 13 settings in this fixed order on each call. The items are the
        /// same instances this object holds, so edits made through the list change these settings.
        /// </summary>
        public IReadOnlyList<BaseSpecialFunctionSettings> GetSettings() => new List<BaseSpecialFunctionSettings>
        {
            StartMark, AbortMark, PartSensor, LaserAlarm, LaserSync, ArmLaser, Pilot, Mip, Eip,
            CameraTriggerIn, CameraTriggerOut, DistanceSensorTriggerIn, DistanceSensorTriggerOut
        };
    }
}
