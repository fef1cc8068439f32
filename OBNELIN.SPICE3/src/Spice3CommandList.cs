using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.IO;
using MsgPack;
using OBNELIN.SPICE3.Utils;
using OBNELIN.SPICE3.LegacyCommand;

namespace OBNELIN.SPICE3
{
    /// <summary>
    /// Command list that can be packed in MessagePack form; derived types decide how each command
    /// is created and unpacked.
    /// </summary>
    public abstract class Spice3CommandList : List<Command>, IDisposable,
        IClearable, IEquatable<Spice3CommandList>, IPackable, IUnpackable
    {
        /// <summary>
        /// The maximum MsgPack message size.
        /// </summary>
        public const Int32 MaxPacketSize = 0xE1000;

        /// <summary>
        /// -1 is the default and is packed with the list.
        /// </summary>
        public Int32 ExecutionLimit { get; protected internal set; } = -1;

        /// <summary>
        /// Creates an empty CommandList.
        /// </summary>
        public Spice3CommandList() : base() { }

        /// <summary>
        /// Creates an empty CommandList with a given initial capacity.
        /// </summary>
        /// <param name="capacity">The initial capacity of the list.</param>
        protected Spice3CommandList(int capacity) : base(capacity) { }

        /// <summary>
        /// Append the given CommandList to this instance.
        /// </summary>
        /// <param name="list">The list to append to this instance.</param>
        public void Append<T>(T list) where T : Spice3CommandList, new()
        {
            // The appended list's execution limit replaces this list's own.
            this.ExecutionLimit = list.ExecutionLimit;
            this.AddRange(list);
        }

        /// <summary>
        /// Add the command to this command list.
        /// </summary>
        /// <param name="command">Command to add to this list.</param>
        public void Append(Command command)
        {
            this.Add(command);
        }

        public override String ToString()
        {
            return ToString(false);
        }

        protected String ToString(Boolean truncate)
        {
            String listString = "";
            // When both split positions are 0 the whole list is used; otherwise only the range
            // [Prev, Current).
            Boolean needsEnumerator = PrevSplitPosition != 0 || CurrentSplitPosition != 0;

            for (int i = needsEnumerator ? PrevSplitPosition : 0; 
                i < (needsEnumerator ? CurrentSplitPosition : this.Count); i++)
            {
                listString += (listString.Length > 0 ? ", " : "") + this[i].ToString();
                // The check runs after appending, so the text can exceed the limit by one command
                // before the marker.
                if (truncate && listString.Length > truncationLength)
                {
                    listString += ".....[truncated]";
                    break;
                }
            }

            return "[ " + listString + " ]";
        }

        /// <summary>
        /// Converts a string to a command list.
        /// </summary>
        /// <param name="listText">Text representation of a command list.</param>
        /// <returns>Command list object.</returns>
        public static T FromString<T>(String listText)
            where T : Spice3CommandList, new()
        {
            T cmdList = new T();
            FromString<T>(listText, cmdList);
            return cmdList;
        }

        protected static void FromString<T>(String listText, T instance)
            where T : Spice3CommandList
        {
            T cmdList = instance;

            foreach (var cmd in Command.EnumerateFromString(listText))
            {
                cmdList.Append(cmd);
            }
        }

        /// <summary>
        /// Loads a command list from a saved file.
        /// </summary>
        /// <param name="filePath">The file containing a serialized command list.</param>
        /// <returns>Command list object.</returns>
        /// <exception cref="SerializationException">Thrown when the command list can not be serialized by MsgPack.</exception>
        public static T Load<T>(String filePath)
            where T : Spice3CommandList, new()
        {
            T cmdList = new T();
            Load<T>(filePath, cmdList);
            return cmdList;
        }

        protected static void Load<T>(String filePath, T instance)
            where T : Spice3CommandList
        {
            // Checked first so a missing file gives a clear error instead of falling back to the
            // text format.
            if (!File.Exists(filePath))
                throw new FileNotFoundException("File " + filePath + " does not exist!");

            T cmds = instance;
            try
            {
                //try to load file, interpreting it as saved by msgpack
                using (FileStream s = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Unpacker u = Unpacker.Create(s))
                {
                    // An empty file leaves nothing to read and is reported as not deserializable.
                    if (u.Read() == false)
                        throw new SerializationException("File " + filePath + " can not be deserialized!");
                    
                    cmds.UnpackFromMessage(u);
                }
            }
            catch(Exception e)
            {
                //try to load file, interpreting it as a text file saved as a command list
                try
                {
                    // If MessagePack reading fails, the file is read as a legacy text list and its
                    // converted commands are added; those skip the validation below.
                    var legacyCommands = LegacyCommand.CommandList.Load(filePath);
                    cmds = instance;
                    cmds.AddRange(legacyCommands.ConvertCommands());
                    return;
                }
                catch (Exception)
                {
                    //Rethrow ex if both msgpack and txt conversion failed
                    throw e;
                }
            }

            if (cmds == null)
                throw new SerializationException("Unable to load list " + filePath + ". Deserialization failed!");

            // Every command read from MessagePack is converted and validated.
            foreach (var cmd in cmds)
            {
                CommandValidator.ConvertAndValidate(cmd);
            }
        }

        public void Store(String filePath)
        {
            using (FileStream s = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            using (Packer p = Packer.Create(s, PackerCompatibilityOptions.Classic))
            {
                PackToMessage(p, po);
            }
        }

        public void PackToMessage(Packer packer, PackingOptions options)
        {
            Boolean needsEnumerator = PrevSplitPosition != 0 || CurrentSplitPosition != 0;
            // The array holds one extra element for ExecutionLimit; e.g. split range [10,25) gives
            // a header of 16.
            packer.PackArrayHeader((needsEnumerator ? CurrentSplitPosition - PrevSplitPosition :
                this.Count) + 1);

            // ExecutionLimit always comes first; UnpackFromMessage reads it before the commands.
            packer.Pack(ExecutionLimit);

            for (int i = needsEnumerator ? PrevSplitPosition : 0; 
                i < (needsEnumerator ? CurrentSplitPosition : this.Count); i++)
            {
                this[i].PackToMessage(packer, po);
            }
        }

        public void UnpackFromMessage(Unpacker unpacker)
        {
            // Split positions are reset so the whole loaded list counts.
            this.PrevSplitPosition = 0;
            this.CurrentSplitPosition = 0;

            this.Clear();

            // The array header includes the ExecutionLimit slot, so count is the command count
            // plus one.
            Int64 count = Convert.ToInt64(unpacker.LastReadData.AsUInt32());
            unpacker.Read();
            ExecutionLimit = unpacker.LastReadData.AsInt32();

            // Capacity is capped at MaxPacketSize so an oversized header cannot force a huge
            // allocation up front.
            Int64 initialCapacity = Math.Min(count, (Int64)MaxPacketSize);
            if (this.Capacity < initialCapacity)
                this.Capacity = (int)initialCapacity;

            // Starts at 1 because slot 0 held ExecutionLimit.
            for (uint i = 1; i < count; i++)
            {
                unpacker.Read(); 
                
                Command c = this.GetCommand();                
                this.UnpackCommand(c, unpacker);

                this.Add(c);
            }
        }

        /// <summary>
        /// Determines whether the specified Object is equal to the current Object.
        /// </summary>
        /// <param name="other">The Object to compare with the current Object.</param>
        /// <returns>
        /// true if the specified Object is equal to the current Object; otherwise, false.
        /// </returns>
        public override Boolean Equals(Object other)
        {
            if (other == null)
                return false;
            // Lists of different derived types are never equal.
            if (other.GetType() != this.GetType())
                return false;

            return this.Equals(other as Spice3CommandList);
        }

        public Boolean Equals(Spice3CommandList other)
        {
            if (other == null)
                return false;

            if (Object.ReferenceEquals(this, other))
                return true;

            if (this.ExecutionLimit != other.ExecutionLimit)
                return false;

            // Compares the whole list and ignores split positions.
            if (this.Count != other.Count)
                return false;

            for (int i = 0; i < this.Count; i++)
                if (this[i].Equals(other[i]) == false)
                    return false;

            return true;
        }

        public void Dispose()
        {
            this.Clear();

            // workaround: reduce _items size, because it might be used above 1000 for very large (poly)lines meaning it would never be reduced
            if (this.Capacity > 1000)
                this.Capacity = 1000;
        }

        /// <summary>
        /// Returns the hash code for this instance.
        /// </summary>
        /// <returns>
        /// A 32-bit signed integer that is the hash code for this instance.
        /// </returns>
        public override int GetHashCode()
        {
            // Reference-based hash, so two lists that are Equal can still hash differently.
            return base.GetHashCode();
        }

        protected abstract Command GetCommand();

        protected abstract void UnpackCommand(Command c, Unpacker unpacker);

        protected static Int32 truncationLength { get; set; } = 400;

        /// <summary>
        /// Shared default options used for every packed command, whatever options the caller
        /// passes.
        /// </summary>
        private static readonly PackingOptions po = new PackingOptions();

        /// <summary>
        /// Index of the command in the list that is treated as the start index
        /// The part of the list between PrevSplitPosition (inclusive) and CurentSplitPosition (exclusive)
        /// will be converted and serialized
        /// </summary>
        protected Int32 PrevSplitPosition { get; set;  } = 0;

        /// <summary>
        /// index of the command in the list that is treated as the stop index
        /// The part of the list between PrevSplitPosition (inclusive) and CurentSplitPosition (exclusive)
        /// will be converted and serialized
        /// </summary>
        protected Int32 CurrentSplitPosition { get; set;  } = 0;
    }
}
