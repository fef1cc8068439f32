using System;
using System.IO;
using System.Linq;

namespace OBNELIN.SPICE3.Driver
{
    /// <summary>
    /// Class that handles the direct I/O port operations provided by the Port FPGA.
    /// </summary>
    public sealed class PortSysOperations : SysOperations, IDisposable
    {
        #region Fields

        /// <summary>
        /// Cleared by Init and ResetToDefaults; nothing in this class ever sets it to true.
        /// </summary>
        public bool PortError;

        /// <summary>
        /// One handle per controller system file. Every file is indexed by the port index from
        /// toPortIndex, so each file holds one entry per port.
        /// </summary>
        private SysFile _sysEnablePort;
        private SysFile _sysPortLevel;
        private SysFile _sysPortPolarity;
        private SysFile _sysPortMux;
        private SysFile _sysPortDir;
        private SysFile _sysPortWriteDelay;
        private SysFile _sysPortWriteWidth;
        private SysFile _sysPortDataIn;
        private SysFile _sysPortDataOut;
        private SysFile _sysPortToggle;
        private SysFile _sysPortSet;
        private SysFile _sysPortClear;
        private SysFile _sysSfioDataIn;

        #endregion // Fields

        #region Initialization

        /// <summary>
        /// Must run before any port method, since the SysFile handles stay null until this call.
        /// Calling it again replaces every handle.
        /// </summary>
        public override void Init(string sysFilePath)
        {
            _sysEnablePort = new SysFile(sysFilePath, "enable_port", FileAccess.ReadWrite, 2048);
            _sysPortLevel = new SysFile(sysFilePath, "port_level", FileAccess.ReadWrite, 2048);
            _sysPortPolarity = new SysFile(sysFilePath, "port_polarity", FileAccess.ReadWrite, 2048);
            _sysPortMux = new SysFile(sysFilePath, "port_mux", FileAccess.ReadWrite, 2048);
            _sysPortDir = new SysFile(sysFilePath, "port_direction", FileAccess.ReadWrite, 2048);
            _sysPortWriteDelay = new SysFile(sysFilePath, "port_wr_delay", FileAccess.ReadWrite, 2048);
            _sysPortWriteWidth = new SysFile(sysFilePath, "port_wr_width", FileAccess.ReadWrite, 2048);
            // Input data and SFIO data are opened read-only, so only the Read* helpers may be used
            // on them.
            _sysPortDataIn = new SysFile(sysFilePath, "port_din", FileAccess.Read, 2048);
            _sysPortDataOut = new SysFile(sysFilePath, "port_latch", FileAccess.ReadWrite, 2048);
            // Toggle, set and clear are write-only. They act on the latch bit by bit, so the
            // current output can only be read back through port_latch.
            _sysPortToggle = new SysFile(sysFilePath, "port_toggle", FileAccess.Write, 2048);
            _sysPortSet = new SysFile(sysFilePath, "port_set", FileAccess.Write, 2048);
            _sysPortClear = new SysFile(sysFilePath, "port_clear", FileAccess.Write, 2048);
            _sysSfioDataIn = new SysFile(sysFilePath, "sfio_din", FileAccess.Read, 2048);

            PortError = false;
        }


        /// <summary>
        /// Resets the port state to default values
        /// </summary>
        public override void ResetToDefaults()
        {
            PortError = false;
        }

        #endregion // Initialization

        #region Port Methods

        #region LaserInterface


        public bool IsLaserInterfaceEnabled()
        {
            int pidx = toPortIndex( IOPort.LaserInterface );
            return _sysEnablePort.ReadBool( pidx );
        }


        public void EnableLaserInterface( bool enable )
        {
            int pidx = toPortIndex( IOPort.LaserInterface );
            // The enable file takes a "<index> <0|1>" text pair rather than the indexed Write
            // overload used by the other files.
            _sysEnablePort.Write( "{0} {1}", new object[] { pidx, (enable ?"1" :"0") } );
        }


        #endregion

        #region General port handling

        public int GetPinCount( IOPort port )
        {
            return PortConfig.GetPinCount( port );
        }


        public int GetGroupCount( IOPort port )
        {
            return PortConfig.GetGroupCount( port );
        }

        public int GetPinsPerGroup( IOPort port )
        {
            return PortConfig.GetPinsPerGroup( port );
        }

        public IOVoltage[] GetSupportedIOLevels( IOPort port )
        {
            return PortConfig.GetSupportedIOLevels( port );
        }

        public IODirection[] GetSupportedDirections( IOPort port )
        {
            return PortConfig.GetSupportedDirections( port );
        }

        public bool HasWriteSignal( IOPort port )
        {
            return PortConfig.HasWriteSignal( port );
        }

        public IOPinMapping[] GetAvailableIOPinMappingList()
        {
            return PortConfig.GetAvailableIOPinMappingList();
        }

        /// <summary>
        /// Index 5 is never returned, so the system files have no port mapped there. Any new IOPort
        /// value has to be added here and in every check* switch, or calls for it throw.
        /// </summary>
        private static int toPortIndex( IOPort port )
        {
            switch (port)
            {
                case IOPort.MotionChannelAPlusMinus:    return  0;
                case IOPort.MotionChannelBPlusMinus:    return  1;
                case IOPort.AnalogOut:                  return  2;
                case IOPort.ReferenceIn:                return  3;
                case IOPort.ReferenceOut:               return  4;
                case IOPort.IO0:                        return  6;
                case IOPort.LaserInterface:             return  7;
                default:
                    throw new InvalidOperationException( string.Format( "Unknown IO port '{0}'", port ) );
            }
        }


        /// <summary>
        /// Only the motion channels and the laser interface have a selectable I/O level. The other
        /// ports throw NotSupportedException, so callers can tell "not settable" apart from
        /// "unknown port".
        /// </summary>
        private static void checkPortLevel( IOPort port )
        {
            switch (port)
            {
                case IOPort.MotionChannelAPlusMinus:
                case IOPort.MotionChannelBPlusMinus:
                case IOPort.LaserInterface:
                    return;

                case IOPort.AnalogOut:
                case IOPort.ReferenceIn:
                case IOPort.ReferenceOut:
                case IOPort.IO0:
                    throw new NotSupportedException( string.Format( "The port '{0}' does not support setting its IO level", port ) );

                default:
                    throw new InvalidOperationException( string.Format( "Unknown I/O port: '{0}'", port ) );
            }
        }

        /// <summary>
        /// Gets the I/O level of an I/O port, if possible.
        /// </summary>
        /// <param name="port">the I/O port.</param>
        /// <returns>the current I/O level of the I/O port, if possible.</returns>
        /// <exception cref="NotSupportedException">if the I/O port does not support setting its I/O level.</exception>
        public IOVoltage GetPortLevel( IOPort port )
        {
            checkPortLevel( port );

            int pidx = toPortIndex( port );
            // The file holds a small decimal code (0 = TTL, 1 = LVTTL, 2 = HSTL). Any other value
            // means the hardware and this mapping disagree.
            int level = _sysPortLevel.ReadDecimal( pidx );
            switch ( level )
            {
                case 0:     return IOVoltage.TTL;
                case 1:     return IOVoltage.LVTTL;
                case 2:     return IOVoltage.HSTL;
                default:
                    throw new InvalidOperationException( string.Format( "The port '{0}' returned an unknown IO level setting: {1}", port, level ) );
            }
        }

        /// <summary>
        /// Sets the I/O level of an I/O port, if possible.
        /// </summary>
        /// <param name="port">the I/O port.</param>
        /// <param name="level">the requested I/O level.</param>
        /// <exception cref="NotSupportedException">if the I/O port does not support its I/O level to be changed.</exception>
        /// <exception cref="ArgumentException">if the requested I/O level is not supported by the I/O port.</exception>
        public void SetPortLevel( IOPort port, IOVoltage level )
        {
            checkPortLevel( port );

            // The level must also appear in the port's supported list from PortConfig, so a level
            // the FPGA can encode can still be refused for a given port.
            if ( !GetSupportedIOLevels( port ).Contains( level ) )
            {
                throw new NotSupportedException( string.Format( "The port '{0}' does not support setting an IO level of {1}", port, level ) );
            }

            int pidx = toPortIndex( port );

            int levelValue;

            switch ( level )
            {
                // Default and TTL both write 0, so a later GetPortLevel reports TTL, not Default.
                case IOVoltage.Default:     levelValue = 0;   break;
                case IOVoltage.TTL:         levelValue = 0;   break;
                case IOVoltage.LVTTL:       levelValue = 1;   break;
                case IOVoltage.HSTL:        levelValue = 2;   break;
                default:
                    throw new InvalidOperationException( string.Format( "Cannot set the IO level of port '{0}': Unknown IO voltage: '{1}'",
                        port, level ) );
            }

            _sysPortLevel.Write( pidx, levelValue );
        }
        #endregion

        #region Port Polarity

        /// <summary>
        /// Check that the Port Polarity can be changed
        /// </summary>
        /// <param name="port">IO port</param>
        private static void checkPortPolarity( IOPort port )
        {
            switch (port)
            {
                case IOPort.MotionChannelAPlusMinus:
                case IOPort.MotionChannelBPlusMinus:
                case IOPort.AnalogOut:
                case IOPort.ReferenceIn:
                case IOPort.ReferenceOut:

                case IOPort.IO0:
                case IOPort.LaserInterface:
                    return;

                default:
                    throw new InvalidOperationException( string.Format( "Unknown I/O port: '{0}'", port ) );
            }
        }


        /// <summary>
        /// get the port's polarity setting (per bit)
        /// </summary>
        /// <param name="port">IO port</param>
        /// <returns>array of port polarities</returns>
        public Polarity[] GetPortPolarities( IOPort port )
        {
            checkPortPolarity( port );

            int pidx = toPortIndex( port );
            uint polarities = _sysPortPolarity.ReadHex32( pidx );
            int pinCount = GetPinCount( port );
            Polarity[] statusArray = new Polarity[pinCount];
            for (int i = 0; i < pinCount; ++i)
            {
                // Bit i of the polarity word belongs to pin i, LSB first. The cast assumes
                // Polarity has only the values 0 and 1.
                statusArray[i] = (Polarity)( polarities & 1 );
                polarities = polarities >> 1;
            }
            return statusArray;
        }


        /// <summary>
        /// set the port's polarity setting (per bit)
        /// </summary>
        /// <param name="port">IO port</param>
        /// <param name="polarities">array of port polarities</param>
        public void SetPortPolarities( IOPort port, Polarity[] polarities )
        {
            checkPortPolarity( port );

            uint value = 0;
            // Extra array entries are ignored. A shorter array leaves the higher pins at 0.
            int pinCount = Math.Min( GetPinCount( port ), polarities.Length );
            // The loop runs from the highest pin down and shifts left each time, so pin 0 ends up
            // in bit 0. For {Normal, Inverse, Inverse} the value is 0b110.
            while (--pinCount >= 0)
            {
                value <<= 1;
                value |= ( polarities[pinCount] == Polarity.Inverse ? (uint)1 : (uint)0 );
            }

            int pidx = toPortIndex( port );
            _sysPortPolarity.Write( pidx, value );
        }
        #endregion

        #region Port Mux handling

        /// <summary>
        /// Check that the Port Mux can be modified
        /// </summary>
        /// <param name="port">IO port</param>
        private static void checkPortFunction( IOPort port )
        {
            switch (port)
            {
                case IOPort.MotionChannelAPlusMinus:
                case IOPort.MotionChannelBPlusMinus:
                case IOPort.AnalogOut:
                case IOPort.ReferenceIn:
                case IOPort.ReferenceOut:

                case IOPort.IO0:
                case IOPort.LaserInterface:
                    return;

                default:
                    throw new InvalidOperationException( string.Format( "Unknown I/O port: '{0}'", port ) );
            }
        }


        /// <summary>
        /// get the port's multiplexer settings
        /// </summary>
        /// <param name="port">IO port</param>
        /// <returns>array of port functions</returns>
        public int[] GetPortFunctions( IOPort port )
        {
            checkPortFunction( port );

            int pidx = toPortIndex( port );
            ulong writes = _sysPortMux.ReadHex64( pidx );
            int pinCount = GetPinCount( port );
            int[] statusArray = new int[pinCount];
            for (int i = 0; i < pinCount; ++i)
            {
                // Each pin uses 2 bits of the mux word, so up to 32 pins fit in the 64-bit value.
                // Pin i sits at bits 2i..2i+1.
                statusArray[i] = (int)(writes & 3);
                writes >>= 2;
            }
            return statusArray;
        }


        /// <summary>
        /// set the port's multiplexer settings
        /// </summary>
        /// <param name="port">IO port</param>
        /// <param name="functions">array of port functions</param>
        public void SetPortFunctions( IOPort port, int[] functions )
        {
            checkPortFunction( port );

            ulong value = 0;
            int pinCount = Math.Min( GetPinCount( port ), functions.Length );
            while (--pinCount >= 0)
            {
                value <<= 2;
                // Functions are masked to 0..3. Larger values are silently truncated instead of
                // rejected.
                value |= (uint)( functions[pinCount] & 3 );
            }

            int pidx = toPortIndex( port );
            _sysPortMux.Write( pidx, value );
        }
        #endregion

        #region Flip-Flop Output

        /// <summary>
        /// Check that the Port Direction can be changed
        /// </summary>
        /// <param name="port">IO port</param>
        private static void checkPortDirection( IOPort port )
        {
            switch (port)
            {
                case IOPort.MotionChannelAPlusMinus:
                case IOPort.MotionChannelBPlusMinus:
                    return;

                case IOPort.ReferenceIn:
                case IOPort.ReferenceOut:
                    return;

                case IOPort.AnalogOut:
                case IOPort.IO0:
                case IOPort.LaserInterface:
                    throw new NotSupportedException( string.Format( "The I/O port '{0}' does not support setting its direction", port ) );

                default:
                    throw new InvalidOperationException( string.Format( "Unknown I/O port: '{0}'", port ) );
            }
        }


        /// <summary>
        /// Get directions of ports ff outputs.
        /// </summary>
        /// <param name="port">Channel for which to get direction of ports.</param>
        /// <returns></returns>
        public IODirection[] GetPortDirections( IOPort port )
        {
            int groupCount = GetGroupCount( port ); 
            IODirection[] directions = new IODirection[groupCount];

            IODirection[] supportedDirections = GetSupportedDirections( port );
            // Ports with only one supported direction are answered from PortConfig without
            // touching the system file, so checkPortDirection never runs for them.
            if ( supportedDirections.Length == 1 )
            {
                // fixed directions
                for (int i = 0; i < groupCount; ++i)
                {
                    directions[i] = supportedDirections[0];
                }
                return directions;
            }

            // check if the port is configurable ...
            checkPortDirection( port );
            
            int idx = toPortIndex( port );
            uint dirBits = _sysPortDir.ReadHex32( idx );
            for (int i = 0; i < groupCount; ++i)
            {
                // One bit per pin group, where 0 = input and 1 = output. Groups are used here, not
                // single pins.
                directions[i] = ( ( dirBits & 1 ) == 0 ? IODirection.Input : IODirection.Output );
                dirBits >>= 1;
            }
            return directions;
        }


        /// <summary>
        /// Set directions of ports ff outputs.
        /// </summary>
        /// <param name="port">IO port to set direction.</param>
        /// <param name="directions">Set directions.</param>
        public void SetPortDirections( IOPort port, IODirection[] directions )
        {
            checkPortDirection( port );

            int groupCount = GetGroupCount( port );
            // The array has to match the group count exactly, unlike polarities and functions,
            // which are clipped.
            if ( directions.Length != groupCount )
            {
                throw new ArgumentException( string.Format(
                    "The number of items in argument 'directions' (count = {2}) does not match the port's (port '{0}') number of groups (= {1})",
                    port, groupCount, directions.Length ), "directions" );
            }

            int dirBits = 0;
            for (int i = groupCount; --i >= 0; )
            {
                dirBits <<= 1;
                dirBits |= directions[i] == IODirection.Input ? 0 : 1;
            }

            int idx = toPortIndex( port );
            _sysPortDir.Write( idx, dirBits );
        }
        #endregion

        #region Port write delay and width


        /// <summary>
        /// Checks that port is available and is settable (i.e. IOPrte.LaserInterface returns an error message)
        /// Note: write delay/write width signals are implemented for a subset of ports only - and only POs and motion I/O receive a write signal for sampling
        /// </summary>
        /// <param name="port">IO port</param>
        private static void checkPortDelayWidth( IOPort port )
        {
            switch (port)
            {
                case IOPort.MotionChannelAPlusMinus:
                case IOPort.MotionChannelBPlusMinus:
                    break;

                case IOPort.ReferenceIn:
                case IOPort.ReferenceOut:
                    break;

                case IOPort.AnalogOut:
                case IOPort.IO0:
                case IOPort.LaserInterface:
                    throw new NotSupportedException( string.Format( "The I/O port '{0}' has no 'write latch' signal. Consequently, it does not support setting the delay/width properties", port ) );

                default:
                    throw new InvalidOperationException( string.Format( "Unknown I/O port: '{0}'", port ) );
            }
        }


        /// <summary>
        /// Returns output delay in micro seconds.
        /// </summary>
        public double GetPortWriteDelay( IOPort port )
        {
            checkPortDelayWidth( port );

            int idx = toPortIndex( port );
            // The register counts 15.625 ns ticks (1/64 µs) minus one. For example, a raw value of
            // 31 gives (31 + 1) × 0.015625 = 0.5 µs.
            return ( _sysPortWriteDelay.ReadHex32( idx ) + 1 ) * 0.015625;
        }


        /// <summary>
        /// Sets the wait period between the frame toggle and the latch signal.<br/>
        /// Note that setting the delay time also influences the total period of the signal.<br/>
        /// This method does not set the complete port frame. Use "Input.SetPort( IOPort, Bools )" instead.
        /// </summary>
        /// <param name="delay">Wait period in micro seconds. (0.5 - 1024), with a precision of 15.625 ns</param>
        public void SetPortWriteDelay( IOPort port, double delay )
        {
            checkPortDelayWidth( port );

            int pidx = toPortIndex( port );

            // Only the tick count is enforced: a delay of 0.015625 µs or less is refused. The 0.5
            // µs lower bound in the summary is not checked.
            if ( delay <= 0.015625 )
            {
                throw new ArgumentException( string.Format( "Cannot set the write delay on I/O port '{0}': the requested delay {1} must not be smaller than the lower limit of {2}",
                    port, delay, 0.015625 ) );
            }

            // Rounds to the nearest 1/64 µs tick and stores it minus one. For example, 1.0 µs
            // gives 64 − 1 = 63, and 1024 µs gives 65535, the largest value accepted.
            uint value = (uint)Math.Round( delay * 64 ) - 1;
            if (value > 0xffff)
            {
                throw new ArgumentException( string.Format( "Cannot set the write delay on I/O port '{0}': the requested delay {1} must not be greater than the upper limit of {2}",
                    port, delay, 1024.0 ) );
            }

            _sysPortWriteDelay.Write( pidx, value );
        }



        /// <summary>
        /// Returns output pulse width in micro seconds.
        /// </summary>
        public double GetPortWriteWidth( IOPort port )
        {
            checkPortDelayWidth( port );

            int idx = toPortIndex( port );
            // Same tick encoding as the write delay: (raw + 1) / 64 µs.
            return ( _sysPortWriteWidth.ReadHex32( idx ) + 1 ) * 0.015625;
        }


        /// <summary>
        /// Sets the width of the latch signal.<br/>
        /// Note that setting the width also influences the total period of the signal.<br/>
        /// This method does not set the complete port frame. Use "Input.SetPort( IOPort, Bools )" instead.
        /// </summary>
        /// <param name="width">Signal width in micro seconds. (0.5 - 1024), with a precision of 15.625 ns</param>
        public void SetPortWriteWidth( IOPort port, double width )
        {
            checkPortDelayWidth( port );

            int pidx = toPortIndex( port );

            if (width <= 0.015625)
            {
                throw new ArgumentException( string.Format( "Cannot set the write width on I/O port '{0}': the requested width {1} must not be smaller than the lower limit of {2}",
                    port, width, 0.015625 ) );
            }
            // Same encoding and limits as SetPortWriteDelay. For example, 2.5 µs gives 160 − 1 =
            // 159.
            uint value = (uint)Math.Round( width * 64 ) - 1;
            if (value > 0xffff)
            {
                throw new ArgumentException( string.Format( "Cannot set the write width on I/O port '{0}': the requested width {1} must not be greater than the upper limit of {2}",
                    port, width, 1024.0 ) );
            }

            _sysPortWriteWidth.Write( pidx, value );
        }
        #endregion

        #region Port Reading/Output Writing

        /// <summary>
        /// Access rights per port. The data methods and ResetPorts use these. Read-only ports
        /// reject WritePort and GetPortOutput.
        /// </summary>
        private static FileAccess getPortAccess( IOPort port )
        {
            switch (port)
            {
                case IOPort.MotionChannelAPlusMinus:
                case IOPort.MotionChannelBPlusMinus:
                // writes are done automatically with timing signals of motion channels ...
                    return FileAccess.ReadWrite;

                case IOPort.AnalogOut:
                    return FileAccess.Read;

                case IOPort.ReferenceIn:
                    return FileAccess.ReadWrite;

                case IOPort.ReferenceOut:
                    return FileAccess.ReadWrite;

                case IOPort.IO0:
                    return FileAccess.Read;

                case IOPort.LaserInterface:
                    return FileAccess.Write;

                default:
                    throw new InvalidOperationException( string.Format( "Unknown I/O port: '{0}'", port ) );
            }
        }

        /// <summary>
        /// Check that the Port Data can be accessed correctly
        /// </summary>
        /// <param name="port">IO port</param>
        /// <param name="access">access flags</param>
        private static void checkPortData( IOPort port, FileAccess access )
        {
            // All requested flags have to be present. Asking for ReadWrite on a Read-only port
            // fails.
            if ( ( getPortAccess( port ) & access ) != access )
            {
                throw new NotSupportedException( string.Format( "I/O port '{0}' cannot be {1}", port, ( access == FileAccess.Read ? "read from" : "written to" ) ) );
            }
        }


        /// <summary>
        /// Reads the controller's input port
        /// </summary>
        /// <returns>32-bit value that has a bit set if the input at this port is high.</returns>
        public uint ReadPort( IOPort port )
        {
            checkPortData( port, FileAccess.Read );

            int pidx = toPortIndex( port );
            return _sysPortDataIn.ReadHex32( pidx );
        }


        /// <summary>
        /// Gets whatever has been transmitted to a particular output interface port (independent of mux setting etc)
        /// </summary>
        /// <returns>32-bit value that has a bit set if the input at this port is high.</returns>
        public uint GetPortOutput( IOPort port )
        {
            // This reads the latched output, so it needs write access rather than read access. The
            // laser interface passes this check even though it cannot be read.
            checkPortData( port, FileAccess.Write );

            int pidx = toPortIndex( port );
            return _sysPortDataOut.ReadHex32( pidx );
        }


        /// <summary>
        /// Writes to the port I/O
        /// </summary>
        /// <param name="port">IO port</param>
        /// <param name="value">each nonzero bit in value indicates that that port output should be set according to Mode</param>
        public void WritePort( IOPort port, PinAction action, uint value )
        {
            checkPortData( port, FileAccess.Write );

            int pidx = toPortIndex( port );
            switch ( action )
            {
                // Write replaces the whole latch. Set, Clear and Toggle change only the bits that
                // are 1 in value.
                case PinAction.Write:
                    _sysPortDataOut.Write( pidx, value );
                    break;
                case PinAction.Set:
                    _sysPortSet.Write( pidx, value );
                    break;
                case PinAction.Clear:
                    _sysPortClear.Write( pidx, value );
                    break;
                case PinAction.Toggle:
                    _sysPortToggle.Write( pidx, value );
                    break;
                default:
                    throw new NotSupportedException( string.Format( "Mode {0} is not supported!",action ) );
            }
        }


        /// <summary>
        /// Resets all write port signals
        /// </summary>
        public void ResetPorts()
        {
            // Every port with write access gets its latch set to 0. A new IOPort value must also
            // be handled in getPortAccess, or this loop throws.
            foreach ( IOPort  port in Enum.GetValues<IOPort>() )
            {
                if ( getPortAccess( port ).HasFlag( FileAccess.Write ) )
                {
                    WritePort( port, PinAction.Write, 0 );
                }
            }
        }


        /// <summary>
        /// Reads the SFIO input data
        /// </summary>
        /// <param name="portIndex">SFIO port index</param>
        /// <returns>32-bit value of the SFIO inputs.</returns>
        public uint ReadSfio( int portIndex )
        {
            // No range check or port mapping is applied: portIndex goes straight to the SFIO file.
            return _sysSfioDataIn.ReadHex32( portIndex );
        }
        #endregion

        #endregion


        #region IDisposable methods

        public void Dispose()
        {
        }


        #endregion

        
        #region Singleton

        /// <summary>
        /// Shared process-wide instance. Init still has to be called on it before use.
        /// </summary>
        public static PortSysOperations Instance { get; } = new PortSysOperations();

        #endregion  // Singleton
    }
}
