using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using OBNELIN.SPICE3.RTB.Communication;
using NLog;

namespace OBNELIN.SPICE3.RTB.ListCommand
{
    /// <summary>
    /// Class, which manages list-memory and list-execution.
    /// </summary>
    public class ListManager
    {
        /// <summary>
        /// Stored lists are named "&lt;id&gt;.list", and GetStoredLists parses the id back from the
        /// text before the first dot.
        /// </summary>
        internal const string _defaultListFileExtension = "list";

        // waitlists belong to client, but are excluded from the count.
        // if changed to set more bits, fix the bitwise operation functions IsClientList and IsInternalList
        // always keep one bit free all over this region, that it can be used to identify "internal lists" used by spice3
        /// <summary>
        /// The id value indicating an internal list.
        /// </summary>
        public const int InternalListId              = 0b_1_1000_0000_00000000_00000000;
        /// <summary>
        /// The id of the list executed for laser-on.
        /// </summary>
        public const int InternalListId_LaserOn      = 0b_1_1000_0000_00000000_00000001;
        /// <summary>
        /// The id of the list executed for laser-off.
        /// </summary>
        public const int InternalListId_LaserOff     = 0b_1_1000_0000_00000000_00000010;

        // use this mask for each internally defined list (not the one executed on occurance)
        // this is the maximum limit of waitlist commands (for any reason)
        /// <summary>
        /// The id of the wait-list.
        /// </summary>
        public const int InternalListId_WaitList = 0b_1_1000_0000_00000001_00000000;

        /// <summary>
        /// [Experimental feature] The id for list containing the set-power command for signal-mode.
        /// </summary>
        public const int InternalListId_SetPower = 0b_1_1000_0000_00000000_00001000;
        /// <summary>
        /// The start id of the internal character set identity.
        /// </summary>
        public const int InternalListId_CharBaseStart = 0b_1_1001_0000_00000000_00000000;
        /// <summary>
        /// The end id of the internal character set identity.
        /// </summary>
        public const int InternalListId_CharBaseEnd = 0b_1_1010_0000_00000000_00000000;

        /// <summary>
        /// Shared by every recursive call of loadAllSubLists, so it is read only while it is
        /// locked.
        /// </summary>
        private readonly CommandValueReader _valueReader = new ();
        public static object InternalListId_SetPowerLock = new ();

        #region list management ( external list API )

        /// <summary>
        /// Guards _lists only; freeing and disk I/O happen outside this lock.
        /// </summary>
        private readonly object _listsLock = new();                             // lock for lists
        private readonly Dictionary<int, CommandList> _lists = new(4096);
        
        /// <summary>
        /// Lists that were replaced or removed are queued here and marked unused on a low-priority
        /// thread, so callers holding _listsLock never pay for it.
        /// </summary>
        private readonly RingBuffer<CommandList> _listsToFree = new(128);
        readonly Thread _listFreeingThread;

        /// <summary>
        /// Initializes a new instance of the <see cref="ListManager"/> class.
        /// </summary>
        public ListManager()
        {
            // Background thread, so a process that exits without calling Dispose is not held open
            // by it.
            _listFreeingThread = new Thread(ListFreeingThreadFunction)
            {
                Name = "List Freeing",
                Priority = ThreadPriority.Lowest,
                IsBackground = true,
            };
            _listFreeingThread.Start();
        }

        /// <summary>
        /// Disposes this list manager.
        /// </summary>
        public void Dispose()
        {
            // Interrupt wakes the blocked Read with ThreadInterruptedException, which ends the
            // loop so that Join returns.
            _listsToFree.Interrupt();
            _listFreeingThread.Join();
        }

        private void ListFreeingThreadFunction()
        {
            try
            {
                while (true)
                {
                    // Read(-1) blocks until an entry arrives; the loop only ends when Interrupt
                    // throws.
                    _listsToFree.Read(-1).MarkUnused();
                }
            }
            catch (ThreadInterruptedException)
            { }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsClientList(int listID)
        {
            // True only when bit 24 is clear, so internal ids, wait-list ids and character ids all
            // count as non-client.
            return (listID & 0b_1_0000_0000_00000000_00000000) == 0;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsInternalList(int listID)
        {
            // True if either internal bit is set, so any id with bit 23 or bit 24 set counts as
            // internal.
            return (listID & InternalListId) != 0;
        }

        // indexer for access to lists, throws KeyNotFoundException if index not available
        /// <summary>
        /// Gets or sets the command-list for an id.
        /// </summary>
        /// <value>
        /// The command list.
        /// </value>
        /// <param name="i">The id of the list.</param>
        /// <returns>The list itself.</returns>
        public CommandList this[int i]
        {
            // The getter throws KeyNotFoundException for an unknown id, and ListElement.Create
            // relies on that.
            get { lock (_listsLock) return _lists[i]; }
            set { lock (_listsLock) _lists[i] = value; }
        }


        // only to be used on resetting system config
        /// <summary>
        /// Resets the list manager to the default command-lists.
        /// </summary>
        public void ResetToDefaults()
        {
            lock (_listsLock)
            {
                // Every list is marked unused before the dictionary is emptied, so pooled lists go
                // back to their pool.
                foreach (var i in _lists.Values)
                    i.MarkUnused();
                _lists.Clear();

                // After a reset only the laser-on and laser-off lists exist, each holding a single
                // command.
                var l = CommandList.Create();
                l.Add(CommandList.NewCommand(CommandCode.Nop_LaserEnableOn));
                _lists.Add(InternalListId_LaserOn, l);

                l = CommandList.Create();
                l.Add(CommandList.NewCommand(CommandCode.Nop_LaserEnableOff));
                _lists.Add(InternalListId_LaserOff, l);
            }
        }

        /// <summary>
        /// Determines whether a the list-manager contains a list with the indicated id.
        /// </summary>
        /// <param name="listID">The id of the list.</param>
        /// <returns>True, if there exists a list with a command-list for this id; Otherwise, false.</returns>
        public bool ContainsList(int listID)
        {
            lock (_listsLock)
                return _lists.ContainsKey(listID);
        }

        internal ListStatus GetStatus(int listID)
        {
            lock (_listsLock)
            {
                if (!_lists.TryGetValue(listID, out var list))
                    return  ListStatus.NotPresent;

                // A queued list is Active while it runs and Pending while it waits; a list that is
                // not queued is Ready.
                if (CommandManager.Instance.listExecutor.InExecutionQueue(listID))
                    return list.IsExecuting ? ListStatus.Active : ListStatus.Pending;

                return ListStatus.Ready;
            }
        }

        /// <summary>
        /// Tries to get list from the stored lists.
        /// </summary>
        /// <param name="listID">The list id of the list to get.</param>
        /// <param name="list">The list found for the corresponding list id.</param>
        /// <returns>True, if there was a list with the indicated list id; Otherwise, false.</returns>
        public bool TryGetList(int listID, out CommandList list)
        {
            lock (_listsLock)
                return _lists.TryGetValue(listID, out list);
        }

        private void FreeList(CommandList old)
        {
            // When the free queue is full (128 entries), the list is marked unused on the caller's
            // thread instead.
            if (!_listsToFree.TryWrite(old))
                old.MarkUnused();
        }

        /// <summary>
        /// Sets a list with the indicated id.
        /// </summary>
        /// <param name="listID">The id of the list.</param>
        /// <param name="list">The command list contained by the list with id "listID"</param>
        /// <param name="append">if a list already exists with the given ID and this value is true, the list will be appended to the existing list.</param>
        public void Set(int listID, CommandList list, bool append)
        {
            CommandList old;
            lock (_listsLock)
            {
                // A new id is always stored as given, whatever the append flag says.
                if (!_lists.TryGetValue(listID, out var existingList))
                {
                    _lists.Add(listID, list);
                    return;
                }
                // A running list may not be appended to or replaced, because the stack reads it by
                // position.
                if (existingList.IsExecuting)
                {
                    throw new AccessViolationException($"List {listID} is currently being processed and may not be modified.");
                }
                if (append)
                {
                    // Commands are copied into the existing list, so the list passed in is neither
                    // stored nor freed here.
                    existingList.AddRange(list);
                    return;
                }
                _lists[listID] = list;
                old = existingList;
            }
            // The old list is freed after the lock is released.
            FreeList(old);
        }

        /// <summary>
        /// Removes one list from the list manager.
        /// </summary>
        /// <param name="listID">The id of the list to remove.</param>
        /// <returns>True, if a list was removed; Otherwise, false.</returns>
        /// <exception cref="System.AccessViolationException">List {listID} is currently being processed and may not be modified.</exception>
        public bool Remove(int listID)
        {
            CommandList old;
            lock (_listsLock)
            {
                // Removing a running list throws; an unknown id just returns false.
                if (_lists.TryGetValue(listID, out var list))
                    if (list.IsExecuting)
                        throw new AccessViolationException($"List {listID} is currently being processed and may not be modified.");

                if (!_lists.Remove(listID, out old))
                    return false;
            }
            FreeList(old);
            return true;
        }

        /// <summary>
        /// Loads one list from file.
        /// </summary>
        /// <param name="listID">The list id of the list to load.</param>
        /// <exception cref="System.IO.FileNotFoundException">Could not find list with ID {0} on the disk!, listID.</exception>
        public void Load(int listID)
        {
            string path = Path.Combine(FileManager.FileDirs[DirectorySelector.List],
                                       String.Format("{0}.{1}", listID, _defaultListFileExtension));
            // Set is called with append false, so loading replaces a list already held under the
            // same id.
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(String.Format("Could not find list with ID {0} on the disk!", listID));
            }
            CommandList list = CommandList.Load(path);
            Set(listID, list, false);
        }


        /// <summary>
        /// Stores a given list persistent on disk.
        /// </summary>
        /// <param name="listID">The id of the list to store.</param>
        /// <exception cref="System.Collections.Generic.KeyNotFoundException">There is currently no list with ID {0}. Nothing to store on the disk. listID.</exception>
        public void Store(int listID)
        {
            if (!ContainsList(listID))
            {
                throw new KeyNotFoundException(String.Format("There is currently no list with ID {0}. Nothing to store on the disk.", listID));
            }
            string path = Path.Combine(FileManager.FileDirs[DirectorySelector.List],
                                       String.Format("{0}.{1}", listID, _defaultListFileExtension));
            this[listID].Store(path);
        }

        /// <summary>
        /// Gets all stored lists on the disk.
        /// </summary>
        /// <returns>A list with all list-ids of the lists stored on the disk.</returns>
        /// <exception cref="System.ArgumentException">
        /// List directory does not exist!
        /// </exception>
        public List<int> GetStoredLists()
        {
            string workingDic = FileManager.FileDirs[DirectorySelector.List];
            if (!Directory.Exists(workingDic))
            {
                throw new ArgumentException("List directory does not exist!");
            }
            string[] filePaths = Directory.GetFiles(workingDic, String.Format("*.{0}", _defaultListFileExtension), SearchOption.TopDirectoryOnly);
            List<int> listIDs = new List<int>();
            foreach (string path in filePaths)
            {
                FileInfo fi = new FileInfo(path);
                // A file name that does not start with an integer makes Convert.ToInt32 throw, and
                // the whole scan fails.
                listIDs.Add(Convert.ToInt32(fi.Name.Substring(0, fi.Name.IndexOf('.'))));
            }
            return listIDs;
        }

        /// <summary>
        /// Deletes the passed list with its id from the disk and/or from memory.
        /// </summary>
        /// <param name="listID">The id of the list to remove.</param>
        /// <param name="fromDisk">Indicates, whether the list should be removed from the disk.</param>
        public void Delete(int listID, bool fromDisk)
        {
            // Remove throws for a running list before the file is touched, so the file stays on
            // disk in that case.
            Remove(listID);
            if (fromDisk)
            {
                string path = Path.Combine(FileManager.FileDirs[DirectorySelector.List],
                                           String.Format("{0}.{1}", listID, _defaultListFileExtension));
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
        }

        internal void ProcessIdleEvent(int listID)
        {
            // Idle events go out only for client lists; internal and character lists never raise
            // them.
            if (IsClientList(listID))
            {
                // limitReached is false when the list is no longer present, so IsIdleEnabled is
                // still asked about it.
                bool limitReached = ContainsList(listID) && this[listID].HasLimit && this[listID].LimitReached;
                if (EventConfigManager.Instance.IsIdleEnabled(listID, limitReached))
                    ChannelManager.Instance.EnqueueEvent(new RpcListIdleEventArgs(listID));
            }
        }

        private void loadAllSubLists(int listID, ref HashSet<int> subLists)
        {
            foreach (var cmd in this[listID])
            {
                if (cmd.IsBranchCommand)
                {
                    switch (cmd.CmdCode)
                    {
                        case CommandCode.ListDefine_CallList:
                        case CommandCode.ListDefine_BranchConditionalV2:
                        case CommandCode.ListDefine_BranchConditionalPrevListResult:
                        case CommandCode.ListDefine_BranchConditionalMarkResult:
                        case CommandCode.ListDefine_CallListId:
                        case CommandCode.ListDefine_BranchSwitchV2:
                        case CommandCode.ListDefine_BranchConditionalV3:
                        case CommandCode.ListDefine_BranchSwitchMarkResult:
                        case CommandCode.ListDefine_ChainList:
                        case CommandCode.ListDefine_ChainListId:
                            // For each of these codes the first int value is the id of the target
                            // list.
                            lock (_valueReader)
                            {
                                _valueReader.SetCommand(cmd);
                                int nextListID = _valueReader.AsInt32;
                                // Add returns false for an id already loaded, which stops
                                // recursion on cycles and on lists reached twice.
                                if (subLists.Add(nextListID))
                                {
                                    // Each new target is reloaded from disk and replaces what is
                                    // in memory; a missing file throws FileNotFoundException.
                                    Load(nextListID);
                                    loadAllSubLists(nextListID, ref subLists);
                                }
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// The root list is only marked as seen and never reloaded; the returned count includes it
        /// and the error list.
        /// </summary>
        internal int LoadAllSubLists(int listID, int? errorList = null)
        {
            HashSet<int> loaded = new HashSet<int> { listID };
            loadAllSubLists(listID, ref loaded);
            // The error list is loaded from disk with its targets unless the root list's targets
            // already reached it.
            if (errorList != null && !loaded.Contains((int)errorList))
            {
                loaded.Add((int)errorList);
                loadAllSubLists((int)errorList, ref loaded);
            }
            return loaded.Count;
        }

        #endregion
    }
}
