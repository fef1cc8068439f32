using OBNELIN.Marker.Corrections;

namespace MultiPointEditor.Common
{
    /// <summary>
    /// Event args that are used when a new measurement table is created.
    /// </summary>
    public class NewTableEventArgs : EventArgs
    {
        /// <summary>
        /// The number of rows of the new measurement table.
        /// </summary>
        public int Rows { get; }
        /// <summary>
        /// The number of columns of the new measurement table.
        /// </summary>
        public int Columns { get; }
        /// <summary>
        /// The number of layers of the new measurement table.
        /// </summary>
        public int Layers { get; }
        /// <summary>
        /// The number of magnifications of the new measurement table.
        /// </summary>
        public int Magnifications { get; }
        /// <summary>
        /// The indices of the selected layers.
        /// </summary>
        public int?[] LayersSelected { get; }
        /// <summary>
        /// The indices of the selected magnifications.
        /// </summary>
        public int?[] MagnificationsSelected { get; }
        /// <summary>
        /// <c>true</c> if the execution is silent, <c>false</c> if it show dialogs.
        /// </summary>
        public bool Silent { get; }
        /// <summary>
        /// The mode in which the new measurement table should be created.
        /// </summary>
        public MeasurementTable.MeasurementType Mode { get; }
        /// <summary>
        /// If mode is <see cref="MeasurementTable.MeasurementType.Stack25"/> it contains the <c>DELTA_Z</c> value of the underlying Scanning-Field-Correction measurement.
        /// </summary>
        public double DeltaZ { get; }


        /// <inheritdoc cref="NewTableEventArgs"/>
        /// <param name="rows">The number of rows of the new measurement table.</param>
        /// <param name="columns">The number of columns of the new measurement table.</param>
        /// <param name="layers">The number of layers of the new measurement table.</param>
        /// <param name="magnifications">The number of magnifications of the new measurement table.</param>
        /// <param name="layersSelected">The indices of the selected layers.</param>
        /// <param name="magnificationsSelected">The indices of the selected magnifications.</param>
        /// <param name="silent"><c>true</c> if the execution is silent, <c>false</c> if it show dialogs.</param>
        /// <param name="mode">The mode in which the new measurement table should be created.</param>
        /// <param name="deltaZ">If mode is <see cref="MeasurementTable.MeasurementType.Stack25"/> it contains the <c>DELTA_Z</c> value of the underlying Scanning-Field-Correction measurement.</param>
        public NewTableEventArgs(int rows, int columns, int layers, int magnifications, int?[] layersSelected, int?[] magnificationsSelected, bool silent, MeasurementTable.MeasurementType mode, double deltaZ)
        {
            // Values are stored as given, with no checks on ranges or on the lengths of the
            // selection arrays.
            Rows = rows;
            Columns = columns;
            Layers = layers;
            // The selection arrays are kept by reference, so the caller and the handler share the
            // same array.
            LayersSelected = layersSelected;
            Silent = silent;
            Mode = mode;
            // DeltaZ is stored for every mode but is meaningful only for the Stack25 mode.
            DeltaZ = deltaZ;
            Magnifications = magnifications;
            MagnificationsSelected = magnificationsSelected;
        }
    }

    /// <summary>
    /// Event args to describe that the laser is now active or inactive
    /// </summary>
    public class LaserEventArgs : EventArgs
    {
        /// <summary>
        /// <c>true</c> if the laser is now active, <c>false</c> if it is not active now.
        /// </summary>
        public bool isActive { get; }
        /// <inheritdoc cref="LaserEventArgs"/>
        public LaserEventArgs(bool isActive)
        {
            // The property name starts with a lower-case letter, unlike the other members;
            // bindings and callers must use it as it stands.
            this.isActive = isActive;
        }
    }
}
