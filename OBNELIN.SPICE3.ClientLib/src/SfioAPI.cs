/*
 * Reads SF registers through one remote call and exposes the SPI API, created with the same
 * client.
 */
namespace OBNELIN.SPICE3.ClientLib
{
    public class SfioAPI : Spice3API
    {
        public SpiAPI Spi { get; private set; }

        internal SfioAPI(ClientAPI client)
            : base(client)
        {
            Spi = new SpiAPI(client);
        }

        [SPICE3APICALL]
        public uint Read(SfRegister register)
        {
            return Client.Adapter.Call<uint>("SfioRead", register);
        }
    }
}
