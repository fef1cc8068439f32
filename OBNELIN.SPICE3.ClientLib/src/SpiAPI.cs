namespace OBNELIN.SPICE3.ClientLib {

    /// <summary>
    /// Wraps the card's serial peripheral bus; each method maps to one remote call, and module
    /// selects the slave the transfer goes to.
    /// </summary>
    public class SpiAPI : Spice3API {

        /// <summary>
        /// Internal so instances only come from the client, which supplies the adapter all calls go
        /// through.
        /// </summary>
        internal SpiAPI(ClientAPI client) : base(client) {
        }

        /// <summary>
        ///   Loads the SPI configuration from non-volatile store into system memory to make it active.
        /// </summary>
        [SPICE3APICALL]
        public void LoadConfig() {
            // Load copies the stored configuration into the active one, and Store copies the
            // active one back; SetConfig alone changes only the active configuration until
            // StoreConfig is called.
            Client.Adapter.Call("LoadSpiConfig");
        }

        /// <summary>
        ///   Stores the currently active SPI configuration into non-volatile memory.
        /// </summary>
        [SPICE3APICALL]
        public void StoreConfig() {
            Client.Adapter.Call("StoreSpiConfig");
        }

        /// <summary>
        ///   Queries the currently active SPI configuration.
        /// </summary>
        /// <returns>currently active SPI configuration.</returns>
        [SPICE3APICALL]
        public SpiConfig GetConfig() {
            return Client.Adapter.Call<SpiConfig>("GetSpiConfig");
        }

        /// <summary>
        ///   Sets the SPI configuration.
        /// </summary>
        /// <param name="config">SPI configuration to set.</param>
        [SPICE3APICALL]
        public void SetConfig(SpiConfig config) {
            // The configuration object is passed to the adapter as is; its content is not checked
            // on the client side.
            Client.Adapter.Call("SetSpiConfig", config);
        }

        /// <summary>
        ///   Transmits a SPI telegram. All outgoing messages on MOSI are gathered and transmit in a single SPI transfer. All outgoing messages are removed from the output queue.
        /// </summary>
        /// <param name="module">target slave module.</param>
        /// <param name="transmitMessage">data to transmit per SPI cycle. Each slave transaction event 32bits word from the transmit buffer is transferred across the MOSI (data out) line.
        /// Messages can be from 1 to 2048 32 bit-words each. The number of messages to be transferred can be defined in the EtherCAT® burst configuration.
        /// The message transfer is defined as inclusive bounded 32 bit-word offset indexes.</param>
        /// <param name="async">when set to false the SPI transfer is blocking and will return when the transfer is completed;
        ///    when set to true the function will return immediately, the telegram is added to the queue of telegrams to be transferred and will be sent whenever the SPI bus is available.</param>
        [SPICE3APICALL]
        public void Transmit(int module, uint[] transmitMessage, bool async) {
            // With async true, return from this call means only that the telegram is queued; use
            // WaitForActiveTransfersDone before relying on it having been sent.
            Client.Adapter.Call("SpiTransmit", module, transmitMessage, async);
        }

        /// <summary>
        ///   Initiates a read and write SPI process. The transmit data is appended to queue of telegrams to be transferred. The transceive function shall return the requested SPI telegram.
        /// </summary>
        /// <param name="module">target slave module.</param>
        /// <param name="transmitMessage">data to transmit per SPI cycle. Each slave transaction event 32bits word from the transmit buffer is transferred across the MOSI (data out) line.
        ///                                Messages can be from 1 to 2048 32 bit-words each. The number of messages to be transferred can be defined in the setSpiBusBurstConfig.
        ///                                The message transfer is defined as inclusive bounded 32 bit-word offset indexes.</param>
        /// <param name="timeoutMilliseconds">Time out for this call. Setting this value to 0 will force the function to attempt a one time reply (non blocking).</param>
        /// <returns>received data.</returns>
        [SPICE3APICALL]
        public uint[] Transceive(int module, uint[] transmitMessage, int timeoutMilliseconds) {
            // The timeout is passed to the card and is separate from the client timeout; 0 asks
            // for one attempt without waiting.
            return Client.Adapter.Call<uint[]>("SpiTransceive", module, transmitMessage, timeoutMilliseconds);
        }

        /// <summary>
        ///   Receives data from an SPI slave. For receiving data using this function, rx_mask register shall not be set.
        /// </summary>
        /// <param name="module">target slave module.</param>
        /// <param name="readCount">the count of 32 bit words to read.</param>
        /// <param name="timeoutMilliseconds">time out for this call. Setting this value to 0 will force the function to attempt a one time reply (non blocking).</param>
        /// <returns>a list of words read.</returns>
        [SPICE3APICALL]
        public uint[] Receive(int module, int readCount, int timeoutMilliseconds) {
            // readCount counts 32-bit words, not bytes, so 4 reads 16 bytes.
            return Client.Adapter.Call<uint[]>("SpiReceive", module, readCount, timeoutMilliseconds);
        }

        /// <summary>
        ///   Waits for a SPI transfer to complete within the queue of active telegrams.
        /// </summary>
        /// <param name="module">target slave module.</param>
        [SPICE3APICALL]
        public void WaitForActiveTransfersDone(int module) {
            // Blocks until the queued telegrams for this module finish, which pairs with
            // asynchronous Transmit calls.
            Client.Adapter.Call("WaitForActiveSpiTransfersDone", module);
        }
    }

}
