/*
 * Drives the 2D workspace preview by running the job through a quick executor whenever a render is
 * requested, letting subclasses draw from the processing-stage callbacks. Setting the data context
 * stores a MainWorkspaceViewModel and calls UpdateDataContext; RenderAsync then calls the
 * PreRender, Clear and PostRender hooks around one executor run. Two semaphores keep at most one
 * render running plus one waiting, and extra requests are dropped. A one-shot timer shows a wait
 * cursor if a render passes one second, and the cursor is reset when RenderAsync ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OBNELIN.Marker.Device.ScanController;
using Timer = System.Timers.Timer;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Renderer2D.Views;
using OBNELIN.Marker.InternalPlugin.JobExecutors;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.Job.Executor;
using OBNELIN.Marker.JobElement;

namespace OBNELIN.Marker.GUI.Renderer2D.Controls
{
    internal abstract class BaseWorkspaceCanvas : Canvas, IDisposable
    {
        /// <summary>
        /// Constant switch for the Debug.WriteLineIf tracing below; when true, the trace shows
        /// semaphore counts and the caller's thread id for each render request.
        /// </summary>
        protected const bool _isDebug = false;
        private MainWorkspaceViewModel _dataContext;
        private Timer _busyTimer;

        /// <summary>
        /// Single slot, so only one executor run at a time touches the canvas and the shared
        /// ExecutionTimeMap.
        /// </summary>
        private readonly SemaphoreSlim _renderProcessSemaphore = new(1, 1);
        /// <summary>
        /// Two slots: one for the running render and one for a single waiting render; a third
        /// concurrent request finds no slot and is dropped.
        /// </summary>
        private readonly SemaphoreSlim _renderQueueSemaphore = new(2, 2);

        /// <summary>
        /// Execution count used for previews whenever a single pass is wanted, so a repeating or
        /// mark-on-the-fly job still renders once.
        /// </summary>
        private readonly int _motfRenderedExecution = 1;

        protected abstract void UpdateDataContext();
        protected internal abstract void OnProcessingStageFinished(object sender, ProcessingStageFinishedEventArgs e);

        public MainWorkspaceViewModel MainWorkspaceViewModel => _dataContext;
        public bool IsRunning { get; set; }
        protected bool FirstExecution { get => _firstExecution; set => _firstExecution = value; }

        private bool _firstExecution { get; set; } = true;

        /// <summary>
        /// The timer does not repeat; it fires once per Start, one second after a render begins,
        /// and marshals the cursor change to the UI thread because Elapsed runs on a pool thread.
        /// </summary>
        public BaseWorkspaceCanvas()
        {
            DataContextChanged += OnDataContextChanged;
            _busyTimer = new Timer { Interval = 1000, AutoReset = false };
            _busyTimer.Elapsed += (_, _) => Dispatcher.BeginInvoke(new Action(() => Mouse.OverrideCursor = Cursors.Wait));
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            MainWorkspaceViewModel viewModel;
            // Null or non-matching data contexts are ignored, so the previous view model stays in
            // place and UpdateDataContext is not called.
            if (e.NewValue == null || ((viewModel = e.NewValue as MainWorkspaceViewModel) == null))
            {
                return;
            }
            _dataContext = viewModel;
            UpdateDataContext();
        }

        protected JobElementHolderViewModel GetJobElementHolderViewModel(JobElementHolder jobElementHolder)
        {
            if (MainWorkspaceViewModel == null)
            {
                return null;
            }
            // The lookup key carries the same holder as both the job element and the vector
            // graphic, which must match how entries were keyed in JobItemHolderMap.
            var selectedJobElementHolder = new SelectedJobElementHolder { JobElementHolder = jobElementHolder, VectorGraphicElement = jobElementHolder };

            // Returns null when the key is absent or the mapped item is not a
            // JobElementHolderViewModel.
            return MainWorkspaceViewModel.JobItemHolderMap.ContainsKey(selectedJobElementHolder) ? MainWorkspaceViewModel.JobItemHolderMap[selectedJobElementHolder] as JobElementHolderViewModel : null;
        }

        public void Dispose()
        {
            // Subclass cleanup runs first, while the timer and semaphores still exist.
            DoDispose();
            _busyTimer.Stop();
            _busyTimer.Dispose();
            _busyTimer = null;
            _dataContext = null;
            _renderProcessSemaphore.Dispose();
            _renderQueueSemaphore.Dispose();
        }

        protected virtual void DoDispose() { }
        protected virtual void PreRender(bool clearCache, JobElementHolder editJobElementHolder, bool keepCurrentEdit, bool onlyUpdateSelection) { }
        protected virtual void PostRender() { }
        protected virtual void Clear(bool clearCache) { }


        internal async Task RenderAsync(bool clearCache, JobElementHolder editJobElementHolder, bool keepCurrentEdit = false, bool onlyUpdateSelection = false)
        {
            // PreRender runs even when the request is then skipped because a job is running.
            PreRender(clearCache, editJobElementHolder, keepCurrentEdit, onlyUpdateSelection);
            // Captured on the calling thread so the trace lines from the worker can be matched to
            // the request.
            var threadId = Environment.CurrentManagedThreadId;

            if (IsRunning)
            {
                Debug.WriteLineIf(_isDebug, "Skipped rendering as job is running.");
                return;
            }
            try
            {
                _busyTimer.Start();

                // The render body runs on a separate task and is waited on synchronously there, so
                // the blocking semaphore wait never holds the caller's thread.
                await Task.Factory.StartNew(() =>
                {
                    async Task RenderContext()
                    {
                        var dataContext = MainWorkspaceViewModel?.JobDefinition;
                        var dataContextSuspendRender = MainWorkspaceViewModel?.SuspendRender ?? false;

                        // Suspended rendering or a missing job skips the work silently; the
                        // finally block still stops the timer and resets the cursor.
                        if (dataContextSuspendRender || dataContext == null)
                        {
                            Debug.WriteLineIf(_isDebug, $"Ignore render, Suspend = {dataContextSuspendRender}, Job = {dataContext == null}, ID = {threadId}");
                        }
                        else
                        {
                            Debug.WriteLineIf(_isDebug, $"Waiting for queue = {_renderQueueSemaphore.CurrentCount}, ID = {threadId}");
                            // A zero timeout makes this a non-blocking check: with one render
                            // running and one waiting, a new request returns at once instead of
                            // queuing.
                            var queueAvailable = _renderQueueSemaphore.Wait(0);
                            if (!queueAvailable)
                            {
                                Debug.WriteLineIf(_isDebug, $"Queue is full = {_renderQueueSemaphore.CurrentCount}, ID = {threadId}");
                            }
                            else
                            {

                                Debug.WriteLineIf(_isDebug, $"Waiting for render = {_renderProcessSemaphore.CurrentCount}, ID = {threadId}");
                                _renderProcessSemaphore.Wait();
                                Debug.WriteLineIf(_isDebug, $"Start render, ID = {threadId}");

                                Clear(clearCache);

                                if (MainWorkspaceViewModel != null)
                                {
                                    var scanControllers = dataContext.GetScanControllers();
                                    // Reset per render so timings hold only the scan controllers
                                    // of the current job, one fresh entry each.
                                    MainWorkspaceViewModel.ExecutionTimeMap.Clear();
                                    foreach (BaseScanController scanController in scanControllers)
                                    {
                                        MainWorkspaceViewModel.ExecutionTimeMap.TryAdd(scanController, new());
                                    }

                                    var jobExecutorProfile = MainWorkspaceViewModel.JobManager.GenerateJobExecutorProfile(typeof(QuickJobExecutor));
                                    // With mark-on-the-fly disabled, a repeating job uses one
                                    // execution and otherwise Executions capped at 1, so
                                    // Executions = 5 gives 1 and Executions = 0 gives 0; with
                                    // mark-on-the-fly enabled it is always 1.
                                    jobExecutorProfile.MaxExecutions = dataContext.MarkOnTheFlyMode == Profile.Model.MarkOnTheFlyMode.Disabled ?
                                        dataContext.Repeat ? _motfRenderedExecution : (int)Math.Min(dataContext.Executions, 1) :
                                        _motfRenderedExecution;
                                    jobExecutorProfile.ExecutorOptions = JobElementExecutor.ExecutorOptions.WriteJumpDelays;
                                    jobExecutorProfile.Filters.Clear();
                                    jobExecutorProfile.FilterType = ListType.Deny;
                                    // Subclasses receive each processing stage's results through
                                    // this handler, which is where drawing happens.
                                    jobExecutorProfile.ProcessingStageFinishedHandler = OnProcessingStageFinished;
                                    jobExecutorProfile.IgnoreDynamicContentUpdate = true;
                                    jobExecutorProfile.IgnoreCondition = true;
                                    jobExecutorProfile.IgnoreScanController = true;
                                    jobExecutorProfile.PrepareJobValidation = true;
                                    jobExecutorProfile.DisableLog = MainWorkspaceViewModel.GuiConfigurationUser.DisableLogInRendering;


                                    // Stored on the view model so other code can await or observe
                                    // the current preview run.
                                    MainWorkspaceViewModel.RenderTask = MainWorkspaceViewModel.JobManager.RunAsync(dataContext, jobExecutorProfile);
                                    Debug.WriteLineIf(_isDebug, $"Started executor, ID = {threadId}");
                                    await MainWorkspaceViewModel.RenderTask.ConfigureAwait(false);
                                    Debug.WriteLineIf(_isDebug, $"Finished executor, ID = {threadId}");
                                    PostRender();
                                    // Set only after a render reaches the executor and completes,
                                    // so subclasses can treat the first preview differently.
                                    FirstExecution = false;

                                    Debug.WriteLineIf(_isDebug, $"Finished render, ID = {threadId}");
                                    _renderProcessSemaphore.Release();
                                    Debug.WriteLineIf(_isDebug, $"Release for render = {_renderProcessSemaphore.CurrentCount}, ID = {threadId}");
                                    _renderQueueSemaphore.Release();
                                    Debug.WriteLineIf(_isDebug, $"Release for queue = {_renderQueueSemaphore.CurrentCount}, ID = {threadId}");
                                }
                            }
                        }
                    };
                    RenderContext().Wait();
                }).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Both semaphores are released before rethrowing so later render requests are not
                // left waiting; exceptions from the inner Wait arrive wrapped in an
                // AggregateException.
                _renderProcessSemaphore?.Release();
                Debug.WriteLineIf(_isDebug, $"Exception release for render = {_renderProcessSemaphore.CurrentCount}, ID = {threadId}");
                _renderQueueSemaphore?.Release();
                Debug.WriteLineIf(_isDebug, $"Exception release for queue = {_renderQueueSemaphore.CurrentCount}, ID = {threadId}");
                throw;
            }
            finally
            {
                _busyTimer?.Stop();
                // Runs on every path, including skipped and failed renders, so the wait cursor
                // never stays set.
                await Dispatcher.BeginInvoke(new Action(() => Mouse.OverrideCursor = null));
            }
        }
    }
}
