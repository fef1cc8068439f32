/*
 * Reads and writes one adapter board's configuration in a per-adapter EEPROM, and falls back to an
 * emulated EEPROM when no hardware one is enabled for the adapter ID. The constructor picks the
 * device and validates a fixed header: first the magic number, then an FNV-1a checksum over the
 * header and the payload. It sets IsPresent, IsValid and IsFactory from that check. LoadConfig
 * decodes the payload into per-port pin configurations through FromPayload, and StoreConfig
 * encodes them through ToPayload, writes the payload and then rewrites the header and checksum.
 * Each header property reads or writes the device directly at its offset, so every access is a
 * device round trip.
 */
namespace OBNELIN.SPICE3.RTB
{
    using System;
    using System.IO;
    using System.Linq;
    using NLog;
    using OBNELIN.SPICE3.Driver;
    using OBNELIN.SPICE3.Utils;
    using OBNELIN.SPICE3.Utils.Hash;

    internal class AdapterBoardEeprom
    {
        /// <summary>
        /// StoreHeader writes this value. The constructor treats any other value as an
        /// uninitialized or invalidated EEPROM.
        /// </summary>
        private const uint _magicNumber = 42585;
        private const int _adapterEepromSize = 1024;

        private static readonly Logger _log = LogManager.GetCurrentClassLogger();
        private readonly Eeprom _eeprom;

        private int _eepromSize;

        /// <summary>
        /// The device size is cached after the first query, and 0 means not yet queried. A device
        /// that reports 0 is therefore asked again on every access.
        /// </summary>
        private int EepromSize
        {
            get
            {
                if (_eepromSize == 0)
                {
                    _eepromSize = _eeprom.GetEepromSize(AdapterID);
                }
                return _eepromSize;
            }
        }

        internal int AdapterID { get; private set; }

        internal IOPort AdapterPort { get; private set; }

        internal bool IsPresent { get; private set; }

        internal bool IsValid { get; private set; }

        internal bool IsFactory { get; private set; }

        /// <summary>
        /// Early returns leave IsValid and IsFactory false in three cases: no device is enabled,
        /// the magic number is wrong, or the checksum does not match. In the first case IsPresent
        /// is false but the emulated device is still held for later writes.
        /// </summary>
        internal AdapterBoardEeprom(int adapterID, IOPort port)
        {
            var eeprom = (Eeprom)HardwareEeprom.Instance;
            this.AdapterID = adapterID;
            this.AdapterPort = port;

            this.IsPresent = eeprom.IsEnabled(this.AdapterID);

            // A real card HAS EEPROM; on spice without eeprom inserted for the first time, EMULATION MUST be used.
            if (!this.IsPresent)
            {
                _log.Info("No adapter board EEPROM detected on {0}: using emulation.", port);
                 this._eeprom = EmulatedEeprom.Instance;
                this.IsPresent = this._eeprom.IsEnabled(this.AdapterID);

                // AdapterBoardManager verifies port accordingly before accessing EEPROM; any emulated config is saved newly with the first SetAndUpgradeConfig call, reading should not happen in the first place.
                if (!this.IsPresent)
                {
                    return;
                }
            }
            else
            {
                this._eeprom = eeprom;
            }

            // Check the magicnumber and see if its valid
            if (this.MagicNumber != _magicNumber)
            {
                // Only hardware devices get a warning, because an emulated device has no header
                // until its first store.
                if (this._eeprom.GetType() != typeof(EmulatedEeprom))
                {
                    _log.Warn("The EEPROM of adapter board on {0} is either corrupt or has never been initialized.", this.AdapterPort);
                }
                return; // a valid? magicnumber is required for any further proceedings here
            }

            // calculate checksum and compare to stored checksum
            uint checksum;
            if ((checksum = this.CalculateEepromChecksum()) != this.Checksum)
            {
                // Writing 0 over the stored magic number makes every later instance for this
                // adapter fail the magic-number check and stay invalid until StoreHeader rewrites
                // the header.
                this.MagicNumber = 0;
                _log.Warn("EEPROM verification failed on {2}: checksum in the EEPROM header is {0:X} but calculated checksum is {1:X}.", this.Checksum, checksum, this.AdapterPort);
                return;
            }

            this.IsValid = true;
            // The vendor-ID comparison marks factory boards, and StoreConfig refuses to write
            // these unless factory access is granted.
            this.IsFactory = this.IsValid && this.VendorID == 0x524C;
        }

        /// <summary>
        /// These are byte offsets of the 4-byte header fields. The payload starts at 64, so this
        /// class never reads or writes bytes 32 to 63.
        /// </summary>
        private enum HeaderOffset
        {
            MagicNumber = 0,
            Version = 4,
            VendorID = 8,
            CardID = 12,
            BoardVersion = 16,
            FpgaVersion = 20,
            PayloadLength = 24,
            Checksum = 28,

            EndOfHeader = 32,

            Payload = 64
        }

        private uint MagicNumber
        {
            get { return this._eeprom.ReadUInt32(this.AdapterID, (int)HeaderOffset.MagicNumber); }
            set { this._eeprom.Write(this.AdapterID, (int) HeaderOffset.MagicNumber, value); }
        }

        private int Version
        {
            get { return this._eeprom.ReadInt32(this.AdapterID, (int)HeaderOffset.Version); }
            set { this._eeprom.Write(this.AdapterID, (int)HeaderOffset.Version, value); }
        }

        private uint VendorID
        {
            get { return this._eeprom.ReadUInt32(this.AdapterID, (int)HeaderOffset.VendorID); }
            set { this._eeprom.Write(this.AdapterID, (int)HeaderOffset.VendorID, value); }
        }

        private uint CardID
        {
            get { return this._eeprom.ReadUInt32(this.AdapterID, (int)HeaderOffset.CardID); }
            set { this._eeprom.Write(this.AdapterID, (int)HeaderOffset.CardID, value); }
        }

        private uint BoardVersion
        {
            get { return this._eeprom.ReadUInt32(this.AdapterID, (int)HeaderOffset.BoardVersion); }
            set { this._eeprom.Write(this.AdapterID, (int)HeaderOffset.BoardVersion, value); }
        }

        private uint FpgaVersion
        {
            get { return this._eeprom.ReadUInt32(this.AdapterID, (int)HeaderOffset.FpgaVersion); }
            set { this._eeprom.Write(this.AdapterID, (int)HeaderOffset.FpgaVersion, value); }
        }

        private int PayloadLength
        {
            get { return this._eeprom.ReadInt32(this.AdapterID, (int)HeaderOffset.PayloadLength); }
            set { this._eeprom.Write(this.AdapterID, (int)HeaderOffset.PayloadLength, value); }
        }

        private uint Checksum
        {
            get { return this._eeprom.ReadUInt32(this.AdapterID, (int)HeaderOffset.Checksum); }
            set { this._eeprom.Write(this.AdapterID, (int)HeaderOffset.Checksum, value); }
        }

        /// <summary>
        /// Decodes one port record starting at index and returns the number of bytes it used. Once
        /// index reaches the end of payload it returns 0 with default outputs, which ends
        /// LoadConfig's loop. A record is a port byte, then a byte with the I/O level in bits 7-6
        /// and the pin count (0-63) in bits 5-0, then one byte per two pins. The low nibble holds
        /// the even pin and the high nibble the next one; each nibble has direction in bit 0,
        /// polarity in bit 1 and function in bits 2-3.
        /// </summary>
        private static int FromPayload(out IOPort port, out PortConfig portConfig, byte[] payload, int index)
        {
            if (index >= payload.Length)
            {
                port = default(IOPort);
                portConfig = null;
                return 0;
            }

            int beginIndex = index;
            if (Enum.IsDefined(typeof(IOPort), (IOPort)payload[index]))
            {
                port = (IOPort)payload[index];
            }
            else
            {
                throw new FormatException($"Unable to parse binary AdapterInfo representation! (Bad port enum payload[{index}] == {payload[index]})");
            }

            var pinCount = payload[++index] & 0x3f;
            portConfig = new PortConfig
            {
                IOLevel = (IOVoltage)((payload[index] >> 6) & 0x03),
                Directions = new IODirection[pinCount],
                Functions = new int[pinCount],
                Polarities = new Polarity[pinCount]
            };

            int pinIndex = 0;
            while (++index < _adapterEepromSize)
            {
                for (int pinShiftCount = 0; pinShiftCount < 8; pinShiftCount += 4)
                {
                    portConfig.Directions[pinIndex] = (IODirection)((payload[index] >> pinShiftCount) & 0x01);
                    portConfig.Polarities[pinIndex] = (Polarity)(((payload[index] >> (pinShiftCount + 1)) & 0x01) == 1 ? 1 : 0);
                    portConfig.Functions[pinIndex] = (payload[index] >> (pinShiftCount + 2)) & 0x03;

                    // Example with pinCount 5 and a record starting at b: pins 0-1 are in b+2,
                    // pins 2-3 in b+3 and pin 4 in b+4. The record is therefore 2 + ceil(5/2) = 5
                    // bytes, and the method returns (b+5) - b = 5.
                    if (++pinIndex == pinCount)
                    {
                        // For the gpio ports only the directions of pin 0 and pin 8 are kept.
                        if (port == IOPort.ADAPTER_BOARD_GPIO_1 || port == IOPort.ADAPTER_BOARD_GPIO_2)
                        {
                            // Reading element 8 needs a pin count of at least 9. ToPayload maps
                            // this two-entry array back onto all pins by dividing the pin index.
                            portConfig.Directions = new IODirection[]
                            {
                                portConfig.Directions[0],
                                portConfig.Directions[8]
                            };
                        }

                        return ++index - beginIndex;   // NOTE! NOTE! Remember, every ++index until here does not write into index of the outer loop
                    }
                }
            }

            throw new FormatException($"Unable to parse binary AdapterInfo representation! (payload.Length == {payload.Length}, pin count == {pinCount})");
        }

        /// <summary>
        /// The inverse of FromPayload: writes one record at index and returns its length, 2 +
        /// ceil(n/2) bytes for n = Functions.Length. The count field has 6 bits, so n above 63
        /// loses its high bits. Polarities must hold at least n entries.
        /// </summary>
        private static int ToPayload(IOPort port, PortConfig portConfig, byte[] payload, int index)
        {
            int beginIndex = index;
            payload[index++] = (byte)port;
            payload[index++] = (byte)(((int)portConfig.IOLevel & 0x03) << 6 | portConfig.Functions.Length & 0x3f);

            for (int pinIndex = 0; pinIndex < portConfig.Functions.Length;)
            {
                var output = default(byte);
                for (int pinShiftCount = 0; pinShiftCount < 8 && pinIndex < portConfig.Functions.Length; pinIndex++, pinShiftCount += 4)
                {
                    // Directions may be shorter than Functions, as it is after FromPayload
                    // shortens a GPIO port. With 16 functions and 2 directions the divisor is 8,
                    // so pins 0-7 use direction 0 and pins 8-15 use direction 1.
                    int directionIndex = portConfig.Directions.Length == portConfig.Functions.Length ? pinIndex : (pinIndex / (portConfig.Functions.Length / portConfig.Directions.Length));

                    output |= (byte)(((int)portConfig.Directions[directionIndex] & 0x01) << pinShiftCount);
                    output |= (byte)(((portConfig.Polarities[pinIndex] == Polarity.Inverted ? 1 : 0) & 0x01) << (pinShiftCount + 1));
                    output |= (byte)((portConfig.Functions[pinIndex] & 0x03) << (pinShiftCount + 2));
                }

                payload[index++] = output;
            }

            return index - beginIndex;
        }

        /// <summary>
        /// Returns null for an invalid EEPROM. Otherwise it copies the header fields and decodes
        /// records until FromPayload returns 0. If the same port appears twice, the later record
        /// replaces the earlier one.
        /// </summary>
        internal AdapterBoardConfig LoadConfig()
        {
            if (!this.IsValid)
            {
                return null;
            }

            var payload = this._eeprom.Read(this.AdapterID, (int)HeaderOffset.Payload, this.PayloadLength);
            // Fewer than 2 bytes cannot hold even one record's port and level/count bytes.
            if (payload.Length < 2)
            {
                throw new FormatException("Invalid format!");
            }

            var config = new AdapterBoardConfig
            {
                VendorID = this.VendorID,
                CardID = this.CardID,
                BoardVersion = this.BoardVersion,
                FpgaVersion = this.FpgaVersion
            };

            int size;
            for (int index = 0; (size = FromPayload(out var port, out var portConfig, payload, index)) > 0; index += size)
            {
                config.PortConfigCollection.Ports[port] = portConfig;
            }

            // The stored config must cover the port this adapter is attached to; a config written
            // for other ports is rejected.
            if (!config.PortConfigCollection.Ports.ContainsKey(this.AdapterPort))
            {
                throw new InvalidOperationException($"Cannot load configuration of the adapter board on {this.AdapterPort}: Adapter is connected to {AdapterBoardManager.ToAdapterPort(this.AdapterID)} but config of the Adapter is for {string.Join(", ", config.PortConfigCollection.Ports.Keys)}.");
            }

            return config;
        }

        /// <summary>
        /// The checksum is written last and is computed from what is in the device at that moment.
        /// It must therefore follow every other header write, and also the payload and
        /// PayloadLength written by StorePayload.
        /// </summary>
        private void StoreHeader(AdapterBoardConfig config)
        {
            this.Version = ((ConfigBase)config).ConfigVersion;
            this.VendorID = config.VendorID;
            this.CardID = config.CardID;
            this.BoardVersion = config.BoardVersion;
            this.FpgaVersion = config.FpgaVersion;

            this.MagicNumber = _magicNumber;
            this.Checksum = this.CalculateEepromChecksum();
        }

        /// <summary>
        /// Encodes every port record into a scratch buffer the size of the device and trims it to
        /// the bytes used. It then checks that the records fit after the 64-byte payload offset,
        /// and writes the bytes followed by their length. For example, a 1024-byte device allows at
        /// most 960 payload bytes.
        /// </summary>
        private void StorePayload(AdapterBoardConfig config)
        {
            var payload = new byte[this.EepromSize];
            int index = 0;
            foreach (var entry in config.PortConfigCollection.Ports)
            {
                index += ToPayload(entry.Key, entry.Value, payload, index);
            }
            Array.Resize(ref payload, index);

            if ((int)HeaderOffset.Payload + payload.Length > this.EepromSize)
            {
                throw new IOException($"Unable to write {(int)HeaderOffset.Payload + payload.Length} bytes to EEPROM on {this.AdapterPort}: its size is {this.EepromSize} bytes.");
            }

            this._eeprom.Write(this.AdapterID, (int)HeaderOffset.Payload, payload);
            this.PayloadLength = payload.Length;
        }

        /// <summary>
        /// Both refusals happen before anything is written. This instance's IsValid and IsFactory
        /// are not refreshed after a store; a new instance reads the new header.
        /// </summary>
        internal void StoreConfig(AdapterBoardConfig config, bool allowFactoryAccess)
        {
            _log.Info($"Storing config to EEPROM at port '{this.AdapterPort}' (IsPresent={this.IsPresent}, IsFactory={this.IsFactory}, AllowFactoryAccess={allowFactoryAccess}) ...");
            
            if (this.IsFactory && !allowFactoryAccess)
            {
                throw new InvalidOperationException($"Cannot write the configuration to the adapter board on {this.AdapterPort}: " +
                    $"The adapter board is of type 'OBNELIN' and its access has not been granted");
            }

            if (!config.PortConfigCollection.Ports.ContainsKey(this.AdapterPort))
            {
                throw new ArgumentException($"Cannot write the adapter board configuration: " +
                    $"Port {this.AdapterPort} is not included in the list of supplied port configurations ({string.Join(", ", config.PortConfigCollection.Ports.Keys)}).");
            }

            this.StorePayload(config);
            this.StoreHeader(config); // invalidates, if exceptions have occurred before here
        }

        /// <summary>
        /// Hashes header bytes 0-27, which is everything before the checksum field, starting from
        /// the FNV-1a 32-bit offset basis. It then continues the same hash over the payload. When
        /// PayloadLength is 0 or negative, only the header is hashed.
        /// </summary>
        private uint CalculateEepromChecksum()
        {
            // Calculate header of fixed length
            uint hash = Fnv1a.Hash(this._eeprom.Read(this.AdapterID, (int)HeaderOffset.MagicNumber, (int)HeaderOffset.Checksum), 2166136261u);
            // Calculate payload of dynamic length, if available
            if (this.PayloadLength > 0)
            {
                hash = Fnv1a.Hash(this._eeprom.Read(this.AdapterID, (int)HeaderOffset.Payload, this.PayloadLength), hash);
            }

            return hash;
        }
    }
}
