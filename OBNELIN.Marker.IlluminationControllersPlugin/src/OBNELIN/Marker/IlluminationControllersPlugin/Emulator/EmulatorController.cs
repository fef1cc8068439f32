#region using

using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System;
using System.Xml.Serialization;
using Newtonsoft.Json;
using OBNELIN.Marker.IlluminationControllersPlugin.Base;
using OBNELIN.Marker.IlluminationControllersPlugin.Properties;

#endregion

namespace OBNELIN.Marker.IlluminationControllersPlugin.Emulator
{
    /// <summary>
    ///     Emulated illumination controller, used when no hardware is attached.
    /// </summary>
    internal class EmulatorController : IIlluminationController
    {
        #region IIlluminationController Implementation

        /// <summary>
        /// Backing field for SerialNumber. It has no default other than zero, so ControllerID and
        /// Caption read zero until a value is assigned.
        /// </summary>
        private int _serialNumber;

        /// <summary>
        /// Channel configuration data list.
        /// </summary>
        private List<ChannelConfigurationData> _channelConfigurationData;

        /// <summary>
        /// Stored and returned only. Nothing in the emulator runs a monitor on this interval.
        /// </summary>
        private int _communicationsMonitorInterval;

        #region Info

        /// <summary>
        ///     The controller identifier
        /// </summary>
        public string ControllerID
        {
            get
            {
                // The ID combines the fixed manufacturer name with the serial number. Two
                // emulators with the same serial number therefore get the same ID.
                return string.Format(
                    Resources.String_Format_ControllerIDFormat, 
                    this.Manufacturer, 
                    this.SerialNumber);
            }
        }

        /// <summary>
        ///     The controller manufacturer
        /// </summary>
        public string Manufacturer
        {
            get
            {
                return Resources.String_ManufacturerName;
            }
        }

        /// <summary>
        ///     The controller model number
        /// </summary>
        public string Model
        {
            get
            {
                return Resources.String_ModelName;
            }
        }

        /// <summary>
        ///     The controller serial number
        /// </summary>
        public int SerialNumber
        {
            get
            {
                return this._serialNumber;
            }

            set
            {
                this._serialNumber = value;
            }
        }

        /// <summary>
        ///     The controller MAC address
        /// </summary>
        public string MACAddress
        {
            get
            {
                // The emulator has no network identity, so both address properties report an empty
                // string instead of null.
                return string.Empty;
            }
        }

        /// <summary>
        ///     The controller IP address
        /// </summary>
        public string IPAddress
        {
            get
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The controller caption
        /// </summary>
        public string Caption
        {
            get
            {
                // The caption depends only on the serial number and changes whenever SerialNumber
                // is set.
                return string.Format(Resources.String_Format_ControllerCaptionFormat, this.SerialNumber);
            }
        }

        #endregion

        #region Status

        /// <summary>
        ///     The last command successfully sent to the controller.
        /// </summary>
        public string LastCommand
        {
            get
            {
                // No commands are exchanged, so the last command and the last response are always
                // empty.
                return string.Empty;
            }
        }

        /// <summary>
        ///     The last response received from the controller.
        /// </summary>
        public string LastResponse
        {
            get
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Whether the communication channel is open, a <c>Boolean</c> value.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                // Always reports the channel as open, so callers that check IsOpen before use
                // never stop at the emulator.
                return true;
            }
        }

        /// <summary>
        /// Whether the controller is a Triniti controller, a <c>Boolean</c> value.
        /// </summary>
        public bool IsTrinitiController
        {
            get
            {
                // Always true, so callers take the Triniti-specific paths for the emulator.
                return true;
            }
        }

        /// <summary>
        /// Whether the controller is a lens controller, a <c>Boolean</c> value.
        /// </summary>
        public bool IsLensChannel
        {
            get
            {
                // Also always true, alongside the Triniti flag.
                return true;
            }
        }

        /// <summary>
        ///     The controller status message
        /// </summary>
        public string Status
        {
            get
            {
                // Status, connection status and command status are all fixed "unknown" texts,
                // because the emulator has no device to query.
                return Resources.String_ControllerStatus_Unknown;
            }
        }

        /// <summary>
        ///     The controller connection status message
        /// </summary>
        public string ConnectionStatus
        {
            get
            {
                return Resources.String_ConnectionStatus_Unknown;
            }
        }

        /// <summary>
        ///     The controller command status message
        /// </summary>
        public string CommandStatus
        {
            get
            {
                return Resources.String_CommandStatus_Unknown;
            }
        }

        #endregion

        /// <summary>
        ///     Channel configuration data list.
        /// </summary>
        public List<ChannelConfigurationData> ChannelConfigurationData
        {
            get
            {
                // Returns the list itself, not a copy, so callers that change it change the
                // emulator's channels.
                return this._channelConfigurationData;
            }
            set
            {
                this._channelConfigurationData = value;
            }
        }

        public int CommunicationsMonitorInterval 
        { 
            get
            {
                return this._communicationsMonitorInterval;
            }
            set
            {
                this._communicationsMonitorInterval = value;
            }
        }

        public int ChannelCount
        {
            get
            {
                // Requires ChannelConfigurationData to be assigned first. With a null list this
                // throws NullReferenceException, and with an empty list the count is zero.
                return this.ChannelConfigurationData.Count;
            }
        }

        #region Connection

        /// <summary>
        ///     Clears the communication errors. Does nothing for the emulator.
        /// </summary>
        public void ClearError()
        {
        }

        /// <summary>
        ///     Closes the connection. Does nothing for the emulator.
        /// </summary>
        public void Close()
        {
        }

        /// <summary>
        ///     Opens the connection. Does nothing for the emulator.
        /// </summary>
        public void Open()
        {
        }

        #endregion

        #region Commands

        #region ASCII Protocol Commands

        /// <summary>
        ///     Not supported by the emulator.
        /// </summary>
        /// <param name="command">The command string</param>
        public string SendCommand(string command)
        {
            // Raw command traffic has no emulated counterpart, so callers must not send commands
            // to the emulator.
            throw new NotImplementedException();
        }

        /// <summary>
        ///     Not supported by the emulator.
        /// </summary>
        /// <param name="command">The command string</param>
        void IIlluminationController.SendCommand(string command)
        {
            // The explicit interface version also throws, so a call through
            // IIlluminationController fails the same way as a direct call.
            throw new NotImplementedException();
        }

        #endregion

        #region EEPROM Commands

        /// <summary>
        ///     Not supported by the emulator.
        /// </summary>
        public void StoreConfiguration()
        {
            // Nothing is stored in hardware, so saving the configuration to EEPROM is not
            // available.
            throw new NotImplementedException();
        }

        #endregion

        #endregion

        #region Data Transfer

        public ControllerData ControllerData
        {
            get
            {
                // Both accessors throw. Whole-controller data transfer cannot be used with the
                // emulator.
                throw new NotImplementedException();
            }

            set
            {
                throw new NotImplementedException();
            }
        }

        #endregion

        #endregion
    }
}
