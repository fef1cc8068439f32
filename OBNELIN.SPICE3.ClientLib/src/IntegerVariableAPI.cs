/*
 * Manages named integer variables on the controller by forwarding each request as one adapter
 * command. Create sends both the name and its Variable.GetHash value. Every other call identifies
 * the variable only by that hash, so a name passed later must hash to the same value as the one
 * used in Create.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

using OBNELIN.SPICE3.ClientLib;

namespace OBNELIN.SPICE3.ClientLib
{
    public class IntegerVariableAPI : Spice3API, IVariableAPI<Int32>
    {
        internal IntegerVariableAPI(ClientAPI client) : base(client)
        { }

        [SPICE3APICALL]
        public void Create(String name, Int32 initialValue = 0)
        {
            Client.Adapter.Call("CreateIntegerVariable", name, Variable.GetHash(name), initialValue);
        }

        [SPICE3APICALL]
        public void Delete(String name, bool fromDisk = false)
        {
            Client.Adapter.Call("DeleteIntegerVariable", Variable.GetHash(name), fromDisk);
        }

        [SPICE3APICALL]
        public Boolean Exists(String name)
        {
            return Client.Adapter.Call<bool>("ExistsIntegerVariable", Variable.GetHash(name));
        }

        [SPICE3APICALL]
        public void Load(String name)
        {
            Client.Adapter.Call("LoadIntegerVariable", Variable.GetHash(name));
        }

        [SPICE3APICALL]
        public void Store(String name)
        {
            Client.Adapter.Call("StoreIntegerVariable", Variable.GetHash(name));
        }

        [SPICE3APICALL]
        public List<String> GetStoredNames()
        {
            return Client.Adapter.Call<List<String>>("GetStoredIntegerVariableNames");
        }

        [SPICE3APICALL]
        public Int32 GetValue(String name)
        {
            return Client.Adapter.Call<Int32>("GetIntegerVariableValue", Variable.GetHash(name));
        }

        [SPICE3APICALL]
        public void SetValue(String name, Int32 value)
        {
            Client.Adapter.Call("SetIntegerVariableValue", Variable.GetHash(name), value);
        }

        /// <summary>
        /// Increment and decrement send only the hash, so the change happens on the controller
        /// without the value first being read back to the client. A GetValue followed by a
        /// SetValue, by contrast, takes two round trips.
        /// </summary>
        [SPICE3APICALL]
        public void IncrementValue(String name)
        {
            Client.Adapter.Call("IncrementIntegerVariableValue", Variable.GetHash(name));
        }

        [SPICE3APICALL]
        public void DecrementValue(String name)
        {
            Client.Adapter.Call("DecrementIntegerVariableValue", Variable.GetHash(name));
        }
    }
}
