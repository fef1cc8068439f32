/*
 * Holds the single RPC server used for client communication and the path that events take to it.
 * Init builds the RpcManager on a background thread, and Run, WaitForEnd and EnqueueEvent each
 * join that thread first, so Init must be called before any of them. Run binds a new EventManager
 * to the server and starts it. WaitForEnd sets the power LED, may queue the standalone list,
 * blocks until the server ends and restores the InitOk LED. EnqueueEvent forwards events to
 * clients and logs error events with the caller's location.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;

using NLog;

using OBNELIN.MsgPack.Rpc;
using OBNELIN.SPICE3.Driver;

namespace OBNELIN.SPICE3.RTB.Communication
{
    internal sealed class ChannelManager
    {
        private static readonly NLog.Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// PCU event handler created along with the singleton.
        /// </summary>
        internal FpgaPcuEvent pcuEvents { get; } = new FpgaPcuEvent();

        public static ChannelManager Instance { get; } = new ChannelManager();

        /// <summary>
        /// Thread that constructs the RpcManager; joining it tells callers that
        /// _tcpCommunicationsChannelManager has been set.
        /// </summary>
        private Thread _tcpInitThread;
        private RpcManager _tcpCommunicationsChannelManager;

        internal EventManager EventManager { get; private set; }

        private ChannelManager()
        {
        }

        /// <summary>
        /// This function terminates the server, aborting all handling in progress
        /// </summary>
        public void Stop()
        {
            // The null-conditional calls make Stop do nothing for parts that have not been created
            // yet.
            _tcpCommunicationsChannelManager?.server.Stop();
            EventManager?.Dispose();
        }

        internal void Init()
        {
            _tcpInitThread = new Thread(() =>
            {
                _tcpCommunicationsChannelManager = new RpcManager();
            });
            _tcpInitThread.Start();
        }

        /// <summary>
        /// Waits for user command
        /// </summary>
        internal void Run()
        {
            _tcpInitThread.Join();
            // Made once the configurations are loaded, which its first events read.
            EventManager = new EventManager { Rpc = _tcpCommunicationsChannelManager.server };
            _tcpCommunicationsChannelManager.Run();
        }

        internal void WaitForEnd()
        {
            _tcpInitThread.Join();
            try
            {
                // start standalone mode if not errors have been signaled
                if (OperatingStateManager.Instance.OperatingState == OperatingState.None)
                {
                    EngineSysOperations.Instance.SetPowerLedPattern(PowerLedPattern.MotionOnline);

                    if (SystemConfigManager.Instance.Config.EnableStandAloneMode)
                    {
                        CommandManager.Instance.listExecutor.EnqueueStandAloneList();
                    }
                }

                _tcpCommunicationsChannelManager.server.WaitForEnd();


                log.Trace("Run() ends.");
            }
            catch (AggregateException aggregatedEx)
            {
                // Returning true marks every inner exception as handled, so none is rethrown; only
                // their messages are logged.
                aggregatedEx.Handle(eachException =>
                    {
                        ChannelManager.log.Error(eachException.Message);
                        return true;
                    });
            }
            finally
            {
                // Runs whether the server ended normally or with an exception.
                EngineSysOperations.Instance.SetPowerLedPattern(PowerLedPattern.InitOk);
            }
        }

        /// <summary>
        /// Enqueues an event to the right queue. Events are: 
        /// - Done
        /// - ListError
        /// - ErrorList
        /// - Progress
        /// </summary>
        /// <param name="event"> Event to enqueue </param>
        internal void EnqueueEvent(RpcSpice3EventArgs @event,
            [CallerMemberName] string callerName = null, [CallerFilePath] string callerPath = null, [CallerLineNumber] int callerLine = 0
        )
        {
            // Events raised on other threads before the RpcManager exists wait here instead of
            // reading null.
            _tcpInitThread.Join();

            try
            {
                // Error events are logged here with the caller's member, file and line, which the
                // compiler attributes fill in.
                if (@event is RpcErrorEventArgs errorEvent)
                {
                    log.Error(errorEvent.Error, "[{Caller}] ListID={ID}",
                        CallerInfo.Create(callerName, callerPath, callerLine),
                        errorEvent.ID
                    );
                }

                _tcpCommunicationsChannelManager.server.RaiseClientEvent(@event);
            }
            catch(IndexOutOfRangeException e)
            {
                // Only IndexOutOfRangeException is wrapped; the original becomes the inner
                // exception, and the message names the event type and list ID.
                throw new ListExecutionException($"Could not enqueue {@event.GetType()} for listID {@event.ID}.", e);
            }
        }
    }
}
