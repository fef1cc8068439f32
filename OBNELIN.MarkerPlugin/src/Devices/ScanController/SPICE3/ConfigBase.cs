/*
 * Describes how special I/O functions are assigned to controller pins. Each subclass supplies a
 * direction, a label, a function number and an encoded value, and GetPortPin turns that into a
 * port, pin and enabled flag. The base version decodes the value itself. The camera trigger and
 * MIP subclasses skip the decoding and read their own Port, pin and IsEnabled directly. The camera
 * trigger versions also overwrite Polarity with the camera's trigger polarity each time they are
 * called.
 */
using OBNELIN.Marker.Device.Camera;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.SPICE3;
using Polarity = OBNELIN.Marker.Device.IOController.Polarity;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
    public abstract class BaseSpecialFunctionSettings
    {
        public abstract IODirection Direction { get; }
        public Polarity Polarity { get; set; } = Polarity.ActiveHigh;
        /// <summary>
        /// Encoded as port in the bits above the low byte and pin in the low byte; the base
        /// GetPortPin reads it back in that form.
        /// </summary>
        internal abstract int GetValue { get; }
        internal virtual int Function => 1;
        public abstract string Label { get; }

        internal virtual void GetPortPin(out IOPort port, out int pin, out bool enabled)
        {
            var value = GetValue;
            // 0x10000 is the one value treated as unassigned: it reports port 0, pin 0 and
            // disabled.
            if (value == 0x10000)
            {
                pin = 0;
                port = 0;
                enabled = false;
            }
            else
            {
                enabled = true;
                // Example: a value of 0x0305 decodes to pin 5 on port 3, and enabled is true.
                pin = value & 0xFF;
                port = (IOPort)(value >> 8);
            }
        }
    }


    public class LaserSyncSettings : BaseSpecialFunctionSettings
    {
        public override IODirection Direction => IODirection.Input;
        internal override int GetValue => (int)Pin;
        /// <summary>
        /// Function 2 only when the pin is LaserIn1; every other pin, including None, reports 1.
        /// </summary>
        internal override int Function => (Pin == LaserSyncPin.LaserIn1 ? 2 : 1);
        public override string Label => "Laser sync";
        public LaserSyncPin Pin { get; set; } = LaserSyncPin.None;
    }

    public class CameraTriggerOutSettings : BaseSpecialFunctionSettings
    {
        public bool IsEnabled { get; set; }
        public IOPort Port { get; set; } = 0;
        public override IODirection Direction => IODirection.Output;
        internal override int GetValue => BaseCamera.TriggerOutBit + ((int)Port << 8);
        internal override int Function => 0;
        public override string Label => "Camera trigger out";
        /// <summary>
        /// Calling this changes Polarity, so any polarity set earlier is replaced by the camera's
        /// trigger-out polarity.
        /// </summary>
        internal override void GetPortPin(out IOPort port, out int pin, out bool enabled)
        {
            port = Port;
            pin = BaseCamera.TriggerOutBit;
            enabled = IsEnabled;
            Polarity = BaseCamera.TriggerOutPolarity;
        }
    }

    public class CameraTriggerInSettings : BaseSpecialFunctionSettings
    {
        public bool IsEnabled { get; set; }
        public IOPort Port { get; set; } = 0;
        public override IODirection Direction => IODirection.Input;
        internal override int GetValue => BaseCamera.TriggerInBit + ((int)Port << 8);
        internal override int Function => 0;
        public override string Label => "Camera trigger in";

        internal override void GetPortPin(out IOPort port, out int pin, out bool enabled)
        {
            port = Port;
            pin = BaseCamera.TriggerInBit;
            enabled = IsEnabled;
            Polarity = BaseCamera.TriggerInPolarity;
        }
    }

    public class MIPSettings : BaseSpecialFunctionSettings
    {
        public MIPSettings()
        {
            Polarity = Polarity.ActiveLow;
        }
        /// <summary>
        /// Chains to the parameterless constructor so the ActiveLow default also applies when a
        /// label is given.
        /// </summary>
        public MIPSettings(string label = null) : this()
        {
            _label = label;
        }
        private string _label;
        public bool IsEnabled { get; set; }
        public override IODirection Direction => IODirection.Output;
        public int Pin { get; set; }
        public IOPort Port { get; set; } = IOPort.Port0;
        internal override int GetValue => Pin + ((int)Port << 8);
        internal override int Function => 0;
        public override string Label => _label;
        /// <summary>
        /// Unlike the camera overrides, this leaves Polarity alone, so the ActiveLow default or a
        /// caller-set value is kept.
        /// </summary>
        internal override void GetPortPin(out IOPort port, out int pin, out bool enabled)
        {
            port = Port;
            pin = Pin;
            enabled = IsEnabled;
        }
    }
}
