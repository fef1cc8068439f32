/*
 * Configures the card's quadrature decoders and reads or resets encoder positions, one remote call
 * per method. MotfAPI creates it and exposes it as its QuadratureDecoder field.
 */
namespace OBNELIN.SPICE3.ClientLib
{
    public class QuadratureDecoderAPI : Spice3API
    {
        internal QuadratureDecoderAPI(ClientAPI client)
            : base(client)
        {
        }

        [SPICE3APICALL]
        public void LoadConfig()
        {
            Client.Adapter.Call("LoadQuadratureDecoderConfig");
        }

        [SPICE3APICALL]
        public void StoreConfig()
        {
            Client.Adapter.Call("StoreQuadratureDecoderConfig");
        }

        [SPICE3APICALL]
        public QuadratureDecoderConfig GetConfig()
        {
            return Client.Adapter.Call<QuadratureDecoderConfig>("GetQuadratureDecoderConfig");
        }

        [SPICE3APICALL]
        public void SetConfig(QuadratureDecoderConfig config)
        {
            Client.Adapter.Call("SetQuadratureDecoderConfig", config);
        }

        /// <summary>
        /// encoderID is passed through as given to the remote function.
        /// </summary>
        [SPICE3APICALL]
        public void ResetEncoderPosition(int encoderID)
        {
            Client.Adapter.Call("ResetEncoderPosition", encoderID);
        }

        /// <summary>
        /// The position comes back from the remote call as an int.
        /// </summary>
        [SPICE3APICALL]
        public int ReadEncoderPosition(int encoderID)
        {
            return Client.Adapter.Call<int>("ReadEncoderPosition", encoderID);
        }
    }
}
