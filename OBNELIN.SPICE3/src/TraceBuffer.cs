/*
 * Translates trace buffer configuration objects to and from 32-bit register values by matching
 * each bool property name to a bit position. The static constructor fills one name-to-bit map from
 * the four private enums and checks it against the four TraceBufferConfig containers. ToRegValue
 * and FromRegValue then use this map while reading T through reflection. The map is static inside
 * a generic class, so each closed type TraceBuffer<T> builds and holds its own copy the first time
 * it is used. A failure during that setup surfaces as a TypeInitializationException and leaves the
 * type unusable.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace OBNELIN.SPICE3
{
    internal class TraceBuffer<T> where T : IConfig
    {
        static TraceBuffer()
        {
            traceBufferConfigMapper();
        }

        /// <summary>
        /// Maps an enum member name to its bit position in the register. Names must be unique
        /// across all four enums, because Dictionary.Add throws on a repeated key.
        /// </summary>
        private static Dictionary<string, ushort> _nameMapping;

        /// <summary>
        /// Members are numbered implicitly, so each bit position is the member's order, from PortA
        /// at bit 0 to AbortMark at bit 26.
        /// </summary>
        private enum TraceBufferConf0 : ushort 
        { 
            PortA,
            PortB,
            PortC,
            PortDLow,
            PortDHigh,
            PortELow,
            PortEHigh,
            PortLaserIn,
            PortLaserIn0,
            PortLaserIn1,
            PortLaserOut,
            PortLaserOut0,
            PortLaserOut1,
            PortLaserOut2,
            Dac0,
            Dac1,
            LaserPower16,
            LaserPower8,
            LaserPower4,
            LaserPower2,
            LaserPower1,
            Fps,
            Gate,
            Lm,
            LaserTriggered,              
            StartMark,          //Note! This function is not implemented in FPGA; it is for test measurement only and has no meaning in operation                
            AbortMark,          //Note! This function is not implemented in FPGA; it is for test measurement only and has no meaning in operation                         
        }

        /// <summary>
        /// Each head uses a 16-bit block with entries at every second bit, so Head1RxY sits at bit
        /// 16 + 10 = 26.
        /// </summary>
        private enum TraceBufferConf1 : ushort
        {
            Head0TxX = 16 * 0,
            Head0TxY = 16 * 0 + 2,
            Head0TxZ = 16 * 0 + 4,
            Head0RxX = 16 * 0 + 8,
            Head0RxY = 16 * 0 + 10,
            Head0RxZ = 16 * 0 + 12,
            Head1TxX = 16 * 1,
            Head1TxY = 16 * 1 + 2,
            Head1TxZ = 16 * 1 + 4,
            Head1RxX = 16 * 1 + 8,
            Head1RxY = 16 * 1 + 10,
            Head1RxZ = 16 * 1 + 12,
        }

        private enum TraceBufferConf2 : ushort
        {
            LaserPower0_16 = 0,
            LaserPower0_8 = 1,
            LaserPower0_4 = 2,
            LaserPower0_2 = 3,
            LaserPower0_1 = 4,
            LaserPower1_16 = 5,
            LaserPower1_8 = 6,
            LaserPower1_4 = 7,
            LaserPower1_2 = 8,
            LaserPower1_1 = 9,
        }

        /// <summary>
        /// The first ten members take bits 0 to 9, and the event and label members jump to bits 24,
        /// 25, 27 and 30.
        /// </summary>
        private enum TraceBufferConf3 : ushort
        {
            Spi0Rx,
            Spi1Rx,
            Spi2Rx,
            Spi3Rx,
            Quadrature0I,
            Quadrature0A,
            Quadrature0B,
            Quadrature1I,
            Quadrature1A,
            Quadrature1B,
            IOEventChange = 3 * 8,              //!< IO event change state
            PositionEventChange = 3 * 8 + 1,    //!< Position event change state
            ControlEventChange = 3 * 8 + 3,     //!< Control event change state
            Label = 3 * 8 + 6,                  //!< Label
        }

        private static void traceBufferConfigMapper()
        {
            // Keeps the map from being built twice, since Add would throw on every name during a
            // second pass.
            if (_nameMapping == null)
            {
                _nameMapping = new Dictionary<string, ushort>();

                foreach (var item in Enum.GetValues(typeof(TraceBufferConf0)))
                {
                    _nameMapping.Add(Enum.GetName(typeof(TraceBufferConf0), item), Convert.ToUInt16(item));
                }

                foreach (var item in Enum.GetValues(typeof(TraceBufferConf1)))
                {
                    _nameMapping.Add(Enum.GetName(typeof(TraceBufferConf1), item), Convert.ToUInt16(item));
                }

                foreach (var item in Enum.GetValues(typeof(TraceBufferConf2)))
                {
                    _nameMapping.Add(Enum.GetName(typeof(TraceBufferConf2), item), Convert.ToUInt16(item));
                }

                foreach (var item in Enum.GetValues(typeof(TraceBufferConf3)))
                {
                    _nameMapping.Add(Enum.GetName(typeof(TraceBufferConf3), item), Convert.ToUInt16(item));
                }

                // Every bool property of the containers must have a name somewhere in the combined
                // map, otherwise ToRegValue and FromRegValue would skip it without notice. The
                // check does not tie a container to its own enum.
                foreach (PropertyInfo pi in typeof(TraceBufferConfig0).GetProperties())
                {
                    if (pi.PropertyType == typeof(bool))
                    {
                        if (!_nameMapping.ContainsKey(pi.Name))
                            throw new FormatException("Container TraceBufferConfig0 is incompatible with enum TraceBufferConf0");
                    }
                }

                foreach (PropertyInfo pi in typeof(TraceBufferConfig1).GetProperties())
                {
                    if (pi.PropertyType == typeof(bool))
                    {
                        if (!_nameMapping.ContainsKey(pi.Name))
                            throw new FormatException("Container TraceBufferConfig1 is incompatible with enum TraceBufferConf1");
                    }
                }

                foreach (PropertyInfo pi in typeof(TraceBufferConfig2).GetProperties())
                {
                    if (pi.PropertyType == typeof(bool))
                    {
                        if (!_nameMapping.ContainsKey(pi.Name))
                            throw new FormatException("Container TraceBufferConfig2 is incompatible with enum TraceBufferConf2");
                    }
                }

                foreach (PropertyInfo pi in typeof(TraceBufferConfig3).GetProperties())
                {
                    if (pi.PropertyType == typeof(bool))
                    {
                        if (!_nameMapping.ContainsKey(pi.Name))
                            throw new FormatException("Container TraceBufferConfig3 is incompatible with enum TraceBufferConf3");
                    }
                }
            }
        }


        /// <summary>
        /// Convert the configuration to a register value
        /// </summary>
        /// <param name="conf">The configuration</param>
        /// <returns>Configuration register value</returns>
        internal static uint ToRegValue(T conf)
        {
            // Records bit position and value for every mapped bool property of T. Properties that
            // are unmapped or not bool are ignored.
            Dictionary<ushort, bool> flags = new Dictionary<ushort, bool>();

            foreach (PropertyInfo pi in typeof(T).GetProperties())
            {
                if (pi.PropertyType == typeof(bool))
                {
                    if (_nameMapping.ContainsKey(pi.Name))
                    {
                        flags.Add(_nameMapping[pi.Name], (bool)pi.GetValue(conf, null));
                    }
                }
            }

            // Pads bits 0 to 31 with false so that every index the next loop reads exists. All
            // enum values are below 32, so the dictionary ends with exactly 32 entries.
            for (ushort i = 0; i < 32; i++)
            {
                if (!flags.ContainsKey(i))
                {
                    flags.Add(i, false);
                }
            }

            uint ret = 0;
            // Sets bit i for each true flag. For example, PortB (bit 1) and Fps (bit 21) both true
            // give 2 + 2097152 = 2097154, which is 0x200002.
            for (int i = flags.Count - 1; i >= 0; i--)
            {
                ret |= (flags[(ushort)i] ? (uint)1 << i : (uint)0 << i);
            }

            return ret;
        }

        /// <summary>
        /// Convert a register value to a trace buffer configuration
        /// </summary>
        /// <param name="val">Register value</param>
        /// <param name="conf">Trace buffer configuration</param>
        /// <returns>The configuration</returns>
        internal static T FromRegValue(uint val, T conf)
        {
            // Sets each mapped bool property of conf from its bit and returns the same conf
            // instance. Properties with no map entry keep their current value. For example, 0x5
            // sets LaserPower0_16 and LaserPower0_4 true and LaserPower0_8 false.
            foreach (PropertyInfo pi in typeof(T).GetProperties())
            {
                if (pi.PropertyType == typeof(bool))
                {
                    if (_nameMapping.ContainsKey(pi.Name))
                    {
                        pi.SetValue(conf, ((val >> _nameMapping[pi.Name]) & 0x1) != 0, null);
                    }
                }
            }

            return conf;
        }
    }
}
