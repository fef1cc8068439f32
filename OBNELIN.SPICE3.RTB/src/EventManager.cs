/*
 * Turns controller activity into client notifications on an RPC server and decides, per id,
 * whether each notification goes out. EventSettings holds an on/off flag plus a set of exception
 * ids, kept separately for the normal case and the limit-reached case. EventManager sends move,
 * home, progress, list-done and error events straight to Rpc. List-idle events are instead queued
 * into a 1000-slot ring buffer and sent from a worker thread that the constructor starts and
 * Dispose stops. Lists classed as internal never produce idle or error events; they are removed
 * from the list manager instead.
 */
using NLog;
using OBNELIN.MsgPack.Rpc;
using OBNELIN.SPICE3.RTB.ListCommand;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace OBNELIN.SPICE3.RTB
{
    /// <summary>
    /// Every field is guarded by _Lock, so the flags and sets can be read and changed from several
    /// threads at once.
    /// </summary>
    class EventSettings
    {
        private readonly object _Lock = new object();

        private bool _enabled;
        internal bool Enabled { get { lock(_Lock) { return _enabled; } } set { lock(_Lock) { _enabled = value; } } }

        private bool _enabledLimit = true;
        internal bool EnabledLimit { get { lock(_Lock) { return _enabledLimit; } } set { lock(_Lock) { _enabledLimit = value; } } }

        internal EventSettings()
        {
            _enabled = true;
        }

        private readonly HashSet<int> _exclusions = new HashSet<int>();
        private readonly HashSet<int> _exclusionsLimit = new HashSet<int>();

        /// <summary>
        /// The exception sets invert the flag rather than act as a block list. With _enabledLimit
        /// true, an id in _exclusionsLimit gives false and any other id gives true; with it false,
        /// only listed ids give true. The limit argument picks which flag and set apply.
        /// </summary>
        internal bool IsEnabled(int id, bool limit)
        {
            lock (_Lock)
            {
                if (limit)
                return !(_exclusionsLimit.Contains(id) == _enabledLimit);
                
                return !(_exclusions.Contains(id) == _enabled);
            }
        }

        internal void Add(int id, bool limit)
        {
            lock (_Lock)
            {
                if (limit)
                {
                    if (!_exclusionsLimit.Contains(id))
                    _exclusionsLimit.Add(id);
                }
                else
                {
                    if (!_exclusions.Contains(id))
                    _exclusions.Add(id);
                }
            }
        }

        internal void Remove(int id, bool limit)
        {
            lock (_Lock)
            {
                if (limit)
                {
                    if (_exclusionsLimit.Contains(id))
                    _exclusionsLimit.Remove(id);
                }
                else
                {
                    if (_exclusions.Contains(id))
                    _exclusions.Remove(id);
                }
            }
        }

        /// <summary>
        /// Only the exception sets are emptied; Enabled and EnabledLimit keep their values, so
        /// afterwards every id follows its flag.
        /// </summary>
        internal void Clear()
        {
            lock (_Lock)
            {
                _exclusions.Clear();
                _exclusionsLimit.Clear();
            }
        }
    }

    class EventManager : IDisposable
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        internal RpcServer Rpc { get; set; }

        /// <summary>
        /// With Rpc unset the call does nothing, so events raised before a server is attached are
        /// dropped.
        /// </summary>
        private void raiseEvent(RpcEventArgs args) { Rpc?.RaiseClientEvent(args); }

        private readonly RingBuffer<int> _idleEventBuffer = new RingBuffer<int>(1000);
        private readonly Thread _idleEventWorker;
        private bool _active;

        internal EventManager()
        {
            _idleEventWorker = new Thread(idleWorker) { Name = "Idle Worker" };
            _idleEventWorker.Start();
            // Runs each event path once with id 0. The progress and done calls send nothing,
            // because Rpc cannot be set while the constructor runs; the idle id 0 is handed to the
            // buffer.
            forceJitCompilation();
        }

        private void forceJitCompilation()
        {
            RaiseProgressEvent(0);
            EnqueueIdleEvent(0);
            RaiseListDoneEvent(0);
        }

        /// <summary>
        /// Takes list ids one at a time from the buffer on the worker thread and raises the idle
        /// event for each, so callers of EnqueueIdleEvent never wait on the config check or the RPC
        /// call.
        /// </summary>
        private void idleWorker()
        {
            _idleEventBuffer.Clear();
            _active = true;
            // _active is rechecked after each read or interrupt. An interrupt while it is still
            // true just resumes waiting.
            while (_active)
            {
                try
                {
                    var listId = _idleEventBuffer.Read(-1);
                    raiseListIdleEvent(listId);
                }
                catch (ThreadInterruptedException)
                {
                    // Ignore, this is called when exiting.
                }
            }
        }

        internal void EnqueueIdleEvent(int listId)
        {
            try
            {
                _idleEventBuffer.Write(listId);
            }
            catch (IndexOutOfRangeException ex)
            {
                // A failed write is reported as a list failure naming the id, so the enqueuing
                // caller sees it rather than the worker.
                throw new ListExecutionException($"Could not enqueue IdleEvent for listID {listId}", ex);
            }
        }

        internal void RaiseProgressEvent(int progressID)
        {
            raiseEvent(new RpcProgressEventArgs(progressID));
        }

        private void raiseListIdleEvent(int listID)
        {
            if (ListManager.IsClientList(listID))
            {
                try
                {
                    // The limit flag passed is true only when the list still exists, has a limit
                    // and has reached it; a list already gone is checked with the normal settings.
                    // Any exception from the lookup or the send becomes an error event for that
                    // list.
                    if (EventConfigManager.Instance.IsIdleEnabled(listID,
                        CommandManager.Instance.listManager.ContainsList(listID) ? CommandManager.Instance.listManager[listID].HasLimit && CommandManager.Instance.listManager[listID].LimitReached : false))
                        raiseEvent(new RpcListIdleEventArgs(listID));
                }
                catch (Exception error)
                {
                    RaiseListErrorEvent(listID, error);
                }
            }
            else if(ListManager.IsInternalList(listID))
            {
                // Internal lists are never announced; an idle internal list is just removed. Ids
                // that are neither client nor internal are ignored.
                CommandManager.Instance.listManager.Remove(listID);
            }
        }

        internal void RaiseMoveDoneEvent(MotorAxis axis)
        {
            raiseEvent(new RpcMoveDoneEventArgs(axis));
        }

        internal void RaiseHomeDoneEvent(MotorAxis axis)
        {
            raiseEvent(new RpcHomeDoneEventArgs(axis));
        }

        internal void RaiseListDoneEvent(int listID)
        {
            try
            {
                if (EventConfigManager.Instance.IsDoneEnabled(listID))
                    raiseEvent(new RpcListDoneEventArgs(listID));
            }
            catch (Exception error)
            {
                RaiseListErrorEvent(listID, error);
            }
        }

        internal void RaiseListErrorEvent(Exception error, [CallerMemberName] string callerName = null, [CallerFilePath] string callerPath = null, [CallerLineNumber] int callerLine = 0)
        {
            log.Error(error, "[{Caller}]", CallerInfo.Create(callerName, callerPath, callerLine));
            // With no list to name, the error event carries -1 as its list id.
            raiseEvent(new RpcErrorEventArgs(-1, error));
        }

        internal void RaiseListErrorEvent(int listID, Exception error, [CallerMemberName] string callerName = null, [CallerFilePath] string callerPath = null, [CallerLineNumber] int callerLine = 0)
        {
            // Only client lists are logged and reported. An error on an internal list silently
            // removes it, and other ids are ignored.
            if (ListManager.IsClientList(listID))
            {
                log.Error(error, "[{Caller}] listID={listID}", CallerInfo.Create(callerName, callerPath, callerLine), listID);
                raiseEvent(new RpcErrorEventArgs(listID, error));
            }
            else if (ListManager.IsInternalList(listID))
            {
                CommandManager.Instance.listManager.Remove(listID);
            }
        }

        public void Dispose()
        {
            // _active is cleared before the interrupt, so the worker, woken from its read, leaves
            // the loop instead of waiting again. If it has not stopped after 2000 ms, a warning is
            // logged and Dispose returns anyway.
            _active = false;
            _idleEventBuffer.Interrupt();
            if (!_idleEventWorker.Join(2000))
                log.Warn("_idleEventWorker did not stop within 2 seconds.");
        }
    }
}
