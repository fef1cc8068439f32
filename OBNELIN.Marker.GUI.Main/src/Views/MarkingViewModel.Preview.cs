/*
 * Starts marking previews for the active job and checks jobs before they run. Preview may first
 * reset the marker state and save each laser's armed and pointer state. It then either drives the
 * scan heads to one selected point (thumb mode) or takes an ID from _previewIDs and configures an
 * on-card executor. It cancels older previews, calls RunSync once, and keeps a background loop
 * alive until that preview's wait token is cancelled. Concurrent calls coordinate through
 * _previewTaskMap, _previewIDs, _processingJobs and ActivePreviewCount. ValidateJobDefinitions
 * validates the chosen jobs, publishes the results, and shows a dialog when any job reports a
 * problem.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using GlmSharp;
using Prism.Commands;
using Prism.Common;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Marker.Job;
using JobElementExecutor = OBNELIN.Marker.Job.Executor.JobElementExecutor;
using OBNELIN.Marker.Job.Executor;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Assets;
using OBNELIN.Marker.InternalPlugin.JobExecutors;
using OBNELIN.Marker.Permission;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Shared;

namespace OBNELIN.Marker.GUI.Main.Views
{
	public partial class MarkingViewModel : Prism.Mvvm.BindableBase
	{
		/// <summary>
		/// With reset false, active false only resets the active job's marker state; active true or
		/// reset true starts a preview. A thumbPositionOverride skips saving laser state and
		/// ResetProcess, and in thumb mode replaces the target's x and y.
		/// </summary>
		private async Task Preview(bool? active, bool reset, bool isTriggeredByClickAndTeach, dvec2? thumbPositionOverride = null)
		{
			// Returns before the timestamp or any other state changes.
			if (!CanPreview)
			{
				return;
			}

			_lastPreviewStart = DateTime.Now;

			if (reset || active == false)
			{
				// Only the active job is reset here; the empty set means no extra scan controllers
				// are passed.
				await ResetMarkerApiState(new HashSet<JobDefinition> { _jobDefinitionService.ActiveJobDefinition }, new HashSet<BaseScanController>());
			}

			if (reset || active == true)
			{
				// A job with no elements starts nothing, but it still publishes the current toggle
				// state so subscribers can resync.
				if (_jobDefinitionService.ActiveJobDefinition.JobElements.Count == 0)
				{
					_eventAggregator.GetEvent<PreviewToggledEvent>().Publish(_previewToggled);
					return;
				}

				if (thumbPositionOverride == null)
				{
					if (!reset)
					{
						// HasValue makes only the first preview save ExecuteAllJobs; later
						// previews would otherwise save the false set just below.
						if (!_previewStartExecuteAllJobs.HasValue)
						{
							_previewStartExecuteAllJobs = ExecuteAllJobs;
							ExecuteAllJobs = false;
						}

						foreach (var scanController in _jobDefinitionService.ActiveJobDefinition.GetScanControllers())
						{
							var label = scanController.PluginMetadata.ShortLabel;
							// The first saved state for a ShortLabel is kept, so controllers
							// sharing a label share one entry. Controllers without a laser
							// controller are skipped.
							if (_previewStartStateMap.ContainsKey(label) || scanController.LaserController == null)
							{
								continue;
							}

							var viewModel = LaserControllerViewModels.FirstOrDefault(x => x.DeviceController == scanController.LaserController);
							if (viewModel != null)
							{
								_previewStartStateMap[label] = (viewModel.IsArmed, viewModel.IsPointerEnabled);
							}
						}

						// Click-and-teach turns the pointer off and disarms the laser; otherwise
						// only the pointer is switched on and the armed state is left alone.
						if (isTriggeredByClickAndTeach)
						{
							EnablePointer(false);
							ArmLaser(false);
						}
						else
						{
							EnablePointer(true);
						}
					}

					ResetProcess();
				}

				// An empty ID queue means every preview slot is taken, so running execution on the
				// active job's scan controllers is aborted.
				if (_previewIDs.IsEmpty)
				{
					foreach (var scanController in _jobDefinitionService.ActiveJobDefinition.GetScanControllers())
					{
						scanController.AbortExecution(false);
					}
				}

				// The index is offset by one into PreviewMode, so index 0 gives mode value 1.
				// Index 4 is the thumb mode handled below.
				var previewMode = (PreviewMode)(_previewIndex + 1);
				if (_previewIndex == 4)
				{
					// The key is pre-decremented, so each thumb entry gets a key different from
					// the previous one and does not use the ID queue.
					_previewTaskMap[--_thumbPreviewID] = new PreviewTaskInfo
					{
						IsThumbPreview = true,
						JobDefinition = _jobDefinitionService.ActiveJobDefinition
					};
					var selectedItem = _jobDefinitionService.SelectedItems.LastOrDefault();
					// Only a selected path or metafile command has a point to move to; any other
					// selection falls through to a normal Job preview.
					if (selectedItem is SelectedPath or SelectedMetafileCommand)
					{
						dvec3 untransformed;
						switch (selectedItem)
						{
							case SelectedPath path:
								untransformed = path.VectorGraphicElement.Location;
								break;

							// A PointIndex equal to PointCount selects the segment's end point.
							case SelectedMetafileCommand command when command.PointIndex == command.VectorGraphicElement.PointCount:
								untransformed = command.VectorGraphicElement.SegmentEndPointPair.Item2;
								break;

							// A negative index wraps to the last point: with PointCount 5 and
							// PointIndex -1, index 4 is used. An index above PointCount reaches
							// default and returns.
							case SelectedMetafileCommand command when command.PointIndex <= command.VectorGraphicElement.PointCount:
								var index = command.PointIndex < 0 ? command.VectorGraphicElement.PointCount - 1 : command.PointIndex;
								untransformed = command.VectorGraphicElement[index];
								break;

							default:
								return;
						}

						var position = Utils.TransformPoint(untransformed, selectedItem.JobElementHolder.CalculateResultingModelMatrix(), true);

						if (thumbPositionOverride != null)
						{
							// The override replaces only x and y; z from the transformed point is
							// kept.
							position = new dvec3(thumbPositionOverride.Value.xy, position.z);
						}

						foreach (var scanController in _jobDefinitionService.ActiveJobDefinition.ScanControllers)
						{
							// The field is centred on the origin: a FieldSize of 100 by 100 allows
							// -50 to 50 on each axis. Controllers for which the point lies outside
							// are skipped.
							var maxField = scanController.FieldSize.xy / 2;
							if (position.x > maxField.x || position.x < -maxField.x || position.y > maxField.y || position.y < -maxField.y)
							{
								continue;
							}

							scanController.GoToXYZ(position, _previewSpeed, true);
						}

						UpdateMarkingCapabilities();
						// Thumb mode returns here without dequeuing an ID or running the job.
						return;
					}

					previewMode = PreviewMode.Job;
				}

				// When no ID is free the call ends silently.
				var idAvailable = _previewIDs.TryDequeue(out var id);
				if (!idAvailable)
				{
					return;
				}

				// Tasks still stored under this ID are collected so the new run can wait for them
				// before reusing the slot.
				var waitTasks = _previewTaskMap.ContainsKey(id) && _previewTaskMap[id].Tasks.Any()
					? _previewTaskMap[id].Tasks.ToArray()
					: [];

				_previewTaskMap[id] = new PreviewTaskInfo { JobDefinition = _jobDefinitionService.ActiveJobDefinition };
				var previewTaskInfo = _previewTaskMap[id];
				var previewJob = _jobDefinitionService.ActiveJobDefinition;
				JobDefinition jobToRemove = null;
				var previewCounted = false;

				try
				{
					// MaxExecutions -1 and the single Normal pool entry keyed by this preview's ID
					// configure the looping preview run.
					var executor = _markerAPI.JobManager.GenerateJobExecutorProfile(typeof(OnCardJobExecutor));
					previewTaskInfo.Executor = executor;
					executor.PreviewMarkingMode = previewMode;
					executor.SupportsDynamicContent = false;
					executor.ListPoolMap.Clear();
					executor.ListPoolMap.Add(id, PoolType.Normal);
					executor.ProvideInfiniteLoopExit = true;
					executor.IgnoreNonActiveLayers = true;
					executor.IgnoreCondition = _previewIgnoreBinning;
					executor.PreviewSpeed = _previewSpeed;
					executor.MaxExecutions = -1;

					// The quick executor profile is created only to copy its filters.
					var quickExecutor = _markerAPI.JobManager.GenerateJobExecutorProfile(typeof(QuickJobExecutor));
					executor.Filters.Clear();
					executor.Filters.AddRange(quickExecutor.Filters);

					// Unless all items are previewed, only the selected job elements are included.
					if (!_previewAll && _jobDefinitionService.SelectedItems.Count > 0)
					{
						executor.JobElementFilters.AddRange(_jobDefinitionService.SelectedItems.Select(x => x.JobElementHolder.JobElement));
						executor.JobElementFilterType = ListType.Include;
					}

					// Union removes duplicates when a layer and a path resolve to the same
					// element.
					var selectedVgItems = _jobDefinitionService.SelectedItems.OfType<SelectedLayer>().Select(x => (BaseVectorGraphicElement)x.VectorGraphicElement)
						.Union(_jobDefinitionService.SelectedItems.OfType<SelectedPath>().Select(x => (BaseVectorGraphicElement)x.VectorGraphicElement))
						.ToList();
					if (selectedVgItems.Any())
					{
						executor.VectorGraphicElementFilterType = ListType.Include;
						executor.VectorGraphicElementFilters.AddRange(selectedVgItems);
					}

					var toDispose = new List<int>();
					// Cancelling an older entry's wait token ends its keep-alive loop. Entries
					// whose tasks are still WaitingForActivation are completed right away.
					foreach (var info in _previewTaskMap)
					{
						if (info.Value.TimeStamp < previewTaskInfo.TimeStamp)
						{
							info.Value.WaitTokenSource.Cancel();
							if (info.Value.Tasks != null && info.Value.Tasks.Any(x => x.Status == TaskStatus.WaitingForActivation))
							{
								toDispose.Add(info.Key);
							}
						}
					}

					foreach (var disposeID in toDispose)
					{
						OnPreviewTaskCompleted(disposeID);
					}

					if (waitTasks.Any())
					{
						// If this preview's own wait token is cancelled, WaitAll throws
						// OperationCanceledException, which the catch below does not rethrow.
						Task.WaitAll(waitTasks, previewTaskInfo.WaitTokenSource.Token);
					}

					// If any entry's execution token is cancelled, nothing more is run; the
					// finally block still frees the ID.
					if (_previewTaskMap.Values.Any(x => x.ExecutionTokenSource.IsCancellationRequested))
					{
						return;
					}

					_markerAPI.JobManager.RunSync(previewJob, executor, previewTaskInfo.ExecutionTokenSource);

					// This option is set after the first RunSync, so it applies only to the run
					// started by the background task.
					executor.ExecutorOptions = JobElementExecutor.ExecutorOptions.ResetStartupAndTempState;
					var previewJobScanControllers = previewJob.ScanControllers.ToHashSet();
					// Other jobs whose previews use any of the same scan controllers are reset
					// before this job's loop is enabled on them.
					var otherJobPreviewTaskInfos = _previewTaskMap.Values.Where(x => x.JobDefinition != previewJob).ToHashSet();
					var otherJobs = new HashSet<JobDefinition>();
					foreach (var otherJobPreviewTaskInfo in otherJobPreviewTaskInfos)
					{
						var otherJob = otherJobPreviewTaskInfo.JobDefinition;
						var otherJobScanControllers = otherJob.GetScanControllers().ToHashSet();
						if (previewJobScanControllers.Overlaps(otherJobScanControllers))
						{
							otherJobs.Add(otherJob);
						}
					}

					await ResetMarkerApiState(otherJobs, previewJobScanControllers);
					foreach (var previewJobScanController in previewJob.ScanControllers)
					{
						previewJobScanController.EnableJobLoop(true);
					}

					// The flag records that this call incremented the count, so the finally block
					// decrements it only once.
					_jobDefinitionService.ActivePreviewCount++;
					previewCounted = true;
					// One inner task runs the job with MarkingTokenSource, and the other polls the
					// wait token every 500 ms. When either finishes, the task polls
					// IsPreviewRunning every 30 ms, and StopPreview runs even on failure.
					var task = Task.Factory.StartNew(() =>
					{
						var state = previewTaskInfo;
						try
						{
							state.Tasks.Add(Task.Factory.StartNew(() => _markerAPI.JobManager.RunSync(state.PreviewJob, state.Executor, state.MarkingTokenSource)));
							state.Tasks.Add(Task.Factory.StartNew(() =>
							{
								while (state.WaitTokenSource.Token.IsCancellationRequested == false)
								{
									Thread.Sleep(500);
								}
							}));

							Task.WaitAny(state.Tasks.ToArray());
							while (state.Executor.IsPreviewRunning)
							{
								Thread.Sleep(30);
							}
						}
						finally
						{
							state.Executor.StopPreview();
						}
					});
					previewTaskInfo.Tasks.Add(task);

					jobToRemove = _jobDefinitionService.ActiveJobDefinition;
					// _processingJobs is locked because other code can read or change it while
					// previews run.
					lock (_processingJobs)
					{
						_processingJobs.Add(jobToRemove);
					}

					UpdateMarkingCapabilities();
					RaisePropertyChanged(nameof(CanChangeJobSelection));

					// Awaiting keeps this call, and so its ID, held until the background loop
					// ends.
					await task;
				}
				catch (Exception ex)
				{
					var rootException = ex;
					// Nested AggregateExceptions are unwrapped. For example, an AggregateException
					// wrapping an OperationCanceledException yields the latter, which is reported
					// but not rethrown.
					while (rootException.InnerException != null && rootException is AggregateException)
					{
						rootException = rootException.InnerException;
					}

					NotifyException(rootException, previewJob);

					if (rootException is not ExecutionAbortedException and not TaskCanceledException and not OperationCanceledException)
					{
						// Capture rethrows the original exception and keeps its stack trace.
						ExceptionDispatchInfo.Capture(ex).Throw();
					}
				}
				finally
				{
					// The finally block also runs after the early return when a preview was
					// cancelled, so the count is decremented only if this preview incremented it.
					if (previewCounted)
					{
						_jobDefinitionService.ActivePreviewCount--;
					}
					// The ID is released on every path past the dequeue, including the cancelled
					// early return.
					OnPreviewTaskCompleted(id);
					UpdateMarkingCapabilities();
				}
			}
		}

		/// <summary>
		/// Returns true unless the dialog callback reports that Continue was not chosen. Holding
		/// left Shift is passed to the validator.
		/// </summary>
		private bool ValidateJobDefinitions(JobValidatorCategory validatorCategories)
		{
			var selectedJobDefinitions = new List<JobDefinition>();
			var isToExecute = true;
			var validationResult = "";
			var jobValidatorCategories = new HashSet<JobValidatorCategory>();

			var shiftPressed = Keyboard.IsKeyDown(Key.LeftShift);

			if (ExecuteAllJobs)
			{
				// With ExecuteAllJobs every non-empty job is checked; otherwise only the active
				// job, if non-empty. With no jobs there is no dialog and the result is true.
				selectedJobDefinitions.AddRange(_jobDefinitionService.Jobs.Where(x => x.JobElements.Any()));
			}
			else if (_jobDefinitionService.ActiveJobDefinition.JobElements.Any())
			{
				selectedJobDefinitions.Add(_jobDefinitionService.ActiveJobDefinition);
			}

			var validationResults = new List<(bool success, JobDefinition jobDefinition, string result, string fullResult)>();

			foreach (var jobDefinition in selectedJobDefinitions)
			{
				// The workspace configuration is matched by name and is null when none matches.
				var configuration = _markerAPI.ConfigurationManager.LoadWorkspaceConfigurations().FirstOrDefault(x => x.Name == jobDefinition.WorkspaceConfiguration);

				var (validatorResults, validationResultShortMessage) = _markerAPI.JobManager.ValidateJobDefinition(jobDefinition, configuration, validatorCategories, shiftPressed, null);
				// Categories are sorted so the same set always gives the same string.
				var validatorResultsString = string.Join(",", validatorResults.Select(x => x.ToString()).OrderBy(x => x));

				// A job counts as successful when its short message is null or empty.
				validationResults.Add((string.IsNullOrEmpty(validationResultShortMessage), jobDefinition, validatorResultsString, validationResultShortMessage));

				if (!string.IsNullOrEmpty(validationResultShortMessage))
				{
					validationResult += validationResultShortMessage + "\n";
				}

				jobValidatorCategories.UnionWith(validatorResults);
			}

			// Results are published even when the list is empty.
			_eventAggregator.GetEvent<JobValidationEvent>().Publish(validationResults);

			if (!string.IsNullOrEmpty(validationResult))
			{
				var shortMessage = "";
				var validationProblems = new List<string>();
				// Each reported category adds one bullet and closes the dock window whose title is
				// that category's text.
				if (jobValidatorCategories.Contains(JobValidatorCategory.Geometry))
				{
					validationProblems.Add(GUIResources.ValidationProblemsGeometry);
					CloseDockWindow(GUIResources.ValidationProblemsGeometry);
				}

				if (jobValidatorCategories.Contains(JobValidatorCategory.LaserSettings))
				{
					validationProblems.Add(GUIResources.ValidationProblemsLaserSettings);
					CloseDockWindow(GUIResources.ValidationProblemsLaserSettings);
				}

				if (jobValidatorCategories.Contains(JobValidatorCategory.ScanHeadSettings))
				{
					validationProblems.Add(GUIResources.ValidationProblemsScanHeadSettings);
					CloseDockWindow(GUIResources.ValidationProblemsScanHeadSettings);
				}

				if (jobValidatorCategories.Contains(JobValidatorCategory.RampSettings))
				{
					validationProblems.Add(GUIResources.ValidationProblemsRampSettings);
					CloseDockWindow(GUIResources.ValidationProblemsRampSettings);
				}

				if (jobValidatorCategories.Contains(JobValidatorCategory.WobbleSettings))
				{
					validationProblems.Add(GUIResources.ValidationProblemsWobbleSettings);
					CloseDockWindow(GUIResources.ValidationProblemsWobbleSettings);
				}

				if (jobValidatorCategories.Contains(JobValidatorCategory.OpenPaths))
				{
					validationProblems.Add(GUIResources.ValidationProblemsOpenPaths);
					CloseDockWindow(GUIResources.ValidationProblemsOpenPaths);
				}

				if (jobValidatorCategories.Contains(JobValidatorCategory.Motf))
				{
					validationProblems.Add(GUIResources.ValidationProblemsMotf);
					CloseDockWindow(GUIResources.ValidationProblemsMotf);
				}

				if (validationProblems.Count > 0)
				{
					// The message is the heading, one indented "- " line per problem, and then the
					// continue prompt.
					shortMessage = validationProblems.Aggregate(GUIResources.ValidationProblemsDetectedConcerning + "\n",
						(current, s) => current + "   - " + s + "\n");
					shortMessage += "\n" + GUIResources.ValidationPressContinue;
				}

				// Copy does not end the interaction, so the dialog stays open after copying.
				var actions = new List<ConfirmationAction>(3)
				{
					new()
					{
						Title = GUIResources.Continue,
						IsInteractionEnd = true,
						IsDefaultHandler = true
					},
					new()
					{
						Title = GUIResources.Abort,
						IsInteractionEnd = true,
						IsCancelHandler = true
					},
					new()
					{
						Title = GUIResources.Copy,
						IsInteractionEnd = false
					}
				};

				var parameters = new DialogParameters
				{
					{
						"ShortMessage", shortMessage
					},
					{
						"LongMessage", validationResult
					},
					{
						"ConfirmationType", ConfirmationType.OkCancelCopy
					},
					{
						"Actions", actions
					},
					{
						"InternalTitle", GUIResources.Jobsvalidationresults
					}
				};
				_dialogService.ShowDialog("JobsValidation", parameters, dialogResult =>
				{
					// Only an active Continue button that was selected keeps isToExecute true.
					isToExecute = IsResultSelected(dialogResult, from result in dialogResult.Parameters.GetValue<List<ConfirmationActionButton>>("Actions") where result.Command.IsActive where result.Command.Title == GUIResources.Continue select result);
				});
			}

			return isToExecute;
		}
	}
}
