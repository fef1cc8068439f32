/*
 * Exposes trace buffer configuration through the IConfigAPI operations, each forwarding a named
 * call through the client's adapter.
 */
namespace OBNELIN.SPICE3.ClientLib
{
    public class TraceBufferAPI : Spice3API, IConfigAPI<TraceBufferConfig>
    {
        /// <summary>
        /// Internal constructor, so only code in this assembly can create instances; the client is
        /// passed to the Spice3API base.
        /// </summary>
        internal TraceBufferAPI(ClientAPI client)
            : base(client)
        {
        }

        #region IConfigAPI implementation
        [SPICE3APICALL]
        public void LoadConfig()
        {
            Client.Adapter.Call("LoadTraceBufferConfig");
        }

        [SPICE3APICALL]
        public void StoreConfig()
        {
            Client.Adapter.Call("StoreTraceBufferConfig");
        }

        [SPICE3APICALL]
        public TraceBufferConfig GetConfig()
        {
            // The generic Call overload returns the adapter's result typed as TraceBufferConfig.
            return Client.Adapter.Call<TraceBufferConfig>("GetTraceBufferConfig");
        }

        [SPICE3APICALL]
        public void SetConfig(TraceBufferConfig config)
        {
            Client.Adapter.Call("SetTraceBufferConfig", config);
        }
        #endregion
    }
}
