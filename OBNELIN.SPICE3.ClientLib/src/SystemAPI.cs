namespace OBNELIN.SPICE3.ClientLib {
    using System.Linq;

    /// <summary>
    /// SystemAPI implements IConfigAPI so system configuration is handled through the same Load,
    /// Store, Get and Set methods as other configurations.
    /// </summary>
    public class SystemAPI : Spice3API, IConfigAPI<SystemConfig> {

        internal SystemAPI(ClientAPI client) : base(client) {
        }

        /// <summary>
        ///   Gets the firmware version enabled on the target SPICE3(TM) Card.
        /// </summary>
        /// <returns>the firmware version as string.</returns>
        [SPICE3APICALL]
        public string GetFirmwareVersion() {
            return Client.Adapter.Call<string>("GetFirmwareVersion");
        }

        /// <summary>
        ///   Gets the product version of the firmware on the target SPICE3(TM) Card.
        /// </summary>
        /// <returns>the product version of the firmware as string.</returns>
        [SPICE3APICALL]
        public string GetFirmwareProductVersion() {
            return Client.Adapter.Call<string>("GetFirmwareProductVersion");
        }

        /// <summary>
        ///   Gets the FPGA version on the target SPICE3(TM) Card.
        /// </summary>
        /// <returns>the FPGA version as string. It is a hexadecimal number.</returns>
        [SPICE3APICALL]
        public string GetFpgaVersion() {
            return Client.Adapter.Call<string>("GetFpgaVersion");
        }

        /// <summary>
        ///   Gets the linux OS version on the target SPICE3(TM) Card.
        /// </summary>
        /// <returns>the OS version as string.</returns>
        [SPICE3APICALL]
        public string GetOSVersion() {
            return Client.Adapter.Call<string>("GetOSVersion");
        }

        /// <summary>
        ///   Gets the serial number of the card.
        /// </summary>
        /// <returns>the card serial number.</returns>
        [SPICE3APICALL]
        public string GetCardSerialNumber() {
            return Client.Adapter.Call<string>("GetCardSerialNumber");
        }

        /// <summary>
        ///   Gets the current time in UTC.
        /// </summary>
        /// <returns>current time in UTC.</returns>
        [SPICE3APICALL]
        public System.DateTime GetUniversalTime() {
            return Client.Adapter.Call<System.DateTime>("GetUniversalTime");
        }

        /// <summary>
        ///   Gets the current local time.
        /// </summary>
        /// <returns>the current time in the timezone set for this SPICE3(TM) Card.</returns>
        [SPICE3APICALL]
        public System.DateTime GetTime() {
            return Client.Adapter.Call<System.DateTime>("GetTime");
        }

        /// <summary>
        ///   Sets the system time and updates all references in the SPICE3(TM) Card time keeping system. This call may take a significant amount of time to return (&lt;10s)
        /// </summary>
        /// <param name="time">time to set the system to; it is converted to UTC.</param>
        [SPICE3APICALL]
        public void SetSystemTime(System.DateTime time) {
            // Converted to UTC before sending, so a local or unspecified DateTime is interpreted
            // by this machine's time zone, not the card's.
            Client.Adapter.Call("SetSystemTime", time.ToUniversalTime());
        }

        /// <summary>
        ///   Gets the supported time zones.
        /// </summary>
        /// <returns>the list of supported time zones.</returns>
        [SPICE3APICALL]
        public System.Collections.Generic.List<TimeZone> GetSupportedTimeZones() {
            // Received as an array and copied into a List to keep the public return type
            // consistent with other list methods.
            return Client.Adapter.Call<TimeZone[]>("GetSupportedTimeZones").ToList();
        }

        /// <summary>
        ///   Loads SPICE3(TM) system related configuration from non-volatile store into system memory to make it active.
        /// </summary>
        [SPICE3APICALL]
        public void LoadConfig() {
            Client.Adapter.Call("LoadSystemConfig");
        }

        /// <summary>
        ///   Stores the current SPICE3(TM) systems configuration into non-volatile memory.
        /// </summary>
        [SPICE3APICALL]
        public void StoreConfig() {
            Client.Adapter.Call("StoreSystemConfig");
        }

        /// <summary>
        ///   Queries the SPICE3(TM) settings.
        /// </summary>
        /// <returns>SPICE3(TM) settings.</returns>
        [SPICE3APICALL]
        public SystemConfig GetConfig() {
            return Client.Adapter.Call<SystemConfig>("GetSystemConfig");
        }

        /// <summary>
        ///   Sets the SPICE3(TM) system configuration.
        /// </summary>
        /// <param name="config">system configuration.</param>
        [SPICE3APICALL]
        public void SetConfig(SystemConfig config) {
            Client.Adapter.Call("SetSystemConfig", config);
        }

        /// <summary>
        ///   Gets the maximum number of concurrent Connections on SPICE3(TM) Card.
        /// </summary>
        /// <returns>maximum number of concurrent connections.</returns>
        [SPICE3APICALL]
        public int GetConnectionLimit() {
            return Client.Adapter.Call<int>("GetConnectionLimit");
        }

        /// <summary>
        ///   Resets SPICE3(TM) to factory defaults. All stored variables and configurations are replaced by their defaults.
        /// </summary>
        [SPICE3APICALL]
        public void ResetToDefaults() {
            // The caller's timeout is saved so it can be restored whatever happens during the
            // reset.
            int timeout = Client.Timeout;
            try {
                // Only raised, never lowered: a caller timeout above 60000 ms, that is 60 s, stays
                // in force.
                if (timeout < 60000) {
                    Client.Timeout = 60000;
                }
                Client.Adapter.Call("ResetToDefaults");
            }
            finally {
                // Restored in finally so a failed or timed-out reset does not leave the longer
                // timeout in place for later calls.
                Client.Timeout = timeout;
            }

            // make sure no events are left in the queue
            Client.List.ClearPendingEvents();
        }

        /// <summary>
        ///   Resets the operating state and reboots the SPICE3(TM).
        /// </summary>
        [SPICE3APICALL]
        public void ResetOperatingState() {
            // The card reboots here, so the connection may drop while this call is still waiting
            // for its reply.
            Client.Adapter.Call("ResetOperatingState");
        }

        /// <summary>
        ///   Queries the operating state.
        /// </summary>
        /// <returns>state of operation.</returns>
        [SPICE3APICALL]
        public OperatingState GetOperatingState() {
            return Client.Adapter.Call<OperatingState>("GetOperatingState");
        }
    }

}
