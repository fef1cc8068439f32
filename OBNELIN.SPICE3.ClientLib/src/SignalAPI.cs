namespace OBNELIN.SPICE3.ClientLib {

    /// <summary>
    /// Thin client wrapper: every method forwards one named remote call through Client.Adapter, so
    /// argument order and call names must match what the card expects.
    /// </summary>
    public class SignalAPI : Spice3API {

        internal SignalAPI(ClientAPI client) : base(client) {
        }

        /// <summary>
        ///   Creates a new signal variable.
        /// </summary>
        /// <param name="name">name of the signal to be created. Must be at most 30 ASCII characters long, alphanumeric characters only.</param>
        /// <param name="initialValue">initial value of the Signal.</param>
        /// <param name="autoReset">enable auto-reset mode for the signal. A signal in auto-reset mode is automatically reset when it is sensed by @@signalwait() and @@tsignalwait() commands</param>
        [SPICE3APICALL]
        public void Create(string name, bool initialValue = false, bool autoReset = false) {
            // The name is sent alongside its hash, so the card can record the readable name for
            // GetStoredNames; every other call identifies the signal by hash alone.
            Client.Adapter.Call("CreateSignal", name, Variable.GetHash(name), initialValue, autoReset);
        }

        /// <summary>
        ///   Deletes an signal from volatile memory and if requested also from Non-Volatile Store.
        /// </summary>
        /// <param name="name">Name of the signal.</param>
        /// <param name="fromDisk">removes the signal from the non volatile store as well if set to true, otherwise does not.</param>
        [SPICE3APICALL]
        public void Delete(string name, bool fromDisk = false) {
            // Only the hash is sent, so two names that hash alike address the same signal on the
            // card.
            Client.Adapter.Call("DeleteSignal", Variable.GetHash(name), fromDisk);
        }

        /// <summary>
        ///   Checks the existence of an signal variable in the system.
        /// </summary>
        /// <param name="name">Name of the signal.</param>
        /// <returns>true if an signal with this name exists, false otherwise.</returns>
        [SPICE3APICALL]
        public bool Exists(string name) {
            // The hash of a name that was never created is still sent; the card decides the
            // result, this method never throws for an unknown name on its own.
            return Client.Adapter.Call<bool>("ExistsSignal", Variable.GetHash(name));
        }

        /// <summary>
        ///   Loads an Signal from Non-Volatile Store to system memory.
        /// </summary>
        /// <param name="name">Name of the signal.</param>
        [SPICE3APICALL]
        public void Load(string name) {
            // Load and Store move one signal between memory and the non-volatile store; the name
            // must hash to the same value used at Create for the card to find it.
            Client.Adapter.Call("LoadSignal", Variable.GetHash(name));
        }

        /// <summary>
        ///   Stores an Signal to the Non-Volatile Store.
        /// </summary>
        /// <param name="name">Name of the signal.</param>
        [SPICE3APICALL]
        public void Store(string name) {
            Client.Adapter.Call("StoreSignal", Variable.GetHash(name));
        }

        /// <summary>
        ///   Lists all stored Signal names in the Non Volatile Store.
        /// </summary>
        /// <returns>List of names.</returns>
        [SPICE3APICALL]
        public System.Collections.Generic.List<string> GetStoredNames() {
            // No hashing here: the card returns the names it stored, which is why Create passes
            // the plain name as well as its hash.
            return Client.Adapter.Call<System.Collections.Generic.List<string>>("GetStoredSignalNames");
        }

        /// <summary>
        ///   Sets the Signal to true.
        /// </summary>
        /// <param name="name">Name of the signal.</param>
        [SPICE3APICALL]
        public void Set(string name) {
            // Set and Reset share one remote call and differ only in the boolean, so a change to
            // SetSignalValue affects both.
            Client.Adapter.Call("SetSignalValue", Variable.GetHash(name), true);
        }

        /// <summary>
        ///   Sets the Signal to false.
        /// </summary>
        /// <param name="name">Name of the signal.</param>
        [SPICE3APICALL]
        public void Reset(string name) {
            Client.Adapter.Call("SetSignalValue", Variable.GetHash(name), false);
        }

        /// <summary>
        ///   Indicates whether the signal auto-reset feature is enabled.
        /// </summary>
        /// <param name="name">Name of the signal.</param>
        /// <returns>true if feature enabled, false otherwise.</returns>
        [SPICE3APICALL]
        public bool IsAutoResetEnabled(string name) {
            // Reports the autoReset flag chosen at Create; this API offers no way to change it
            // afterwards.
            return Client.Adapter.Call<bool>("IsSignalAutoResetEnabled", Variable.GetHash(name));
        }

        /// <summary>
        ///   Queries the value of an Signal
        /// </summary>
        /// <param name="name">Name of the signal.</param>
        /// <returns>State of the signal.</returns>
        [SPICE3APICALL]
        public bool IsSet(string name) {
            // For an auto-reset signal the value read here can change without any client call,
            // since waits on the card reset it.
            return Client.Adapter.Call<bool>("IsSignalSet", Variable.GetHash(name));
        }
    }

}
