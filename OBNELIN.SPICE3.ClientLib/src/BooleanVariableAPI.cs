namespace OBNELIN.SPICE3.ClientLib
{
    using System.Collections.Generic;

    /// <summary>
    /// An API class to control boolean variables on the card.
    /// </summary>
    public class BooleanVariableAPI : Spice3API, IVariableAPI<bool>
    {
        internal BooleanVariableAPI(ClientAPI client) : base(client)
        {
        }

        /// <summary>
        /// Creates a boolean variable.
        /// </summary>
        /// <param name="name">The name of the variable.</param>
        /// <param name="initialValue">The initial value.</param>
        [SPICE3APICALL]
        public void Create(string name, bool initialValue = false)
        {
            // Create sends both the plain name and its hash; every later call identifies the
            // variable only by the hash.
            this.Client.Adapter.Call("CreateBooleanVariable", name, Variable.GetHash(name), initialValue);
        }

        /// <summary>
        /// Deletes a boolean variable.
        /// </summary>
        /// <param name="name">The name of the variable.</param>
        /// <param name="fromDisk">true to delete the stored variable as well.</param>
        [SPICE3APICALL]
        public void Delete(string name, bool fromDisk = false)
        {
            // Without fromDisk only the live variable is deleted and any stored copy stays.
            this.Client.Adapter.Call("DeleteBooleanVariable", Variable.GetHash(name), fromDisk);
        }

        /// <summary>
        /// Checks whether a boolean variable exists.
        /// </summary>
        /// <param name="name">The name of the variable.</param>
        /// <returns>true if it exists, otherwise false.</returns>
        [SPICE3APICALL]
        public bool Exists(string name)
        {
            return this.Client.Adapter.Call<bool>("ExistsBooleanVariable", Variable.GetHash(name));
        }

        /// <summary>
        /// Loads a stored boolean variable.
        /// </summary>
        /// <param name="name">The name of the variable.</param>
        [SPICE3APICALL]
        public void Load(string name)
        {
            this.Client.Adapter.Call("LoadBooleanVariable", Variable.GetHash(name));
        }

        /// <summary>
        /// Stores a boolean variable.
        /// </summary>
        /// <param name="name">The name of the variable.</param>
        [SPICE3APICALL]
        public void Store(string name)
        {
            this.Client.Adapter.Call("StoreBooleanVariable", Variable.GetHash(name));
        }

        /// <summary>
        /// Gets the names of all stored boolean variables.
        /// </summary>
        /// <returns>A list containing the names.</returns>
        [SPICE3APICALL]
        public List<string> GetStoredNames()
        {
            // Returns names, not hashes, unlike the identifiers sent by the other calls.
            return this.Client.Adapter.Call<List<string>>("GetStoredBooleanVariableNames");
        }

        /// <summary>
        /// Gets the value of a boolean variable.
        /// </summary>
        /// <param name="name">The name of the variable.</param>
        /// <returns>The value.</returns>
        [SPICE3APICALL]
        public bool GetValue(string name)
        {
            return this.Client.Adapter.Call<bool>("GetBooleanVariableValue", Variable.GetHash(name));
        }

        /// <summary>
        /// Sets the value of a boolean variable.
        /// </summary>
        /// <param name="name">The name of the variable.</param>
        /// <param name="value">The value.</param>
        [SPICE3APICALL]
        public void SetValue(string name, bool value)
        {
            this.Client.Adapter.Call("SetBooleanVariableValue", Variable.GetHash(name), value);
        }

        /// <summary>
        /// Toggles the value of a boolean variable.
        /// </summary>
        /// <param name="name">The name of the variable.</param>
        [SPICE3APICALL]
        public void ToggleValue(string name)
        {
            // The toggle happens on the card, so no value is read back and sent again.
            this.Client.Adapter.Call("ToggleBooleanVariableValue", Variable.GetHash(name));
        }
    }
}
