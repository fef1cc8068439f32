/*
 * Exposes SPI configuration and SPI transfers as RPC methods by forwarding to the shared
 * SpiConfigManager and to per-module SpiDevice instances. Load and Store move the configuration
 * between the manager and its storage, while Get and Set exchange it with the caller. Each
 * transfer method first checks that the module is enabled in the manager's Config and that its
 * output source allows direct access, and only then calls the device.
 */
using System;
using MsgPack.Serialization;
using OBNELIN.MsgPack.Rpc.Serialization;
using OBNELIN.SPICE3.Driver;

namespace OBNELIN.SPICE3.RTB.Dispatcher;

/// <summary>
/// Dispatcher class for SpiConfigManager and SpiDevice classes.
/// </summary>
[MsgPackRpcServiceContract]
public class SpiDispatcher
{
    [MsgPackRpcMethod]
    public void LoadSpiConfig()
    {
        SpiConfigManager.Instance.LoadConfig();
    }

    [MsgPackRpcMethod]
    public void StoreSpiConfig()
    {
        SpiConfigManager.Instance.StoreConfig();
    }

    [MsgPackRpcMethod]
    public SpiConfig GetSpiConfig()
    {
        return (SpiConfigManager.Instance.ActiveConfig);
    }

    [MsgPackRpcMethod]
    public void SetSpiConfig(SpiConfig config)
    {
        SpiConfigManager.Instance.Config = config;
    }

    [MsgPackRpcMethod]
    public void SpiTransmit(int module, UInt32[] values, Boolean async)
    {
        // The same module index selects both the config entry and the SpiDevice instance used
        // below.
        if (SpiConfigManager.Instance.Config.Modules[module].Enabled == false)
        {
            throw new System.ArgumentException("Cannot write to a disabled device!");
        }

        // Transmit accepts the Ram and FrameSync sources; any other output source rejects direct
        // writes.
        if (SpiConfigManager.Instance.Config.Modules[module].OutputSource != DataSource.Ram
            && SpiConfigManager.Instance.Config.Modules[module].OutputSource != DataSource.FrameSync)
        {
            throw new System.ArgumentException("Direct write is not allowed if HeadCommunication or PeripheralEngine is enabled as data source.");
        }

        // The last argument is true only for FrameSync modules, so the device learns which of the
        // two allowed sources is active.
        SpiDevice.Instances[module].Transmit(values, values.Length, async, SpiConfigManager.Instance.Config.Modules[module].OutputSource == DataSource.FrameSync);
    }

    [MsgPackRpcMethod]
    public UInt32[] SpiTransceive(int module, UInt32[] values, int timeoutMs)
    {
        if (SpiConfigManager.Instance.Config.Modules[module].Enabled == false)
        {
            throw new System.ArgumentException("Cannot write to a disabled device!");
        }

        // This is stricter than transmit: only Ram is allowed, so FrameSync is refused here as
        // well.
        if (SpiConfigManager.Instance.Config.Modules[module].OutputSource != DataSource.Ram)
        {
            throw new System.ArgumentException("Direct read/write is not allowed if HeadCommunication, PeripheralEngine or FrameSync is enabled as data source.");
        }

        SpiDevice.Instances[module].Transceive(values, values.Length, timeoutMs, false);

        // The same values array is returned, so received words reach the caller only through what
        // Transceive writes into it.
        return values;
    }
        
    [MsgPackRpcMethod]
    public UInt32[] SpiReceive(int module, int readCount, int timeoutMs)
    {
        if (SpiConfigManager.Instance.Config.Modules[module].Enabled == false)
        {
            throw new System.ArgumentException("Cannot write to a disabled device!");
        }

        if (SpiConfigManager.Instance.Config.Modules[module].OutputSource != DataSource.Ram)
        {
            throw new System.ArgumentException("Direct read is not allowed if HeadCommunication, PeripheralEngine or FrameSync is enabled as data source.");
        }
            
        // Only a word count is given, so nothing from the caller is sent before reading.
        return SpiDevice.Instances[module].Receive(readCount, timeoutMs);
    }

    [MsgPackRpcMethod]
    public void WaitForActiveSpiTransfersDone(int module)
    {
        if (SpiConfigManager.Instance.Config.Modules[module].Enabled == false)
        {
            throw new System.ArgumentException("Device is disabled!");
        }

        // Only the enabled flag is checked here, so waiting works with any output source.
        SpiDevice.Instances[module].WaitForActiveTransfersDone();
    }
}
