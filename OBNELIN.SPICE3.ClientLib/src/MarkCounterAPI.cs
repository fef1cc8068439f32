/*
 * Remote operations on named mark counters on the card, each a single Client.Adapter.Call naming
 * the remote function. Counters are addressed by Variable.GetHash(name) rather than by the name
 * itself.
 */
using System.Collections.Generic;

namespace OBNELIN.SPICE3.ClientLib
{
    public class MarkCounterAPI : Spice3API, IVariableAPI<int>
    {
        internal MarkCounterAPI(ClientAPI client)
            : base(client)
        {
        }

        /// <summary>
        /// Gets or sets the format ("%f %h %m %s %c") for the mark counter time conversion.
        /// </summary>
        /// <value>
        ///     E.g. "%h:%m:%s:%c".
        /// </value>
        [SPICE3APICALL]
        public string MarkTimeFormat
        {
            // Each read and each write of the property is a separate remote call; nothing is
            // cached here.
            get { return Client.Adapter.Call<string>("GetMarkTimeFormat"); }
            set { Client.Adapter.Call("SetMarkTimeFormat", value); }
        }

        [SPICE3APICALL]
        public void Create(string name, int initialValue = 0)
        {
            // Only Create sends the plain name as well as its hash; initialValue defaults to 0.
            Client.Adapter.Call("CreateMarkCounter", name, Variable.GetHash(name), initialValue);
        }

        [SPICE3APICALL]
        public void Delete(string name, bool fromDisk = false)
        {
            // fromDisk is passed through unchanged and selects which copy the remote
            // DeleteMarkCounter removes.
            Client.Adapter.Call("DeleteMarkCounter", Variable.GetHash(name), fromDisk);
        }

        [SPICE3APICALL]
        public bool Exists(string name)
        {
            return Client.Adapter.Call<bool>("ExistsMarkCounter", Variable.GetHash(name));
        }

        [SPICE3APICALL]
        public void Load(string name)
        {
            Client.Adapter.Call("LoadMarkCounter", Variable.GetHash(name));
        }

        [SPICE3APICALL]
        public void Store(string name)
        {
            Client.Adapter.Call("StoreMarkCounter", Variable.GetHash(name));
        }

        [SPICE3APICALL]
        public List<string> GetStoredNames()
        {
            return Client.Adapter.Call<List<string>>("GetStoredMarkCounterNames");
        }

        [SPICE3APICALL]
        public int GetValue(string name)
        {
            return Client.Adapter.Call<int>("GetMarkCounterValue", Variable.GetHash(name));
        }

        [SPICE3APICALL]
        public void SetValue(string name, int value)
        {
            Client.Adapter.Call("SetMarkCounterValue", Variable.GetHash(name), value);
        }

        [SPICE3APICALL]
        public int GetAndResetValue(string name)
        {
            // Reading and resetting happen in one remote call, so no GetValue/SetValue pair is
            // needed between them.
            return Client.Adapter.Call<int>("GetAndResetMarkCounterValue", Variable.GetHash(name));
        }
    }
}
