/*
 * Rebuilds paths of a cloned vector-graphic layer so that runs of selected polyline points become
 * commands of a requested type, while unselected stretches stay polylines. The static entry point
 * binds each converter to its command in the cloned layer. Then, for each cloned path, it lines up
 * one converter per command and merges converters whose selection continues across consecutive
 * polylines. It splits each polyline with a selection into parts, converts the flagged parts, and
 * finally empties the path and appends the results in order. Point index -1 stands for a
 * polyline's start point held in SegmentEndPointPair.Item1, and indices 0 upward for its Points. A
 * small holder class pairs a job element holder with its configuration and tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GlmSharp;
using GongSolutions.Wpf.DragDrop;
using Microsoft.Win32;
using MahApps.Metro.IconPacks;
using Prism.Commands;
using Prism.Mvvm;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.InternalPlugin;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.UndoRedo;
using Unity;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Marker.GUI.Plugin;
using Mouse = System.Windows.Input.Mouse;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
	public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget
	{
		private partial class PolylinePointsConverter
		{
			/// <summary>
			/// Cuts the selection into alternating parts that chain end to end from -1 to the last
			/// point: each run of consecutive selected indices becomes a part flagged for
			/// conversion, and the gaps before, between and after runs become unflagged parts.
			/// Example with five points and selection [1,2]: (-1,1) unflagged, (1,2) flagged, (2,4)
			/// unflagged. Needs _selectedPointIndices sorted, which JoinJoinableConverters does
			/// first.
			/// </summary>
			private void CreatePolylineParts(double delta)
			{
				if (_srcCmd is PolyLineMetafileCommand polyline && _selectedPointIndices.Count > 0)
				{
					bool isToJoin = IsToJoin(delta);

					if (isToJoin)
					{
						// On a closed polyline whose selection reaches from the start to the last
						// point, a leading -1 makes the first run begin at the start point, so
						// CheckOnClosedPathSelection can glue it to the run ending at the last
						// point. An already present -1 is just repeated, which AddPolylinePart
						// tolerates.
						_selectedPointIndices.Insert(0, -1);
					}

					int firstI = _selectedPointIndices[0];

					int lastIdx = 0;
					int nextI = 0;
					_polylineParts = new List<PolylinePart>();
					PolylinePart polylinePart;

					// The selection starts after the start point, so the stretch from the start
					// point to the first selected index stays unconverted.
					if (firstI > -1)
					{
						lastIdx = firstI;
						firstI = -1;
						polylinePart = new PolylinePart(firstI, lastIdx, false, 0);
						_polylineParts.Add(polylinePart);
					}
					while (nextI < _selectedPointIndices.Count)
					{
						lastIdx = AddPolylinePart(ref nextI);

						if (nextI < _selectedPointIndices.Count)
						{
							polylinePart = new PolylinePart(lastIdx, _selectedPointIndices[nextI], false, 0);
							_polylineParts.Add(polylinePart);
						}
					}
					int nrOfPoints = polyline.Points.Count;

					// Trailing unselected points up to the last one form a final unconverted part.
					if (lastIdx < nrOfPoints - 1)
					{
						polylinePart = new PolylinePart(lastIdx, nrOfPoints - 1, false, 0);
						_polylineParts.Add(polylinePart);
					}
					// Merging runs first so the closed-path check sees the merged first and last
					// parts.
					JoinAdjacentParts();
					CheckOnClosedPathSelection(delta);
				}
			}

			/// <summary>
			/// Groups selected indices from nextI onward while each is at most one greater than the
			/// last, so [3,4,4,5,8] starting at 3 yields the run 3..5, leaves nextI at the position
			/// of 8 and returns 5.
			/// </summary>
			private int AddPolylinePart(ref int nextI)
			{
				int current = _selectedPointIndices[nextI];
				int tmpFirstIdx = current;
				int lastIdx = tmpFirstIdx;
				int next;
				int i = nextI + 1;
				for (; i < _selectedPointIndices.Count; i++)
				{
					next = _selectedPointIndices[i];
					if (next > lastIdx + 1)
					{
						break;
					}
					lastIdx = next;
				}
				nextI = i;


				// _oldBorderIdx is the selection count the predecessor had before a successor's
				// indices were appended; runs ending beyond that position carry _penAfterJoin as
				// the pen to restore after them, all others carry 0.
				int penAfterJoin = _oldBorderIdx > 0 && nextI > _oldBorderIdx ? _penAfterJoin : 0;
                var polylinePart= new PolylinePart(tmpFirstIdx, lastIdx, true, penAfterJoin);

				_polylineParts.Add(polylinePart);

				return lastIdx;
			}

			/// <summary>
			/// Single-point parts lose their conversion flag, then neighbours with the same flag
			/// meeting at a shared index are merged, and i-- recompares the grown part with its new
			/// neighbour. With five points and selection [1,3], the parts
			/// (-1,1),(1,1),(1,3),(3,3),(3,4) all end unflagged and collapse into (-1,4), so
			/// isolated points are not converted.
			/// </summary>
			private void JoinAdjacentParts()
			{
				for (int i = 0; i < _polylineParts.Count; i++)
				{
					bool hasNext = i < _polylineParts.Count - 1;
					PolylinePart currentPart = _polylineParts[i];
					PolylinePart nextPart = hasNext ? _polylineParts[i + 1] : null;

					currentPart._isToBeConverted = currentPart._isToBeConverted && currentPart._lastIdx - currentPart._firstIdx > 0;
					if(hasNext) nextPart._isToBeConverted = nextPart._isToBeConverted && nextPart._lastIdx - nextPart._firstIdx > 0;

					bool toBeConvertedDifferent = hasNext && currentPart._isToBeConverted != nextPart._isToBeConverted;
					bool adjacentSegments = hasNext && !toBeConvertedDifferent && nextPart._firstIdx == currentPart._lastIdx;

					if (adjacentSegments)
					{
						currentPart._lastIdx = nextPart._lastIdx;
						_polylineParts.Remove(nextPart);
						i--;
					}
				}
			}

			/// <summary>
			/// For a closed selection with several parts, the first part is folded into the last
			/// one: its end becomes firstPart._lastIdx plus the point count, an index past the end
			/// that CreatePolylines wraps. The path location then moves to where the new first part
			/// starts. Example with five points and selection [-1,0,3,4]: parts (-1,0),(0,3),(3,4)
			/// become (0,3),(3,5), and the location becomes Points[0].
			/// </summary>
			private void CheckOnClosedPathSelection(double delta)
			{
				var srcPolyline = (PolyLineMetafileCommand)_srcCmd;

				bool isToJoin = IsToJoin(delta);
				int nrOfParts = _polylineParts.Count;
				if (isToJoin && nrOfParts > 1)
				{
					PolylinePart firstPart = _polylineParts[0];
					PolylinePart secollowingPart = _polylineParts[1];
					PolylinePart lastPart = _polylineParts[nrOfParts - 1];

					lastPart._lastIdx = firstPart._lastIdx + srcPolyline.Points.Count;
					
					_polylineParts.Remove(firstPart);
					_clonedPath.Location = srcPolyline.Points[secollowingPart._firstIdx];
				}
			}

			/// <summary>
			/// True when the start point lies within delta of the last point and the selection
			/// begins at the start or first point and ends at the last point. Reads
			/// _selectedPointIndices[0], so the list must not be empty.
			/// </summary>
			private bool IsToJoin(double delta)
			{
				var srcPolyline = (PolyLineMetafileCommand)_srcCmd;

				dvec3 segP1 = srcPolyline.SegmentEndPointPair.Item1;
				dvec3 segP2 = srcPolyline.Points[srcPolyline.Points.Count - 1];
				bool isSegmentClosed = (segP1 - segP2).Length < delta;
				int lastPointIdx = srcPolyline.Points.Count - 1;
				int lastSelPointIdx = _selectedPointIndices.Count - 1;
				return isSegmentClosed &&
				                (_selectedPointIndices[0] == -1 || _selectedPointIndices[0] == 0) &&
				                _selectedPointIndices[lastSelPointIdx] == lastPointIdx;
			}

			/// <summary>
			/// Builds a new polyline for each part: parts beginning at -1 reuse the source's
			/// segment end pair, others start at Points[_firstIdx] with zero as second end. Points
			/// _firstIdx+1 through _lastIdx follow, and indices past the end wrap by the point
			/// count, so for five points the part (3,5) gets Points[4] then Points[0].
			/// </summary>
			private void CreatePolylines()
			{
				var srcPolyline = (PolyLineMetafileCommand)_srcCmd;

				int nrOfPoints = srcPolyline.Points.Count;
				foreach (PolylinePart part in _polylineParts)
				{
					PolyLineMetafileCommand newPolyline = srcPolyline.CreateEmptyPolyline();
					if (part._firstIdx == -1)
					{
						newPolyline.SegmentEndPointPair = _srcCmd.SegmentEndPointPair;
					}
					else
					{
						newPolyline.SegmentEndPointPair =
							new ValueTuple<dvec3, dvec3>(srcPolyline.Points[part._firstIdx], dvec3.Zero);
					}
					var idx = part._firstIdx + 1;
					while (idx <= part._lastIdx)
					{
						if (idx < srcPolyline.Points.Count)
							newPolyline.AddPoint(srcPolyline.Points[idx]);
						else
							newPolyline.AddPoint(srcPolyline.Points[idx - nrOfPoints]);
						idx++;
					}

					part._srcCmd = newPolyline;
				}
			}

			/// <summary>
			/// Fills each part's _resultCommands. A conversion yielding null leaves the list empty,
			/// and the caller then re-inserts the part's own polyline.
			/// </summary>
			private void ConvertIntoOtherType(Type type)
			{
				// Laser-on works on the whole source polyline instead of the parts: if
				// SplitIntoParts returns a list, a single part holding all its commands replaces
				// every other part.
				if (type == typeof(LaserOnMetafileCommand))
				{
					List<PolyLineMetafileCommand> parts = ((PolyLineMetafileCommand)_srcCmd).SplitIntoParts(_selectedPointIndices);

					if (parts != null)
					{
						PolylinePart part = new PolylinePart(0, 0, true, 0);
						foreach (BaseMetafileCommand cmd in parts)
						{
							part._resultCommands.Add(cmd);
						}

						_polylineParts.Clear();
						_polylineParts.Add(part);
					}
				}
				else
				{
					for (int i = 0; i < _polylineParts.Count; i++)
					{
						PolylinePart polylinePart = _polylineParts[i];

						if (polylinePart._isToBeConverted)
						{
							PolyLineMetafileCommand cmd = polylinePart._srcCmd;

							if (type == typeof(PolyLineMetafileCommand))
							{
								polylinePart._resultCommands.Add(cmd);
								// A positive _nextPen, which only runs from a joined successor can
								// carry, is restored after the polyline.
								if (polylinePart._nextPen > 0)
									polylinePart._resultCommands.Add(new SetPenMetafileCommand{PenNumber = polylinePart._nextPen});
							}
							else
							{
								BaseMetafileCommand convertedCmd;

								if (type == typeof(SetPenMetafileCommand))
								{
									// Pens are compared by absolute value, and the run is wrapped
									// in a switch to _newPen and a switch back to the old pen or
									// to _nextPen. Example: _oldPen 2, _newPen 5, _nextPen 0 gives
									// [SetPen 5, polyline, SetPen 2]; with _oldPen -3, _newPen 3,
									// _nextPen 0, nothing is added around the polyline.
									bool makeColorSet = _newPen != Math.Abs(_oldPen);
									if(makeColorSet)
										polylinePart._resultCommands.Add(new SetPenMetafileCommand{PenNumber = _newPen});
									polylinePart._resultCommands.Add(cmd);
									if (makeColorSet || polylinePart._nextPen != 0)
									{
										int penNum = polylinePart._nextPen == 0
											? Math.Abs(_oldPen)
											: Math.Abs(polylinePart._nextPen);
										polylinePart._resultCommands.Add(new SetPenMetafileCommand{PenNumber = penNum});
									}
								}
								else if (type == typeof(ArcToMetafileCommand))
								{
									convertedCmd = cmd.CreateArc(-1, 0, 100);
									if(convertedCmd!=null) polylinePart._resultCommands.Add(convertedCmd);
								}
								else if (type == typeof(EllipseToMetafileCommand))
								{
									convertedCmd = cmd.CreateEllipse();
									if(convertedCmd!=null) polylinePart._resultCommands.Add(convertedCmd);
								}
								else if (type == typeof(QuadraticCurveToMetafileCommand))
								{
									List < QuadraticCurveToMetafileCommand > convertedCmds = cmd.CreateQuadraticCurves();
									if (convertedCmds != null)
									{
										foreach (BaseMetafileCommand c in convertedCmds)
											polylinePart._resultCommands.Add(c);
									}
								}
								else if (type == typeof(CubicCurveToMetafileCommand))
								{
									List<CubicCurveToMetafileCommand> convertedCmds = cmd.CreateCubicCurves();
									if (convertedCmds != null)
									{
										foreach (BaseMetafileCommand c in convertedCmds)
											polylinePart._resultCommands.Add(c);
									}
								}
							}
						}
					}
				}
			}

			/// <summary>
			/// Distinct layer view models in order of first appearance.
			/// </summary>
			internal static List<LayerViewModel> GetAffectedLayerViewModels(List<PolylinePointsConverter> converters)
			{
				List<LayerViewModel> layerViewModels = new List<LayerViewModel>();
				foreach (PolylinePointsConverter cv in converters)
				{
					if (!layerViewModels.Contains(cv._layerViewModel))
						layerViewModels.Add(cv._layerViewModel);
				}

				return layerViewModels;
			}

			/// <summary>
			/// Edits go to clonedLayer while orgLayer is only read; paths are matched between them
			/// by index, so both layers must list paths in the same order.
			/// </summary>
			internal static void ConvertSelectedPointsToOtherType(List<SelectedMetafileCommand> selectedItems,VectorGraphicLayer orgLayer,VectorGraphicLayer clonedLayer,
				List<PolylinePointsConverter> modifyingConverters,Type type, double delta)
			{
				List<VectorGraphicPath> affectedPathsInOrgLayer = new List<VectorGraphicPath>();
				List<VectorGraphicPath> affectedPathsInClonedLayer = new List<VectorGraphicPath>();
				List<PathViewModel> affectedPathViewModels = new List<PathViewModel>();

				GetAffectedPathsInClonedLayer(orgLayer, clonedLayer, modifyingConverters, affectedPathsInOrgLayer,
					affectedPathsInClonedLayer, affectedPathViewModels);

				foreach (VectorGraphicPath clonewdPath in affectedPathsInClonedLayer)
				{
					int pathIndex = clonedLayer.GetPathIndex(clonewdPath);
					VectorGraphicPath orgPath = orgLayer.Paths[pathIndex];
					List<PolylinePointsConverter> converters = CreateConverterListFromPath(selectedItems,
						orgPath, clonewdPath, modifyingConverters);

					// Order matters: joining needs sorted indices and yields merged polylines, the
					// split cuts them into parts, and conversion fills those parts.
					JoinJoinableConverters(converters);
					SplitPolylinesIntoParts(converters, delta);
					ConvertIntoOtherType(converters, type);
					// The path is emptied and refilled from the converter list, so commands
					// without a converter come back as their own entries. SetPen commands skipped
					// by CreateConverterListFromPath and polylines merged into a predecessor are
					// dropped.
					clonewdPath.RemoveMetafileCommandRange(0, clonewdPath.Commands.Count);

					foreach (PolylinePointsConverter converter in converters)
					{
						if (converter.HasSomethingToConvert)
						{
							foreach (PolylinePart part in converter._polylineParts)
							{
								// Parts without results (unflagged ones or those whose conversion
								// gave null) go back in as the polyline built by CreatePolylines.
								if (part._resultCommands.Count > 0)
								{
									foreach (BaseMetafileCommand cmd in part._resultCommands)
										clonewdPath.InsertMetafileCommand(clonewdPath.Commands.Count, cmd);
								}
								else
								{
									clonewdPath.InsertMetafileCommand(clonewdPath.Commands.Count, part._srcCmd);
								}
							}
						}
						else
						{
							clonewdPath.InsertMetafileCommand(clonewdPath.Commands.Count, converter._srcCmd);
						}
					}
				}
			}

			/// <summary>
			/// Handles only converters of layer. Each gets its original and cloned path by the
			/// stored path index, and its _srcCmd is swapped to the cloned command, so later edits
			/// change the clone. Each cloned path is collected once.
			/// </summary>
			private static void GetAffectedPathsInClonedLayer(VectorGraphicLayer layer, VectorGraphicLayer clonedLayer,
			List<PolylinePointsConverter> converters,
			List<VectorGraphicPath> affectedPathsInOrgLayer, 
			List<VectorGraphicPath> affectedPathsInClonedLayer,
			List<PathViewModel> affectedPathViewModels)
			{
				foreach (PolylinePointsConverter cv in converters)
				{
					int pathIndex = cv._indexOfPathInLayer;
					int cmdIdx = cv._indexOfCmdInPath;

					if (cv._layer == layer)
					{
						cv._orgPath = layer.Paths[pathIndex];
						cv._clonedPath = clonedLayer.Paths[pathIndex];
						cv._srcCmd = cv._clonedPath.Commands[cmdIdx];

						if (!affectedPathsInClonedLayer.Contains(cv._clonedPath))
						{
							affectedPathsInOrgLayer.Add(cv._orgPath);
							affectedPathsInClonedLayer.Add(cv._clonedPath);
							affectedPathViewModels.Add(cv._pathViewModel);
						}
					}
				}
			}

			/// <summary>
			/// Returns one converter per command in path order: the existing converter for the
			/// command, or a new passive one wrapping it. _indexOfCmdInPath is renumbered to the
			/// list position, so the polylines around a skipped SetPen count as successors in
			/// JoinJoinableConverters.
			/// </summary>
			private static List<PolylinePointsConverter> CreateConverterListFromPath(List<SelectedMetafileCommand> selectedItems, VectorGraphicPath orgPath, 
             VectorGraphicPath clonedPath, List<PolylinePointsConverter> converters)
			{
				List<PolylinePointsConverter> srcConvList = new List<PolylinePointsConverter>();

				PolylinePointsConverter srcConv;

				for (int i = 0; i < clonedPath.Commands.Count; i++)
				{
					BaseMetafileCommand cmd = clonedPath.Commands[i];

					srcConv = GetConverterFromCommand(cmd, converters);
					if (srcConv == null)
					{
						if (cmd is SetPenMetafileCommand setPenCmdCopy)
						{
							// Selected items refer to original commands, so the check uses the
							// original at the same index as the cloned one.
							SetPenMetafileCommand setPenCmd = (SetPenMetafileCommand)orgPath.Commands[i];

							// A pen switch between two polylines whose junction is selected on
							// both sides is left out of the list.
							bool found = CheckSetPenOnSurroundingSelectedPolylinePoints(setPenCmd, selectedItems, orgPath);

							if (!found)
							{
								srcConvList.Add(new PolylinePointsConverter(cmd, null, 0, 0)
								{
									_indexOfCmdInPath = srcConvList.Count
								});
							}
						}
						else
						{
							srcConvList.Add(new PolylinePointsConverter(cmd, null, 0, 0)
							{
								_indexOfCmdInPath = srcConvList.Count
							});
						}
					}
					else
					{
						srcConv._indexOfCmdInPath = srcConvList.Count;
						srcConvList.Add(srcConv);
					}
				}

				return srcConvList;
			}

			/// <summary>
			/// Compares by reference and returns the first match or null.
			/// </summary>
			private static PolylinePointsConverter GetConverterFromCommand(BaseMetafileCommand cmd, List<PolylinePointsConverter> converters)
			{
				PolylinePointsConverter converter;
				for (int i = 0; i < converters.Count; i++)
				{
					converter = converters[i];
					if (converter._srcCmd == cmd)
						return converter;
				}
				return null;
			}

			/// <summary>
			/// True only when both neighbours are polylines and the selection holds the
			/// predecessor's last point and the successor's start point, index -1.
			/// </summary>
			private static bool CheckSetPenOnSurroundingSelectedPolylinePoints(SetPenMetafileCommand setPenCmd, List<SelectedMetafileCommand> selectedItems, VectorGraphicPath path)
			{
				BaseMetafileCommand pred = path.GetPredecessor(setPenCmd, typeof(SetPenMetafileCommand));
				BaseMetafileCommand succ = path.GetSuccessor(setPenCmd, typeof(SetPenMetafileCommand));
				if (pred is PolyLineMetafileCommand polylinePred && succ is PolyLineMetafileCommand polylineSucc)
				{
					int polylinePredLastIdx = polylinePred.Points.Count- 1;
					bool isLastInPred = false;
					bool isFirstInSucc = false;
					foreach (SelectedMetafileCommand item in selectedItems)
					{
						if(item.VectorGraphicElement == polylinePred && item.PointIndex==polylinePredLastIdx)
							isLastInPred = true;
						if (item.VectorGraphicElement == polylineSucc && item.PointIndex == -1)
							isFirstInSucc = true;
						if (isLastInPred && isFirstInSucc)
							return true;
					}
				}
				return false;
			}

			// Bei aufeinanderfolgenden Konvertern mit der gleichen VectorGraphicPath muss der nachfolgende an den
			// vorhergehenden angehängt werden
			private static void JoinJoinableConverters(List<PolylinePointsConverter> converters)
			{
				// Sorting lets the first and last entries be read as the selection's ends.
				foreach (PolylinePointsConverter cv in converters)
					cv._selectedPointIndices.Sort();

				// Walking backwards lets a merged converter be compared again with its own
				// predecessor, so chains of polylines collapse into the first one. A join needs
				// the same cloned path, adjacent positions, the predecessor's last point selected
				// and the current start point (-1) selected.
				for (int i = converters.Count - 1; i > 0; i--)
				{
					PolylinePointsConverter prevCv = converters[i - 1];
					PolylinePointsConverter currCv = converters[i];

					if (prevCv.HasSomethingToConvert && currCv.HasSomethingToConvert)
					{
						int lastIdx = prevCv._selectedPointIndices.Count - 1;
						int lastSelectedIdxOfPrev = prevCv._selectedPointIndices[lastIdx];
						int firstSelectedIdxOfCurrent = currCv._selectedPointIndices[0];
						int lastPointIdx = ((PolyLineMetafileCommand)prevCv._srcCmd).Points.Count - 1;

						bool isSuccessor = currCv._indexOfCmdInPath == prevCv._indexOfCmdInPath + 1;

						bool canJoin = prevCv._clonedPath == currCv._clonedPath &&
						               lastPointIdx == lastSelectedIdxOfPrev &&
						               firstSelectedIdxOfCurrent == -1 && isSuccessor;
						if(canJoin)
							JoinWithPredAndAdjustSuccs(converters, i);
					}
				}
			}

			/// <summary>
			/// Appends this polyline's points to the predecessor's polyline and shifts the indices
			/// by the old point count, so -1 lands on the predecessor's last index. Example: a
			/// predecessor with five points and selection [3,4] plus a successor with [-1,0] gives
			/// [3,4,4,5]; the repeated 4 does no harm in AddPolylinePart.
			/// </summary>
			private static void JoinWithPredAndAdjustSuccs(List<PolylinePointsConverter> converters, int idx)
			{
				PolylinePointsConverter predCv = converters[idx - 1];
				PolylinePointsConverter thisCv = converters[idx];

				PolyLineMetafileCommand srcCmd = (PolyLineMetafileCommand)thisCv._srcCmd;
				PolyLineMetafileCommand targetCmd = (PolyLineMetafileCommand)predCv._srcCmd;

				int oldPointCount = targetCmd.Points.Count;

				targetCmd.AddPoints(((PolyLineMetafileCommand)thisCv._srcCmd).Points);

				// Every converter from idx on that still points at the absorbed command, starting
				// with thisCv, is redirected and shifted.
				int i = idx;
				while (i < converters.Count)
				{
					PolylinePointsConverter succCv = converters[i];

					if (succCv._srcCmd != srcCmd)
						break;

					succCv._srcCmd = predCv._srcCmd;

					for (int j = 0; j < succCv._selectedPointIndices.Count; j++)
					{
						succCv._selectedPointIndices[j] += oldPointCount;
					}

					i++;
				}
				// Records where the appended indices begin, for AddPolylinePart's pen handling.
				predCv._oldBorderIdx = predCv._selectedPointIndices.Count;

				// The first join takes the absorbed converter's _oldPen; otherwise the absorbed
				// converter's value is passed on.
				if (predCv._penAfterJoin == 0 && thisCv._penAfterJoin == 0)
					predCv._penAfterJoin = thisCv._penAfterJoin = thisCv._oldPen;
				else
					predCv._penAfterJoin = thisCv._penAfterJoin;

				predCv._selectedPointIndices.AddRange(thisCv._selectedPointIndices);
				converters.Remove(thisCv);
			}

			private static void SplitPolylinesIntoParts(List<PolylinePointsConverter> converters, double delta)
			{
				foreach (PolylinePointsConverter converter in converters)
				{
					if (converter.HasSomethingToConvert)
					{
						converter.CreatePolylineParts(delta);
						converter.CreatePolylines();
					}
				}
			}
			private static void ConvertIntoOtherType(List<PolylinePointsConverter> converters, Type type)
			{
				foreach (PolylinePointsConverter converter in converters)
				{
					if (converter.HasSomethingToConvert)
						converter.ConvertIntoOtherType(type);
				}
			}

			/// <summary>
			/// A stretch of a polyline between two inclusive point indices, with -1 meaning the
			/// start point; _lastIdx may pass the last index after a closed-path wrap.
			/// </summary>
			private class PolylinePart
			{
				internal readonly int _firstIdx;
				internal int _lastIdx;
				internal bool _isToBeConverted;

				/// <summary>
				/// _srcCmd is set by CreatePolylines; _nextPen is the pen to restore after the
				/// part, or 0 for none.
				/// </summary>
				internal PolyLineMetafileCommand _srcCmd = null;
				internal readonly int _nextPen = 0;
				internal readonly List<BaseMetafileCommand> _resultCommands = new List<BaseMetafileCommand>();

				public PolylinePart(int firstIndex, int lastIndex, bool toConv, int nextPen)
				{
					_firstIdx = firstIndex;
					_lastIdx = lastIndex;
					_isToBeConverted = toConv;
					_nextPen = nextPen;
				}
			}
		}

        private class JobElementHolderAndProcessData
        {
	        public JobElementHolder JobElementHolder { get; set; }
	        public MarkableConfiguration MarkableConfiguration { get; set; }
	        public string Tag { get; set; }
	        public bool IsFakeMotfJobElement { get; set; }

	        public JobElementHolderAndProcessData(JobElementHolder jeh, MarkableConfiguration mc, string tag)
	        {
		        JobElementHolder = jeh;
		        MarkableConfiguration = mc;
		        Tag = tag;
		        // False only when the tag starts with '0'; an empty tag throws
		        // IndexOutOfRangeException.
		        IsFakeMotfJobElement = tag[0] != '0';
	        }
        }

    }
}
