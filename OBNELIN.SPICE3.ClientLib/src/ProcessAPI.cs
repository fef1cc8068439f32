/*
 * Reads and writes the card's process variables, time and speed scales, and 3D transformation,
 * each method making one remote call through Client.Adapter. The variables follow the
 * get/set/load/store shape of the IVariablesAPI interface it implements.
 */
namespace OBNELIN.SPICE3.ClientLib
{
    public class ProcessAPI : Spice3API, IVariablesAPI<ProcessVariables>
    {
        internal ProcessAPI(ClientAPI client)
            : base(client)
        {
        }

        [SPICE3APICALL]
        public ProcessVariables GetVariables()
        {
            return Client.Adapter.Call<ProcessVariables>("GetVariables");
        }

        [SPICE3APICALL]
        public void SetVariables(ProcessVariables pv)
        {
            Client.Adapter.Call("SetVariables", pv);
        }

        /// <summary>
        /// StoreVariables and LoadVariables carry no data; they act on the variables already on the
        /// card.
        /// </summary>
        [SPICE3APICALL]
        public void StoreVariables()
        {
            Client.Adapter.Call("StoreVariables");
        }

        [SPICE3APICALL]
        public void LoadVariables()
        {
            Client.Adapter.Call("LoadVariables");
        }

        /// <summary>
        /// Only a getter exists for the time scale, while the speed scale has both a getter and a
        /// setter.
        /// </summary>
        [SPICE3APICALL]
        public double GetTimeScale()
        {
            return Client.Adapter.Call<double>("GetTimeScale");
        }

        [SPICE3APICALL]
        public double GetSpeedScale()
        {
            return Client.Adapter.Call<double>("GetSpeedScale");
        }

        [SPICE3APICALL]
        public void SetSpeedScale(double scale)
        {
            Client.Adapter.Call("SetSpeedScale", scale);
        }

        [SPICE3APICALL]
        public OBNELIN.SPICE3.Utils.Transform3D GetTransformation()
        {
            return Client.Adapter.Call<OBNELIN.SPICE3.Utils.Transform3D>("GetTransformation");
        }

        [SPICE3APICALL]
        public void SetTransformation(OBNELIN.SPICE3.Utils.Transform3D transform)
        {
            Client.Adapter.Call("SetTransformation", transform);
        }
    }
}
