/*
 * Drives the card's serial port through config get/set/load/store and through transmit, receive
 * and verify calls, each mapped to one named remote function. Overloads pick the remote function
 * by argument type: string versions go to the String or Line functions, and byte arrays go to the
 * Bytes functions. Each Verify method and its Try form call separate remote functions, and the Try
 * forms return the remote bool.
 */
using System;

namespace OBNELIN.SPICE3.ClientLib
{
    public class SerialPortAPI : Spice3API
    {
        internal SerialPortAPI(ClientAPI client)
            : base(client)
        {
        }

        [SPICE3APICALL]
        public void LoadConfig()
        {
            Client.Adapter.Call("LoadSerialPortConfig");
        }

        [SPICE3APICALL]
        public void StoreConfig()
        {
            Client.Adapter.Call("StoreSerialPortConfig");
        }

        [SPICE3APICALL]
        public SerialPortConfig GetConfig()
        {
            return Client.Adapter.Call<SerialPortConfig>("GetSerialPortConfig");
        }

        [SPICE3APICALL]
        public void SetConfig(SerialPortConfig config)
        {
            Client.Adapter.Call("SetSerialPortConfig", config);
        }

        /// <summary>
        /// Sends the string as given, while TransmitLine uses a separate remote function for line
        /// output.
        /// </summary>
        [SPICE3APICALL]
        public void Transmit(String message)
        {
            Client.Adapter.Call("SerialPortTransmitString", message);
        }

        [SPICE3APICALL]
        public void TransmitLine(String message)
        {
            Client.Adapter.Call("SerialPortTransmitLine", message);
        }

        [SPICE3APICALL]
        public void Transmit(byte[] message)
        {
            Client.Adapter.Call("SerialPortTransmitBytes", message);
        }

        [SPICE3APICALL]
        public void VerifyResponse(String message, String goodResponse)
        {
            Client.Adapter.Call<bool>("SerialPortVerifyResponseString", message, goodResponse);
        }

        /// <summary>
        /// Returns the bool from the remote call, so the caller can branch on the outcome.
        /// </summary>
        [SPICE3APICALL]
        public bool TryVerifyResponse(String message, String goodResponse)
        {
            return Client.Adapter.Call<bool>("SerialPortTryVerifyResponseString", message, goodResponse);
        }

        [SPICE3APICALL]
        public void VerifyResponseLine(String message, String goodResponse)
        {
            Client.Adapter.Call("SerialPortVerifyResponseLine", message, goodResponse);
        }

        [SPICE3APICALL]
        public bool TryVerifyResponseLine(String message, String goodResponse)
        {
            return Client.Adapter.Call<bool>("SerialPortTryVerifyResponseLine", message, goodResponse);
        }

        [SPICE3APICALL]
        public void VerifyResponse(byte[] message, byte[] goodResponse)
        {
            Client.Adapter.Call<bool>("SerialPortVerifyResponseBytes", message, goodResponse);
        }

        [SPICE3APICALL]
        public bool TryVerifyResponse(byte[] message, byte[] goodResponse)
        {
            return Client.Adapter.Call<bool>("SerialPortTryVerifyResponseBytes", message, goodResponse);
        }

        /// <summary>
        /// readCount is passed to the remote side as the amount to read, while ReceiveLine takes no
        /// count.
        /// </summary>
        [SPICE3APICALL]
        public String ReceiveString(int readCount)
        {
            return Client.Adapter.Call<string>("SerialPortReceiveString", readCount);
        }

        [SPICE3APICALL]
        public String ReceiveLine()
        {
            return Client.Adapter.Call<string>("SerialPortReceiveLine");
        }

        /// <summary>
        /// Byte counterpart of ReceiveString, using the Bytes remote function.
        /// </summary>
        [SPICE3APICALL]
        public byte[] ReceiveBytes(int readCount)
        {
            return Client.Adapter.Call<byte[]>("SerialPortReceiveBytes", readCount);
        }
    }
}
