/*
 * Forwards event configuration to and from the controller. Each member sends one named command
 * through Client.Adapter: SetConfig passes the EventConfig, GetConfig returns the typed result,
 * and LoadConfig and StoreConfig send commands that carry no data.
 */
using System.Collections.Concurrent;

using OBNELIN.SPICE3.ClientLib;

namespace OBNELIN.SPICE3.ClientLib
{
    public class EventAPI : Spice3API, IConfigAPI<EventConfig>
    {
        internal EventAPI(ClientAPI client) : base(client)
        { }

        [SPICE3APICALL]
        public void SetConfig(EventConfig config)
        {
            Client.Adapter.Call("SetEventConfig", config);
        }

        [SPICE3APICALL]
        public EventConfig GetConfig()
        {
            return Client.Adapter.Call<EventConfig>("GetEventConfig");
        }

        [SPICE3APICALL]
        public void LoadConfig()
        {
            Client.Adapter.Call("LoadEventConfig");
        }

        [SPICE3APICALL]
        public void StoreConfig()
        {
            Client.Adapter.Call("StoreEventConfig");
        }
    }
}
