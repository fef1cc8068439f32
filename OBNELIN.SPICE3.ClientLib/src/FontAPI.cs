using System.Collections.Concurrent;

using OBNELIN.SPICE3.ClientLib;

namespace OBNELIN.SPICE3.ClientLib
{
    /// <summary>
    /// ClientAPI entries responsible for the mangement of all <see cref="OBNELIN.SPICE3.ClientLib.Font"/>s
    /// </summary>
    public class FontAPI : Spice3API
    {
        internal FontAPI(ClientAPI client) : base(client)
        { }

        /// <summary>
        /// Gets the Font from the controller system identified by the specified fontID.
        /// <remarks>Only works for fonts already set with <see cref="OBNELIN.SPICE3.ClientLib.FontAPI.Set"/></remarks>
        /// </summary>
        /// <param name="fontID">Valid ID of a element in the System.</param>        
        [SPICE3APICALL]
        public Font Get(int fontID)
        {
             return Client.Adapter.Call<Font>("GetFont", fontID);
        }

        /// <summary>
        /// Sets the Font <paramref name="font"/> in the controller system.
        /// <para>No write either in memory/File happens.</para>
        /// </summary>
        /// <param name="font">Valid <see cref="OBNELIN.SPICE3.ClientLib.Font"/> </param>        
        [SPICE3APICALL]
        public void Set(Font font)
        {
            Client.Adapter.Call("SetFont", font);
        }

        /// <summary>
        /// Loads the Font identified by fontID from memory into the controller system.
        /// </summary>
        /// <param name="fontID">Valid ID of a element in the System.</param>
        /// <remarks>Only works for fonts already set with <see cref="OBNELIN.SPICE3.ClientLib.FontAPI.Set"/>. For fonts only
        /// Located on disk, use Client.Marking.CreateFromFile(filename, insertPosition) or Client.Marking.Labeling.</remarks>
        [SPICE3APICALL]
        public void Load(int fontID)
        {
            Client.Adapter.Call("LoadFont", fontID);
        }

        /// <summary>
        /// Stores the specified font identified by fontID to disk.
        /// </summary>
        /// <param name="fontID">Valid ID of a element in the System.</param>
        /// <remarks>Only works for fonts already set with <see cref="OBNELIN.SPICE3.ClientLib.FontAPI.Set"/>.</remarks>
        [SPICE3APICALL]
        public void Store(int fontID)
        {
            Client.Adapter.Call("StoreFont", fontID);
        }

        /// <summary>
        /// Deletes the font identified by the parameter fontID from file/memory.
        /// </summary>
        /// <param name="fontID">Valid ID of a element in the System.</param>
        [SPICE3APICALL]
        public void Delete(int fontID)
        {
            Client.Adapter.Call("DeleteFont", fontID);
        }

        /// <summary>
        /// Sets the font identified by the parameter fontID as active font in the system.
        /// </summary>
        /// <param name="fontID">Valid ID of a element in the System.</param>        
        [SPICE3APICALL]
        public void SetActive(int fontID)
        {
            Client.Adapter.Call("SetFontActive", fontID);
        }
    }
}
