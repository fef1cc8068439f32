namespace OBNELIN.SPICE3.ClientLib {
    using System;

    /// <summary>
    /// Flag for functions exposed as SPICE3(TM) API calls.
    /// </summary>
    public class SPICE3APICALL : Attribute {
    }

    /// <summary>
    /// Parent class for all SPICE3(TM) API classes.
    /// </summary>
    public abstract class Spice3API {

        /// <summary>
        /// Reference to the client api the API is using.
        /// </summary>
        protected internal ClientAPI Client { get; private set; }

        // prevent other than internal calls to create API objects.
        private Spice3API() {
        }

        /// <summary>
        /// Create an API object using the given client api to communicate.
        /// </summary>
        /// <param name="client">the client api to be used to communicate.</param>
        protected Spice3API(ClientAPI client) {
            // Client is set once here and never changed, since its setter is private.
            Client = client;
        }
    }
}
