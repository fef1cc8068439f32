using System.Collections.Generic;
using System.Runtime.Serialization;

namespace OBNELIN.SPICE3 {
    /// <summary>
    /// Represents an IO port pin function assignment.
    /// </summary>
	public class IOPinMapping {
		/// <summary>
		/// Gets or sets the IO port ID.
		/// </summary>
		public IOPort Port { get; set; }
		/// <summary>
		/// Gets or sets the pin direction.
		/// </summary>
		public IODirection Direction { get; set; }
        /// <summary>
        /// Gets or sets the 0 or 1 bit index describing the absolute position of the pin in the corresponding hardware base register.
        /// </summary>
		public int PinIndex { get; set; }
		/// <summary>
		/// Gets or sets the available functions for the IO port.
		/// </summary>
		public string[] Functions { get; set; }

        /// <inheritdoc/>
		public override string ToString() {
			// Only the first four functions are shown, and missing ones print as <NA>. Throws when
			// Functions is null.
			int n = Functions.Length;
			return string.Format("'{0}' @{1} ({2}): {3} / {4} / {5} / {6}", Port, PinIndex, Direction, n > 0 ? Functions[0] : "<NA>", n > 1 ? Functions[1] : "<NA>", n > 2 ? Functions[2] : "<NA>", n > 3 ? Functions[3] : "<NA>");
		}
	}

	/// <summary>
	/// The GPIO configuration container class.
	/// </summary>
	[DataContract]
	public class GpioConfig : ConfigBase {
		/// <summary>
		/// Current version of the serialization format.
		/// </summary>
		private const int CurrentConfigVersion = 1;
		/// <summary>
		/// Gets or sets the ports.
		/// </summary>
		[DataMember]
		public SortedDictionary<IOPort, PortConfig> Ports { get; private set; }

		/// <summary>
		/// Constructor.
		/// </summary>
		public GpioConfig() : base(CurrentConfigVersion) {
			init();
		}

		protected override void init() {
			// A SortedDictionary keeps the ports ordered by IOPort when enumerated or saved.
			Ports = new SortedDictionary<IOPort, PortConfig>();
		}

		[OnDeserializing]
		private void SetValuesOnDeserializing(StreamingContext context) {
			// Deserialization bypasses the constructor, so the dictionary must exist before the
			// stored members are filled in.
			init();
		}

		/// <summary>
		/// Loads the IO port configuration from an XML file.
		/// </summary>
		/// <param name="filename">Name of the file</param>
		/// <returns>IO port configuration.</returns>
		public static GpioConfig Load(string filename) {
			return Load<GpioConfig>(filename);
		}

		/// <summary>
		/// Saves the IO port configuration to a file
		/// </summary>
		/// <param name="filename">Name of the file</param>
		public void Save(string filename) {
			this.Save<GpioConfig>(filename);
		}
	}
}
