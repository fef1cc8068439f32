namespace OBNELIN.SPICE3.ClientLib {

    /// <summary>
    ///   Interface for variable API objects
    /// </summary>
    /// <typeparam name="T">serializable type of variable items.</typeparam>
    public interface IVariableAPI<T> {

        /// <summary>
        ///   Creates a new variable.
        /// </summary>
        /// <param name="name">name of the variable to be created. Must be at most 30 ASCII characters long, alphanumeric characters only.</param>
        /// <param name="initialValue">initial value of the variable.</param>
        void Create(string name, T initialValue);

        /// <summary>
        ///   Deletes a variable from volatile memory and if requested also from Non-Volatile Store.
        /// </summary>
        /// <param name="name">Name of the variable.</param>
        /// <param name="fromDisk">removes the variable from the non volatile store as well if set to true, otherwise does not.</param>
        void Delete(string name, bool fromDisk = false);

        /// <summary>
        ///   Checks the existence of a variable in the system.
        /// </summary>
        /// <param name="name">Name of the variable.</param>
        /// <returns>true if a variable with this name exists, false otherwise.</returns>
        bool Exists(string name);

        /// <summary>
        ///   Loads a variable from Non-Volatile Store to system memory.
        /// </summary>
        /// <param name="name">Name of the variable.</param>
        void Load(string name);

        /// <summary>
        ///   Stores a variable to the Non-Volatile Store.
        /// </summary>
        /// <param name="name">Name of the variable.</param>
        void Store(string name);

        /// <summary>
        ///   Lists all stored variable names in the Non Volatile Store.
        /// </summary>
        /// <returns>List of names.</returns>
        System.Collections.Generic.List<string> GetStoredNames();

        /// <summary>
        ///   Queries the value of a Variable
        /// </summary>
        /// <param name="name">Name of the variable.</param>
        /// <returns>Value of the variable.</returns>
        T GetValue(string name);

        /// <summary>
        ///   Sets the value of a Variable
        /// </summary>
        /// <param name="name">Name of the variable.</param>
        /// <param name="value">New value to set to the variable.</param>
        void SetValue(string name, T value);
    }

    /// <summary>
    /// Interface for variable API objects which can load/store all variables from/to SD card.
    /// </summary>
    /// <typeparam name="T">serializable type of the collection of variables.</typeparam>
    public interface IVariablesAPI<T> {

        /// <summary>
        ///   Loads all variables from Non-Volatile Store to system memory.
        /// </summary>
        void LoadVariables();

        /// <summary>
        ///   Stores all variables to the Non-Volatile Store.
        /// </summary>
        void StoreVariables();

        /// <summary>
        ///   Queries the variables.
        /// </summary>
        /// <returns>the variables.</returns>
        T GetVariables();

        /// <summary>
        ///   Sets the variables.
        /// </summary>
        /// <param name="variables">variables to set.</param>
        void SetVariables(T variables);
    }

    /// <summary>
    /// Interface for SPICE3 configuration objects which can load/store configuration to/from SD card.
    /// </summary>
    /// <typeparam name="T">serializable type of configuration.</typeparam>
    public interface IConfigAPI<T> {

        /// <summary>
        ///   Loads configuration from non-volatile store into system memory to make it active.
        /// </summary>
        void LoadConfig();

        /// <summary>
        ///   Stores configuration into non-volatile memory.
        /// </summary>
        void StoreConfig();

        /// <summary>
        ///   Queries the currently active configuration.
        /// </summary>
        /// <returns>currently active configuration.</returns>
        T GetConfig();

        /// <summary>
        ///   Sets the configuration.
        /// </summary>
        /// <param name="config">configuration to set.</param>
        void SetConfig(T config);
    }

    /// <summary>
    /// Groups the variable kinds behind one object; every member shares the same client and so the
    /// same connection and timeout.
    /// </summary>
    public class VariableAPI : Spice3API {
        public BooleanVariableAPI BooleanVariable { get; }
        public IntegerVariableAPI IntegerVariable { get; }
        public MarkCounterAPI MarkCounter { get; }
        public SignalAPI Signal { get; }

        /// <summary>
        /// Each sub-API is built once here and exposed through read-only properties, so callers
        /// always get the same instances.
        /// </summary>
        public VariableAPI(ClientAPI client) : base(client) {
            BooleanVariable = new BooleanVariableAPI(client);
            IntegerVariable = new IntegerVariableAPI(client);
            MarkCounter = new MarkCounterAPI(client);
            Signal = new SignalAPI(client);
        }
    }
}
