// Plain stand-in for the JAI/Pleora eBUS SDK (PvDotNet, a camera device SDK that no registry serves).
// Only the members 049's JAI camera calls. No camera interface exists here: PvSystem finds none,
// and connecting or opening a stream fails with a PvException.
using System;

namespace PvDotNet
{
    public enum PvResultCode { OK = 0, NOT_CONNECTED = 1, TIMEOUT = 2, NOT_FOUND = 3 }

    public enum PvPixelType { Mono8 = 0x01080001 }

    public class PvResult
    {
        public PvResult(PvResultCode code) { Code = code; }
        public PvResultCode Code { get; }
        public bool IsOK => Code == PvResultCode.OK;
        public override string ToString() => Code.ToString();
    }

    public class PvException : Exception
    {
        public PvException(PvResultCode code) : base("PvDotNet: " + code) { Result = new PvResult(code); }
        public PvResult Result { get; }
    }

    public class PvDeviceInfo
    {
        public string SerialNumber { get; set; }
        public string ModelName { get; set; }
        public string VendorName { get; set; }
        public string DisplayID { get; set; }
        public string Version { get; set; }
        public string ConnectionID { get; set; }
        public override string ToString() => DisplayID ?? SerialNumber;
    }

    public class PvInterface
    {
        public uint DeviceCount => 0;
        public PvDeviceInfo GetDeviceInfo(uint index) => throw new ArgumentOutOfRangeException(nameof(index));
    }

    public class PvSystem
    {
        public uint InterfaceCount { get; private set; }
        public void Find() { InterfaceCount = 0; }
        public PvInterface GetInterface(uint index) => throw new ArgumentOutOfRangeException(nameof(index));
    }

    public class PvGenParameter
    {
        public bool IsImplemented => false;
        public bool IsWritable => false;
    }

    public class PvGenInteger : PvGenParameter
    {
        public long Min { get; set; }
        public long Max { get; set; }
    }

    public class PvGenFloat : PvGenParameter
    {
        public double Min { get; set; }
        public double Max { get; set; }
    }

    public class PvGenParameterArray
    {
        public PvGenParameter Get(string name) => throw new PvException(PvResultCode.NOT_CONNECTED);
        public long GetIntegerValue(string name) => throw new PvException(PvResultCode.NOT_CONNECTED);
        public double GetFloatValue(string name) => throw new PvException(PvResultCode.NOT_CONNECTED);
        public long GetEnumValueAsInt(string name) => throw new PvException(PvResultCode.NOT_CONNECTED);
        public string GetEnumValueAsString(string name) => throw new PvException(PvResultCode.NOT_CONNECTED);
        public bool GetBooleanValue(string name) => throw new PvException(PvResultCode.NOT_CONNECTED);
        public void SetIntegerValue(string name, long value) => throw new PvException(PvResultCode.NOT_CONNECTED);
        public void SetFloatValue(string name, double value) => throw new PvException(PvResultCode.NOT_CONNECTED);
        public void SetEnumValue(string name, long value) => throw new PvException(PvResultCode.NOT_CONNECTED);
        public void SetEnumValue(string name, string value) => throw new PvException(PvResultCode.NOT_CONNECTED);
        public void SetBooleanValue(string name, bool value) => throw new PvException(PvResultCode.NOT_CONNECTED);
        public void ExecuteCommand(string name) => throw new PvException(PvResultCode.NOT_CONNECTED);
    }

    public class PvDevice : IDisposable
    {
        public static PvDevice CreateAndConnect(PvDeviceInfo info) => throw new PvException(PvResultCode.NOT_FOUND);
        public PvGenParameterArray Parameters { get; } = new PvGenParameterArray();
        public bool IsConnected => false;
        public event Action<PvDevice> OnLinkDisconnected;
        public void StreamEnable() => throw new PvException(PvResultCode.NOT_CONNECTED);
        public void StreamDisable() => throw new PvException(PvResultCode.NOT_CONNECTED);
        public void Disconnect() { OnLinkDisconnected?.Invoke(this); }
        public void Dispose() { }
    }

    public class PvDeviceGEV : PvDevice
    {
        public void NegotiatePacketSize() => throw new PvException(PvResultCode.NOT_CONNECTED);
        public void SetStreamDestination(string ipAddress, ushort port) => throw new PvException(PvResultCode.NOT_CONNECTED);
        public void ResetStreamDestination() => throw new PvException(PvResultCode.NOT_CONNECTED);
    }

    public unsafe class PvImage
    {
        /// <summary>
        /// Attach keeps no buffer here, so Width and Height stay 0 whatever size is attached. In
        /// the SDK they report the attached image.
        /// </summary>
        public void Attach(byte* buffer, uint width, uint height, PvPixelType pixelType) { }
        public void Detach() { }
        public uint Width => 0;
        public uint Height => 0;
        public PvPixelType PixelType => PvPixelType.Mono8;
    }

    public class PvBuffer : IDisposable
    {
        public ulong ID { get; set; }
        public PvImage Image { get; } = new PvImage();
        public void Dispose() { }
    }

    public class PvStream : IDisposable
    {
        public static PvStream CreateAndOpen(PvDeviceInfo info) => throw new PvException(PvResultCode.NOT_FOUND);
        public uint QueuedBufferMaximum => 0;
        public uint QueuedBufferCount => 0;
        public PvResult QueueBuffer(PvBuffer buffer) => new PvResult(PvResultCode.NOT_CONNECTED);
        /// <summary>
        /// The timeout is ignored. The call returns NOT_CONNECTED at once and leaves both ref
        /// arguments unchanged, where the SDK waits up to the timeout for a filled buffer.
        /// </summary>
        public PvResult RetrieveBuffer(ref PvBuffer buffer, ref PvResult operationResult, uint timeout = 0xFFFFFFFF)
            => new PvResult(PvResultCode.NOT_CONNECTED);
        public void AbortQueuedBuffers() { }
        public void Close() { }
        public void Dispose() { }
    }

    public class PvStreamGEV : PvStream
    {
        /// <summary>
        /// A fixed loopback address and port 0, not the local endpoint of an opened stream as the
        /// SDK reports it.
        /// </summary>
        public string LocalIPAddress => "127.0.0.1";
        public ushort LocalPort => 0;
    }
}
