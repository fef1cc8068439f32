/*
 * Turns a bitmap graphic job element into scan controller lists in one of two ways. DoPrepareLists
 * builds one list that DoExecute later runs. DoRunStreamLists instead cuts the bitmap's scan lines
 * into chunks and prepares, sets and executes them in turn across the allocated list IDs. Both
 * paths fold the tile item's matrix into the configured one and fetch the processed bitmap. They
 * then hand BuildMotfInformation a callback that rebuilds the shared _scanLineMotfDistanceMap
 * through BuildExtraMotfInformation, and that map is passed on to PrepareBitmapGraphicList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.JobElement.Plugin;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using slf4net;
using SkiaSharp;

namespace OBNELIN.Marker.Job.Executor.JobElementExecutor
{
	/// <summary>
	///     Job Element Executor for bitmap graphics
	/// </summary>
	internal class BitmapGraphicsJobElementExecutor : BaseMarkableJobElementExecutor
	{
		#region Properties

		/// <summary>
		/// Micrometres per inch, with Resolution read as pixels per inch: 100 px at resolution 1000
		/// and scale 1 span 100 / 1000 * 25400 = 2540 µm.
		/// </summary>
		private const double _inchToUm = 25400;

		/// <summary>
		/// Keyed by scan line index. Entry k holds the minimum MOTF distance fixed for line k, or
		/// null, together with the position correction computed for line k + 1. Each pass of the
		/// loop stores the previous line's minimum alongside the current line's correction. Cleared
		/// and refilled on every BuildExtraMotfInformation call.
		/// </summary>
		private readonly IDictionary<int, (double? MinDistance, dvec3? PositionCorrection)> _scanLineMotfDistanceMap = new Dictionary<int, (double? MinDistance, dvec3? PositionCorrection)>();

		#endregion

		#region Private

		protected override Type GetSplitType() => PluginTypeMap[typeof(BaseMarkableBitmapGraphic)]
		                                         .Keys.FirstOrDefault(x => typeof(BaseMarkableBitmapGraphic).IsAssignableFrom(x));

		/// <summary>
		/// MOTF starts at minus half the graphic's Size with z = 0, so a Size of (20, 10) gives
		/// (-10, -5, 0); the cast only runs when the delegate is called.
		/// </summary>
		protected override Func<dvec3> GetMotfStartLocation() => () => new dvec3(-((BaseMarkableBitmapGraphic)JobElement).Size / 2.0, 0);

		#endregion

		#region Protected

		protected override Guid DoPrepareLists(int itemOffset = 0, int itemCount = int.MaxValue)
		{
			// Rejects any element that is not a bitmap graphic before configuration, matrices or
			// lists are touched.
			if (!(ProcessingHolder.JobElementHolder.JobElement is BaseMarkableBitmapGraphic))
			{
				throw new ArgumentNullException(nameof(JobElement), "DoPrepareLists invalid JobElement type -> not BaseMarkableBitmapGraphic ");
			}

			// Apply to the job element the ModelMatrix of the item in the master array in case 
			// the job element is a TiledArrayJobElement
			var markableConfiguration = ResolveMarkableConfiguration();
			// Check if ListGuid corresponds to a single list or a subMaster list
			var subMasterId = AllocationInfo.MasterId != Guid.Empty ? (Guid?)AllocationInfo.MasterId : null;
			// Execution and native repeat mode
			int executions;
			bool useNativeRepeat;
			// Trigger marks once; Content puts Executions repetitions into the list content;
			// Natively passes Executions with the native repeat flag set; any other mode throws.
			switch (AllocationInfo.RepeatMode)
			{
				case RepeatMode.Trigger:
					executions = 1;
					useNativeRepeat = false;
					break;
				case RepeatMode.Content:
					executions = Executions;
					useNativeRepeat = false;
					break;
				case RepeatMode.Natively:
					executions = Executions;
					useNativeRepeat = true;
					break;
				default:
					throw new ApplicationException();
			}

			var itemModelMatrix = markableConfiguration.ModelMatrix;
			// A tile item's matrix is applied on top of the configured one; dmat4.Zero counts as
			// no tile matrix.
			if (ProcessingHolder.TileItem != null && ProcessingHolder.TileItem.ModelMatrix != dmat4.Zero)
			{
				itemModelMatrix = ProcessingHolder.TileItem.ModelMatrix * itemModelMatrix;
			}

			// The graphic comes from the scan controller's tiled holder first, then the tile
			// item's tiled holder, and only then from this executor's own holder.
			var tjeh = ProcessingHolder.ScanControllerTiledJobElementHolder ?? ProcessingHolder.TileItem?.TiledJobElementHolder ?? ProcessingHolder.JobElementHolder;
			BaseMarkableBitmapGraphic bmpGraphic = (BaseMarkableBitmapGraphic)tjeh.JobElement;
			var croppedBmpHolder = bmpGraphic.GetProcessedBitmap(itemModelMatrix);

			// Calculate relative transformation
			var translation = GetRelativeTransformationToScanController(itemModelMatrix);

			// Init marker profile
			var bitmapMarkerProfile = markableConfiguration.MarkerProfile as BitmapMarkerProfile;

			// Apply stop MOTF position
			BuildMotfInformation(itemModelMatrix, markableConfiguration.MarkerProfile, (motfAzimuth, localModelMatrix) =>
				BuildExtraMotfInformation(croppedBmpHolder, bitmapMarkerProfile, motfAzimuth, localModelMatrix)
			);

			var conditionProfile = ResolveIOPortCondition();

			// Build and add the list.
			Guid listGuid;
			// JobElement and JobElementSingleSequence both build a bitmap list with the MOTF map,
			// the latter with a single execution. Every other preview mode marks only the
			// graphic's outline as a one-path vector layer, without the map.
			switch (JobExecutorProfile.PreviewMarkingMode)
			{
				case PreviewMode.JobElement:
					listGuid = ScanController.PrepareBitmapGraphicList(croppedBmpHolder,
																	translation,
																	markableConfiguration.MarkerProfile as BitmapMarkerProfile,
																	conditionProfile,
																	ParentListGuid,
																	bmpGraphic.PenNumber,
																	_scanLineMotfDistanceMap,
																	itemOffset,
																	itemCount,
																	executions,
																	useNativeRepeat,
																	IsSingleList,
																	subMasterId);
					break;
				case PreviewMode.JobElementSingleSequence:
					listGuid = ScanController.PrepareBitmapGraphicList(croppedBmpHolder,
																	translation,
																	markableConfiguration.MarkerProfile as BitmapMarkerProfile,
																	conditionProfile,
																	ParentListGuid,
																	bmpGraphic.PenNumber,
																	_scanLineMotfDistanceMap,
																	itemOffset,
																	itemCount,
																	1,
																	useNativeRepeat,
																	IsSingleList,
																	subMasterId);
					break;
				default:
					// convert to vector graphic
					var layer = LayerFactory();
					layer.InsertPath(0, bmpGraphic.GetOutline());
					listGuid = ScanController.PrepareVectorGraphicList(new List<VectorGraphicLayer> { layer },
																	1,
																	translation,
																	markableConfiguration.MarkerProfile,
																	conditionProfile,
																	ParentListGuid,
																	itemOffset,
																	itemCount,
																	executions,
																	useNativeRepeat,
																	IsSingleList,
																	subMasterId);
					break;
			}

			return listGuid;
		}

		/// <summary>
		/// Computes the MOTF distance of a box around each scan line in scan order and turns that
		/// series into per-line minimum distances and position corrections. A new minimum is fixed
		/// only once the distance has grown by more than MarkOnTheFlyMinSegmentWidth past the last
		/// fixed one. Smaller growth is added to the last fixed minimum instead.
		/// </summary>
		private void BuildExtraMotfInformation(BitmapHolder bitmapHolder, BitmapMarkerProfile bitmapMarkerProfile, double motfAzimuth, dmat4 modelMatrix)
		{
			double maxDistance = 0;

			var bitmap = bitmapHolder.Bitmap;
			var resolution = bitmapMarkerProfile.Resolution;
			var relativeScale = Utils.GetScaleAbs(modelMatrix);
			// Half the bitmap extent in micrometres before the model matrix: 200 x 100 px at
			// resolution 500 and scale 1 gives (5080, 2540).
			var halfSize = new dvec2(bitmap.Width, bitmap.Height) / 2 / (resolution * relativeScale) * _inchToUm;

			var scanLineCount = bitmap.Height;
			var scanLineWidth = bitmap.Width;

			dvec2 start;
			dvec2 scanLineStep;
			dvec3 startOffsetUmScanLine;
			switch (bitmapMarkerProfile.ScanDirection)
			{
				// Lines stack along y and span the full width. The step spreads them from edge to
				// edge, so 5 lines with halfSize.y 1000 step by 2 * 1000 / 4 = 500. A single line
				// gets step 0 to avoid dividing by zero.
				case ScanDirection.TopDown:
					scanLineStep = new dvec2(0, scanLineCount <= 1 ? 0 : 2 * halfSize.y / (scanLineCount - 1));
					startOffsetUmScanLine = new dvec3(2 * halfSize.x, 0, 0);
					start = -halfSize;
					break;
				case ScanDirection.BelowUp:
					scanLineStep = new dvec2(0, scanLineCount <= 1 ? 0 : -2 * halfSize.y / (scanLineCount - 1));
					startOffsetUmScanLine = new dvec3(2 * halfSize.x, 0, 0);
					start = halfSize * new dvec2(-1, 1);
					break;
				// Column scans swap the axes: lines step along x and span the full height, and
				// RightLeft starts at the right edge and steps negatively.
				case ScanDirection.LeftRight:
					scanLineStep = new dvec2(scanLineWidth <= 1 ? 0 : 2 * halfSize.x / (scanLineWidth - 1), 0);
					startOffsetUmScanLine = new dvec3(0, 2 * halfSize.y, 0);
					start = -halfSize;
					break;
				case ScanDirection.RightLeft:
					scanLineStep = new dvec2(scanLineWidth <= 1 ? 0 : -2 * halfSize.x / (scanLineWidth - 1), 0);
					startOffsetUmScanLine = new dvec3(0, 2 * halfSize.y, 0);
					start = halfSize * new dvec2(1, -1);
					break;
				default:
					throw new ArgumentException("Unknown scan direction");
			}

			// The start point is transformed with the flag true, while step and extent, being
			// offsets, use false.
			var offsetScanLineB = Utils.TransformPoint(new dvec3(start, 0), modelMatrix, true);
			var offsetScanLine = Utils.TransformPoint(new dvec3(scanLineStep, 0), modelMatrix, false);
			var scanLineExtent = Utils.TransformPoint(startOffsetUmScanLine, modelMatrix, false);

			var motfDir = new dvec3(new dvec2(-1, 0).Rotated(motfAzimuth), 0);

			var isHorizontalScanDirection = bitmapMarkerProfile.IsHorizontalScanDirection;
			var loopCount = (isHorizontalScanDirection ? bitmap.Height : bitmap.Width);

			_scanLineMotfDistanceMap.Clear();
			double previousScanLineLength = 0;
			double scanLineLengthTwoBack = 0;
			double minDistanceConfirmationScanLineIndex = 0;
			// Makes loopCount + 1 passes. Each pass computes the current line's distance but
			// stores the previous line's entry, so the extra pass writes the last line. An empty
			// bitmap gives one pass and an empty map.
			for (var scanLineIndex = 0; scanLineIndex <= loopCount; scanLineIndex++)
			{
				var offset = offsetScanLineB + scanLineIndex * offsetScanLine;
				var offsetA = offset + scanLineExtent / 2.0;

				var csb = new Cuboid(offsetA, scanLineExtent);

				// Odd lines begin at the far end of the line, matching a back-and-forth scan.
				var startOffset = scanLineIndex % 2 == 0 ? GlmSharp.dvec3.Zero : startOffsetUmScanLine;
				var lineStartPoint = new dvec3(start + scanLineIndex * scanLineStep, 0) + startOffset;
				Func<dvec3> lineStart = () => lineStartPoint;

				// The running maximum is passed in, and the margin falls back to 0 without a scan
				// controller.
				var (motfDistance, positionCorrection) = CalculateMotfDistance(csb, motfAzimuth, modelMatrix, ScanController?.MotfProfile.Margin ?? 0, lineStart, maxDistance);
				if (scanLineIndex > 0)
				{
					double? motfMinDistance = null;
					// Check if previous length is enough to define a minimal distance for previous scanLine 
					if (previousScanLineLength - minDistanceConfirmationScanLineIndex > MarkOnTheFlyMinSegmentWidth || scanLineIndex == 1)
					{
						minDistanceConfirmationScanLineIndex = previousScanLineLength;
						motfMinDistance = previousScanLineLength;
					}
					// Else we try to propagate motfMinDistance to the previous scanLines
					else
					{
						// Walks back to the nearest line with a fixed minimum, grows it by the
						// last step, then stops.
						for (var pIdx = scanLineIndex - 2; pIdx >= 0; pIdx--)
						{
							var value = _scanLineMotfDistanceMap[pIdx];
							if (value.MinDistance.HasValue)
							{
								var delta = previousScanLineLength - scanLineLengthTwoBack;
								value.MinDistance += delta;
								_scanLineMotfDistanceMap[pIdx] = value;

								// Mise a jour du positionCorrection (needed because value.MinDistance != px of position correction)
								if (pIdx > 0)
								{
									// Line pIdx's correction lives in entry pIdx - 1, so that
									// entry is shifted by delta along motfDir to follow the grown
									// minimum.
									var previousEntry = _scanLineMotfDistanceMap[pIdx - 1];
									if (previousEntry.PositionCorrection.HasValue)
									{
										previousEntry.PositionCorrection += delta * motfDir;
										_scanLineMotfDistanceMap[pIdx - 1] = previousEntry;
									}
								}

								break;
							}
						}
					}

					_scanLineMotfDistanceMap[scanLineIndex - 1] = (motfMinDistance, positionCorrection);
				}

				// update
				maxDistance = Math.Max(motfDistance, maxDistance);
				// scanLineLengthTwoBack holds the distance from two lines back; it supplies the delta when a
				// minimum is propagated.
				scanLineLengthTwoBack = previousScanLineLength;
				previousScanLineLength = motfDistance;
			}

			for (var pIdx = 1; pIdx < loopCount; pIdx++)
			{
				var value = _scanLineMotfDistanceMap[pIdx];
				if (!value.MinDistance.HasValue)
				{
					var previousValue = _scanLineMotfDistanceMap[pIdx - 1];
					_scanLineMotfDistanceMap[pIdx - 1] = (previousValue.MinDistance, null);
				}
			}
		}

		/// <summary>
		/// Runs the first allocated list; for bitmap graphics the pen set's default pen is sent
		/// through SendChainRequest first.
		/// </summary>
		protected override void DoExecute()
		{
			var listId = AllocationInfo.ListIDs[0];

			if (ProcessingHolder.JobElementHolder.JobElement is BaseMarkableBitmapGraphic)
			{
				var markableConfiguration = ResolveMarkableConfiguration();

				// Build and set BitmapProfile
				var penSet = markableConfiguration.MarkerProfile.PenSet;
				var bitmapPen = penSet.DefaultPen;
				SendChainRequest(bitmapPen);
			}

			ScanController.ExecuteList(listId, true, CancellationToken);
			JobElementExecuteListCalledDelegate?.Invoke(JobElement);
		}

		/// <summary>
		/// Streams the bitmap in chunks of MaxScanlinesPerList lines: 1000 lines with a limit of
		/// 300 give 3 full chunks and a rest of 100. lastList keeps the last list set on each
		/// hardware ID and persists across executions, so later executions wait on earlier lists.
		/// Its final values go into ListGuids.
		/// </summary>
		protected override void DoRunStreamLists()
		{
			if (!(ProcessingHolder.JobElementHolder.JobElement is BaseMarkableBitmapGraphic))
			{
				throw new ArgumentNullException(nameof(JobElement), "DoRunStreamLists invalid JobElement type -> not BaseMarkableBitmapGraphic ");
			}

			var lastList = new Dictionary<int, Guid>();

			// Apply to the job element the ModelMatrix of the item in the master array in case 
			// the job element is a TiledArrayJobElement
			var markableConfiguration = ResolveMarkableConfiguration();
			var itemModelMatrix = markableConfiguration.ModelMatrix;
			if (ProcessingHolder.TileItem != null && ProcessingHolder.TileItem.ModelMatrix != dmat4.Zero)
			{
				itemModelMatrix = ProcessingHolder.TileItem.ModelMatrix * itemModelMatrix;
			}
			var tjeh = ProcessingHolder.ScanControllerTiledJobElementHolder ?? ProcessingHolder.TileItem?.TiledJobElementHolder ?? ProcessingHolder.JobElementHolder;

			var bmpGraphic = (BaseMarkableBitmapGraphic)tjeh.JobElement;
			var croppedBmpHolder = bmpGraphic.GetProcessedBitmap(itemModelMatrix);
			var bitmapMarkerProfile = (BitmapMarkerProfile)bmpGraphic.MarkableConfiguration.MarkerProfile;
			var scanLineCount = bitmapMarkerProfile.IsHorizontalScanDirection ? croppedBmpHolder.Bitmap.Height : croppedBmpHolder.Bitmap.Width;
			// A MaxScanlinesPerList of zero throws DivideByZeroException.
			var fullIterations = (scanLineCount / AllocationInfo.MaxScanlinesPerList);
			var rest = (scanLineCount % AllocationInfo.MaxScanlinesPerList);

			// Init processing input params
			ProcessingHolder.RemainingExecutionsToStart = fullIterations;
			ProcessingHolder.RemainingExecutionsToFinish = fullIterations;

			for (var execution = 0; execution < Executions; execution++)
			{
				RunStreamPartialList(croppedBmpHolder, fullIterations, rest, itemModelMatrix, (BitmapMarkerProfile)markableConfiguration.MarkerProfile, execution,
									true, bmpGraphic.PenNumber, lastList);
			}

			foreach (var guid in lastList.Values)
			{
				ListGuids.Add(guid);
			}
		}

		/// <summary>
		/// Hands one execution's chunks to the list IDs in turn, starting again from the first ID.
		/// With 2 IDs, 3 full chunks and a rest, the chunks go to IDs 0, 1, 0 and the rest to 1.
		/// </summary>
		private void RunStreamPartialList(BitmapHolder bitmapHolder, int iterationNumb, int iterationRest, dmat4 modelMatrix, BitmapMarkerProfile markerProfile,
											int execution, bool singleListMode, int penNumber, IDictionary<int, Guid> lastGuids)
		{
			var listId = 0;
			var joeID = ProcessingHolder.JobElementHolder.JobElement.JobElementID;
			for (var iIterationNumb = 0; iIterationNumb < iterationNumb; iIterationNumb++)
			{
				if (VerifyAbortState("run stream")) return;

				Logger?.Trace($"JobElementID={joeID} Executor={ExecutorId}: execution {execution}/{Executions} -> begin streaming {AllocationInfo.MaxScanlinesPerList} starting from {iIterationNumb * AllocationInfo.MaxScanlinesPerList}...");

				var localListId = AllocationInfo.ListIDs[listId];

				if (!lastGuids.ContainsKey(localListId))
				{
					lastGuids.Add(localListId, Guid.Empty);
				}

				RunStreamPartialList(localListId, bitmapHolder, modelMatrix, markerProfile, iIterationNumb * AllocationInfo.MaxScanlinesPerList, AllocationInfo.MaxScanlinesPerList,
							singleListMode, penNumber, lastGuids);

				listId = (listId + 1) % AllocationInfo.ListIDs.Count;

				Logger?.Trace($"JobElementID={joeID} Executor={ExecutorId}: execution {execution}/{Executions} -> end streaming {AllocationInfo.MaxScanlinesPerList} starting from {iIterationNumb * AllocationInfo.MaxScanlinesPerList}...");
			}

			if (iterationRest != 0)
			{
				Logger?.Trace($"JobElementID={joeID} Executor={ExecutorId}: execution {execution}/{Executions} -> begin streaming {iterationRest} starting from {iterationNumb * AllocationInfo.MaxScanlinesPerList}...");

				var localListId = AllocationInfo.ListIDs[listId];

				if (!lastGuids.ContainsKey(localListId))
				{
					lastGuids.Add(localListId, Guid.Empty);
				}

				RunStreamPartialList(localListId, bitmapHolder, modelMatrix, markerProfile, iterationNumb * AllocationInfo.MaxScanlinesPerList, iterationRest,
							singleListMode, penNumber, lastGuids);

				Logger?.Trace($"JobElementID={joeID} Executor={ExecutorId}: execution {execution}/{Executions} -> end streaming {iterationRest} scanlines starting from {iterationNumb * AllocationInfo.MaxScanlinesPerList}...");
			}
		}

		/// <summary>
		/// Prepares one chunk as a list with one execution, no native repeat and no sub-master. It
		/// then waits for the list last set on the same hardware ID to finish before SetList
		/// replaces it, and finally sets and executes the chunk. An abort between these steps
		/// leaves the prepared list unset or unexecuted.
		/// </summary>
		private void RunStreamPartialList(int listId, BitmapHolder bitmapHolder, dmat4 modelMatrix, BitmapMarkerProfile markerProfile, int scanlineOffset,
			int scanlineCount, bool singleListMode, int penNumber, IDictionary<int, Guid> lastGuids)
		{
			if (VerifyAbortState("run stream")) return;
			PrepareTimeStopWatch.Start();

			var joeID = ProcessingHolder.JobElementHolder.JobElement.JobElementID;

			// Calculate relative transformation
			var completedModelMatrix = GetRelativeTransformationToScanController(modelMatrix);

			Logger?.Trace($"JobElementID={joeID} Executor={ExecutorId}: preparing list {listId}...");

			// The map is refreshed for every chunk through the extra MOTF callback.
			BuildMotfInformation(modelMatrix, markerProfile, (motfAzimuth, localModelMatrix) =>
				BuildExtraMotfInformation(bitmapHolder, markerProfile, motfAzimuth, localModelMatrix)
			);

			var ioPortCondition = ResolveIOPortCondition();
			// The IO port condition is switched off unless the executor runs as a single list.
			if (!IsSingleList)
			{
				ioPortCondition.UseCondition = false;
			}

			// Build and add JOB element list for a specific scanline
			var listGuid = ScanController.PrepareBitmapGraphicList(bitmapHolder, completedModelMatrix, markerProfile, ioPortCondition, ParentListGuid, penNumber,
											_scanLineMotfDistanceMap, scanlineOffset, scanlineCount, 1, false, singleListMode, null);

			PrepareTimeStopWatch.Stop();

			ListToJobElementMap[listGuid] = ProcessingHolder;
			AllocationInfo.MasterId = Guid.Empty;

			if (lastGuids.ContainsKey(listId) && lastGuids[listId] != Guid.Empty)
			{
				Logger?.Trace($"JobElementID={joeID} Executor={ExecutorId}: waiting streaming list {listId}");

				ScanController.WaitExecution(lastGuids[listId], CancellationToken);

				Logger?.Trace($"JobElementID={joeID} Executor={ExecutorId}: done waiting streaming list {listId}");
			}

			if (VerifyAbortState("run stream")) return;
			SetTimeStopWatch.Start();
			// Set the list
			Logger?.Trace($"JobElementID={joeID} Executor={ExecutorId}: setting list {listId}");
			ScanController.SetList(listGuid, listId, false, true);
			JobElementSetListCalledDelegate?.Invoke(JobElement);
			lastGuids[listId] = listGuid;
			SetTimeStopWatch.Stop();

			if (VerifyAbortState("run stream")) return;

			Logger?.Trace($"JobElementID={joeID} Executor={ExecutorId}: executing list {listId}...");

			ScanController.ExecuteList(listId, true, CancellationToken);
			JobElementExecuteListCalledDelegate?.Invoke(JobElement);
		}

		#endregion
	}
}
