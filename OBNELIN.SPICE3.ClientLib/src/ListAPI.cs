using System;
using System.Collections.Generic;
using System.Threading;

namespace OBNELIN.SPICE3.ClientLib
{
    /// <summary>
    /// Facade for command-list storage, execution and the Progress, ListIdle and ListDone events.
    /// Each call is forwarded to the card through the client's adapter.
    /// </summary>
    public class ListAPI : Spice3API
    {
        /// <summary>
        /// Created once in the constructor and only replaced from inside this class.
        /// </summary>
        public EventAPI Events { get; private set; }

        internal ListAPI(ClientAPI client)
            : base(client)
        {
            Events = new EventAPI(client);
        }

        /// <summary>
        /// Writes a <see cref="CommandList"/> to the specified RAM of the card.
        /// </summary>
        /// <param name="listID">
        /// The ID in RAM where the list will be written to.
        /// </param>
        /// <param name="list">
        /// The <see cref="CommandList"/> that will be written to the RAM.
        /// </param>
        /// <param name="append">
        /// If True then the list will be appended to the list stored in <paramref name="listID"/>.
        /// The RAM will be configured as single list for the specified <paramref name="listID"/> if True and the RAM was configured in multi-list mode. <para />
        /// Appending to a list implies the old list exists and will not be overwritten.
        /// </param>
        /// <param name="executionLimit">
        /// An integer that specifies the amount of time one command can wait for an extended job trigger. <para/>
        /// If the waiting time exceeds the value in milliseconds, the execution of that list will stop. <para />
        /// -1 is used to specify that there shall be no limitation.
        /// </param>
        /// <exception cref="InvalidOperationException">
        /// If the list contains open loops.
        /// </exception>
        public void Set(int listID, CommandList list, bool append = false, Int32 executionLimit = -1)
        {
            // A list with open loops is refused before anything is sent, so the card never
            // receives a list that is only partly uploaded.
            if (list.HasOpenLoops)
            {
                throw new InvalidOperationException("There are open loops inside the list!");
            }

            // The limit is stored on the list object itself, so it travels with every chunk sent
            // below.
            list.ExecutionLimit = executionLimit;

            try
            {
                // Branches and labels are resolved once for the whole list, so targets refer to
                // absolute positions even when the list is sent in several chunks.
                list.ResolveBranchesAndLabels();
                // The list is uploaded in chunks. PrevSplitPosition marks the start of the chunk
                // and CurrentSplitPosition marks its end, which is exclusive.
                list.PrevSplitPosition = 0;
                do
                {
                    // Each command counts as its ByteCount plus 4 bytes of overhead. A chunk stops
                    // before the command that would push the total past 900 KiB (921600 bytes).
                    Int32 commandListBytesInMessage = 0;
                    list.CurrentSplitPosition = list.PrevSplitPosition;
                    while (list.CurrentSplitPosition < list.Count)
                    {
                        // For example, commands of 96 bytes count as 100 each, so 9216 of them fit
                        // in one chunk and the 9217th command starts the next chunk.
                        commandListBytesInMessage += list[list.CurrentSplitPosition].ByteCount + 4;
                        if (commandListBytesInMessage > Spice3CommandList.MaxPacketSize)
                        {
                            // The command that overflows is left out of this chunk and becomes the
                            // first command of the next one.
                            break;
                        }
                        list.CurrentSplitPosition++;
                    }

                    // SetList is called even when the list is empty, so an empty list still sends
                    // one message. The split positions tell the serializer which range to send.
                    SetList(listID, list, append);
                    list.PrevSplitPosition = list.CurrentSplitPosition;
                    // Every chunk after the first has to append, otherwise each chunk would
                    // overwrite the one written before it.
                    append |= true;
                } while (list.PrevSplitPosition < list.Count);
            }
            finally
            {
                // The split positions are reset even when a call throws, so the list can be
                // serialized whole or uploaded again later.
                list.PrevSplitPosition = 0;
                list.CurrentSplitPosition = 0;
            }
        }

        /// <summary>
        /// These private wrappers keep each remote call name in one attributed method.
        /// </summary>
        [SPICE3APICALL]
        private void SetList(int listID, CommandList list, bool append)
        {
            Client.Adapter.Call("SetList", listID, list, append);
        }

        /// <summary>
        /// Retrieves a <see cref="CommandList"/> from the specified RAM of the card.
        /// </summary>
        /// <param name="listID">
        /// The ID in RAM of the desired <see cref="CommandList"/>.
        /// </param>
        /// <returns>
        /// The <see cref="CommandList"/> with the associated <paramref name="listID"/>, if it exists. Otherwise <c>null</c>.
        /// </returns>
        public CommandList Get(int listID)
        {
            // Returns null when no list has this ID.
            return GetList(listID);
        }

        [SPICE3APICALL]
        private CommandList GetList(int listID)
        {
            return Client.Adapter.Call<CommandList>("GetList", listID);
        }

        /// <summary>
        /// Loads a list with the specified <paramref name="listID"/> from flash into ram.
        /// </summary>
        /// <param name="listID">
        /// The ID of the list to load.
        /// </param>
        public void Load(int listID)
        {
            LoadList(listID);
        }

        [SPICE3APICALL]
        private void LoadList(int listID)
        {
            Client.Adapter.Call("LoadList", listID);
        }

        public void Store(int listID)
        {
            StoreList(listID);
        }

        [SPICE3APICALL]
        private void StoreList(int listID)
        {
            Client.Adapter.Call("StoreList", listID);
        }

        public List<int> GetStoredListIDs()
        {
            return Client.Adapter.Call<List<int>>("GetStoredListIDs");
        }

        /// <summary>
        /// Deletes a list from ram or flash.
        /// </summary>
        /// <param name="listID">
        /// The ID of the list to delete.
        /// </param>
        /// <param name="fromDisk">
        /// If False, then the ram will be cleared.
        /// If True, then the list with the specified <paramref name="listID"/> will be deleted from flash.
        /// </param>
        public void Delete(int listID, bool fromDisk = false)
        {
            DeleteList(listID, fromDisk);
        }

        [SPICE3APICALL]
        private void DeleteList(int listID, bool fromDisk)
        {
            Client.Adapter.Call("DeleteList", listID, fromDisk);
        }

        /// <summary>
        /// Starts PLF execution. The <see cref="CommandList"/> with the specified <paramref name="listID"/> will be used as the action stream.
        /// </summary>
        /// <param name="listID">
        /// The ID of the list to use during PLF execution.
        /// </param>
        public void Execute(int listID)
        {
            ExecuteList(listID);
        }

        [SPICE3APICALL]
        private void ExecuteList(int listID)
        {
            Client.Adapter.Call("ExecuteList", listID);
        }

        [SPICE3APICALL]
        public void AbortExecution()
        {
            Client.Adapter.Call("AbortExecution");
        }

        [SPICE3APICALL]
        public ListStatus GetListStatus(int listID)
        {
            return Client.Adapter.Call<ListStatus>("GetListStatus", listID);
        }

        [SPICE3APICALL]
        public bool IsExecutionInProgress()
        {
            return Client.Adapter.Call<bool>("IsExecutionInProgress");
        }

        [SPICE3APICALL]
        public int GetListCaret(int listID)
        {
            return Client.Adapter.Call<int>("GetListCaret", listID);
        }

        /// <summary>
        /// Drops any queued list events and any pending error, so later waits only see events that
        /// arrive after this call.
        /// </summary>
        public void ClearPendingEvents()
        {
            Client.Adapter._Events.ClearPendingEvents();
        }

        /// <summary>
        /// Waits for a Progress event. A negative value for <paramref name="timeout"/> causes a block of the calling thread until the event occurrs.
        /// </summary>
        /// <param name="progressID">
        /// On return, contains the ID of the list where the Progress event ocurred.
        /// </param>
        /// <param name="timeout">
        /// Time interval in milliseconds after which the call returns. <para />
        /// If this parameter is omitted, a default timeout is used. <para />
        /// If this parameter is set to zero, the calling thread does not suspended until the next event occurrs. In this case, no exception is thrown.
        /// </param>
        /// <returns>
        /// True if the Progress event ocurrs, otherwise False.
        /// </returns>
        /// <exception cref="TimeoutException">
        /// If the Progress event didn't occur within <paramref name="timeout"/> milliseconds.
        /// </exception>
        public Boolean WaitForProgress(out Int32? progressID, Int32? timeout = null)
        {
            // A null timeout falls back to the client default, so "omitted" and "explicit" behave
            // the same from here on.
            Int32 timeoutValue = timeout ?? Client.Timeout;
            Boolean progressEventOccured = TryWaitForProgress(out progressID, timeoutValue);
            // A timeout of zero or less never throws. It only reports false. A negative value
            // blocks until an event or an error arrives.
            if (progressEventOccured == false && timeoutValue > 0)
            {
                throw new TimeoutException($"No Progress event after {timeoutValue}ms");
            }
            return progressEventOccured;
        }

        /// <summary>
        /// Tries to wait for the Progress event. A negative value for <paramref name="timeout"/> causes a block of the calling thread until the event occurrs.
        /// </summary>
        /// <param name="progressID">
        /// On return, contains the ID of the list where the Progress event ocurred.
        /// </param>
        /// <param name="timeout">
        /// Time interval in milliseconds after which the call returns. <para />
        /// If this parameter is omitted, a default timeout is used. <para />
        /// If this parameter is set to zero, the calling thread does not suspended until the next event occurrs. In this case, no exception is thrown.
        /// </param>
        /// <returns>
        /// True if the Progress event ocurrs, otherwise False.
        /// </returns>
        public Boolean TryWaitForProgress(out Int32? progressID, Int32? timeout = null)
        {
            // The timeout is passed on as it is. A null timeout is turned into the client default
            // inside WaitForEvent.
            return Client.Adapter._Events.ProgressEvent.WaitForEvent(out progressID, timeout);
        }

        /// <summary>
        /// Waits for the ListIdle event. A negative value for <paramref name="timeout"/> causes a block of the calling thread until the event occurrs.
        /// </summary>
        /// <param name="listID">
        /// On return, contains the ID of the list where the ListIdle event ocurred.
        /// </param>
        /// <param name="timeout">
        /// Time interval in milliseconds after which the call returns. <para />
        /// If this parameter is omitted, a default timeout is used. <para />
        /// If this parameter is set to zero, the calling thread does not suspended until the next event occurrs. In this case, no exception is thrown.
        /// </param>
        /// <returns>
        /// True if the ListIdle event ocurrs, otherwise False.
        /// </returns>
        /// <exception cref="TimeoutException">
        /// If the ListIdle event didn't occur within <paramref name="timeout"/> milliseconds.
        /// </exception>
        public Boolean WaitForListIdle(out Int32? listID, Int32? timeout = null)
        {
            // Same timeout rules as in WaitForProgress.
            Int32 timeoutValue = timeout ?? Client.Timeout;
            Boolean listIdleEventOccured = TryWaitForListIdle(out listID, timeoutValue);
            if (listIdleEventOccured == false && timeoutValue > 0)
            {
                throw new TimeoutException($"No Idle event after {timeoutValue}ms");
            }
            return listIdleEventOccured;
        }

        /// <summary>
        /// Tries to wait for the ListIdle event. A negative value for <paramref name="timeout"/> causes a block of the calling thread until the event occurrs.
        /// </summary>
        /// <param name="listID">
        /// On return, contains the ID of the list where the ListIdle event ocurred.
        /// </param>
        /// <param name="timeout">
        /// Time interval in milliseconds after which the call returns. <para />
        /// If this parameter is omitted, a default timeout is used. <para />
        /// If this parameter is set to zero, the calling thread does not suspended until the next event occurrs. In this case, no exception is thrown.
        /// </param>
        /// <returns>
        /// True if the ListIdle event ocurrs, otherwise False.
        /// </returns>
        public Boolean TryWaitForListIdle(out Int32? listID, Int32? timeout = null)
        {
            return Client.Adapter._Events.ListIdleEvent.WaitForEvent(out listID, timeout);
        }

        /// <summary>
        /// Waits for a ListDone event. A negative value for <paramref name="timeout"/> causes a block of the calling thread until the event occurrs.
        /// </summary>
        /// <param name="listID">
        /// On return, contains the ID of the list where the ListDone event ocurred.
        /// </param>
        /// <param name="timeout">
        /// Time interval in milliseconds after which the call returns. <para />
        /// If this parameter is omitted, a default timeout is used. <para />
        /// If this parameter is set to zero, the calling thread does not suspended until the next event occurrs. In this case, no exception is thrown.
        /// </param>
        /// <returns>
        /// True if the ListDone event ocurrs, otherwise False.
        /// </returns>
        /// <exception cref="TimeoutException">
        /// If the ListDone event didn't occur within <paramref name="timeout"/> milliseconds.
        /// </exception>
        public Boolean WaitForListDone(out Int32? listID, Int32? timeout = null)
        {
            // Same timeout rules as in WaitForProgress.
            Int32 timeoutValue = timeout ?? Client.Timeout;
            Boolean doneEventOccured = TryWaitForListDone(out listID, timeoutValue);
            if (doneEventOccured == false && timeoutValue > 0)
            {
                throw new TimeoutException($"No Done event after {timeoutValue}ms");
            }
            return doneEventOccured;
        }

        /// <summary>
        /// Tries to wait for a ListDone event. A negative value for <paramref name="timeout"/> causes a block of the calling thread until the event occurrs.
        /// </summary>
        /// <param name="listID">
        /// On return, contains the ID of the list where the ListDone event ocurred.
        /// </param>
        /// <param name="timeout">
        /// Time interval in milliseconds after which the call returns. <para />
        /// If this parameter is omitted, a default timeout is used. <para />
        /// If this parameter is set to zero, the calling thread does not suspended until the next event occurrs. In this case, no exception is thrown.
        /// </param>
        /// <returns>
        /// True if the ListDone event ocurrs, otherwise False.
        /// </returns>
        public Boolean TryWaitForListDone(out Int32? listID, Int32? timeout = null)
        {
            return Client.Adapter._Events.ListDoneEvent.WaitForEvent(out listID, timeout);
        }

        /// <summary>
        /// Interrupts the synchronous waiting for the Progress event of a program. The interrupt causes an exception.
        /// </summary>
        public void InterruptWaitForProgress()
        {
            // The waiting thread wakes up and throws ThreadInterruptedException. If no one is
            // waiting, the next wait clears the flag before it blocks.
            Client.Adapter._Events.ProgressEvent.InterruptWaitForEvent();
        }

        /// <summary>
        /// Interrupts the synchronous waiting for the ListIdle event of a program. The interrupt causes an exception.
        /// </summary>
        public void InterruptWaitForListIdle()
        {
            Client.Adapter._Events.ListIdleEvent.InterruptWaitForEvent();
        }

        /// <summary>
        /// Interrupts the synchronous waiting for the ListDone event of a program. The interrupt causes an exception.
        /// </summary>
        public void InterruptWaitForListDone()
        {
            Client.Adapter._Events.ListDoneEvent.InterruptWaitForEvent();
        }

        /// <summary>
        /// Retrieves the statistics of the last completed execution.
        /// </summary>
        [SPICE3APICALL]
        public ListExecutionStats GetLastExecutionStats()
        {
            return Client.Adapter.Call<ListExecutionStats>("GetLastExecutionStats");
        }

        /// <summary>
        /// Registers a callback function that is called when an event of type Done occurs.
        /// </summary>
        public void RegisterListDoneCallback(Action<ClientAPI, int> action)
        {
            // Registering the same delegate twice has no effect. Callbacks run on the thread that
            // delivers the event.
            Client.Adapter._Events.ListDoneEvent.RegisterEventCallback(action);
        }

        /// <summary>
        /// Removes the specified callback of type Done.
        /// </summary>
        public void UnregisterListDoneCallback(Action<ClientAPI, int> action)
        {
            Client.Adapter._Events.ListDoneEvent.UnregisterEventCallback(action);
        }

        /// <summary>
        /// Registers a callback function that is called when an event of type Idle occurs.
        /// </summary>
        public void RegisterListIdleCallback(Action<ClientAPI, int> action)
        {
            Client.Adapter._Events.ListIdleEvent.RegisterEventCallback(action);
        }

        /// <summary>
        /// Removes the specified callback of type Idle.
        /// </summary>
        public void UnregisterListIdleCallback(Action<ClientAPI, int> action)
        {
            Client.Adapter._Events.ListIdleEvent.UnregisterEventCallback(action);
        }

        /// <summary>
        /// Registers a callback function that is called when an event of type Progress occurs.
        /// </summary>
        public void RegisterProgressCallback(Action<ClientAPI, int> action)
        {
            Client.Adapter._Events.ProgressEvent.RegisterEventCallback(action);
        }

        /// <summary>
        /// Removes the callback of type Progress.
        /// </summary>
        public void UnregisterProgressCallback(Action<ClientAPI, int> action)
        {
            Client.Adapter._Events.ProgressEvent.UnregisterEventCallback(action);
        }

        /// <summary>
        /// Registers a callback function that is called when an event of type Error occurs.
        /// </summary>
        public void RegisterErrorEventCallback(Action<ClientAPI, int, Exception> action)
        {
            // Error callbacks receive -1 as the ID, and they only run when the error has an inner
            // exception.
            Client.Adapter._Events.RegisterErrorEventCallback(action);
        }

        /// <summary>
        /// Removes the callback of type Error.
        /// </summary>
        public void UnregisterErrorEventCallback(Action<ClientAPI, int, Exception> action)
        {
            Client.Adapter._Events.UnregisterErrorEventCallback(action);
        }
    }
}
