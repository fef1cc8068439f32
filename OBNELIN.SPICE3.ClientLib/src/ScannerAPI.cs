/*
 * Remote access to the scanner configuration, position readouts, per-head axis disabling and head
 * biases, each a single Client.Adapter.Call. The config methods implement
 * IConfigAPI<ScannerConfig>, so this class can be handled like the other config APIs.
 */
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.ClientLib
{
    public class ScannerAPI : Spice3API, IConfigAPI<ScannerConfig>
    {
        internal ScannerAPI(ClientAPI client)
            : base(client)
        {
        }

        [SPICE3APICALL]
        public ScannerConfig GetConfig()
        {
            return Client.Adapter.Call<ScannerConfig>("GetScannerConfig");
        }

        [SPICE3APICALL]
        public void SetConfig(ScannerConfig config)
        {
            Client.Adapter.Call("SetScannerConfig", config);
        }

        [SPICE3APICALL]
        public void LoadConfig()
        {
            Client.Adapter.Call("LoadScannerConfig");
        }

        [SPICE3APICALL]
        public void StoreConfig()
        {
            Client.Adapter.Call("StoreScannerConfig");
        }

        [SPICE3APICALL]
        public OBNELIN.SPICE3.Utils.Point3D GetNominalPosition()
        {
            return Client.Adapter.Call<OBNELIN.SPICE3.Utils.Point3D>("GetNominalPosition");
        }

        /// <summary>
        /// ReadPositions and ReadLastPositions call distinct remote functions; the card decides
        /// which sample each returns.
        /// </summary>
        [SPICE3APICALL]
        public Positions ReadPositions()
        {
            return Client.Adapter.Call<Positions>("ReadPositions");
        }

        [SPICE3APICALL]
        public Positions ReadLastPositions()
        {
            return Client.Adapter.Call<Positions>("ReadLastPositions");
        }

        /// <summary>
        /// axes is sent as the Axes value itself, unlike the enhanced calls in
        /// ScannerCommunicationAPI, which cast it to int.
        /// </summary>
        [SPICE3APICALL]
        public void DisableAxes(int head, Axes axes)
        {
            Client.Adapter.Call("DisableAxes", head, axes);
        }

        [SPICE3APICALL]
        public Axes GetDisabledAxes(int head)
        {
            return Client.Adapter.Call<Axes>("GetDisabledAxes", head);
        }

        [SPICE3APICALL]
        public OBNELIN.SPICE3.Utils.Point3D GetHeadBias(int head)
        {
            return Client.Adapter.Call<OBNELIN.SPICE3.Utils.Point3D>("GetHeadBias", head);
        }

        /// <summary>
        /// biases is passed to the remote call exactly as given, alongside the head and the
        /// selected axes.
        /// </summary>
        [SPICE3APICALL]
        public void SetHeadBias(int head, Axes axes, double[] biases)
        {
            Client.Adapter.Call("SetHeadBias", head, axes, biases);
        }
    }
}
