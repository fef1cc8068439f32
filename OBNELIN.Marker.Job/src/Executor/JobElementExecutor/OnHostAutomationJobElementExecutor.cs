/*
 * Runs automation job elements from the host rather than inside a single on-card list. During
 * rebuild it ignores skipped tiles, records an estimated run time for delay and port-write
 * automations in per-scan-controller statistics, and computes bounding boxes for elements with a
 * markable configuration. List preparation is passed to automation elements that build their own
 * scan controller list, and DoExecute later runs the first allocated list. Execution picks a
 * handler by the concrete automation type, and some failures set the abort flag on the parent flow
 * element.
 */
using OBNELIN.Marker.Common;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.JobElement.ImageProcessing;
using OBNELIN.Marker.VectorGraphicElement;
using System;

namespace OBNELIN.Marker.Job.Executor.JobElementExecutor {
    internal class OnHostAutomationJobElementExecutor : BaseJobElementExecutor {

        #region Protected API

        protected override void DoRebuild() {
            TileItem tileItem = ProcessingHolder.TileItem;

            // A null tile item makes this comparison false, so rebuilding continues as for a tile
            // that is not skipped.
            if (tileItem?.IsSkipped == true) {
                ProcessingHolder.IsIgnored = true;
                return;
            }

            // Without a scan controller there is no statistics key, so neither statistics nor
            // bounding boxes are produced.
            if (ScanController == null) {
                return;
            }

            TimeSpan claculatedJobElementTime = TimeSpan.Zero;
            if (ProcessingHolder.JobElementHolder.JobElement is BaseDelayAutomation delayAutomation) {
                // The duration is divided by 1000 before being taken as milliseconds, so a
                // Duration of 2500 gives 2.5 ms.
                claculatedJobElementTime = TimeSpan.FromMilliseconds(delayAutomation.Duration / 1000.0);
            } else if (ProcessingHolder.JobElementHolder.JobElement is BaseWritePortAutomation writePortAutomation) {
                // Only the enabled parts are summed: pulse width 100 enabled and setup time 50
                // disabled gives 100 / 1000 = 0.1 ms.
                claculatedJobElementTime = TimeSpan.FromMilliseconds(((writePortAutomation.EnablePulseWidth ? writePortAutomation.PulseWidth : 0) + (writePortAutomation.EnableSetupTime ? writePortAutomation.SetupTime : 0)) / 1000.0);
            }

            // Elements with no estimated time add no statistics entry.
            if (claculatedJobElementTime.TotalMilliseconds != 0) {
                JobElementStatistics jobElementStatistics = new JobElementStatistics() {
                    ID = ProcessingHolder.JobElementHolder.JobElement.JobElementID,
                    Tag = ProcessingHolder.Tag,
                    JobElementName = ProcessingHolder.JobElementHolder.JobElement.PluginMetadata.ShortLabel,
                    Contour = new ListTypeStatistics() {
                        ExecutionTime = claculatedJobElementTime
                    },
                    IsAutomation = true,
                };
                // TryAdd leaves an existing entry in place, so statistics from several elements
                // under the same controller label build up, and the indexer on the next line
                // always finds the key.
                JobExecutorProfile.JobStatisticsMap.TryAdd(ScanController.PluginMetadata.ShortLabel, new JobStatistics());
                JobExecutorProfile.JobStatisticsMap[ScanController.PluginMetadata.ShortLabel].AddStatistics(jobElementStatistics);
            }

            JobElementHolder jobElementHolder = ProcessingHolder.JobElementHolder;
            if (jobElementHolder.JobElement is IMarkableConfigurationExecutor markableConfigurationExecutor) {
                MarkableConfiguration markableConfiguration = ResolveMarkableConfiguration();
                ProcessingHolder.BoundingBox = markableConfigurationExecutor.GetBoundingBox(markableConfiguration);
                // Only editable holders have their boxes overwritten, with the transformed and
                // non-transformed boxes set to the same value and the model matrix stored as the
                // transform.
                if (ProcessingHolder.IsEditable) {
                    jobElementHolder.TransformedBoundingBox = ProcessingHolder.BoundingBox;
                    jobElementHolder.NonTransformedBoundingBox = ProcessingHolder.BoundingBox;
                    jobElementHolder.BoundingBoxTransformMatrix = markableConfiguration.ModelMatrix;
                }

                // Only top-level elements are marked as processed here.
                if (ProcessingHolder.JobElementHolder.Parent == null) {
                    ProcessingHolder.BoundingBoxIsProcessed = true;
                }
            }
        }

        protected override Guid DoPrepareLists(int itemOffset = 0, int itemCount = int.MaxValue) {
            // Every other element type prepares no list and reports Guid.Empty.
            if (ProcessingHolder.JobElementHolder.JobElement is BaseScanControllerAutomationWithListJobElement baseScanControllerAutomationWithListJobElement) {
                // The token is set before Execute so the list build runs with the executor's
                // cancellation token.
                baseScanControllerAutomationWithListJobElement.CancellationToken = CancellationToken;
                return baseScanControllerAutomationWithListJobElement.Execute(ProcessingHolder.JobElementHolder, parentListGuid: ParentListGuid);
            }
            else {
                return Guid.Empty;
            }
        }

        protected override void DoExecute() {
            if (IsSingleList) {
                // This executor cannot run inside a single list, so that mode is rejected at once.
                throw new ApplicationException("Invalid jobElement executor for an on-card execution.");
            }

            BaseJobElement baseJobElement = ProcessingHolder.JobElementHolder.JobElement;
            // Elements that are not BaseAutomationJobElement match no case and do nothing.
            switch (baseJobElement) {
                case BaseAutomationJobElement automationJobElement:
                    // The cast runs for every automation and throws if the parent element is not a
                    // BaseFlowJobElement.
                    BaseFlowJobElement parentFlowJobElement = (BaseFlowJobElement)ParentProcessingHolder.JobElementHolder.JobElement;
                    automationJobElement.CancellationToken = CancellationToken;
                    // The first matching case wins, so an element matching several types is
                    // handled by the earliest one.
                    switch (baseJobElement) {
                        case BaseWaitForExternalStartAutomation waitForExternalStartAutomation:
                            ValueTuple<Guid, bool> aborted = waitForExternalStartAutomation.Execute(ProcessingHolder.JobElementHolder);
                            // A false second value marks the parent flow as aborted.
                            if (!aborted.Item2) {
                                parentFlowJobElement.IsAborted = true;
                            }
                            break;
                        case BasePortAutomation<Guid> basePortAutomation:
                            basePortAutomation.Execute(ProcessingHolder.JobElementHolder);
                            break;
                        case BaseDelayAutomation delayAutomation:
                            delayAutomation.Execute(ProcessingHolder.JobElementHolder);
                            break;
                        case IMarkableConfigurationExecutor markableConfigurationExecutor:
                            // ProcessMarkableConfiguration is passed in as the callback the
                            // element uses while executing.
                            markableConfigurationExecutor.Execute(ProcessingHolder.JobElementHolder, ProcessMarkableConfiguration);
                            break;
                        case BaseImageProcessingAutomation imageProcessingAutomation:
                            bool result = imageProcessingAutomation.Execute(ProcessingHolder.JobElementHolder);
                            if (!result) {
                                parentFlowJobElement.IsAborted = true;
                            }
                            break;
                        case BaseScanControllerAutomationWithListJobElement scanControllerAutomationWithListJobElement:
                            // Runs the first allocated list, which is expected to be the one built
                            // in DoPrepareLists.
                            ScanController.ExecuteList(AllocationInfo.ListIDs[0], false, CancellationToken);
                            break;
                        default:
                            ((dynamic)baseJobElement).Execute(ProcessingHolder.JobElementHolder);
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns no bounding box for any transformation.
        /// </summary>
        protected internal override Cuboid GetBoundingBox(GlmSharp.dmat4 transformation) {
            return null;
        }

        #endregion
    }
}
