/*
 * Client for the card's Motf settings. Each public config method forwards to a private
 * SPICE3APICALL method that makes one remote call, and the other methods call the adapter
 * directly. It also exposes the quadrature decoder API, built once with the same client.
 */
namespace OBNELIN.SPICE3.ClientLib
{
    public class MotfAPI : Spice3API
    {
        public QuadratureDecoderAPI QuadratureDecoder;

        internal MotfAPI(ClientAPI client)
            : base(client)
        {
            QuadratureDecoder = new QuadratureDecoderAPI(client);
        }

        /// <summary>
        /// Public wrapper over GetMotfConfig; SetConfig, LoadConfig and StoreConfig use the same
        /// wrapper pattern.
        /// </summary>
        public MotfConfig GetConfig()
        {
            return GetMotfConfig();
        }

        [SPICE3APICALL]
        private MotfConfig GetMotfConfig()
        {
            return Client.Adapter.Call<MotfConfig>("GetMotfConfig");
        }

        public void SetConfig(MotfConfig config)
        {
            SetMotfConfig(config);
        }

        [SPICE3APICALL]
        private void SetMotfConfig(MotfConfig config)
        {
            Client.Adapter.Call("SetMotfConfig", config);
        }

        /// <summary>
        /// LoadConfig and StoreConfig take no arguments; the remote function decides which stored
        /// copy they affect.
        /// </summary>
        public void LoadConfig()
        {
            LoadMotfConfig();
        }

        [SPICE3APICALL]
        private void LoadMotfConfig()
        {
            Client.Adapter.Call("LoadMotfConfig");
        }

        public void StoreConfig()
        {
            StoreMotfConfig();
        }

        [SPICE3APICALL]
        private void StoreMotfConfig()
        {
            Client.Adapter.Call("StoreMotfConfig");
        }

        [SPICE3APICALL]
        public int GetPendingParts()
        {
            return Client.Adapter.Call<int>("GetPendingParts");
        }

        [SPICE3APICALL]
        public void ResetState()
        {
            Client.Adapter.Call("ResetMotfState");
        }

        [SPICE3APICALL]
        public double GetFactor1xSpeed()
        {
            return Client.Adapter.Call<double>("GetFactor1xSpeed");
        }

        [SPICE3APICALL]
        public void SetFactor1xSpeed(double speed)
        {
            Client.Adapter.Call("SetFactor1xSpeed", speed);
        }
    }
}
