// Plain stand-in for the Gardasoft SDK's registers (a device SDK): a named value of a fixed type,
// the register names the illumination plug-in uses, and the collection that holds them by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Gardasoft.Controller.API.Model;

namespace Gardasoft.Controller.API.Model
{
    public class Register
    {
        private object _currentValue;

        public Register(string name, Type currentValueType)
        {
            Name = name;
            CurrentValueType = currentValueType;
        }

        public string Name { get; }

        public Type CurrentValueType { get; }

        /// <summary>
        /// A written value is converted to the register's type, e.g. an int or another enum to
        /// the ChannelMode of the register.
        /// </summary>
        public object CurrentValue
        {
            get => _currentValue;
            set => _currentValue = CurrentValueType.IsEnum
                ? Enum.ToObject(CurrentValueType, Convert.ToInt32(value))
                : Convert.ChangeType(value, CurrentValueType);
        }

        public enum Channel
        {
            Brightness,
            Brightness2,
            ChannelMode,
            ChannelTriggerInput,
            PulseDelay,
            PulseWidth,
            ChannelRetrigger,
            ChannelVoltageRating,
            ChannelCurrentRating,
            MaximumBrightness,
            MaximumCurrentRating,
            MaximumPulseWidth,
            ChannelLoadCurrent,
            ChannelLoadVoltage,
            ChannelTransistorVoltage,
            ChannelTransistorVoltageMin,
            ChannelSafePowerVoltage,
            ChannelTransistorPower,
            ChannelLoadPower,
            ChannelExpectedLoadVoltage,
            ChannelDutyCycle,
            ChannelTriggerCount,
            ChannelInputStatus,
            ChannelMeasurementsValid
        }

        public enum Controller
        {
            ErrorCode,
            InternalTriggerMode,
            InternalTriggerPeriod,
            KeyboardLock,
            KeyboardLockCode,
            DirectCommandReply,
            ControllerTemperature,
            SupplyVoltage,
            ControllerManufacturerID,
            ControllerRangeID,
            ControllerSpecialID
        }

        public enum ChannelMode
        {
            Continuous,
            Pulse,
            Switched,
            Selected
        }
    }
}

namespace Gardasoft.Controller.API.Managers
{
    public class RegisterManager : IEnumerable<Register>
    {
        private readonly List<Register> _registers;

        public RegisterManager(string name, IEnumerable<Register> registers)
        {
            Name = name;
            _registers = registers.ToList();
        }

        public string Name { get; }

        public Register this[string name] => _registers.First(r => r.Name == name);

        public IEnumerator<Register> GetEnumerator() => _registers.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
