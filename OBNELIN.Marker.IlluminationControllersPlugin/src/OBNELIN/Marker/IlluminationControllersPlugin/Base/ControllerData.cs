/*
 * Holds a controller's status, identity and settings as observable properties so that bound views
 * update when a value changes. Each setter goes through SetProperty, which writes the field and
 * raises PropertyChanged only when the new value differs from the stored one. Copy pulls every
 * value from another instance into this one and fires change events just for the fields that
 * actually differ, so one shared instance can be refreshed in place while existing bindings stay
 * attached.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace OBNELIN.Marker.IlluminationControllersPlugin.Base
{
    public class ControllerData : INotifyPropertyChanged
    {
        string firmwareVersion;
        string hardwareVersion;
        int errorCode;
        int eventCode1;
        int eventCode2;
        int returnCode;
        int internalTriggerMode;
        int internalTriggerPeriod;
        int keyboardLock;
        int keyboardLockCode;
        string directCommandReply;
        float controllerTemperature;
        float supplyVoltage;
        int controllerManufacturerID;
        int controllerRangeID;
        int controllerSpecialID;
        string controllerUserName;


        public string FirmwareVersion { get => firmwareVersion; set => SetProperty(ref firmwareVersion, value); }
        public string HardwareVersion { get => hardwareVersion; set => SetProperty(ref hardwareVersion, value); }
        public int ErrorCode { get => errorCode; set => SetProperty(ref errorCode, value); }
        public int EventCode1 { get => eventCode1; set => SetProperty(ref eventCode1, value); }
        public int EventCode2 { get => eventCode2; set => SetProperty(ref eventCode2, value); }
        public int ReturnCode { get => returnCode; set => SetProperty(ref returnCode, value); }
        public int InternalTriggerMode { get => internalTriggerMode; set => SetProperty(ref internalTriggerMode, value); }
        public int InternalTriggerPeriod { get => internalTriggerPeriod; set => SetProperty(ref internalTriggerPeriod, value); }
        public int KeyboardLock { get => keyboardLock; set => SetProperty(ref keyboardLock, value); }
        public int KeyboardLockCode { get => keyboardLockCode; set => SetProperty(ref keyboardLockCode, value); }
        public string DirectCommandReply { get => directCommandReply; set => SetProperty(ref directCommandReply, value); }
        public float ControllerTemperature { get => controllerTemperature; set => SetProperty(ref controllerTemperature, value); }
        public float SupplyVoltage { get => supplyVoltage; set => SetProperty(ref supplyVoltage, value); }
        public int ControllerManufacturerID { get => controllerManufacturerID; set => SetProperty(ref controllerManufacturerID, value); }
        public int ControllerRangeID { get => controllerRangeID; set => SetProperty(ref controllerRangeID, value); }
        public int ControllerSpecialID { get => controllerSpecialID; set => SetProperty(ref controllerSpecialID, value); }
        public string ControllerUserName { get => controllerUserName; set => SetProperty(ref controllerUserName, value); }

        /// <summary>
        /// Overwrites this instance from other field by field and returns this instance so calls
        /// can be chained. A null other resets every field: strings become null and numbers become
        /// 0, so Copy(null) clears the object and raises notifications for each field that was not
        /// already at its default.
        /// </summary>
        public ControllerData Copy(ControllerData other)
        {
            FirmwareVersion = other?.FirmwareVersion;
            HardwareVersion = other?.HardwareVersion;
            // The null-conditional gives an int?, and ?? 0 turns the null case back into an int;
            // the float fields below work the same way with 0 as their default.
            ErrorCode = other?.ErrorCode ?? 0;
            EventCode1 = other?.EventCode1 ?? 0;
            EventCode2 = other?.EventCode2 ?? 0;
            ReturnCode = other?.ReturnCode ?? 0;
            InternalTriggerMode = other?.InternalTriggerMode ?? 0;
            InternalTriggerPeriod = other?.InternalTriggerPeriod ?? 0;
            KeyboardLock = other?.KeyboardLock ?? 0;
            KeyboardLockCode = other?.KeyboardLockCode ?? 0;
            DirectCommandReply = other?.DirectCommandReply;
            ControllerTemperature = other?.ControllerTemperature ?? 0;
            SupplyVoltage = other?.SupplyVoltage ?? 0;
            ControllerManufacturerID = other?.ControllerManufacturerID ?? 0;
            ControllerRangeID = other?.ControllerRangeID ?? 0;
            ControllerSpecialID = other?.ControllerSpecialID ?? 0;
            ControllerUserName = other?.ControllerUserName;
            return this;
        }


        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Returns true only when the value changed. For example, setting ErrorCode to 5 while it
        /// already holds 5 returns false and raises no event. CallerMemberName fills in the calling
        /// property's name, so the setters never pass it themselves.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            // Uses default equality, which compares strings by value and floats by exact value, so
            // a float that differs only slightly still counts as a change.
            if (EqualityComparer<T>.Default.Equals(storage, value))
            {
                return false;
            }

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }
        /// <summary>
        /// Copies the handler with ?. before invoking it, so having no subscribers is not an error.
        /// </summary>
        void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); 
        }
    }
}
