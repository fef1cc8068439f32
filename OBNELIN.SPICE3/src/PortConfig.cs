/*
 * Holds serializable I/O port settings (voltage level, per-pin polarity, direction and function,
 * and write timing) and supplies static tables describing what each IOPort value supports.
 * Instance defaults come from init, which runs from the constructor and again before data-contract
 * deserialization; the object is then read and written through ConfigBase's generic Load and Save.
 * The static tables are switch statements keyed by IOPort that throw InvalidOperationException for
 * any value they do not list. Pin function labels come from a tab-separated embedded resource that
 * is parsed once, cached, and then filtered by port and direction in GetInputLabels and
 * GetOutputLabels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace OBNELIN.SPICE3
{
    ///////////////////////////////////////////////////////////////////////
    [DataContract]
    public class PortConfig : ConfigBase
    {
        /// <summary>
        /// Passed to the ConfigBase constructor as this configuration's version.
        /// </summary>
        private const int CurrentConfigVersion = 1;
        ///////////////////////////////////////////////////////////////////////
        public PortConfig() : base(CurrentConfigVersion) { init(); }

        /// <summary>
        /// The data-contract serializer creates the object without running the constructor, so this
        /// hook calls init first; any member missing from the file keeps the default set there
        /// instead of being null or zero.
        /// </summary>
        [OnDeserializing]
        private void SetValuesOnDeserializing(StreamingContext context) { init(); }

        /// <summary>
        /// Per-pin arrays start empty, so a fresh config has no pins until the arrays are replaced,
        /// and SetFunction on it changes nothing.
        /// </summary>
        protected override void init()
        {
            Polarities = new Polarity[] { };
            Directions = new IODirection[] { };
            Functions = new int[] { };
            WriteDelay = 1;
            WriteWidth = 1;
            IOLevel = IOVoltage.None;
        }

        ///////////////////////////////////////////////////////////////////////
        public static PortConfig Load(string filename) => ConfigBase.Load<PortConfig>(filename);

        public void Save(String filename) => base.Save<PortConfig>(filename);



        ///////////////////////////////////////////////////////////////////////
        [DataMember] public IOVoltage IOLevel { get; set; }

        ///////////////////////////////////////////////////////////////////////
        [DataMember] public Polarity[] Polarities { get; set; }

        ///////////////////////////////////////////////////////////////////////
        [DataMember] public IODirection[] Directions { get; set; }

        ///////////////////////////////////////////////////////////////////////
        [DataMember] public int[] Functions { get; set; }


        ///////////////////////////////////////////////////////////////////////
        [DataMember] public double WriteDelay { get; set; }

        ///////////////////////////////////////////////////////////////////////
        [DataMember] public double WriteWidth { get; set; }



        ///////////////////////////////////////////////////////////////////////
        /// <summary>Sets the function of every pin of an 8-pin group (group 0: pins 0-7).</summary>
        public void SetFunction(int group, int function)
        {
            // Group g covers pins 8g to 8g+7, clamped to the length of Functions: with 12 entries,
            // group 1 sets pins 8-11 and group 2 sets none. The stride is always 8, and a negative
            // group starts at a negative index, so the array access throws.
            for (var pin = group * 8; pin < Math.Min(group * 8 + 8, Functions.Length); pin++)
                Functions[pin] = function;
        }

        /// <summary>
        /// For every listed port this equals GetGroupCount times GetPinsPerGroup: PortA has 2
        /// groups of 8 = 16, PortC 16 groups of 1 = 16, PortD 24 groups of 1 = 24.
        /// </summary>
        public static int GetPinCount(IOPort port)
        {
            switch (port)
            {
                case IOPort.PortA:
                case IOPort.PortB:
                    return 16;

                case IOPort.PortC:
                    return 16;

                case IOPort.PortD:
                case IOPort.PortE:
                    return 24;

                case IOPort.LaserIn:
                    return 2;

                case IOPort.LaserOut:
                    return 3;

                default:
                    throw new InvalidOperationException($"Unknown I/O port: '{port}'");
            }
        }

        ///////////////////////////////////////////////////////////////////////
        public static int GetGroupCount(IOPort port)
        {
            // Ports A and B split into two 8-pin groups, matching SetFunction's 8-pin stride,
            // while every other port has one group per pin.
            switch (port)
            {
                case IOPort.PortA:
                case IOPort.PortB:
                    return 2;

                case IOPort.PortC:
                    return 16;

                case IOPort.PortD:
                case IOPort.PortE:
                    return 24;

                case IOPort.LaserIn:
                    return 2;

                case IOPort.LaserOut:
                    return 3;

                default:
                    throw new InvalidOperationException($"Unknown I/O port: '{port}'");
            }
        }

        ///////////////////////////////////////////////////////////////////////
        public static int GetPinsPerGroup(IOPort port)
        {
            // Pins in each group: 8 for ports A and B, 1 for all the others.
            switch (port)
            {
                case IOPort.PortA:
                case IOPort.PortB:
                    return 8;

                case IOPort.PortC:
                    return 1;

                case IOPort.PortD:
                case IOPort.PortE:
                    return 1;

                case IOPort.LaserIn:
                    return 1;

                case IOPort.LaserOut:
                    return 1;

                default:
                    throw new InvalidOperationException($"Unknown I/O port: '{port}'");
            }
        }

        ///////////////////////////////////////////////////////////////////////
        public static IOVoltage[] GetSupportedIOLevels(IOPort port)
        {
            // Selectable I/O voltages; only ports A and B offer any, and SupportsIOLevel tests
            // whether this array is non-empty.
            switch (port)
            {
                case IOPort.PortA:
                case IOPort.PortB:
                    return new IOVoltage[] { IOVoltage.Zero, IOVoltage.ThreePointThree, IOVoltage.Five };

                case IOPort.PortC:
                case IOPort.PortD:
                case IOPort.PortE:
                case IOPort.LaserIn:
                case IOPort.LaserOut:
                    // Returns a new empty array, not null, and every call builds a fresh array, so
                    // callers may change the result without affecting later calls.
                    return new IOVoltage[] { };

                default:
                    throw new InvalidOperationException($"Unknown I/O port: '{port}'");
            }
        }

        ///////////////////////////////////////////////////////////////////////
        public static IODirection[] GetSupportedDirections(IOPort port)
        {
            // Both directions for A, B, D and E, input only for PortC and LaserIn, output only for
            // LaserOut; SupportsInOut counts these entries.
            switch (port)
            {
                case IOPort.PortA:
                case IOPort.PortB:
                    return new IODirection[] { IODirection.Input, IODirection.Output };

                case IOPort.PortC:
                    return new IODirection[] { IODirection.Input };

                case IOPort.PortD:
                case IOPort.PortE:
                    return new IODirection[] { IODirection.Input, IODirection.Output };

                case IOPort.LaserIn:
                    return new IODirection[] { IODirection.Input };

                case IOPort.LaserOut:
                    return new IODirection[] { IODirection.Output };

                default:
                    throw new InvalidOperationException($"Unknown I/O port: '{port}'");
            }
        }

        ///////////////////////////////////////////////////////////////////////
        public static Dictionary<IOPort, string> PinPrefix = new Dictionary<IOPort, string>()
        {
            {IOPort.PortA, "PA"},
            {IOPort.PortB, "PB"},
            {IOPort.PortC, "PC"},
            {IOPort.PortD, "PD"},
            {IOPort.PortE, "PE"},
            {IOPort.LaserIn, "DIN"},
            {IOPort.LaserOut, "DOUT"},
        };

        ///////////////////////////////////////////////////////////////////////
        public static bool HasWriteSignal(IOPort port)
        {
            // True for ports A, B, D and E, which are the same ports that allow both directions in
            // GetSupportedDirections.
            switch (port)
            {
                case IOPort.PortA:
                case IOPort.PortB:
                case IOPort.PortD:
                case IOPort.PortE:
                    return true;

                case IOPort.PortC:
                case IOPort.LaserIn:
                case IOPort.LaserOut:
                    return false;

                default:
                    throw new InvalidOperationException($"Unknown I/O port: '{port}'");
            }
        }

        /// <summary>
        /// Cache filled by the first successful call to GetAvailableIOPinMappingList and shared by
        /// all later calls; null means not yet loaded.
        /// </summary>
        private static IOPinMapping[] _AvailableIOPinMappingList = null;
        ///////////////////////////////////////////////////////////////////////
        public static IOPinMapping[] GetAvailableIOPinMappingList()
        {
            // After the first load, later calls return this same array instance, so changing its
            // elements changes them for every caller.
            if (_AvailableIOPinMappingList == null)
            {
                List<IOPinMapping> list = new List<IOPinMapping>();
                Assembly assembly = Assembly.GetExecutingAssembly();
                // Single requires exactly one embedded resource whose name contains "PinMapping";
                // none or more than one throws InvalidOperationException.
                string resourceName = assembly.GetManifestResourceNames().Single(rxn => rxn.Contains("PinMapping"));

                using (var ms = new StreamReader(assembly.GetManifestResourceStream(resourceName)))
                {
                    string str;
                    while ((str = ms.ReadLine()) != null)
                    {
                        if (!string.IsNullOrWhiteSpace(str))
                        {
                            // Each non-blank line needs at least seven tab-separated fields: port
                            // name, direction name, pin index, then four function labels. An
                            // unknown name makes Enum.Parse throw, and fewer fields throw
                            // IndexOutOfRangeException.
                            var parts = str.Split('\t');
                            var mapping = new IOPinMapping() {
                                Port = (IOPort)Enum.Parse(typeof(IOPort), parts[0]),
                                Direction = (IODirection)Enum.Parse(typeof(IODirection), parts[1]),
                                PinIndex = int.Parse(parts[2]),
                                Functions = new string[] { parts[3], parts[4], parts[5], parts[6] }
                            };
                            list.Add(mapping);
                        }
                    }
                }
                // The cache is assigned only after the whole resource has parsed, so an exception
                // leaves it null and the next call parses again.
                _AvailableIOPinMappingList = list.ToArray();
            }
            return _AvailableIOPinMappingList;
        }

        ///////////////////////////////////////////////////////////////////////
        public static List<string[]> GetInputLabels(IOPort port)
        {
            // Each entry is one pin's four function labels ordered by PinIndex; the list position
            // is a rank and equals the pin index only if pin numbers have no gaps. A port with no
            // input rows gives an empty list.
            return GetAvailableIOPinMappingList().Where(n => n.Port == port && n.Direction == IODirection.Input)
                .OrderBy(n => n.PinIndex).Select(n => n.Functions).ToList();
        }

        ///////////////////////////////////////////////////////////////////////
        public static List<string[]> GetOutputLabels(IOPort port)
        {
            // Same selection and ordering as GetInputLabels, for output rows.
            return GetAvailableIOPinMappingList().Where(n => n.Port == port && n.Direction == IODirection.Output)
                .OrderBy(n => n.PinIndex).Select(n => n.Functions).ToList();
        }

        ///////////////////////////////////////////////////////////////////////
        public static bool SupportsInOut(IOPort port)
        {
            // True when the port offers at least two directions, which holds for ports A, B, D and
            // E.
            return (GetSupportedDirections(port) != null) && (GetSupportedDirections(port).Length >= 2);
        }

        ///////////////////////////////////////////////////////////////////////
        public static bool SupportsIOLevel(IOPort port)
        {
            // True when at least one voltage level is selectable, which holds only for ports A and
            // B.
            return (GetSupportedIOLevels(port) != null) && (GetSupportedIOLevels(port).Length > 0);
        }

    }

}
