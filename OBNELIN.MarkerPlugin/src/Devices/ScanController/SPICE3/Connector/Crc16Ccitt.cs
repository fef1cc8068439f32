namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.Connector
{
    /// <summary>Start value of the CRC-16-CCITT register.</summary>
    public enum InitialCrcValue : ushort
    {
        Zeros = 0,
        NonZero1 = 0xFFFF,
        NonZero2 = 0x1D0F
    }

    /// <summary>
    /// CRC-16-CCITT (polynomial 0x1021, most significant bit first) of a serial frame.
    /// </summary>
    public class Crc16Ccitt
    {
        private const ushort Polynomial = 0x1021;
        private readonly ushort _initialValue;

        public Crc16Ccitt(InitialCrcValue initialValue)
        {
            _initialValue = (ushort)initialValue;
        }

        public ushort ComputeChecksum(byte[] bytes)
        {
            var crc = _initialValue;
            foreach (var b in bytes)
            {
                crc ^= (ushort)(b << 8);
                for (var bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ Polynomial) : (ushort)(crc << 1);
            }
            return crc;
        }

        /// <summary>The checksum as two bytes, high byte first.</summary>
        public byte[] ComputeChecksumBytes(byte[] bytes)
        {
            var crc = ComputeChecksum(bytes);
            return new[] { (byte)(crc >> 8), (byte)(crc & 0xFF) };
        }
    }
}
