/*
 * Connects a text-based remote control link to the marking GUI's Prism event bus. InitCommands
 * attaches a handler to each command in RemoteClientCommands, and ParseMessage runs the handlers
 * for each parsed command in order. Most handlers follow one pattern: reset a ManualResetEvent,
 * queue a request event on the WPF dispatcher, block until the matching notification sets that
 * event or a configured timeout passes, then reply over Socket with ACK or an error code.
 * Constructor subscriptions keep the reset events and the active job and label current. When the
 * client enables them, the same subscriptions push EVT messages for job start, finish, execution
 * errors and validation.
 */
using GlmSharp;
using Newtonsoft.Json;
using Prism.Events;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Common.TextGenerator;
using OBNELIN.Marker.Common.VariableManager;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.InternalPlugin.JobExecutors;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.MarkerPlugin.JobElements;
using RemoteClient;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Shared;
using slf4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;

namespace OBNELIN.Marker.RemoteInterfacePlugin
{
    internal class GUIInterface
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly MarkerAPI _markerAPI;
        private readonly RiConfiguration _riConfiguration;
        /// <summary>
        /// Receives every status line. AddStatusMessage invokes it unconditionally with the flags
        /// (true, false, false), so it must be assigned before any command is parsed or anything is
        /// sent.
        /// </summary>
        public Action<(string, bool, bool, bool)> RaiseMessageDelegate { get; set; }
        /// <summary>
        /// Invoked by Disconnect after the DISCONNECTED reply has been written.
        /// </summary>
        public Action DisconnectDelegate { get; set; }
        /// <summary>
        /// Target of every reply. While it is null, Send still raises the status message but writes
        /// nothing.
        /// </summary>
        public Socket Socket { get; set; }
        /// <summary>
        /// Each ManualResetEvent below is set by a notification subscribed in the constructor and
        /// reset by the command that waits on it. Because of that reset, a wait only succeeds for a
        /// notification that arrives after the command was issued.
        /// </summary>
        private readonly ManualResetEvent _workspaceRefreshedResetEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _jobFinishedResetEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _laserArmedResetEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _scanHeadAssignedResetEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _exececutionAbortedResetEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _guiBlockedResetEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _guiUnblockedResetEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _jobClosedResetEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _allJobsClosedResetEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _executorTypeSetResetEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _jobStartedResetEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _bitmapRenderedResetEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _recenctDocumentsChangedResetEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _activeJobChangedResetEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _previewParametersSetResetEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _previewToggledResetEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _pointerEnabledResetEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _processTransformationChangedResetEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _jobDownloadedResetEvent = new ManualResetEvent(false);
        private readonly string _payload = "";
        private readonly ManualResetEvent _executorModeChangedResetEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _globalScaleChangedResetEvent = new ManualResetEvent(false);
        /// <summary>
        /// Job label the remote side treats as active. OpenJob sets it before the GUI has switched
        /// jobs, so it can differ from _activeJobDefinition.Label. FindElements and the
        /// workspace-refreshed checks compare against it.
        /// </summary>
        private string _activeJobLabel = "";
        /// <summary>
        /// Replaced on every ActiveJobChangedEvent. Close, save, transformation and variable
        /// commands act on this job.
        /// </summary>
        private JobDefinition _activeJobDefinition;
        /// <summary>
        /// Serializes socket writes. Replies from command handlers and EVT messages from event
        /// handlers can be sent from different threads.
        /// </summary>
        private readonly object _sendLock = new object();
        /// <summary>
        /// Set only by a failed scan-head assignment. The next WaitForEventAndRespond appends it to
        /// its error code and then clears it.
        /// </summary>
        private string _errorMessage;
        /// <summary>
        /// Opt-in flags switched by EnableEvent, all false initially. They gate only the outgoing
        /// EVT messages; the reset events are set whatever these flags hold.
        /// </summary>
        private bool _eventBarcodeContent;
        private bool _eventExecutionError;
        private bool _eventJobFinished;
        private bool _eventJobStarted;
        private ILogger Logger
        {
            get => _markerAPI.Logger;
        }

        /// <summary>
        /// Command catalog. InitCommands attaches handlers to its entries, and ParseMessage turns
        /// incoming text into entries from it.
        /// </summary>
        private readonly RemoteClient.RemoteClientCommands _commands = new RemoteClient.RemoteClientCommands();

        public GUIInterface(MarkerAPI markerAPI, IEventAggregator eventAggregator, JobDefinitionService jobDefinitionService, RiConfiguration riConfiguration)
        {
            _eventAggregator = eventAggregator;
            _markerAPI = markerAPI;
            _riConfiguration = riConfiguration;
            // The job that is active when the interface is built becomes the starting point for
            // all job-related commands.
            _activeJobDefinition = jobDefinitionService.ActiveJobDefinition!;

            // Seeds _activeJobLabel from that job. As a side effect, _activeJobChangedResetEvent
            // stays set until OpenJob or SetActiveJob resets it.
            OnActiveJobChanged(_activeJobDefinition);
            _eventAggregator.GetEvent<ExecutionErrorEvent>().Subscribe(OnExecutionError);

            // Lambdas here ignore the event payload and only release the corresponding wait.
            // DisarmLaser waits on the same _laserArmedResetEvent as ArmLaser, so any
            // LaserArmedEvent releases either command.
            _eventAggregator.GetEvent<LaserArmedEvent>().Subscribe(_ => _laserArmedResetEvent.Set());
            _eventAggregator.GetEvent<ScanHeadsAssignedEvent>().Subscribe(OnScanHeadsAssignedEvent);
            _eventAggregator.GetEvent<GuiBlockedEvent>().Subscribe(() => _guiBlockedResetEvent.Set());
            _eventAggregator.GetEvent<GuiUnblockedEvent>().Subscribe(() => _guiUnblockedResetEvent.Set());
            _eventAggregator.GetEvent<ActiveJobChangedEvent>().Subscribe(OnActiveJobChanged);
            _eventAggregator.GetEvent<ExecutorTypeSetEvent>().Subscribe(_ => _executorTypeSetResetEvent.Set());
            _eventAggregator.GetEvent<JobStartedEvent>().Subscribe(OnJobStarted);
            _eventAggregator.GetEvent<JobDownloadedEvent>().Subscribe(() => _jobDownloadedResetEvent.Set());
            _eventAggregator.GetEvent<ProcessTransformationChangedEvent>().Subscribe(_ => _processTransformationChangedResetEvent.Set());
            _eventAggregator.GetEvent<RecentDocumentsChangedEvent>().Subscribe(_ => _recenctDocumentsChangedResetEvent.Set());
            _eventAggregator.GetEvent<WorkspaceRefreshedEvent>().Subscribe(OnWorkspaceRefreshed);
            _eventAggregator.GetEvent<AsBitmapRenderedEvent>().Subscribe(() => _bitmapRenderedResetEvent.Set());
            _eventAggregator.GetEvent<PreviewToggledEvent>().Subscribe(_ => _previewToggledResetEvent.Set());
            _eventAggregator.GetEvent<PointerEnabledEvent>().Subscribe(_ => _pointerEnabledResetEvent.Set());
            _eventAggregator.GetEvent<PreviewParametersSetEvent>().Subscribe(() => _previewParametersSetResetEvent.Set());
            _eventAggregator.GetEvent<JobFinishedEvent>().Subscribe(OnJobFinished);
            _eventAggregator.GetEvent<ExecutorModeChangedEvent>().Subscribe(_ => _executorModeChangedResetEvent.Set());
            _eventAggregator.GetEvent<JobClosedEvent>().Subscribe(_ => _jobClosedResetEvent.Set());
            _eventAggregator.GetEvent<AllJobsClosedEvent>().Subscribe(() => _allJobsClosedResetEvent.Set());
            _eventAggregator.GetEvent<GlobalScalingChangedEvent>().Subscribe(s => _globalScaleChangedResetEvent.Set());
            // Handlers are attached only after all subscriptions exist, so no command can run
            // before its completion notification is being observed.
            InitCommands();
        }

        /// <summary>
        /// Binds a delegate to each catalog entry. Obsolete commands share one handler that reports
        /// them. The local disconnect command gets Disconnect. Remote commands are matched to the
        /// Command enum by case-insensitive name.
        /// </summary>
        private void InitCommands()
        {
            foreach (RemoteClientCommand command in _commands.ObsoleteCommands)
            {
                command.Call = ObsoleteCommand;
            }

            // First throws if the catalog holds no entry with IsDisConnect set.
            _commands.LocalCommands.First(x => x.IsDisConnect).Call = Disconnect;

            foreach (RemoteClientCommand command in _commands.RemoteCommands)
            {
                // Case-insensitive parse: a catalog name "Run" and one spelled "run" both select
                // Command.run.
                if (Enum.TryParse(command.Name, true, out Command remoteCommand))
                {
                    switch (remoteCommand)
                    {
                        case Command.abort:
                            command.Call = AbortMarking;
                            break;
                        case Command.arm:
                            command.Call = ArmLaser;
                            break;
                        case Command.assignscanheads:
                            command.Call = AssignScanHeads;
                            break;
                        case Command.blockgui:
                            command.Call = BlockGui;
                            break;
                        case Command.close:
                            command.Call = CloseJob;
                            break;
                        case Command.closeall:
                            command.Call = CloseAllJobs;
                            break;
                        // disableevent and enableevent share one handler, which tells them apart
                        // by rc.Name.
                        case Command.disableevent:
                            command.Call = EnableEvent;
                            break;
                        case Command.disablepointer:
                            command.Call = DisablePointer;
                            break;
                        case Command.disarm:
                            command.Call = DisarmLaser;
                            break;
                        case Command.enableevent:
                            command.Call = EnableEvent;
                            break;
                        case Command.enablepointer:
                            command.Call = EnablePointer;
                            break;
                        case Command.executor:
                            command.Call = SetExecutorType;
                            break;
                        case Command.getexecutionstatistic:
                            command.Call = GetExecutionStatistic;
                            break;
                        case Command.executormode:
                            command.Call = SetExecutorMode;
                            break;
                        case Command.getjobelements:
                            command.Call = GetJobElements;
                            break;
                        case Command.getjobpens:
                            command.Call = GetJobPens;
                            break;
                        case Command.getpennumbers:
                            command.Call = GetJobElementPenNumbers;
                            break;
                        case Command.getpens:
                            command.Call = GetJobElementPens;
                            break;
                        case Command.setpen:
                            command.Call = SetJobPen;
                            break;
                        case Command.modifytext:
                            command.Call = ModifyText;
                            break;
                        case Command.modifytransformation:
                            command.Call = ModifyTransformation;
                            break;
                        case Command.gettransformation:
                            command.Call = GetTransformation;
                            break;
                        case Command.settransformation:
                            command.Call = SetTransformation;
                            break;
                        case Command.open:
                            command.Call = OpenJob;
                            break;
                        case Command.renderasbitmap:
                            command.Call = RenderAsBitmap;
                            break;
                        case Command.resetincrement:
                            command.Call = ResetIncrementValue;
                            break;
                        case Command.run:
                            command.Call = RunMarking;
                            break;
                        case Command.save:
                            command.Call = SaveJob;
                            break;
                        case Command.setactivejob:
                            command.Call = SetActiveJob;
                            break;
                        case Command.setpreviewparameters:
                            command.Call = SetPreviewParameters;
                            break;
                        case Command.startpreview:
                            command.Call = StartPreview;
                            break;
                        case Command.stoppreview:
                            command.Call = StopPreview;
                            break;
                        case Command.transform:
                            command.Call = SetProcessTransformation;
                            break;
                        case Command.trigger:
                            command.Call = TriggerCommand;
                            break;
                        case Command.unblockgui:
                            command.Call = UnblockGui;
                            break;
                        case Command.upload:
                            command.Call = UploadJob;
                            break;
                        case Command.wait:
                            command.Call = WaitForEvent;
                            break;
                        case Command.setlaseronproperties:
                            command.Call = SetLaserOnProperties;
                            break;
                        case Command.refreshviewport:
                            command.Call = RefreshViewPort;
                            break;
                        case Command.setparameter:
                            command.Call = SetRiConfiguration;
                            break;
                        case Command.modifyjobvariable:
                            command.Call = ModifyJobVariables;
                            break;
                        case Command.setscanheadbias:
                            command.Call = SetScanHeadBias;
                            break;
                        case Command.setglobalscale:
                            command.Call = SetGlobalScale;
                            break;
                        // Enum values without a case here are left without a handler by this
                        // method.
                        default:
                            break;
                    }
                }
                else
                {
                    // Names outside the Command enum are only logged; their entries get no handler
                    // from this loop.
                    Logger.Error("unknown remote client command " + command.Name);
                }
            }
        }

        /// <summary>
        /// Runs every command parsed from one message synchronously, in order. Each handler blocks
        /// until it has replied or timed out, so replies come back in command order.
        /// </summary>
        internal void ParseMessage(string message)
        {
            AddStatusMessage($"Received: {message}");
            foreach (RemoteClientCommand command in _commands.ParseCommands(message, true))
            {
                // An entry without a handler is answered with UNKNOWN_COMMAND_ERROR, and
                // processing moves on to the next command in the message.
                if (command.Call != null)
                {
                    // A parameter-count error stops the whole message: commands after the faulty
                    // one are not run.
                    if (command.IsParamCountValid == false)
                    {
                        AddStatusMessage(command.ErrorMessage);
                        Send("PARAMETER_COUNT_ERROR");
                        return;
                    }
                    AddStatusMessage($"Command: {command.Name}");
                    // The stopwatch only feeds the debug log, and both log lines are built only
                    // when debug logging is on.
                    Stopwatch stopwatch = Stopwatch.StartNew();
                    if (Logger.IsDebugEnabled)
                        Logger.Debug($"ParseMessage -> start [{message}]");
                    command.Call(command);
                    stopwatch.Stop();
                    if (Logger.IsDebugEnabled)
                        Logger.Debug($"ParseMessage -> done {stopwatch.ElapsedMilliseconds} ms");
                }
                else
                {
                    AddStatusMessage($"Unknown command '{command.Name}' detected!");
                    Send("UNKNOWN_COMMAND_ERROR");
                }
            }
        }

        /// <summary>
        /// Handles every execution error. An Aborted error always releases a pending AbortMarking
        /// wait. The EVT message goes out only when the client enabled execution-error events.
        /// </summary>
        private void OnExecutionError((JobDefinition job, ScanControllerError? error, BaseScanController laser) obj)
        {
            if (obj.error == ScanControllerError.Aborted)
                _exececutionAbortedResetEvent.Set();

            if (_eventExecutionError)
            {
                // Maps the error to a coarse source name for the client. For example,
                // LHIUnreachable becomes "ScanController", and any error not listed here becomes
                // "Executor".
                string source = obj.error switch
                {
                    ScanControllerError.HostDisconnect => "ScanController",
                    ScanControllerError.LHIUnreachable => "ScanController",
                    ScanControllerError.LHIImageCopyFailed => "ScanController",
                    ScanControllerError.Aborted => "Aborted",
                    ScanControllerError.OutOfField => "OutOfField",
                    ScanControllerError.ScanAheadError => "ScanHead",
                    ScanControllerError.PhaseGenerationFailure => "ScanHead",
                    ScanControllerError.LaserInterlockError => "Laser",
                    _ => "Executor"
                };

                // Payload is "jobLabel,source,controllerShortLabel". The controller part is empty
                // when no controller is given.
                SendEvent(Event.ExecutionErrorEvent, $"{obj.job.Label},{source},{obj.laser?.PluginMetadata.ShortLabel}");
            }
        }

        private void AddStatusMessage(string message)
        {
            RaiseMessageDelegate((message, true, false, false));
        }

        /// <summary>
        /// "OK" means success. Any other text is kept in _errorMessage, so AssignScanHeads replies
        /// "ASSIGNING_SCANHEADS_ERROR: &lt;text&gt;" even though the wait itself succeeded.
        /// </summary>
        private void OnScanHeadsAssignedEvent(string errMsg)
        {
            if (errMsg != "OK")
                _errorMessage = errMsg;
            _scanHeadAssignedResetEvent.Set();
        }

        /// <summary>
        /// Keeps the definition and label in step and releases waits in OpenJob and SetActiveJob.
        /// The constructor also calls it for the initial job.
        /// </summary>
        private void OnActiveJobChanged(JobDefinition activeJob)
        {
            _activeJobDefinition = activeJob;
            _activeJobLabel = activeJob.Label;
            _activeJobChangedResetEvent.Set();
        }

        /// <summary>
        /// Only refreshes of the job named in _activeJobLabel release "wait
        /// workspacerefreshedevent"; refreshes of other open jobs are ignored.
        /// </summary>
        private void OnWorkspaceRefreshed((string jobName, bool isSimulation) e)
        {
            if (_activeJobLabel == e.jobName)
                _workspaceRefreshedResetEvent.Set();
        }

        /// <summary>
        /// The finished reset event tracks only the active job, so "wait jobfinishedevent" is not
        /// released by another job. The EVT message, when enabled, is sent for any job.
        /// </summary>
        private void OnJobFinished((JobDefinition job, BaseScanController laser) param)
        {
            if (_activeJobLabel == param.job.Label)
                _jobFinishedResetEvent.Set();

            if (_eventJobFinished)
                SendEvent(Event.JobFinishedEvent, $"{param.job.Label},{param.laser?.PluginMetadata.ShortLabel}");
        }

        /// <summary>
        /// Answered once an ExecutionErrorEvent with the Aborted error arrives, or with ABORT_ERROR
        /// on timeout.
        /// </summary>
        private void AbortMarking(RemoteClientCommand rc)
        {
            _exececutionAbortedResetEvent.Reset();

            // BeginInvoke queues the publish on the UI thread and returns at once. The wait below
            // then blocks this thread. If no dispatcher is available, nothing is published and the
            // wait runs into its timeout.
            Application.Current.Dispatcher?.BeginInvoke(() => _eventAggregator.GetEvent<AbortJobEvent>().Publish());

            WaitForEventAndRespond(_exececutionAbortedResetEvent, _riConfiguration.AllOthersTimeout, "ABORT_ERROR");
        }
        
        private void ArmLaser(RemoteClientCommand rc)
        {
            _laserArmedResetEvent.Reset();

            Application.Current.Dispatcher?.BeginInvoke(() => _eventAggregator.GetEvent<ArmLaserEvent>().Publish());

            // Arming uses its own configurable timeout, ArmTimeout, instead of AllOthersTimeout.
            WaitForEventAndRespond(_laserArmedResetEvent, _riConfiguration.ArmTimeout, "ARM_LASER_ERROR");
        }

        /// <summary>
        /// Expects Values[0..2] as controller, first head and second head. An empty head string
        /// means no head.
        /// </summary>
        private void AssignScanHeads(RemoteClientCommand rc)
        {
            string controller = rc.Values[0];
            string head1 = rc.Values[1];
            string head2 = rc.Values[2];

            // Moves a lone head into the first slot. For example, ("ctrl", "", "H2") becomes
            // ("ctrl", "H2", "").
            if (head1 == "" && head2 != "")
                (head1, head2) = (head2, head1);

            _scanHeadAssignedResetEvent.Reset();
            Application.Current.Dispatcher?.BeginInvoke(() => _eventAggregator.GetEvent<AssignScanHeadsEvent>().Publish((controller, head1, head2)));

            WaitForEventAndRespond(_scanHeadAssignedResetEvent, _riConfiguration.AssignScanheadsTimeout, "ASSIGNING_SCANHEADS_ERROR");
        }

        /// <summary>
        /// Only the exact text "false" prevents the GUI user from unblocking. Any other value,
        /// including "False", allows it.
        /// </summary>
        private void BlockGui(RemoteClientCommand rc)
        {
            bool allowGuiToUnblock = true;
            if (rc.Values[0] == "false")
            {
                allowGuiToUnblock = false;
            }

            _guiBlockedResetEvent.Reset();
            Application.Current.Dispatcher?.BeginInvoke(() => _eventAggregator.GetEvent<BlockGuiEvent>().Publish(allowGuiToUnblock));

            WaitForEventAndRespond(_guiBlockedResetEvent, _riConfiguration.AllOthersTimeout, "BLOCK_GUI_ERROR");
        }

        /// <summary>
        /// Closes _activeJobDefinition as it is at the moment the dispatcher runs the publish.
        /// </summary>
        private void CloseJob(RemoteClientCommand rc)
        {
            _jobClosedResetEvent.Reset();
            Application.Current.Dispatcher?.BeginInvoke(() => _eventAggregator.GetEvent<CloseJobEvent>().Publish((_activeJobDefinition, false)));

            WaitForEventAndRespond(_jobClosedResetEvent, _riConfiguration.AllOthersTimeout, "CLOSE_JOB_ERROR");
        }

        private void CloseAllJobs(RemoteClientCommand rc)
        {
            _allJobsClosedResetEvent.Reset();
            // A null job in CloseJobEvent closes all jobs. Completion is signalled by
            // AllJobsClosedEvent, not JobClosedEvent.
            Application.Current.Dispatcher?.BeginInvoke(() => _eventAggregator.GetEvent<CloseJobEvent>().Publish((null, false)));

            WaitForEventAndRespond(_allJobsClosedResetEvent, _riConfiguration.AllOthersTimeout, "CLOSE_JOBS_ERROR");
        }

        private void DisarmLaser(RemoteClientCommand rc)
        {
            _laserArmedResetEvent.Reset();
            Application.Current.Dispatcher?.BeginInvoke(() => _eventAggregator.GetEvent<DisarmLaserEvent>().Publish());

            WaitForEventAndRespond(_laserArmedResetEvent, _riConfiguration.AllOthersTimeout, "DISARM_LASER_ERROR");
        }

        /// <summary>
        /// DISCONNECTED is written over Socket first. The one-second pause then comes before
        /// DisconnectDelegate runs.
        /// </summary>
        private void Disconnect(RemoteClientCommand rc)
        {
            Send(ResponseCodes.DISCONNECTED);
            Thread.Sleep(1000);
            DisconnectDelegate();
        }

        /// <summary>
        /// Case-insensitive mapping: "host", "quick" and "card" select the executor types below.
        /// Any other value is answered immediately without publishing anything.
        /// </summary>
        private void SetExecutorType(RemoteClientCommand rc)
        {
            Type executorType;
            switch (rc.Values[0].ToLower())
            {
                case "host":
                    executorType = typeof(OnHostJobExecutor);
                    break;
                case "quick":
                    executorType = typeof(QuickJobExecutor);
                    break;
                case "card":
                    executorType = typeof(OnCardJobExecutor);
                    break;
                default:
                    Send("UNKNOWN_EXECUTOR_TYPE_ERROR");
                    return;
            }

            _executorTypeSetResetEvent.Reset();
            Application.Current.Dispatcher?.BeginInvoke(() => _eventAggregator.GetEvent<SetExecutorTypeEvent>().Publish(executorType));

            WaitForEventAndRespond(_executorTypeSetResetEvent, _riConfiguration.AllOthersTimeout, "SET_EXECUTOR_TYPE_ERROR");
        }
        /// <summary>
        /// Invoke runs the request synchronously on the UI thread. The reply is sent by SendPayload
        /// whenever the subscriber calls it back, not by this method.
        /// </summary>
        private void GetJobElements(RemoteClientCommand rc)
        {
            Application.Current.Dispatcher?.Invoke(() =>
            {
                _eventAggregator.GetEvent<RequestJobElementsEvent>().Publish(SendPayload);
            });
        }

        /// <summary>
        /// Any payload containing "ERROR" is passed through unchanged; everything else is prefixed,
        /// so "E1,E2" goes out as "ACK: E1,E2".
        /// </summary>
        private void SendPayload(string payload)
        {
            if (payload.Contains("ERROR"))
                Send(payload);
            else
                Send($"ACK: {payload}");
        }

        private void GetJobPens(RemoteClientCommand rc)
        {
            Application.Current.Dispatcher?.Invoke(() =>
            {
                _eventAggregator.GetEvent<RequestJobPensEvent>().Publish(SendPayload);
            });
        }
        private void GetJobElementPens(RemoteClientCommand rc)
        {
            string jobElementLabel = rc.Values[0];
            Application.Current.Dispatcher?.Invoke(() =>
            {
                _eventAggregator.GetEvent<RequestPensEvent>().Publish((jobElementLabel, SendPayload));
            });
        }

        /// <summary>
        /// Applies named pen parameters to pen Values[0]. Parameter names are first normalized,
        /// then the GUI's result code is translated into a reply.
        /// </summary>
        private void SetJobPen(RemoteClientCommand rc)
        {
            string response = "SETPENSEVENT_ERROR";
            ManualResetEvent waitEvent = new ManualResetEvent(false);

            string penNumber = rc.Values[0];
            // GetNamedParameter(null) yields (jobElementLabel, parameterName, parameterValue)
            // triples.
            var param = rc.GetNamedParameter(null);
            List<(string jobElementLabel, string paramName, string paramValue)> normParameter = new();

            // Accepts the "Magnification…" spellings as aliases: "magnificationspeed" (any case)
            // is forwarded as "ZoomSpeed". Names not in the map pass through unchanged.
            var pMap = new Dictionary<string, string>
            {
                { "MagnificationSpeed", "ZoomSpeed" },
                { "MagnificationFactor", "ZoomFactor" },
                { "MagnificationAsyn", "ZoomAsync" }
            };

            foreach (var p in param)
            {
                string label = p.Item1;
                string parameterName = p.Item2;
                string parameterValue = p.Item3;

                foreach (var newparm in pMap)
                {
                    if (parameterName.Equals(newparm.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        parameterName = newparm.Value;
                        break;
                    }
                }

                normParameter.Add((label, parameterName, parameterValue));
            }

            waitEvent.Reset();

            Application.Current.Dispatcher?.BeginInvoke(() =>
            {
                _eventAggregator.GetEvent<SetPenEvent>().Publish((penNumber, normParameter.ToArray(), (s) =>
                {
                    // E0 means element not found, E1 no data, E2 wrong pen. Any other non-OK code
                    // falls back to the generic error.
                    response = s switch
                    {
                        "OK" => ResponseCodes.ACK,
                        "E0" => $"SETPENSEVENT_ERROR_JOBELEMENT_NOT_FOUND",
                        "E1" => $"SETPENSEVENT_ERROR_NO_DATA",
                        "E2" => $"SETPENSEVENT_ERROR_WRONG_PEN",
                        _ => $"SETPENSEVENT_ERROR",
                    };
                    waitEvent.Set();
                }));
            });

            // On timeout WaitForEvent has already replied. On success, OK leads to a viewport
            // refresh that sends the final ACK or error, and any other code is sent as is.
            if (WaitForEvent(waitEvent, _riConfiguration.AllOthersTimeout, "SETPENSEVENT_ERROR"))
            {
                if (response != ResponseCodes.ACK)
                    Send(response);
                else
                    RefreshViewPort("SETPENSEVENT_ERROR");
            }
        }

        private void GetJobElementPenNumbers(RemoteClientCommand rc)
        {
            string jobElementLabel = rc.Values[0];
            Application.Current.Dispatcher?.Invoke(() =>
            {
                _eventAggregator.GetEvent<RequestPenNumbersEvent>().Publish((jobElementLabel, SendPayload));
            });
        }

        /// <summary>
        /// Replaces the content of all text and barcode elements labelled Values[0] in the active
        /// job, then refreshes the viewport.
        /// </summary>
        private void ModifyText(RemoteClientCommand rc)
        {
            Logger.Debug("ModifyText -> Start");
            string label = rc.Values[0];
            // Unescapes the client's text: "\," becomes a comma, and the two-character sequences
            // \r, \n and \t become CR, LF and tab. For example, "A\,B\nC" turns into "A,B", a line
            // break, then "C".
            string data = rc.Values[1].Replace("\\,", ",").Replace(@"\r", "\r").Replace(@"\n", "\n").Replace(@"\t", "\t");
            // Returns nothing while an OpenJob has changed _activeJobLabel but the GUI has not yet
            // switched jobs.
            IList<JobElementHolder> jobElements = FindElements(label);
            Logger.Debug($"ModifyText -> FindJobElement = {jobElements.Count}");
            if (jobElements.Count == 0)
            {
                Send("SET_TEXT_ERROR_JOBELEMENT_NOT_FOUND");
                return;
            }
            bool dataChanged = false;
            foreach (JobElementHolder he in jobElements)
            {
                BaseJobElement element = he.JobElement;

                if (element is MarkableText elementText)
                {
                    elementText.Text = data;
                    // A custom generator supplies the displayed text, so it gets the same data as
                    // the element.
                    if (elementText.Source is CustomTextGenerator customText)
                        customText.Text = data;
                    dataChanged = true;
                }
                if (element is MarkableBarcode elementbarcode)
                {
                    elementbarcode.BarcodeProfile.Data = data;
                    // Marked dirty so the barcode is regenerated from the new profile data.
                    elementbarcode.IsDirty = true;
                    dataChanged = true;
                }
                Logger.Debug($"ModifyText -> change data = {element.JobElementID}");
            }

            if (dataChanged)
            {
                // Resyncs the label with the active job. The refresh wait only accepts a
                // WorkspaceRefreshedEvent whose job name equals _activeJobLabel.
                _activeJobLabel = _activeJobDefinition.Label;
                RefreshViewPort("SET_TEXT_ERROR");
            }
            else
                Send("SET_TEXT_ERROR");
            Logger.Debug("ModifyText -> done ");
        }

        /// <summary>
        /// Expects the label plus seven invariant-culture numbers: rotation, scale X/Y/Z and offset
        /// X/Y/Z. It applies them to the labelled elements of the active job, then refreshes the
        /// viewport.
        /// </summary>
        private void ModifyTransformation(RemoteClientCommand rc)
        {
            string label = rc.Values[0];
            if (string.IsNullOrEmpty(label))
            {
                AddStatusMessage("job element label is empty!");
                Send("MODIFY_TRANSFORMATION_ERROR");
                return;
            }

            IList<JobElementHolder> jobElements = FindElements(label);
            ManualResetEvent waitEvent = new ManualResetEvent(false);
            bool ok = true;

            if (jobElements.Any())
            {
                try
                {
                    double rotInRad = double.Parse(rc.Values[1], System.Globalization.CultureInfo.InvariantCulture);
                    // Rotations above 2π are taken as degrees. For example, 90 becomes 90·π/180 ≈
                    // 1.5708. Values from 0 to 2π are used as radians unchanged.
                    if (rotInRad > (2 * Math.PI))
                    {
                        double rotinDeg = (rotInRad * Math.PI) / 180.0;
                        AddStatusMessage($"rotation should be in radian! auto convert {rotInRad}° -> {rotinDeg:N4}");
                        rotInRad = rotinDeg;
                    }
                    double scaleX = double.Parse(rc.Values[2], System.Globalization.CultureInfo.InvariantCulture);
                    double scaleY = double.Parse(rc.Values[3], System.Globalization.CultureInfo.InvariantCulture);
                    double scaleZ = double.Parse(rc.Values[4], System.Globalization.CultureInfo.InvariantCulture);
                    double offsetX = double.Parse(rc.Values[5], System.Globalization.CultureInfo.InvariantCulture);
                    double offsetY = double.Parse(rc.Values[6], System.Globalization.CultureInfo.InvariantCulture);
                    double offsetZ = double.Parse(rc.Values[7], System.Globalization.CultureInfo.InvariantCulture);
                    var scale = new dvec3(scaleX, scaleY, scaleZ);
                    var offset = new dvec3(offsetX, offsetY, offsetZ);

                    // The callback records whether the GUI answered "OK" and releases the wait. It
                    // runs on the UI thread, while ok is read here only after the wait succeeds.
                    var data = (label, offset, scale, rotInRad, new Action<string>((result) =>
                    {
                        ok = result.Equals("OK");
                        waitEvent.Set();
                    }));

                    // Rejects the tuple before anything is published, so an invalid scale changes
                    // nothing.
                    string errorMessage = CheckTransformationData(data);
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        Send(errorMessage);
                        return;
                    }

                    waitEvent.Reset();
                    Application.Current.Dispatcher?.BeginInvoke(() => _eventAggregator.GetEvent<SetJobElementTransformationEvent>().Publish(data));
                    if (WaitForEvent(waitEvent, _riConfiguration.AllOthersTimeout, "MODIFY_TRANSFORMATION_ERROR"))
                    {
                        if (ok)
                            RefreshViewPort("MODIFY_TRANSFORMATION_ERROR");
                        else
                            Send("MODIFY_TRANSFORMATION_ERROR");
                    }
                }
                catch (FormatException)
                {
                    AddStatusMessage("One or more arguments could not be parsed!");
                    Send("PARSE_ERROR");
                }
            }
            else
                Send("MODIFY_TRANSFORMATION_ERROR_NO_ELEMENT_FOUND");
        }

        /// <summary>
        /// A zero in any scale component is rejected. Only the first zero axis in X, Y, Z order is
        /// named in the status message. The return value is empty when the data is acceptable.
        /// </summary>
        private string CheckTransformationData((string label, dvec3 offset, dvec3 scale, double angleInRad, Action<string>) transParam)
        {
            string errorMessage = string.Empty;
            if (transParam.scale.x == 0 || transParam.scale.y == 0 || transParam.scale.z == 0)
            {
                string paramName = string.Empty;
                if (transParam.scale.x == 0)
                    paramName += "<scaleX>";
                else if (transParam.scale.y == 0)
                    paramName += "<scaleY>";
                else if (transParam.scale.z == 0)
                    paramName += "<scaleZ>";
                AddStatusMessage(paramName + " can't be 0!");
                errorMessage = "MODIFY_TRANSFORMATION_ERROR";
            }

            return errorMessage;
        }

        /// <summary>
        /// Replies via the callback: E0 means no job, E1 means no such element, and anything else
        /// is returned as an ACK payload.
        /// </summary>
        private void GetTransformation(RemoteClientCommand rc)
        {
            string label = rc.Values[0];
            Application.Current.Dispatcher?.Invoke(() =>
            {
                _eventAggregator.GetEvent<GetJobElementTransformationEvent>().Publish((label, new Action<string>((data) =>
                {
                    if (data == "E0")
                        Send("GET_TRANSFORMATION_ERROR_NO_JOB");
                    else if (data == "E1")
                        Send("GET_TRANSFORMATION_ERROR_NO_ELEMENT_FOUND");
                    else
                        SendPayload(data);
                })));
            });
        }

        /// <summary>
        /// Passes all "JobElement" named parameters to the GUI in one event. An empty set is
        /// rejected without publishing.
        /// </summary>
        private void SetTransformation(RemoteClientCommand command)
        {
            var parameter = command.GetNamedParameter("JobElement");

            if (parameter.Length == 0)
            {
                Send("SET_TRANSFORMATION_ERROR");
                return;
            }

            string response = "SET_TRANSFORMATION_ERROR";
            ManualResetEvent waitEvent = new ManualResetEvent(false);

            waitEvent.Reset();

            Application.Current.Dispatcher?.BeginInvoke(() =>
            {
                _eventAggregator.GetEvent<SetJobElementTransformationsEvent>().Publish((parameter, (s) =>
                {
                    // E0 to E2 all map to invalid data, E3 to element not found. An unrecognized
                    // code keeps the generic error.
                    if (s == "OK")
                        response = ResponseCodes.ACK;
                    else if (s == "E0" || s == "E1" || s == "E2")
                        response = "SET_TRANSFORMATION_ERROR_INVALID_DATA";
                    else if (s == "E3")
                        response = "SET_TRANSFORMATION_ERROR_ELEMENT_NOT_FOUND";
                    waitEvent.Set();
                }));
            });

            if (WaitForEvent(waitEvent, _riConfiguration.AllOthersTimeout, "SET_TRANSFORMATION_ERROR"))
            {
                if (response == ResponseCodes.ACK)
                    RefreshViewPort("SET_TRANSFORMATION_ERROR");
                else
                    Send(response);
            }
        }

        /// <summary>
        /// Opens the file in Values[0], which must exist. A job whose label already equals the
        /// file's base name is not reopened and is acknowledged at once.
        /// </summary>
        private void OpenJob(RemoteClientCommand rc)
        {
            string filename = rc.Values[0];
            if (!CheckInputFileName(ref filename, out string errorText, true))
            {
                Send(errorText);
                return;
            }

            // The job label is compared with the file name without directory or extension, so
            // "C:\jobs\part.job" matches a job labelled "part".
            string jobName = Path.GetFileNameWithoutExtension(filename);

            if (_activeJobLabel == jobName)
            {
                SendACK();
                return;
            }

            // Set before publishing so that FindElements and refresh checks already refer to the
            // new job. It is restored below if the open never completes.
            _activeJobLabel = jobName;
            _activeJobChangedResetEvent.Reset();
            Application.Current.Dispatcher?.BeginInvoke(() => _eventAggregator.GetEvent<OpenJobEvent>().Publish(filename));

            WaitForEventAndRespond(_activeJobChangedResetEvent, _riConfiguration.OpenTimeout, "FILE_OPEN_ERROR");
            // WaitOne(0) only tests the event. If the job change was not seen within OpenTimeout,
            // the label falls back to the job still active.
            if (!_activeJobChangedResetEvent.WaitOne(0))
                _activeJobLabel = _activeJobDefinition.Label;
        }

        /// <summary>
        /// Replies as soon as the job has started, not when it ends. The finished event is reset
        /// too, so a later "wait jobfinishedevent" refers to this run.
        /// </summary>
        private void RunMarking(RemoteClientCommand rc)
        {
            _jobStartedResetEvent.Reset();
            _jobFinishedResetEvent.Reset();

            Application.Current.Dispatcher?.BeginInvoke(() => _eventAggregator.GetEvent<StartJobEvent>().Publish());

            WaitForEventAndRespond(_jobStartedResetEvent, _riConfiguration.AllOthersTimeout, "RUN_ERROR");
        }

        /// <summary>
        /// Renders the active job to the file in Values[0], which need not exist, at the integer
        /// size in Values[1]. A non-integer size is rejected before publishing.
        /// </summary>
        private void RenderAsBitmap(RemoteClientCommand rc)
        {
            string file = rc.Values[0];
            if (!CheckInputFileName(ref file, out string errorText, false))
            {
                Send(errorText);
                return;
            }

            if (!int.TryParse(rc.Values[1], out int outputSize))
            {
                Send("RENDER_AS_BITMAP_ERROR");
            }
            else
            {
                _bitmapRenderedResetEvent.Reset();
                Application.Current.Dispatcher?.BeginInvoke(() => _eventAggregator.GetEvent<RenderAsBitmapEvent>().Publish((file, outputSize)));
                WaitForEventAndRespond(_bitmapRenderedResetEvent, _riConfiguration.AllOthersTimeout, "RENDER_AS_BITMAP_ERROR");
            }
        }

        /// <summary>
        /// Saves the active job to Values[0]. Completion is detected through the recent-documents
        /// list changing, within SaveTimeout.
        /// </summary>
        private void SaveJob(RemoteClientCommand rc)
        {
            string filename = rc.Values[0];
            if (!CheckInputFileName(ref filename, out string errorText, false))
            {
                Send(errorText);
                return;
            }
            _recenctDocumentsChangedResetEvent.Reset();

            Application.Current.Dispatcher?.BeginInvoke(() => _eventAggregator.GetEvent<SaveJobEvent>().Publish((_activeJobDefinition, filename, false)));

            WaitForEventAndRespond(_recenctDocumentsChangedResetEvent, _riConfiguration.SaveTimeout, "SAVE_ACTIVE_JOB_ERROR");
        }

        /// <summary>
        /// Switches to the already loaded job labelled Values[0]. The label is compared exactly,
        /// and an already active job is acknowledged without publishing.
        /// </summary>
        private void SetActiveJob(RemoteClientCommand rc)
        {
            string jobLabel = rc.Values[0];

            if (_activeJobLabel == jobLabel)
            {
                SendACK();
                return;
            }

            _activeJobChangedResetEvent.Reset();
            Application.Current.Dispatcher?.BeginInvoke(() => _eventAggregator.GetEvent<ChangeActiveJobEvent>().Publish(jobLabel));

            WaitForEventAndRespond(_activeJobChangedResetEvent, _riConfiguration.AllOthersTimeout, "SET_ACTIVE_JOB_ERROR");
        }

        /// <summary>
        /// Parses the maximum-power flag (bool.Parse accepts "true" or "false" in any case), the
        /// preview mode (an integer from 0 to 4) and the speed (0.005 to 10, invariant culture). It
        /// checks the ranges before publishing.
        /// </summary>
        private void SetPreviewParameters(RemoteClientCommand rc)
        {
            try
            {
                bool maximumLaserPower = bool.Parse(rc.Values[0]);
                int previewMode = int.Parse(rc.Values[1]);
                double previewSpeed = double.Parse(rc.Values[2], System.Globalization.CultureInfo.InvariantCulture);
                if (previewMode < 0 || previewMode > 4)
                {
                    AddStatusMessage("PreviewMode must be >= 0 and <= 4!");
                    Send("SET_PREVIEW_PARAMETERS_ERROR");
                    return;
                }
                if (previewSpeed < 0.005 || previewSpeed > 10.0)
                {
                    AddStatusMessage("PreviewSpeed must be >= 0.005 and <= 10!");
                    Send("SET_PREVIEW_PARAMETERS_ERROR");
                    return;
                }

                var pars = (maximumLaserPower, previewMode, previewSpeed);
                _previewParametersSetResetEvent.Reset();
                Application.Current.Dispatcher?.BeginInvoke(() => _eventAggregator.GetEvent<SetPreviewParametersEvent>().Publish(pars));
                WaitForEventAndRespond(_previewParametersSetResetEvent, _riConfiguration.SetPreviewParametersTimeout, "SET_PREVIEW_PARAMETERS_ERROR");
            }
            catch (FormatException)
            {
                AddStatusMessage("One or more arguments could not be parsed!");
                Send("PARSE_ERROR");
            }
        }

        /// <summary>
        /// Starting and stopping both wait on the same PreviewToggledEvent, whatever its payload.
        /// </summary>
        private void StartPreview(RemoteClientCommand rc)
        {
            _previewToggledResetEvent.Reset();
            Application.Current.Dispatcher?.BeginInvoke(() => _eventAggregator.GetEvent<StartPreviewEvent>().Publish());

            WaitForEventAndRespond(_previewToggledResetEvent, _riConfiguration.AllOthersTimeout, "START_PREVIEW_ERROR");
        }

        private void StopPreview(RemoteClientCommand rc)
        {
            _previewToggledResetEvent.Reset();
            Application.Current.Dispatcher?.BeginInvoke(() => _eventAggregator.GetEvent<StopPreviewEvent>().Publish());

            WaitForEventAndRespond(_previewToggledResetEvent, _riConfiguration.AllOthersTimeout, "STOP_PREVIEW_ERROR");
        }

        /// <summary>
        /// Serves both enableevent and disableevent: the command name decides whether the named
        /// event is switched on or off. The reply is ACK even for enum names without a case below.
        /// </summary>
        private void EnableEvent(RemoteClientCommand rc)
        {
            bool enable = rc.Name.Equals("enableevent", StringComparison.OrdinalIgnoreCase);
            string response = ResponseCodes.ACK;

            // Both long and short spellings are accepted, case-insensitively; for example
            // "jobfinished" and "JobFinishedEvent" switch the same flag.
            if (!Enum.TryParse(rc.Values[0], true, out Event eventName))
            {
                // Unlike the other replies, an unknown name is reported as readable text.
                response = $"Unknown event: {rc.Values[0]}";
            }
            else
            {
                switch (eventName)
                {
                    case Event.BarcodeContentEvent:
                    case Event.barcodecontent:
                        _eventBarcodeContent = enable;
                        break;
                    case Event.ExecutionErrorEvent:
                    case Event.executionerror:
                        _eventExecutionError = enable;
                        break;
                    case Event.JobFinishedEvent:
                    case Event.jobfinished:
                        _eventJobFinished = enable;
                        break;
                    case Event.JobStartedEvent:
                    case Event.jobstarted:
                        _eventJobStarted = enable;
                        break;
                    case Event.JobValidationEvent:
                        // Validation results are not gated by a flag. Instead the handler is
                        // subscribed or unsubscribed here, so no validation EVT is sent until the
                        // client enables it.
                        if (enable)
                            _eventAggregator.GetEvent<JobValidationEvent>().Subscribe(OnJobValidationEvent);
                        else
                            _eventAggregator.GetEvent<JobValidationEvent>().Unsubscribe(OnJobValidationEvent);
                        break;
                    default:
                        break;
                }
            }

            Send(response);
        }

        /// <summary>
        /// Enabling and disabling the pointer both wait on the same PointerEnabledEvent.
        /// </summary>
        private void EnablePointer(RemoteClientCommand rc)
        {
            _pointerEnabledResetEvent.Reset();
            Application.Current.Dispatcher?.BeginInvoke(() => _eventAggregator.GetEvent<EnablePointerEvent>().Publish());

            WaitForEventAndRespond(_pointerEnabledResetEvent, _riConfiguration.AllOthersTimeout, "ENABLE_POINTER_ERROR");
        }

        private void DisablePointer(RemoteClientCommand rc)
        {
            _pointerEnabledResetEvent.Reset();
            Application.Current.Dispatcher?.BeginInvoke(() => _eventAggregator.GetEvent<DisablePointerEvent>().Publish());

            WaitForEventAndRespond(_pointerEnabledResetEvent, _riConfiguration.AllOthersTimeout, "DISABLE_POINTER_ERROR");
        }

        /// <summary>
        /// Expects rotation, scale X/Y/Z and offset X/Y/Z, with optional scope and mode after them.
        /// Without those, empty strings are published.
        /// </summary>
        private void SetProcessTransformation(RemoteClientCommand rc)
        {
            try
            {
                int index = 0;

                double rot = double.Parse(rc.Values[index++], System.Globalization.CultureInfo.InvariantCulture);
                double sx = double.Parse(rc.Values[index++], System.Globalization.CultureInfo.InvariantCulture);
                double sy = double.Parse(rc.Values[index++], System.Globalization.CultureInfo.InvariantCulture);
                double sz = double.Parse(rc.Values[index++], System.Globalization.CultureInfo.InvariantCulture);
                double ox = double.Parse(rc.Values[index++], System.Globalization.CultureInfo.InvariantCulture);
                double oy = double.Parse(rc.Values[index++], System.Globalization.CultureInfo.InvariantCulture);
                double oz = double.Parse(rc.Values[index++], System.Globalization.CultureInfo.InvariantCulture);
                // Optional fields are read only while at least two elements remain. With nine
                // values, scope is Values[7]; mode stays empty because 9 > 9 is false.
                string scope = (rc.Values.Length > index + 1) ? rc.Values[index++] : string.Empty;
                string mode = (rc.Values.Length > index + 1) ? rc.Values[index++] : string.Empty;
                var scale = new dvec3(sx, sy, sz);
                var offset = new dvec3(ox, oy, oz);

                _processTransformationChangedResetEvent.Reset();
                Application.Current.Dispatcher?.BeginInvoke(() => _eventAggregator.GetEvent<SetProcessTransformationEvent>().Publish((scope, mode, offset, scale, rot)));

                WaitForEventAndRespond(_processTransformationChangedResetEvent, _riConfiguration.AllOthersTimeout, "SET_PROCESS_TRANSFORMATION_ERROR");
            }
            catch (FormatException)
            {
                AddStatusMessage("One or more arguments could not be parsed!");
                Send("PARSE_ERROR");
            }
        }

        /// <summary>
        /// Invoke blocks until the bitmap manager request has run on the UI thread. ACK is then
        /// sent without waiting for any notification.
        /// </summary>
        private void TriggerCommand(RemoteClientCommand rc)
        {
            Application.Current.Dispatcher?.Invoke(() => _eventAggregator.GetEvent<ShowBitmapManagerEvent>().Publish());
            SendACK();
        }

        private void UnblockGui(RemoteClientCommand rc)
        {
            _guiUnblockedResetEvent.Reset();
            Application.Current.Dispatcher?.BeginInvoke(() => _eventAggregator.GetEvent<UnblockGuiEvent>().Publish());

            WaitForEventAndRespond(_guiUnblockedResetEvent, _riConfiguration.AllOthersTimeout, "UNBLOCK_GUI_ERROR");
        }

        /// <summary>
        /// Asks for the current executor type. The callback performs the upload only for the
        /// on-card executor and otherwise replies with an error. Publish runs on this thread, not
        /// through the dispatcher.
        /// </summary>
        private void UploadJob(RemoteClientCommand rc)
        {
            _eventAggregator.GetEvent<RequestExecutorTypeEvent>().Publish((executorType) =>
            {
                if (executorType == typeof(OnCardJobExecutor))
                {
                    _jobDownloadedResetEvent.Reset();
                    Application.Current.Dispatcher?.BeginInvoke(() => _eventAggregator.GetEvent<DownloadJobEvent>().Publish());
                    WaitForEventAndRespond(_jobDownloadedResetEvent, _riConfiguration.UploadTimeout, "UPLOAD_JOB_ERROR");
                }
                else
                {
                    string errMsg = "UPLOAD_JOB_ERROR: Executor type must be set to 'card' before uploading.";
                    Send(errMsg);
                }
            });

        }

        /// <summary>
        /// Expects an event name and a timeout in milliseconds. The name is matched
        /// case-insensitively against EventWait.
        /// </summary>
        private void WaitForEvent(RemoteClientCommand rc)
        {
            string eventName = rc.Values[0].ToLower();
            int timeoutTime = int.Parse(rc.Values[1]); // ms

            WaitForSpecialEventAndRespond(eventName, timeoutTime);
        }

        /// <summary>
        /// Only JobFinishedEvent and WorkspaceRefreshedEvent can be waited for. The events are not
        /// reset here, so a notification that arrived after the last RunMarking or viewport refresh
        /// satisfies the wait at once.
        /// </summary>
        private void WaitForSpecialEventAndRespond(string eventName, int timeoutTime)
        {
            bool waitSuccess = true;
            string? errorMessage = null;

            // A name that is not an EventWait value is treated as EventWait.UnKnown and reaches
            // the default branch.
            if (!Enum.TryParse<EventWait>(eventName, true, out EventWait wait))
                wait = EventWait.UnKnown;

            switch (wait)
            {
                case EventWait.JobFinishedEvent:
                    waitSuccess = _jobFinishedResetEvent.WaitOne(timeoutTime);
                    break;
                case EventWait.WorkspaceRefreshedEvent:
                    waitSuccess = _workspaceRefreshedResetEvent.WaitOne(timeoutTime);
                    break;
                default:
                    // An unknown name leaves waitSuccess true, so the error branch below reports
                    // it instead of a timeout.
                    errorMessage = $"WAIT_ERROR: Unknown event '{eventName}'.";
                    break;
            }

            if (waitSuccess)
            {
                if (errorMessage == null)
                    SendACK();
                else
                    Send($"WAIT_ERROR: {errorMessage}.");
            }
            else
            {
                Send($"WAIT_ERROR: Timeout time of '{timeoutTime}' exceeded.");
            }
        }

        /// <summary>
        /// Shared reply step for the reset-event commands. On timeout WaitForEvent has already sent
        /// the error, so nothing more is sent. On success the reply is ACK (or okMsg) unless a
        /// pending _errorMessage turns it into an error.
        /// </summary>
        private void WaitForEventAndRespond(ManualResetEvent resetEvent, int timeout, string errMsg, string? okMsg = null)
        {
            if (WaitForEvent(resetEvent, timeout, errMsg))
                if (string.IsNullOrEmpty(_errorMessage))
                    Send(okMsg ?? ResponseCodes.ACK);
                else
                    Send(errMsg + ": " + _errorMessage);
            // Cleared whatever the outcome, so a scan-head error cannot leak into a later
            // command's reply.
            _errorMessage = null;
        }

        /// <summary>
        /// Blocks for at most timeout milliseconds. On timeout it sends "&lt;errMsg&gt;: run into
        /// timeout of &lt;timeout&gt;ms" and returns false, leaving the success reply to the
        /// caller.
        /// </summary>
        private bool WaitForEvent(ManualResetEvent resetEvent, int timeout, string errMsg)
        {
            bool waitSuccess = resetEvent.WaitOne(timeout);
            if (!waitSuccess)
                Send($"{errMsg}: run into timeout of {timeout}ms");
            return waitSuccess;
        }

        private void SendACK()
        {
            Send(ResponseCodes.ACK);
        }

        /// <summary>
        /// Unsolicited messages have the form "&lt;EVT code&gt;,&lt;event name&gt;,&lt;data&gt;",
        /// for example with data "JobA,ScanController,ctrl1".
        /// </summary>
        private void SendEvent(Event name, string data)
        {
            Send($"{ResponseCodes.EVT},{name},{data}");
        }

        /// <summary>
        /// Sends the UTF-8 bytes of data exactly as given; nothing is appended as a terminator. The
        /// status message is raised even when no socket is set.
        /// </summary>
        private void Send(string data)
        {
            string responseTest = $"Sending: {data}";
            AddStatusMessage(responseTest);
            byte[] byteData = Encoding.UTF8.GetBytes(data);

            if (Logger.IsDebugEnabled) Logger.Debug(responseTest);

            lock (_sendLock)
            {
                // Socket is read once inside the lock, so one write uses one socket even if the
                // property is replaced concurrently.
                Socket? socket = Socket;
                if (socket is not null)
                    socket.Send(byteData);
            }
        }

        /// <summary>
        /// Releases RunMarking's wait and then sends the optional job-started and barcode-content
        /// events, in that order.
        /// </summary>
        private void OnJobStarted((JobDefinition job, bool isSimulation) obj)
        {
            _jobStartedResetEvent.Set();

            if (_eventJobStarted)
                SendEvent(Event.JobStartedEvent, obj.job.Label);

            if (_eventBarcodeContent)
            {
                // Logged as an error only on the barcode path; the job-started EVT above is
                // silently dropped by Send when no socket is set.
                if (Socket is null)
                {
                    string errMsg = "Error sending event. No active connection.";
                    Logger.Error(errMsg);
                    AddStatusMessage(errMsg);
                    return;
                }

                // Depth-first search through the element tree that returns the first barcode
                // found, checking each holder before its children.
                static MarkableBarcode? GetBarcode(IEnumerable<JobElementHolder> holders)
                {
                    foreach (JobElementHolder holder in holders)
                    {
                        if (holder.JobElement is MarkableBarcode barcode)
                            return barcode;
                        MarkableBarcode? markableBarcode = GetBarcode(holder.Children);
                        if (markableBarcode is not null)
                            return markableBarcode;
                    }
                    return null;
                }

                var barcode = GetBarcode(obj.job.JobElements);
                string data = "";
                if (barcode is not null)
                {
                    // Prefers the barcode source's next value and falls back to the profile data.
                    // The event carries an empty value when the job has no barcode.
                    data = barcode.Source?.GetNextValue(true, true, null) ?? barcode.BarcodeProfile.Data;
                }

                SendEvent(Event.BarcodeContentEvent, obj.job.Label + "," + data);
            }
        }

        /// <summary>
        /// Normalizes the path in place and validates it. An unparseable path gives
        /// INVALID_FILEPATH_ERROR. A missing file gives FILE_NOT_EXISTS_ERROR only when
        /// fileMustExists is true.
        /// </summary>
        private bool CheckInputFileName(ref string filename, out string errorText, bool fileMustExists)
        {
            errorText = string.Empty;
            try
            {   // necessary if path is passed in as a string
                // Removes double quotes and unescapes "\,", so "\"C:\\a\,b.job\"" becomes
                // C:\a,b.job.
                filename = filename.Replace("\\,", ",").Replace("\"", "");
                // FileInfo throws for malformed paths; the catch below turns that into the error
                // code.
                var fileInfo = new FileInfo(filename);

                if (!fileInfo.Exists & fileMustExists)
                {
                    Logger.Error("file doesn't exists => " + filename);
                    errorText = "FILE_NOT_EXISTS_ERROR";
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("invalid file path => " + filename, ex);
                errorText = "INVALID_FILEPATH_ERROR";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Replies with the command's Remark so the client learns what replaced the obsolete
        /// command.
        /// </summary>
        private void ObsoleteCommand(RemoteClientCommand rc)
        {
            string message = "OBSOLETE_COMMAND: " + rc.Remark;
            Send(message);
            Logger.Warn(message);
        }

        /// <summary>
        /// sets the executor type to execute only the active job or all loaded jobs at once
        /// </summary>
        /// <param name="rc">values[0] "all" -> run all loaded jobs in workspace, "active" run the active one</param>
        private void SetExecutorMode(RemoteClientCommand rc)
        {
            int exMode = 0;
            string arg = rc.Values[0];

            switch (arg.ToLower())
            {
                case "all":
                    exMode = (int)ExecutorModeChangedEvent.ExecutorMode.AllJobs;
                    break;
                case "active":
                    exMode = (int)ExecutorModeChangedEvent.ExecutorMode.ActiveJob;
                    break;
                default:
                    string msg = $"SetExecutorMode: invalid value [{rc.Values[0]}] valid values are [all or active] ";
                    Send("SET_EXECUTOR_MODE_ERROR");
                    AddStatusMessage(msg);
                    Logger.Error(msg);
                    return;
            }

            // The request goes out as ExecutorModeSetEvent, while completion is signalled by
            // ExecutorModeChangedEvent.
            _executorModeChangedResetEvent.Reset();
            Application.Current.Dispatcher?.BeginInvoke(() => _eventAggregator.GetEvent<ExecutorModeSetEvent>().Publish(exMode));
            WaitForEventAndRespond(_executorModeChangedResetEvent, _riConfiguration.AllOthersTimeout, "SET_EXECUTOR_MODE_ERROR");
        }

        /// <summary>
        /// Returns immediately. GenerateExecutionStatistic runs later on the UI thread and sends
        /// the reply from there.
        /// </summary>
        private void GetExecutionStatistic(RemoteClientCommand rc)
        {
            Application.Current.Dispatcher?.BeginInvoke(GenerateExecutionStatistic);
        }

        /// <summary>
        /// Each value is an element label whose incremental text or barcode counters are reset. The
        /// "eol" entry is skipped.
        /// </summary>
        private void ResetIncrementValue(RemoteClientCommand rc)
        {
            string[] values = rc.Values;
            bool setRefresh = false;

            foreach (string arg in values)
            {
                if (arg == "eol")
                    continue;

                IList<JobElementHolder> jobElements = FindElements(arg);

                // Stops at the first unknown label. Counters already reset for earlier labels stay
                // reset, and no refresh is done.
                if (jobElements.Count == 0)
                {
                    Send("RESET_INCREMENT_ERROR_ELEMENT_NOT_FOUND");
                    return;
                }

                foreach (JobElementHolder he in jobElements)
                {
                    BaseJobElement element = he.JobElement;

                    if (element is MarkableText elementText)
                    {
                        if (elementText.Source is BaseIncrementalTextGenerator src)
                        {
                            src.ResetCounter();
                            setRefresh = true;
                            element.IsDirty = true;
                        }
                    }
                    if (element is MarkableBarcode elementbarcode)
                    {
                        if (elementbarcode.Source is BaseIncrementalTextGenerator src)
                        {
                            src.ResetCounter();
                            setRefresh = true;
                            element.IsDirty = true;
                        }
                    }
                }
            }

            // No refresh and an error reply when none of the found elements uses an incremental
            // generator.
            if (setRefresh == true)
            {
                _activeJobLabel = _activeJobDefinition.Label;
                RefreshViewPort("RESET_INCREMENT_ERROR");
            }
            else
            {
                Send("RESET_INCREMENT_ERROR");
            }
        }

        /// <summary>
        /// Sends one JobValidationEvent per failed result as "jobLabel,message". Successful results
        /// produce nothing. Subscribed only while the client has enabled the event.
        /// </summary>
        private void OnJobValidationEvent(IEnumerable<(bool ok, JobDefinition job, string message, string label)> results)
        {
            foreach ((bool ok, JobDefinition job, string message, string label) in results)
            {
                if (!ok)
                {
                    string errorData = $"{job.Label},{message}";
                    SendEvent(Event.JobValidationEvent, errorData);
                }
            }
        }

        /// <summary>
        /// Sets the laser-on mode and value (pulses or time) on drill elements and on every
        /// LaserOnMetafileCommand in vector graphics with the given label.
        /// </summary>
        private void SetLaserOnProperties(RemoteClientCommand rc)
        {
            // parse arguments
            string jobElementLabel = rc.Values[0];
            string laserOnMode = rc.Values[1];
            string time = rc.Values[2];

            if (!Enum.TryParse(laserOnMode, true, out LaserOnMode mode))
            {
                Send("SET_LASERON_PROPERTIES_ERROR_WRONG_MODE");
                return;
            }

            // The value must be an invariant-culture number; see ParseDouble for the accepted
            // format.
            if (!ParseDouble(time, out double val))
            {
                Send("SET_LASERON_PROPERTIES_ERROR_WRONG_VALUE");
                return;
            }

            IList<JobElementHolder> jobElements = FindElements(jobElementLabel);

            if (jobElements.Count == 0)
            {
                Send("SET_LASERON_PROPERTIES_ERROR_NO_ELEMENT_FOUND");
                return;
            }

            bool dataAltered = false;

            foreach (JobElementHolder he in jobElements)
            {
                BaseJobElement element = he.JobElement;

                if (element is MarkableDrill elementDrill)
                {
                    elementDrill.Mode = mode;
                    switch (elementDrill.Mode)
                    {
                        case LaserOnMode.Pulses:
                            // Convert.ToInt32 rounds to the nearest integer with ties to even, so
                            // 2.5 pulses becomes 2 and 3.5 becomes 4.
                            elementDrill.Pulses = Convert.ToInt32(val); break;
                        case LaserOnMode.Time:
                            elementDrill.Time = val; break;
                    }
                }

                if (element is BaseMarkableVectorGraphic graphic)
                {
                    foreach (var layer in graphic.VectorGraphicEngine.Layers)
                    {
                        foreach (var path in layer.Paths)
                        {
                            var laserOnCommands = path.Commands.OfType<LaserOnMetafileCommand>();
                            foreach (var command in laserOnCommands)
                            {
                                command.Mode = mode;
                                // Only vector-graphic laser-on commands set this flag. If only
                                // drill elements change, the reply is a plain ACK with no viewport
                                // refresh.
                                dataAltered = true;
                                switch (command.Mode)
                                {
                                    case LaserOnMode.Pulses:
                                        command.Pulses = Convert.ToInt32(val); break;
                                    case LaserOnMode.Time:
                                        command.Time = val; break;
                                }
                            }
                        }
                    }
                }
            }

            if (dataAltered)
            {
                _activeJobLabel = _activeJobDefinition.Label;
                RefreshViewPort("SET_LASERON_PROPERTIES_ERROR");
            }
            else
            {
                SendACK();
            }
        }

        /// <summary>
        /// The refreshviewport command always refreshes, whatever AutoRenderViewport says.
        /// Resetting the shared event here lets a later "wait workspacerefreshedevent" observe this
        /// refresh.
        /// </summary>
        private void RefreshViewPort(RemoteClientCommand rc)
        {
            _workspaceRefreshedResetEvent.Reset();
            RefreshViewPort("REFRESH_VIEWPORT_ERROR", true);
        }

        /// <summary>
        /// Refreshes the workspace and replies with the outcome. Without forceRefresh, and with
        /// AutoRenderViewport off, it only sends ACK. Callers rely on it to send their final reply.
        /// </summary>
        private void RefreshViewPort(string errorMesage, bool forceRefresh = false, int? eventTimeout = null)
        {
            if (forceRefresh || _riConfiguration.AutoRenderViewport)
            {
                Logger.Debug("RefreshWorkSpace -> start");

                // A private event and a temporary subscription keep this wait independent of the
                // shared _workspaceRefreshedResetEvent.
                var waitEvent = new ManualResetEvent(false);
                SubscriptionToken? subToken = null;
                Application.Current.Dispatcher?.BeginInvoke(() =>
                {
                    // Subscribing in the same dispatcher call, before the refresh request is
                    // published, ensures the resulting WorkspaceRefreshedEvent cannot be missed.
                    subToken = _eventAggregator.GetEvent<WorkspaceRefreshedEvent>().Subscribe(e =>
                    {
                        Logger.Debug("RefreshWorkSpace -> WorkspaceRefreshedEvent event ");
                        // Refreshes of other jobs are ignored, which is why callers first resync
                        // _activeJobLabel with the active job.
                        if (_activeJobLabel == e.jobName)
                            waitEvent.Set();
                    });
                    _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((true, false));
                });

                WaitForEventAndRespond(waitEvent, eventTimeout ?? _riConfiguration.RenderViewportTimeout, errorMesage);

                // The token is assigned on the UI thread. After a timeout before the dispatcher
                // ran, it can still be null here.
                _eventAggregator.GetEvent<WorkspaceRefreshedEvent>().Unsubscribe(subToken);

                Logger.Debug("RefreshWorkSpace -> done");
            }
            else
            {
                SendACK();
            }
        }

        /// <summary>
        /// Sets remote-interface parameters from name/value pairs. Names match RiConfiguration
        /// properties case-insensitively. Timeouts must be positive integers, and
        /// AutoRenderViewport must be a bool.
        /// </summary>
        private void SetRiConfiguration(RemoteClientCommand rc)
        {
            static bool ConvertToBool(string value, string paramName)
            {
                if (bool.TryParse(value, out bool result))
                {
                    return result;
                }

                // The exception message itself is the reply text sent by the catch below.
                throw new Exception($"SET_PARAMETER_ERROR_INVALID_DATA => {paramName}:{value}");
            }

            static int ConvertToInteger(string value, string paramName)
            {
                // Zero and negative values are rejected, so no timeout can be set to zero.
                if (int.TryParse(value, out int result) && result > 0)
                {
                    return result;
                }
                throw new Exception($"SET_PARAMETER_ERROR_INVALID_DATA => {paramName}:{value}");
            }

            string[] pairs = rc.Values;

            // The element count minus one must be even and at least 2, so the last element is
            // never read as part of a pair. For example, ["ArmTimeout", "5000", "eol"] gives one
            // pair and sets ArmTimeout to 5000.
            if (pairs.Length > 2 && ((pairs.Length - 1) % 2) == 0)
            {
                try
                {
                    // Pairs are applied one by one. If a later pair fails, earlier pairs stay
                    // applied and only the error is replied.
                    for (int i = 0; i < pairs.Length - 1; i += 2)
                    {
                        string paramName = pairs[i];
                        string value = pairs[i + 1];

                        if (paramName.Equals(nameof(RiConfiguration.ArmTimeout), StringComparison.OrdinalIgnoreCase))
                        {
                            _riConfiguration.ArmTimeout = ConvertToInteger(value, paramName);
                        }
                        else if (paramName.Equals(nameof(RiConfiguration.AssignScanheadsTimeout), StringComparison.OrdinalIgnoreCase))
                        {
                            _riConfiguration.AssignScanheadsTimeout = ConvertToInteger(value, paramName);
                        }
                        else if (paramName.Equals(nameof(RiConfiguration.OpenTimeout), StringComparison.OrdinalIgnoreCase))
                        {
                            _riConfiguration.OpenTimeout = ConvertToInteger(value, paramName);
                        }
                        else if (paramName.Equals(nameof(RiConfiguration.SaveTimeout), StringComparison.OrdinalIgnoreCase))
                        {
                            _riConfiguration.SaveTimeout = ConvertToInteger(value, paramName);
                        }
                        else if (paramName.Equals(nameof(RiConfiguration.UploadTimeout), StringComparison.OrdinalIgnoreCase))
                        {
                            _riConfiguration.UploadTimeout = ConvertToInteger(value, paramName);
                        }
                        else if (paramName.Equals(nameof(RiConfiguration.SetPreviewParametersTimeout), StringComparison.OrdinalIgnoreCase))
                        {
                            _riConfiguration.SetPreviewParametersTimeout = ConvertToInteger(value, paramName);
                        }
                        else if (paramName.Equals(nameof(RiConfiguration.AllOthersTimeout), StringComparison.OrdinalIgnoreCase))
                        {
                            _riConfiguration.AllOthersTimeout = ConvertToInteger(value, paramName);
                        }
                        else if (paramName.Equals(nameof(RiConfiguration.AutoRenderViewport), StringComparison.OrdinalIgnoreCase))
                        {
                            _riConfiguration.AutoRenderViewport = ConvertToBool(value, paramName);
                        }
                        else if (paramName.Equals(nameof(RiConfiguration.RenderViewportTimeout), StringComparison.OrdinalIgnoreCase))
                        {
                            _riConfiguration.RenderViewportTimeout = ConvertToInteger(value, paramName);
                        }
                        else
                        {
                            throw new ArgumentException($"SET_PARAMETER_ERROR_UNKNOWN => ({paramName})");
                        }
                    }
                    SendACK();
                }
                catch (Exception ex)
                {
                    Send(ex.Message);
                }
            }
            else
            {
                Send("SET_PARAMETER_ERROR");
            }
        }

        /// <summary>
        /// Searches the active job by exact, case-sensitive label, but only while _activeJobLabel
        /// still names that job. Otherwise it returns an empty list, which callers report as
        /// element not found.
        /// </summary>
        private IList<JobElementHolder> FindElements(string label)
        {
            if (_activeJobLabel == _activeJobDefinition.Label)
                return _activeJobDefinition.FindJobElements(label, StringComparison.Ordinal);
            else
                return new List<JobElementHolder>();
        }

        /// <summary>
        /// Sets job variables of the active job's variable scope from name/value pairs, using the
        /// same layout as SetRiConfiguration. Only variables already defined in that scope can be
        /// set.
        /// </summary>
        private void ModifyJobVariables(RemoteClientCommand rc)
        {
            string[] values = rc.Values;
            IVariableManager variableManager = _markerAPI.VariableManager;
            // Registers a scope for the job if none exists yet, so reading the variables below
            // does not depend on an earlier registration.
            string scopeId = _markerAPI.JobManager.GetOrRegisterVariableScope(_activeJobDefinition);
            IDictionary<string, string> jobvars = variableManager.GetVariables(scopeId);

            if (values.Length > 2 && ((values.Length - 1) % 2) == 0)
            {
                for (int i = 0; i < values.Length - 1; i += 2)
                {
                    string varName = values[i];
                    string varValue = values[i + 1];

                    if (!jobvars.ContainsKey(varName))
                    {
                        // Stops at the first unknown variable. Values already set for earlier
                        // pairs are kept and no refresh follows.
                        Send("MODIFY_JOB_VARIABLES_ERROR: variable \"" + varName + "\" not found!");
                        return;
                    }

                    variableManager.SetVariable(scopeId, varName, varValue);
                }

                // Not forced: with AutoRenderViewport off, the reply is a plain ACK.
                RefreshViewPort("MODIFY_JOB_VARIABLES_ERROR", false);
            }
            else
            {
                Send("MODIFY_JOB_VARIABLES_ERROR");
            }
        }

        /// <summary>
        /// Sets the bias of one scan-head axis in a field calibration, saves the device
        /// configuration and pushes it to the card. Expects head name, axis and bias, optionally
        /// followed by calibration index and "laser" or "pointer".
        /// </summary>
        private void SetScanHeadBias(RemoteClientCommand rc)
        {
            string scanHead = rc.Values[0];
            string axis = rc.Values[1].Trim().ToLower();
            if (!ParseDouble(rc.Values[2], out double bias))
            {
                Send("SET_SCANHEAD_BIAS_ERROR_INVALID_DATA: wrong parameter = bias ");
                return;
            }

            int ScanAxisIdx = 2;
            // The axis can be given by index or by name: 2 or "z", 3 or "zoom", 4 or "sensor", 5
            // or "aux". Any other value is rejected.
            if (axis.Equals("2") || axis.Equals("z"))
                ScanAxisIdx = 2;
            else if (axis.Equals("3") || axis.Equals("zoom"))
                ScanAxisIdx = 3;
            else if (axis.Equals("4") || axis.Equals("sensor"))
                ScanAxisIdx = 4;
            else if (axis.Equals("5") || axis.Equals("aux"))
                ScanAxisIdx = 5;
            else
            {
                Send("SET_SCANHEAD_BIAS_ERROR_INVALID_DATA: wrong parameter = axis");
                return;
            }

            int fieldCal = 0; // calibration file index
            string type = "laser"; // laser or pointer
            // The optional index Values[3] is read only when more than four elements are present,
            // and the type Values[4] only when more than five. The last element is not read as a
            // parameter.
            if (rc.Values.Length > 4)
            {
                if (!int.TryParse(rc.Values[3], out fieldCal))
                {
                    Send("SET_SCANHEAD_BIAS_ERROR_INVALID_DATA: wrong parameter = calibration file index");
                    return;
                }
            }
            if (rc.Values.Length > 5)
            {
                type = rc.Values[4].ToLower();
                if (!type.Equals("laser") && !type.Equals("pointer"))
                {
                    Send("SET_SCANHEAD_BIAS_ERROR_INVALID_DATA: wrong parameter = type");
                    return;
                }
            }

            // check scan controller connection state
            var ctrlinsts = FindControllerByScanHeadName(scanHead);
            // Every scan controller carrying a head with this name must be initialized before
            // anything is changed.
            foreach (var ctrl in ctrlinsts)
            {
                if (!ctrl.IsInitialized)
                {
                    Send("SET_SCANHEAD_BIAS_ERROR_HEAD_NOT_CONNECTED"); return;
                }
            }

            var heads = FindScanHeadByName(scanHead);
            foreach (BaseScanHead head in heads)
            {
                // The type selects the laser or the pointer calibration set, and the index must
                // lie within that set.
                FieldCalibration[] scanheadCalis = type == "laser" ? head.Calibrations : head.PointerCalibrations;
                if (fieldCal >= scanheadCalis.Length)
                {
                    Send("SET_SCANHEAD_BIAS_ERROR_INVALID_DATA: wrong parameter = calibration file index");
                    return;
                }

                // The bias in µm is stored as a fraction of the head's MaxLensTravel; see
                // CalcInternalBias.
                scanheadCalis[fieldCal].Bias[ScanAxisIdx] = CalcInternalBias(head, bias);

                SaveDevices();
                head.OnUpdateCardConfiguration();
                SendACK();
                // Only the first head with a matching name is updated before the method returns.
                return;
            }

            // Reached only when no device has a head with this name.
            Send("SET_SCANHEAD_BIAS_ERROR_UNKNOWN_SCANHEAD");
        }

        /// <summary>
        /// Sets the global power and speed scale. Both values are parsed as invariant numbers and
        /// checked against the machine-level GUI limits before publishing; the speed range is
        /// checked first.
        /// </summary>
        private void SetGlobalScale(RemoteClientCommand rc)
        {
            static void CheckRange(double value, double minValue, double maxValue, string paramName)
            {
                if (value < minValue || value > maxValue)
                {
                    // The exception message is sent to the client as the reply, including the
                    // offending value and the allowed range.
                    throw new Exception($"SET_GLOBAL_SCALE_ERROR_INVALID_DATA => {paramName}: invalid value {value}, valid range ({minValue} - {maxValue})");
                }
            }

            double ConvertToDouble(string value, string paramName)
            {
                if (ParseDouble(value, out double result))
                {
                    return result;
                }
                throw new Exception($"SET_GLOBAL_SCALE_ERROR_INVALID_DATA => {paramName}:{value}");
            }

            string powerSc = rc.Values[0];
            string speedSc = rc.Values[1];

            GuiConfiguration singleGui = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.Machine);

            double powerScaleMin = singleGui.Limits.MinPowerScale;
            double powerScaleMax = singleGui.Limits.MaxPowerScale;
            double speedScaleMin = singleGui.Limits.MinSpeedScale;
            double speedScaleMax = singleGui.Limits.MaxSpeedScale;

            try
            {
                double powerScale = ConvertToDouble(powerSc, "Power scale");
                double speedScale = ConvertToDouble(speedSc, "Speed scale");

                CheckRange(speedScale, speedScaleMin, speedScaleMax, "Speed scale");
                CheckRange(powerScale, powerScaleMin, powerScaleMax, "Power scale");

                _globalScaleChangedResetEvent.Reset();
                // Published on the calling thread, unlike most commands, which go through the
                // dispatcher.
                _eventAggregator.GetEvent<SetGlobalScalingEvent>().Publish(new(powerScale, speedScale));

                WaitForEventAndRespond(_globalScaleChangedResetEvent, _riConfiguration.AllOthersTimeout, "SET_GLOBAL_SCALE_ERROR");
            }
            catch (Exception ex)
            {
                Send(ex.Message);
            }
        }

        /// <summary>
        /// Lazily yields every scan-head device whose short label matches case-insensitively. The
        /// device list is copied to an array when enumeration starts.
        /// </summary>
        IEnumerable<BaseScanHead> FindScanHeadByName(string scanHead)
        {
            var instances = _markerAPI.DeviceManager.Devices.OfType<BaseScanHead>().ToArray();
            foreach (BaseScanHead instance in instances)
            {
                if (instance is not null && instance.PluginMetadata.ShortLabel.Equals(scanHead, StringComparison.OrdinalIgnoreCase))
                    yield return instance;
            }
        }

        /// <summary>
        /// Lazily yields each scan controller with at least one head of that short label, compared
        /// case-insensitively. Null heads are skipped.
        /// </summary>
        IEnumerable<BaseScanController> FindControllerByScanHeadName(string scanHead)
        {
            var scanControllers = _markerAPI.DeviceManager.Devices.OfType<BaseScanController>().ToArray();
            foreach (BaseScanController device in scanControllers)
            {
                if (device.ScanHeads.Any(h => h is not null && h.PluginMetadata.ShortLabel.Equals(scanHead, StringComparison.OrdinalIgnoreCase)))
                    yield return device;
            }
        }

        /// <summary>
        /// NumberStyles.Number with the invariant culture accepts sign, decimal point and thousands
        /// separators, so "1,000.5" parses as 1000.5. Exponent notation such as "1e3" is rejected.
        /// </summary>
        private bool ParseDouble(string value, out double result) => double.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out result);

        /// <summary>
        /// Writes all device settings to Devices.json in the machine configuration directory. The
        /// path is concatenated directly, so the directory string must end with a separator.
        /// </summary>
        private void SaveDevices()
        {
            string machineDirectory = _markerAPI.ConfigurationManager.LoadApplicationConfiguration(ConfigurationLevel.Machine).ConfigurationDirectory;
            string configFile = machineDirectory + "Devices.json";

            _markerAPI.DeviceManager.SaveConfiguration(configFile);
        }

        /// <summary>
        /// Converts a bias in µm to the ratio used in the calibration by dividing by MaxLensTravel.
        /// For example, 100 with MaxLensTravel 1000 gives 0.1. A zero bias or zero lens travel
        /// gives 0, so no division by zero occurs.
        /// </summary>
        public double CalcInternalBias(BaseScanHead head, double biasInµm)
        {
            return (biasInµm == 0 || head.MaxLensTravel == 0) ? 0 : (biasInµm / head.MaxLensTravel);
        }

        /// <summary>
        /// Collects processing data from each connected, non-stand-alone controller of the active
        /// job that has a laser controller. The data is merged into one dictionary and sent as a
        /// JSON ACK payload.
        /// </summary>
        private void GenerateExecutionStatistic()
        {
            Dictionary<string, object> keyValuePairs = new();

            var scanControllers = _activeJobDefinition?.GetScanControllers();
            foreach (BaseScanController scanController in scanControllers ?? Enumerable.Empty<BaseScanController>())
            {
                if (scanController.IsConnected && scanController.LaserController is not null && !scanController.IsStandAlone)
                {
                    // Only data handed to the callback before the count check below is included.
                    _eventAggregator.GetEvent<JobProcessingDataEvent>().Publish((_activeJobDefinition, scanController, (param) =>
                    {
                        if (param is Dictionary<string, object> dic)
                            keyValuePairs.AddRange(dic);
                    }));
                }
            }

            // Also reached when there is no active job or no qualifying controller.
            if (keyValuePairs.Count == 0)
            {
                string info = "no procession data found!";
                AddStatusMessage(info);
                Send("EXECUTION_STATISTIC_ERROR_NO_DATA");
                return;
            }

            string json = JsonConvert.SerializeObject(keyValuePairs);
            SendPayload(json);
        }
    }
}
