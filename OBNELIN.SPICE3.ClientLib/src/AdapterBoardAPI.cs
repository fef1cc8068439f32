namespace OBNELIN.SPICE3.ClientLib
{
    using System.Collections.Generic;

    /// <summary>
	/// An API class to control the SP-ICE-3 Adapter Board.
	/// </summary>
    public class AdapterBoardAPI : Spice3API
    {
        /// <summary>
        /// Sub-APIs are only created by ClientAPI, which supplies the shared connection.
        /// </summary>
        internal AdapterBoardAPI(ClientAPI client) : base(client)
        {
        }

        /// <summary>
        /// Gets the configuration of the adapter board.
        /// </summary>
        /// <returns>The currently used <see cref="AdapterBoardConfig"/>.</returns>
        [SPICE3APICALL]
        public AdapterBoardConfig GetConfig(IOPort port)
        {
            // Every call in this class takes the I/O port first, so the settings are held per port
            // on the card.
            return this.Client.Adapter.Call<AdapterBoardConfig>("GetAdapterBoardConfig", port);
        }

        /// <summary>
        /// Sets the configuration of the adapter board.
        /// </summary>
        /// <param name="config">The configuration.</param>
        [SPICE3APICALL]
        public void SetConfig(IOPort port, AdapterBoardConfig config)
        {
            this.Client.Adapter.Call("SetAdapterBoardConfig", port, config);
        }

        /// <summary>
        /// Sets the configuration of the adapter board by using one of
        /// the names returned by <see cref="GetAvailableAdapterBoardNames(IOPort)"/>.
        /// </summary>
        /// <param name="name">Name of the configuration.</param>
        [SPICE3APICALL]
        public void SetConfigByName(IOPort port, string name)
        {
            // The name must be one of those returned by GetAvailableAdapterBoardNames for the same
            // port.
            this.Client.Adapter.Call("SetAdapterBoardConfigByName", port, name);
        }

        /// <summary>
        /// Enables/Disables the adapter board.
        /// </summary>
        /// <param name="enable">true to enable, false to disable it.</param>
        [SPICE3APICALL]
        public void Enable(IOPort port, bool enable)
        {
            this.Client.Adapter.Call("EnableAdapterBoard", port, enable);
        }

        /// <summary>
        /// Determines whether adapter board is enabled.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if enabled; otherwise, <c>false</c>.
        /// </returns>
        [SPICE3APICALL]
        public bool Enabled(IOPort port)
        {
            return this.Client.Adapter.Call<bool>("IsAdapterBoardEnabled", port);
        }

        /// <summary>
        /// Checks whether an adapter board is connected and 
        /// whether it supports auto configuration.
        /// </summary>
        /// <returns>If an adapter board supports automatic configuration</returns>
        [SPICE3APICALL]
        public bool SupportsAutoConfiguration(IOPort port)
        {
            return this.Client.Adapter.Call<bool>("SupportsAutoConfiguration", port);
        }

        /// <summary>
        /// Checks whether an adapter board is connected.
        /// </summary>
        /// <returns>true if available, otherwise false.</returns>
        [SPICE3APICALL]
        [System.Obsolete("This method has been deprecated. Use SupportsAutoConfiguration instead.")]
        public bool Connected(IOPort port)
        {
            // Kept as an alias for SupportsAutoConfiguration, which it calls directly.
            return this.SupportsAutoConfiguration(port);
        }

        /// <summary>
        /// Checks whether the current adapter board settings are valid.
        /// </summary>
        /// <returns>true if valid, otherwise false.</returns>
        [SPICE3APICALL]
        public bool Valid(IOPort port)
        {
            return this.Client.Adapter.Call<bool>("IsAdapterBoardValid", port);
        }

        /// <summary>
        /// Gets the available predefined names of the current adapter board.
        /// Use these names to call <see cref="SetConfigByName(IOPort, string)" />
        /// to choose a configuraton.
        /// </summary>
        /// <returns>
        /// A list containing the names or empty list if not connected/available.
        /// </returns>
        [SPICE3APICALL]
        public List<string> GetAvailableAdapterBoardNames(IOPort port)
        {
            return this.Client.Adapter.Call<List<string>>("GetAvailableAdapterBoardNames", port);
        }

        /// <summary>
        /// Gets the name of the current adapter board configuration if it
        /// exactly matches one of the predefined configurations. If the current
        /// settings are valid but do not match any predefined configuration,
        /// the string "Custom" will be returned.
        /// </summary>
        /// <returns>The name or "Custom" if it does not match a predefined configuration.</returns>
        [SPICE3APICALL]
        public string GetCurrentAdapterBoardName(IOPort port)
        {
            return this.Client.Adapter.Call<string>("GetCurrentAdapterBoardName", port);
        }

    }
}
