/*
 * Sends raw commands to scanner heads in two forms: enhanced commands as uint words for a head and
 * a set of axes, and Obnelin messages as bytes for a single axis. Transmit only sends, Receive
 * only reads, and Transceive sends and returns the reply, each as one remote call.
 */
namespace OBNELIN.SPICE3.ClientLib
{
    public class ScannerCommunicationAPI : Spice3API
    {
        internal ScannerCommunicationAPI(ClientAPI client)
            : base(client)
        {
        }

        /// <summary>
        /// timeoutMilliseconds defaults to 1 for every call in this class and is passed on to the
        /// remote side.
        /// </summary>
        [SPICE3APICALL]
        public uint[] TransceiveEnhanced(int head, Axes axes, uint[] commands, int timeoutMilliseconds = 1)
        {
            // The axes are sent as an int for the Enhanced calls, while the Obnelin calls send
            // the Axis value itself.
            return Client.Adapter.Call<uint[]>("TransceiveEnhancedCommand", head, (int)axes, commands, timeoutMilliseconds);
        }

        /// <summary>
        /// Same argument layout as TransceiveEnhanced, but no reply is returned.
        /// </summary>
        [SPICE3APICALL]
        public void TransmitEnhanced(int head, Axes axes, uint[] commands, int timeoutMilliseconds = 1)
        {
            Client.Adapter.Call("TransmitEnhancedCommand", head, (int)axes, commands, timeoutMilliseconds);
        }

        [SPICE3APICALL]
        public uint[] ReceiveEnhanced(int head, Axes axes, int timeoutMilliseconds = 1)
        {
            return Client.Adapter.Call<uint[]>("ReceiveEnhancedCommand", head, (int)axes, timeoutMilliseconds);
        }

        /// <summary>
        /// Here a single Axis is sent as the enum value, not converted to int.
        /// </summary>
        [SPICE3APICALL]
        public void TransmitObnelin(int head, Axis axis, byte[] transmitMessage, int timeoutMilliseconds = 1)
        {
            Client.Adapter.Call("TransmitObnelinMessage", head, axis, transmitMessage, timeoutMilliseconds);
        }

        [SPICE3APICALL]
        public byte[] TransceiveObnelin(int head, Axis axis, byte[] transmitMessage, int timeoutMilliseconds = 1)
        {
            return Client.Adapter.Call<byte[]>("TransceiveObnelinMessage", head, axis, transmitMessage, timeoutMilliseconds);
        }
    }
}
