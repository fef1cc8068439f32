/*
 * Exposes serial-port configuration and raw serial I/O as RPC methods. Configuration get, set,
 * load and store go to SerialPortConfigManager. Every transmit, verify and receive call forwards
 * to SerialPortDevice.Instance in three forms: string, line and byte array.
 */
using OBNELIN.MsgPack.Rpc.Serialization;
using OBNELIN.SPICE3.Driver;

namespace OBNELIN.SPICE3.RTB.Dispatcher
{
  [MsgPackRpcServiceContract]
  public class SerialPortDispatcher {
    [MsgPackRpcMethod]
    public void LoadSerialPortConfig()
      => SerialPortConfigManager.Instance.LoadConfig();

    [MsgPackRpcMethod]
    public void StoreSerialPortConfig()
      => SerialPortConfigManager.Instance.StoreConfig();

    [MsgPackRpcMethod]
    public SerialPortConfig GetSerialPortConfig()
      => SerialPortConfigManager.Instance.Config;

    [MsgPackRpcMethod]
    public void SetSerialPortConfig(SerialPortConfig config)
      => SerialPortConfigManager.Instance.Config = config;
    
    /// <summary>
    /// TransmitString, TransmitLine and TransmitBytes differ only in how the device sends the
    /// value; each returns nothing.
    /// </summary>
    [MsgPackRpcMethod]
    public void SerialPortTransmitString(string value)
      => SerialPortDevice.Instance.TransmitString(value);

    [MsgPackRpcMethod]
    public void SerialPortTransmitLine(string value)
      => SerialPortDevice.Instance.TransmitLine(value);

    [MsgPackRpcMethod]
    public void SerialPortTransmitBytes(byte[] value)
      => SerialPortDevice.Instance.TransmitBytes(value);

    /// <summary>
    /// The Verify methods take the value to send and the expected response and return nothing.
    /// </summary>
    [MsgPackRpcMethod]
    public void SerialPortVerifyResponseString(string value, string goodResponse)
      => SerialPortDevice.Instance.VerifyResponseString(value, goodResponse);

    [MsgPackRpcMethod]
    public void SerialPortVerifyResponseLine(string value, string goodResponse)
      => SerialPortDevice.Instance.VerifyResponseLine(value, goodResponse);

    [MsgPackRpcMethod]
    public void SerialPortVerifyResponseBytes(byte[] value, byte[] goodResponse)
      => SerialPortDevice.Instance.VerifyResponseBytes(value, goodResponse);

    /// <summary>
    /// The TryVerify methods take the same arguments as the Verify methods but return the device's
    /// bool result to the caller.
    /// </summary>
    [MsgPackRpcMethod]
    public bool SerialPortTryVerifyResponseString(string value, string goodResponse)
      => SerialPortDevice.Instance.TryVerifyResponseString(value, goodResponse);
    
    [MsgPackRpcMethod]
    public bool SerialPortTryVerifyResponseLine(string value, string goodResponse)
      => SerialPortDevice.Instance.TryVerifyResponseLine(value, goodResponse);

    [MsgPackRpcMethod]
    public bool SerialPortTryVerifyResponseBytes(byte[] value, byte[] goodResponse)
      => SerialPortDevice.Instance.TryVerifyResponseBytes(value, goodResponse);

    /// <summary>
    /// The string and byte receivers take an explicit count, while ReceiveLine takes none.
    /// </summary>
    [MsgPackRpcMethod]
    public string SerialPortReceiveString(int readCount)
      => SerialPortDevice.Instance.ReceiveString(readCount);

    [MsgPackRpcMethod]
    public string SerialPortReceiveLine()
      => SerialPortDevice.Instance.ReceiveLine();

    [MsgPackRpcMethod]
    public byte[] SerialPortReceiveBytes(int readCount)
      => SerialPortDevice.Instance.ReceiveBytes(readCount);
  }
}
