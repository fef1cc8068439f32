/*
 * Exposes the controller's general purpose IO through Client.Adapter. Each method forwards its
 * port and values to one named controller command and returns that command's typed result.
 * SetConfig is the one method with client-side logic: it drops any port for which
 * Client.AdapterBoard.Valid reports true before the configuration is sent. The per-port getters
 * report what a port supports (pin and group counts, IO levels, directions, pin mappings), and the
 * setters change single settings without going through GpioConfig.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

using OBNELIN.SPICE3.ClientLib;

namespace OBNELIN.SPICE3.ClientLib
{
    /// <summary>
    /// ClientAPI entries responsible for the mangement of general purpose IO.
    /// </summary>
    public class GpioAPI : Spice3API, IConfigAPI<GpioConfig>
    {
        internal GpioAPI(ClientAPI client) : base(client)
        { }

        [SPICE3APICALL]
        public void LoadConfig()
        {
            Client.Adapter.Call("LoadGpioConfig");
        }

        [SPICE3APICALL]
        public void StoreConfig()
        {
            Client.Adapter.Call("StoreGpioConfig");
        }

        [SPICE3APICALL]
        public GpioConfig GetConfig()
        {
            return Client.Adapter.Call<GpioConfig>("GetGpioConfig");
        }

        /// <summary>
        /// Builds a fresh GpioConfig instead of editing the caller's object, so the passed config
        /// keeps every port it was given while the controller receives only the filtered copy.
        /// </summary>
        [SPICE3APICALL]
        public void SetConfig(GpioConfig config)
        {
            GpioConfig configNoCheck = new GpioConfig();
            // A port that Client.AdapterBoard.Valid accepts is left out, and the log message is
            // written only when adapter logging is on. For example, if the config holds two ports
            // and one of them is claimed by the adapter, the controller receives a config with
            // just the other port and the call still returns normally.
            foreach (KeyValuePair<IOPort, PortConfig> pair in config.Ports)
            {
                if (Client.AdapterBoard.Valid(pair.Key))
                {
                    if (Client.Adapter.IsLogging)
                        Client.Adapter.Log(String.Format("INFO: Excluding {0} from GpioConfig, because an adapter is programmed on this port.", pair.Key));
                }
                else
                    configNoCheck.Ports.Add(pair.Key, pair.Value);
            }
            // If every port is excluded, an empty GpioConfig is still sent.
            Client.Adapter.Call("SetGpioConfig", configNoCheck);
        }

        [SPICE3APICALL]
        public int GetPinCount(IOPort port)
        {
            return Client.Adapter.Call<int>("GpioGetPinCount", port);
        }

        [SPICE3APICALL]
        public int GetGroupCount(IOPort port)
        {
            return Client.Adapter.Call<int>("GpioGetGroupCount", port);
        }

        /// <summary>
        /// The returned arrays list the choices the port reports, which can be checked before
        /// calling SetIOLevel or SetDirections.
        /// </summary>
        [SPICE3APICALL]
        public IOVoltage[] GetSupportedIOLevels(IOPort port)
        {
            return Client.Adapter.Call<IOVoltage[]>("GpioGetSupportedIOLevels", port);
        }

        [SPICE3APICALL]
        public IODirection[] GetSupportedDirections(IOPort port)
        {
            return Client.Adapter.Call<IODirection[]>("GpioGetSupportedDirections", port);
        }

        [SPICE3APICALL]
        public IOPinMapping[] GetAvailableIOPinMappingList()
        {
            return Client.Adapter.Call<IOPinMapping[]>("GpioGetAvailableIOPinMappingList");
        }

        [SPICE3APICALL]
        public IOVoltage GetIOLevel(IOPort port)
        {
            return Client.Adapter.Call<IOVoltage>("GpioGetIOLevel", port);
        }

        [SPICE3APICALL]
        public void SetIOLevel(IOPort port, IOVoltage level)
        {
            Client.Adapter.Call("GpioSetIOLevel", port, level);
        }

        [SPICE3APICALL]
        public Polarity[] GetPolarities(IOPort port)
        {
            return Client.Adapter.Call<Polarity[]>("GpioGetPolarities", port);
        }

        /// <summary>
        /// Polarities, functions and directions are sent as whole arrays for the port and passed on
        /// exactly as given; their length is not compared here with GetPinCount.
        /// </summary>
        [SPICE3APICALL]
        public void SetPolarities(IOPort port, Polarity[] polarities)
        {
            Client.Adapter.Call("GpioSetPolarities", port, polarities);
        }

        [SPICE3APICALL]
        public Int32[] GetFunctions(IOPort port)
        {
            return Client.Adapter.Call<Int32[]>("GpioGetFunctions", port);
        }

        [SPICE3APICALL]
        public void SetFunctions(IOPort port, Int32[] functions)
        {
            Client.Adapter.Call("GpioSetFunctions", port, functions);
        }

        [SPICE3APICALL]
        public IODirection[] GetDirections(IOPort port)
        {
            return Client.Adapter.Call<IODirection[]>("GpioGetDirections", port);
        }

        [SPICE3APICALL]
        public void SetDirections(IOPort port, IODirection[] directions)
        {
            Client.Adapter.Call("GpioSetDirections", port, directions);
        }

        [SPICE3APICALL]
        public Double GetWriteDelay(IOPort port)
        {
            return Client.Adapter.Call<Double>("GpioGetWriteDelay", port);
        }

        [SPICE3APICALL]
        public void SetWriteDelay(IOPort port, Double delay)
        {
            Client.Adapter.Call("GpioSetWriteDelay", port, delay);
        }

        [SPICE3APICALL]
        public Double GetWriteWidth(IOPort port)
        {
            return Client.Adapter.Call<Double>("GpioGetWriteWidth", port);
        }

        [SPICE3APICALL]
        public void SetWriteWidth(IOPort port, Double width)
        {
            Client.Adapter.Call("GpioSetWriteWidth", port, width);
        }

        /// <summary>
        /// Read sends GpioRead and GetOutput sends GpioGetOutput. They are separate controller
        /// commands, and their results are not combined here.
        /// </summary>
        [SPICE3APICALL]
        public uint Read(IOPort port)
        {
            return Client.Adapter.Call<uint>("GpioRead", port);
        }

        [SPICE3APICALL]
        public uint GetOutput(IOPort port)
        {
            return Client.Adapter.Call<uint>("GpioGetOutput", port);
        }

        /// <summary>
        /// The PinAction and value are passed unchanged to GpioWrite; how the value is applied to
        /// the pins is decided by the controller.
        /// </summary>
        [SPICE3APICALL]
        public void Write(IOPort port, PinAction action, uint value)
        {
            Client.Adapter.Call("GpioWrite", port, action, value);
        }
    }
}
