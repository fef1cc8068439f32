// Left out of the build (see the csproj): these two methods of Workspace2DCanvas, moved here
// unchanged from Workspace2DCanvas.SkiaAndPanels.cs, are called by nothing and are written against a
// scan-controller pattern API (SelectedPattern, CorrectionMatrix, thread offsets,
// JobElementPanelFactory) that no part holds.
using GlmSharp;
using Prism.Services.Dialogs;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace OBNELIN.Marker.GUI.Renderer2D.Controls
{
    internal partial class Workspace2DCanvas : BaseWorkspaceCanvas, IDisposable
    {
        private void AddJobElementOnCanvasAndCustomSelection(BaseJobElement jobElement,
            BaseMarkableJobElement markableJobElement, bool isMainJobElement, ProcessingHolder processingHolder, int threadId)
        {
            // When the markable element has no holder yet, one is created for this thread and then
            // looked up by reference to the job element; if that lookup finds none, the method
            // ends without setting any callback.
            JobElementHolder jobElementHolder;
            if (markableJobElement.JobElementHolder is null)
            {
                MainWorkspaceViewModel.CreateAndAddJobElementHolder(jobElement, threadId);
                jobElementHolder = MainWorkspaceViewModel.JobElementHolders.FirstOrDefault(x => x.JobElement == jobElement);
                if (jobElementHolder is null)
                    return;
            }
            else
            {
                jobElementHolder = markableJobElement.JobElementHolder;
            }

            // A holder that is not markable keeps its callbacks as they are, including on the
            // non-main path.
            if (!jobElementHolder.IsMarkable)
                return;

            if (isMainJobElement)
            {
                // Without a configuration for the element, the main element's callbacks stay
                // unchanged.
                var markableConfiguration = JobElementHolder.GetConfigurationForJobElement(jobElement);
                if (markableConfiguration != null)
                {
                    // The number of stored offsets for the configuration's scan controller
                    // identifier, or 1 when there is no entry; both callbacks capture this count,
                    // so later changes to the offsets do not reach them.
                    var threadCount = CreateThreadOffsets.ContainsKey(markableConfiguration.UniqueScanControllerIdentifier)
                        ? CreateThreadOffsets[markableConfiguration.UniqueScanControllerIdentifier].Count
                        : 1;
                    // The pattern transform for thread index 0 of threadCount, built with both the
                    // correction matrix and the stage correction matrix.
                    var vcTrafo = markableConfiguration.SelectedPattern.GetAffine3Transformation(
                        markableConfiguration.CorrectionMatrix, markableConfiguration.StageCorrectionMatrix,
                        0, threadCount);
                    var scaleField = markableConfiguration.FieldSizeProperties.Size;

                    var scanControllers = markableConfiguration.GetRelevantScanControllers();
                    var scaleTrafo = new dvec3(vcTrafo[0, 0], vcTrafo[1, 1], vcTrafo[2, 2]);
                    // The pattern's image of the origin offset, divided by _pixelToUm to get
                    // canvas units.
                    var offsetCanvasCenter =
                        vcTrafo.Affine.Transformed(dvec2.Zero + markableConfiguration.OriginOffset) /
                        _pixelToUm;
                    // The y component is negated because canvas y grows downwards; for example,
                    // (3, 4) becomes (3, -4).
                    offsetCanvasCenter = new dvec2(offsetCanvasCenter.x, -offsetCanvasCenter.y);
                    // The bounding-box centre under the pattern transform is added to every
                    // position in BeforeUpdate and is also passed on as the create offset.
                    var offsetJobElement = markableJobElement.GetBoundingBox(vcTrafo).Center.xy;
                    jobElementHolder.BeforeUpdate = (_, trafo) =>
                    {
                        var affine = trafo.Trafo(0, threadCount);
                        for (var i = 0; i < threadCount; i++)
                        {
                            var boundingBox = markableJobElement.GetBoundingBox(affine);
                            var pos = boundingBox.Center;
                            pos += new dvec3(offsetJobElement, 0);
                            // The JobElement's position may have been updated (e.g. through layout update)
                            // without the trafo having been used for it before
                            // In such cases, recalculate the offsets of the JobElement to fix the sync
                            var posTrafoDiff = pos - trafo.Data.CenterWorld - affine.Transformed(dvec3.Zero);
                            // Apply "render to actual-position-transformed pattern" offset or "jobElement trafo - jobElement position" offset
                            var posInt = new ivec2(pos.x, pos.y);
                            // Precedence is: a positiveROffset entry for the integer key, then an
                            // offset already stored in trafo.Offsets, and only then the newly
                            // computed difference.
                            var offset = positiveROffset.ContainsKey(posInt) ? positiveROffset[posInt].Item1
                                : trafo.Offsets.ContainsKey(posInt) ? trafo.Offsets[posInt]
                                : new dvec2(posTrafoDiff.x, posTrafoDiff.y);

                            // Writing the offset back makes the first computed difference stick,
                            // because later calls find it in trafo.Offsets and reuse it.
                            trafo.Offsets[new ivec2(pos.x, pos.y)] = offset;
                        }
                    };
                    
                    // This callback stores the box centre as CenterWorld, which BeforeUpdate
                    // subtracts, and then renders the box; an identity transform lets the render
                    // be skipped when the holder reports that no render is required.
                    jobElementHolder.UpdateForRender = (jt) =>
                    {
                        var affine = jt.Trafo(0, threadCount);
                        for (var i = 0; i < threadCount; i++)
                        {
                            var boundingBox = markableJobElement.GetBoundingBox(affine);
                            jt.Data.CenterWorld = boundingBox.Center;
                            RenderJobElementOnThreadCanvas(jobElement, jobElementHolder, threadId, boundingBox.Center, boundingBox.Size,
                                (offsetCanvasCenter, offsetJobElement),
                                _pixelToUm, affine.IsIdentity, jt, processingHolder);
                        }
                    };

                    // UnionWith adds only the scan controllers that are not yet in the set.
                    jobElementHolder.ScanControllersRequiringUpdate.UnionWith(scanControllers);
                }
            }
            else
            {
                // A non-main element loses its render callback, while its BeforeUpdate is kept.
                jobElementHolder.UpdateForRender = null;
            }
            
        }
        public void RenderJobElementOnThreadCanvas(BaseJobElement jobElement, JobElementHolder jobElementHolder,
            int threadIdForMap, dvec3 center, dvec3 size, 
            (dvec2 offsetCanvasCenter, dvec2 createOffset) renderOffsets, double pixelToUm, bool skipIfNotRequired,
            JobTrafo jobTrafo, ProcessingHolder processingHolder)
        {
            // The zoom, field and viewport check applies only when skipIfNotRequired is set;
            // otherwise a panel is always built.
            if (skipIfNotRequired &&
                !jobElementHolder.IsRenderRequired(_zoom, Field, _viewportSize))
            {
                return;
            }
            // WPF elements may only be touched on the UI thread, so this blocks the calling thread
            // until the panel is built and registered.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var panel = JobElementPanelFactory.Create(jobElement, this, jobElementHolder, jobTrafo, center, size, renderOffsets, pixelToUm, processingHolder);

                // If the map already holds a key equal to the new panel, that panel is disposed
                // and removed from Children, and the entry is overwritten below.
                if (_jobElementMap.ContainsKey(panel))
                {
                    panel.Dispose();
                    Children.Remove(panel);
                }

                AssignEventHandlers(jobElement, panel);

                jobElementHolder.ProcessingProgressChanged += JobElement_ProcessingProgressChanged;

                // The indexer replaces any earlier processing holder stored under an equal panel
                // key.
                _jobElementMap[panel] = processingHolder;
            });
        }
    }
}
