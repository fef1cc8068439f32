using System;
using System.Collections.Generic;
using System.Linq;
using GlmSharp;
using MathNet.Numerics.RootFinding;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using Math = System.Math;

namespace OBNELIN.Marker.VectorGraphicElement
{
	/// <summary>
	/// Class for tiling vector graphic elements.
	/// </summary>
	internal class VectorGraphicElementTiler
	{
		/// <summary>
		/// Spaces in regards to the tiling planes.
		/// </summary>
		internal enum Space
		{
			// ReSharper disable once InconsistentNaming UnusedMember.Local
			Negative = 0,
			Neutral = 1,
			Positive = 2,
		}

		/// <summary>
		/// Delta for comparison of the locations in regards to the planes.
		/// </summary>
		private const double _delta = 0.01;

		/// <summary>
		/// Function for creating a new path.
		/// </summary>
		private Func<bool, VectorGraphicPath> _pathFactory;

		/// <summary>
		/// Function for creating a new layer.
		/// </summary>
		private Func<VectorGraphicLayer> _layerFactory;

		/// <summary>
		/// Layer for locations above the lower plane.
		/// </summary>
		private VectorGraphicLayer _layer0;

		/// <summary>
		/// Layer for locations below the upper plane.
		/// </summary>
		private VectorGraphicLayer _layer1;

		/// <summary>
		/// Upper tiling plane in plane equation form.
		/// </summary>
		private dvec4 _upperPlane;

		/// <summary>
		/// Lower tiling plane in plane equation form.
		/// </summary>
		private dvec4 _lowerPlane;

		/// <summary>
		/// Indicates if the element shall be tiled using two planes or not.
		/// </summary>
		private bool _dualBound;

		/// <summary>
		/// Path that holds the output during the splitting process.
		/// </summary>
		private VectorGraphicPath _targetPath;

		/// <summary>
		/// Space of the target path.
		/// </summary>
		private Space _targetSpace;

		/// <summary>
		/// Last location of the path.
		/// </summary>
		private dvec3 _lastPoint;

		/// <summary>
		/// Current pen of the target path.
		/// </summary>
		private int? _currentPen;

		/// <summary>
		/// Tiling plane in plane equation form.
		/// </summary>
		public dvec4 Plane { get; private set; }

		/// <summary>
		/// Constructor.
		/// </summary>
		public VectorGraphicElementTiler()
		{
			InjectDependencies();
		}

		/// <summary>
		/// Injects dependencies into the class instance.
		/// </summary>
		private void InjectDependencies()
		{
			// Factories are resolved once per instance; every new path and layer comes from them.
			_pathFactory = InstanceResolver.Create<Func<bool, VectorGraphicPath>>();
			_layerFactory = InstanceResolver.Create<Func<VectorGraphicLayer>>();
		}

		/// <summary>
		/// Splits the layers into tiled layers using one plane.
		/// </summary>
		/// <param name="layers">Layers of the vector graphic element.</param>
		/// <param name="removeEmptyElements">Indicates whether the tiled elements should be cleared of empty items.</param>
		/// <returns>Tiled layers.</returns>
		internal (IList<VectorGraphicLayer>, IList<VectorGraphicLayer>) SplitLayers(IList<VectorGraphicLayer> layers, bool removeEmptyElements = true)
		{
			var layers0 = new List<VectorGraphicLayer>();
			var layers1 = new List<VectorGraphicLayer>();

			// Each input layer gets exactly one layer in each result list, in the same order,
			// before empty ones are removed.
			DoSplit(layers, () =>
			{
				var left = _layerFactory();
				layers0.Add(left);

				var right = _layerFactory();
				layers1.Add(right);

				return (left, right);
			});

			if (removeEmptyElements)
			{
				RemoveEmptyItems(layers0);
				RemoveEmptyItems(layers1);
			}

			return (layers0, layers1);
		}

		/// <summary>
		/// Generates the tiling plans.
		/// </summary>
		/// <param name="p0">First point on the plane.</param>
		/// <param name="p1">Second point on the plane.</param>
		/// <param name="p2">Third point on the plane.</param>
		/// <param name="transformation">Transformation to apply on the plane.</param>
		/// <param name="deltaPositiveSide">Delta since we want a small margin on the other side.</param>
		/// <param name="deltaNegativeSide">Delta since we want a small margin on the other side.</param>
		internal void GeneratePlanes(dvec3 p0, dvec3 p1, dvec3 p2, dmat4 transformation, double deltaPositiveSide, double deltaNegativeSide)
		{
			// A nonzero margin on either side switches to the two-plane band; the signs of the
			// margins are ignored.
			_dualBound = deltaPositiveSide != 0 || deltaNegativeSide != 0;

			_upperPlane = _lowerPlane = Plane = Utils.GetPlane(p0, p1, p2, transformation);

			if (_dualBound)
			{
				var vec1 = p1 - p0;
				var vec2 = p2 - p0;
				// The margins are measured along the unit normal of the untransformed points, then
				// the offset points are passed through the same transformation as the centre
				// plane.
				var normal = dvec3.Cross(vec1, vec2).Normalized;

				var normalVecPositiveSide = Math.Abs(deltaPositiveSide) * normal;
				var normalVecNegativeSide = -Math.Abs(deltaNegativeSide) * normal;

				_upperPlane = Utils.GetPlane(p0 + normalVecPositiveSide, p1 + normalVecPositiveSide, p2 + normalVecPositiveSide, transformation);
				_lowerPlane = Utils.GetPlane(p0 + normalVecNegativeSide, p1 + normalVecNegativeSide, p2 + normalVecNegativeSide, transformation);
			}
		}

		/// <summary>
		/// Splits the paths of the layers in tiled paths.
		/// </summary>
		/// <param name="layers">Layers of the vector graphic element.</param>
		/// <param name="addLayer">Function to get a new tiled layers.</param>
		private void DoSplit(IList<VectorGraphicLayer> layers, Func<(VectorGraphicLayer, VectorGraphicLayer)> addLayer)
		{
			foreach (var layer in layers)
			{
				var (layerLeft, layerRight) = addLayer();
				_layer0 = layerLeft;
				_layer1 = layerRight;

				_layer0.PenNumber = _layer1.PenNumber = layer.PenNumber;

				foreach (var path in layer.Paths)
				{
					//Store location for setting the path starting point
					_lastPoint = path.Location;

					//Try to figure out where the path is located comparing with the planes
					_currentPen = path.PenNumber;

					// The start point fixes the initial side; a neutral start gets a detached path
					// that is only attached to a layer once a command reveals its side.
					_targetSpace = GetSpaceDualBound(_lastPoint);

					if (_targetSpace == Space.Positive)
						_targetPath = _layer0.AddPath(_lastPoint);
					else if (_targetSpace == Space.Negative)
						_targetPath = _layer1.AddPath(_lastPoint);
					else
					{
						// Detached neutral path; whichever step first decides its side appends it
						// to a layer.
						_targetPath = _pathFactory(false);
						_targetPath.Location = _lastPoint;
					}

					//Apply current pen
					_targetPath.PenNumber = path.PenNumber;

					foreach (var metafileCommand in path.Commands)
					{
						switch (metafileCommand)
						{
							case PolyLineMetafileCommand polyLineCommand:
								//PolyLne - iterate through all points
								SplitPolyLine(polyLineCommand);
								continue;
							case ArcToMetafileCommand _:
								//Arc - check if a location is beyond the plane
								SplitCurve(metafileCommand, 2, (command, angle) =>
								{
									var arcCommand = (ArcToMetafileCommand)command;

									var diffRotated = (arcCommand.SegmentEndPointPair.Item1.xy - arcCommand.CenterPoint.xy).Rotated(angle);

									return new dvec3(arcCommand.CenterPoint.xy + diffRotated, arcCommand.CenterPoint.z);
								}, () => (true, null));
								continue;
							case EllipseToMetafileCommand _:
								//Ellipse - check if a location is beyond the plane
								SplitCurve(metafileCommand, 2, (command, angle) =>
								{
									var ellipseCommand = (EllipseToMetafileCommand)command;

									return EllipseArithmetic.GetEllipseArcEndPoint(angle, ellipseCommand.OrientationAngle, ellipseCommand.AxesRatio, ellipseCommand.CenterPoint, ellipseCommand.SegmentEndPointPair.Item1);
								}, () => (true, null));
								continue;
							case CubicCurveToMetafileCommand _:
							case QuadraticCurveToMetafileCommand _:
								// A plane can cross a cubic Bezier curve at most three times and a
								// quadratic one at most twice.
								var maxIntersections = metafileCommand is CubicCurveToMetafileCommand ? 3 : 2;

								SplitCurve(metafileCommand, maxIntersections, (command, t) => BezierArithmetic.GetPoint(t, command), () =>
								{
									bool? currentOutsideAbove = null;
									for (var i = 0; i < metafileCommand.PointCount; i++)
									{
										// The target space does not change inside this loop, so
										// the first control point off the plane decides the side,
										// and only while the path is still neutral.
										var currentSpace = _targetSpace;

										var locationSpace = GetSpaceDualBound(metafileCommand[i]);

										if (locationSpace == Space.Neutral || locationSpace == currentSpace)
											continue;

										if (currentSpace == Space.Neutral)
											currentOutsideAbove = locationSpace == Space.Positive;
										else
											break;
									}

									return (true, currentOutsideAbove);
								});
								continue;
							case SetPenMetafileCommand setPenCommand:
								// The pen is remembered so paths started after a split continue
								// with the same pen.
								_currentPen = setPenCommand.PenNumber;
								break;
						}

						//Copy the command into the tiling layer
						_targetPath.CopyAndAppendMetafileCommands(new List<BaseMetafileCommand> { metafileCommand });
					}

					// A path that never left the neutral zone is placed in the first layer.
					if (_targetSpace == Space.Neutral)
						_layer0.AppendPath(_targetPath);
				}
			}
		}

		/// <summary>
		/// Splits a command ordinarily into two new commands.
		/// </summary>
		/// <param name="metafileCommand">Command to Split.</param>
		/// <param name="maxIntersections">Maximum number of intersections possible with a plane.</param>
		/// <param name="getPoint">Point getter function.</param>
		/// <param name="getSplit">Split evaluation function.</param>
		private void SplitCurve(BaseMetafileCommand metafileCommand, int maxIntersections, Func<BaseMetafileCommand, double, dvec3> getPoint, Func<(bool doManualSplit, bool? currentOutsideAbove)> getSplit)
		{
			if (maxIntersections == 0) return;

			var (doManualSplit, currentOutsideAbove) = getSplit();

			var placeAdditional = false;
			if (doManualSplit)
			{
				List<double> intersections;

				//Do split
				if (_dualBound)
				{
					currentOutsideAbove = null;

					switch (_targetSpace)
					{
						case Space.Negative:
							//If below lower place the split from above into the upper space
							intersections = GetFilteredIntersections(_upperPlane, metafileCommand, x => getPoint(metafileCommand, x), maxIntersections);
							placeAdditional = true;
							break;
						case Space.Positive:
							//If above upper place the split from below into the lower space
							intersections = GetFilteredIntersections(_lowerPlane, metafileCommand, x => getPoint(metafileCommand, x), maxIntersections);
							break;
						default:
							// Case Neutral:
							//If inside the tiling bounds double check first which plane is intersected first and then place it into the correct location depending on that intersection
							var tempIntersections = GetFilteredIntersections(_upperPlane, metafileCommand, x => getPoint(metafileCommand, x), maxIntersections);
							var tempIntersections2 = GetFilteredIntersections(_lowerPlane, metafileCommand, x => getPoint(metafileCommand, x), maxIntersections);

							if (tempIntersections.Any() && tempIntersections2.Any())
							{
								// The plane crossed first along the curve decides the side:
								// leaving through the upper plane keeps the path above, so the
								// remaining crossings of that plane switch back and forth starting
								// with the additional side.
								if (Math.Abs(tempIntersections[0]) < Math.Abs(tempIntersections2[0]))
								{
									// The first crossing only leaves the neutral band and needs no
									// split of its own, so it is skipped.
									intersections = tempIntersections.Skip(1).ToList();
									placeAdditional = true;
								}
								else
									intersections = tempIntersections2.Skip(1).ToList();
							}
							else
							{
								intersections = new List<double>();

								if (tempIntersections.Any())
								{
									_layer0.AppendPath(_targetPath);
									_targetSpace = Space.Positive;
								}
								else if (tempIntersections2.Any())
								{
									_layer1.AppendPath(_targetPath); 
									_targetSpace = Space.Negative;
								}
							}

							break;
					}
				}
				else
				{
					intersections = GetFilteredIntersections(Plane, metafileCommand, x => getPoint(metafileCommand, x), maxIntersections);

					var currentSpace = _targetSpace;

					if (currentSpace == Space.Neutral)
					{
						// Without a crossing, the midpoint of the full sweep (or t = 0.5 for
						// Bezier curves) is probed; with a crossing, the midpoint before the first
						// one, so the probe lies on the neutral start's side.
						var t = intersections.Any()
							? intersections[0] / 2
							: (metafileCommand is ArcToMetafileCommand a
								? a.Angle
								: (metafileCommand is EllipseToMetafileCommand b
									? b.SweepAngle
									: 1)) / 2;

						var (splitResultA, splitResultB) = DoSplitCurve(metafileCommand, t, 0);

						//Evaluate for below or above
						if (splitResultA != null)
							placeAdditional = GetSpaceSingleBound(Plane, splitResultA.SegmentEndPointPair.Item2) == Space.Positive;
						else if (splitResultB != null)
							placeAdditional = GetSpaceSingleBound(Plane, splitResultB.SegmentEndPointPair.Item2) == Space.Negative;

						// If the probe split produced a degenerate part, the curve is treated as
						// not crossing the plane at all.
						if (splitResultA == null || splitResultB == null)
							intersections.Clear();

						if (placeAdditional)
						{
							_layer0.AppendPath(_targetPath);
							_targetSpace = Space.Positive;
						}
						else
						{
							_layer1.AppendPath(_targetPath);
							_targetSpace = Space.Negative;
						}

						// After assigning the neutral start to one side, the next crossing must
						// move the path to the opposite side.
						placeAdditional = !placeAdditional;
						currentOutsideAbove = null;
					}
					else
					{
						//Try to determine above below the next path
						placeAdditional = currentSpace == Space.Negative;

						//Determine above or below the next path
						var nextSpace = GetSpaceSingleBound(Plane, metafileCommand.SegmentEndPointPair.Item2);
						if (nextSpace != Space.Neutral && nextSpace != _targetSpace)
							currentOutsideAbove = nextSpace == Space.Positive;
					}
				}

				if (intersections.Count == 0)
				{
					doManualSplit = false;

					if (currentOutsideAbove != null)
					{
						ChangePath(currentOutsideAbove.Value);
						currentOutsideAbove = null;
					}
				}
				else
				{
					//Split the command
					double lastIntersection = 0;
					var currentMetafileCommand = metafileCommand;
					for (int i = 0; i < intersections.Count; i++)
					{
						//To add a third layer simply limit this to one iteration at this point but this will come with anomalies
						if (_dualBound && i == 1)
						{
							SplitCurve(currentMetafileCommand, maxIntersections - i, getPoint, getSplit);
							return;
						}

						var intersection = intersections[i];

						// Arc and ellipse splits take a relative angle, so the sweep already
						// consumed by earlier splits is subtracted from the absolute intersection
						// parameter.
						var (splitResultA, splitResultB) = DoSplitCurve(currentMetafileCommand, intersection - lastIntersection, lastIntersection);

						currentMetafileCommand = splitResultB;

						if (splitResultA != null)
							_targetPath.AddMetafileCommand(splitResultA);

						ChangePath(placeAdditional);
						placeAdditional = !placeAdditional;

						lastIntersection = intersection;
					}

					if (currentMetafileCommand != null)
						_targetPath.AddMetafileCommand(currentMetafileCommand);
				}
			}

			if (!doManualSplit)
			{
				//Copy the command into the tiling layer
				_targetPath.CopyAndAppendMetafileCommands(new List<BaseMetafileCommand> { metafileCommand });

				if (currentOutsideAbove != null)
					ChangePath(currentOutsideAbove.Value);
			}

			//Set point for path creation
			_lastPoint = metafileCommand.SegmentEndPointPair.Item2;
		}

		/// <summary>
		/// Splits a curve metafile command into two new metafile commands.
		/// </summary>
		/// <param name="curve">Curve metafile command.</param>
		/// <param name="t">Location parameter of the intersection.</param>
		/// <param name="tOld">Previous location parameter of an intersection.</param>
		/// <returns>Tuple of the new metafile commands.</returns>
		private (BaseMetafileCommand, BaseMetafileCommand) DoSplitCurve(BaseMetafileCommand curve, double t, double tOld)
		{
			BaseMetafileCommand resultA;
			BaseMetafileCommand resultB;

			switch (curve)
			{
				case ArcToMetafileCommand arcCommand:
					resultA = new ArcToMetafileCommand
					{
						Angle = t,
						CenterPoint = arcCommand.CenterPoint,
					};
					// The first part starts at the current end of the target path, so the split
					// must happen before anything else is appended.
					resultA.UpdateEndPoint(_targetPath.EndPoint);

					resultB = new ArcToMetafileCommand
					{
						Angle = arcCommand.Angle - t,
						CenterPoint = arcCommand.CenterPoint,
						SegmentEndPointPair = (resultA.SegmentEndPointPair.Item2, arcCommand.SegmentEndPointPair.Item2),
					};

					// Parts with a sweep below the delta are dropped as degenerate; null then
					// means nothing is emitted for that part.
					if (Math.Abs(t) < _delta)
						resultA = null;

					if (Math.Abs(((ArcToMetafileCommand)resultB).Angle) < _delta)
						resultB = null;

					break;
				case EllipseToMetafileCommand ellipseCommand:
					EllipseArithmetic.SplitMetafileCommand(t, ellipseCommand, out var splitResultA, out var splitResultB);

					resultA = Math.Abs(splitResultA.SweepAngle) < _delta ? null : splitResultA;
					resultB = Math.Abs(splitResultB.SweepAngle) < _delta ? null : splitResultB;

					break;
				case QuadraticCurveToMetafileCommand _:
				case CubicCurveToMetafileCommand _:
					//Use de Casteljau's algorithm
					BezierArithmetic.SplitMetafileCommand(t / (1 - tOld), curve, out resultA, out resultB);

					break;
				default:
					throw new ArgumentException(string.Format("Unsupported type for splitting curve: {0}", curve.GetType()));
			}

			return (resultA, resultB);
		}

		/// <summary>
		/// Splits a polyline into tiled polyline metafile commands.
		/// </summary>
		/// <param name="lineToMetafileCommand">Polyline to split.</param>
		private void SplitPolyLine(PolyLineMetafileCommand lineToMetafileCommand)
		{
			for (var i = 0; i < lineToMetafileCommand.Points.Count; i++)
			{
				//Iterate through points
				var point = lineToMetafileCommand.Points[i];

				var pointSpace = GetSpaceDualBound(point);

				if (pointSpace == Space.Neutral || pointSpace == _targetSpace)
				{
					_targetPath.LineTo(point);
					_lastPoint = point;

					continue;
				}

				//Location is not part of the space
				//Before the first was neither above not below, thus set the current path to the space of the location
				if (_targetSpace == Space.Neutral)
				{
					// A neutral path is attached to the side of the first point that leaves the
					// neutral zone; no cut is needed because the path had not yet been on the
					// other side.
					if (pointSpace == Space.Positive)
						_layer0.AppendPath(_targetPath);
					else
						_layer1.AppendPath(_targetPath);

					_targetPath.LineTo(point);

					_lastPoint = point;
					_targetSpace = pointSpace;
				}
				else
				{
					//Determine intersection point and launch a new path for the remaining definitions
					var direction = point - _lastPoint;

					//Comparator for determining tiling bounds
					var usedPlane = pointSpace == Space.Positive ? _upperPlane : _lowerPlane;

					// A zero denominator means the segment is parallel to the plane; the division
					// then gives infinity, which is rejected below.
					var denominator = dvec3.Dot(direction, usedPlane.xyz);

					//Calculate intersect between direction plane
					var t = -dvec4.Dot(new dvec4(point, 1), usedPlane) / denominator;

					if (double.IsInfinity(t))
						throw new ArithmeticException("Error splitting polyline. No intersection found.");

					//Compose remaining definition of path
					var intersectPoint = point + t * direction;

					_targetPath.LineTo(intersectPoint);

					// The cut point starts the new path so both halves stay connected at the
					// plane.
					_targetPath = pointSpace == Space.Positive ? _layer0.AddPath(intersectPoint) : _layer1.AddPath(intersectPoint);

					_targetPath.PenNumber = _currentPen;

					_targetPath.LineTo(point);

					_targetSpace = pointSpace;
					_lastPoint = point;
				}
			}
		}

		/// <summary>
		/// Changes paths within the double layer approach.
		/// </summary>
		/// <param name="newSidePositive">New target space.</param>
		private void ChangePath(bool newSidePositive)
		{
			// The new path must start where the current one ended.
			_lastPoint = _targetPath.EndPoint;

			if (_targetSpace == Space.Neutral)
			{
				if (newSidePositive)
				{
					_layer0.AppendPath(_targetPath);

					_targetPath = _layer1.AddPath(_lastPoint);
				}
				else
				{
					_layer1.AppendPath(_targetPath);

					_targetPath = _layer0.AddPath(_lastPoint);
				}

				newSidePositive = !newSidePositive;
			}
			else
				_targetPath = _targetSpace == Space.Positive ? _layer1.AddPath(_lastPoint) : _layer0.AddPath(_lastPoint);

			_targetSpace = newSidePositive ? Space.Positive : Space.Negative;
			_targetPath.PenNumber = _currentPen;
		}

		/// <summary>
		/// Determines intersections with a plane.
		/// </summary>
		/// <param name="plane">Plane in plane equation form.</param>
		/// <param name="command">Command to intersect.</param>
		/// <param name="getPoint">Point getter function.</param>
		/// <param name="maxIntersections">Maximum number of intersections possible with a plane.</param>
		/// <returns>List of parameter of the intersections.</returns>
		private List<double> GetFilteredIntersections(dvec4 plane, BaseMetafileCommand command, Func<double, dvec3> getPoint, int maxIntersections)
		{
			double lowerBound = 0, upperBound = 1;

			if (command is ArcToMetafileCommand arcCommand)
			{
				// Arcs and ellipses are parameterised by angle from zero to their signed sweep,
				// Bezier curves by t in [0, 1].
				lowerBound = Math.Min(arcCommand.Angle, 0);
				upperBound = Math.Max(arcCommand.Angle, 0);
			}
			else if (command is EllipseToMetafileCommand ellipseCommand)
			{
				lowerBound = Math.Min(ellipseCommand.SweepAngle, 0);
				upperBound = Math.Max(ellipseCommand.SweepAngle, 0);
			}

			var results = GetIntersections(plane, lowerBound, upperBound, getPoint, maxIntersections);

			//Recheck for number of double intersections: Non intersections only pass first test due to rounding errors
			if (results.Count < maxIntersections)
			{
				// Iterating backwards keeps the indices of roots not yet checked valid while
				// entries are removed.
				for (var i = results.Count; --i >= 0;)
				{
					var intersection = results[i];
					var upperBoundLocal = (intersection + (i == results.Count - 1 ? upperBound : results[i + 1])) / 2;
					var lowerBoundLocal = (intersection + (i == 0 ? lowerBound : results[i - 1])) / 2;

					//Try to figure out if there exit an intersection in between
					//By splitting the current range into 2 subranges and using the above approach
					var upperLocationBelowAbove = GetSpaceSingleBound(plane, getPoint(upperBoundLocal));
					var lowerLocationBelowAbove = GetSpaceSingleBound(plane, getPoint(lowerBoundLocal));

					//If location below-above classification is the same, then no intersection
					if (upperLocationBelowAbove == lowerLocationBelowAbove)
						results.RemoveAt(i);
				}
			}

			return results;
		}

		/// <summary>
		/// Determines intersections with a plane.
		/// </summary>
		/// <param name="plane">Plane in plane equation form.</param>
		/// <param name="lowerBound">Lower bound of the parameter.</param>
		/// <param name="upperBound">Upper bound of the parameter.</param>
		/// <param name="getPoint">Point getter function.</param>
		/// <param name="maxIntersections">Maximum number of intersections possible with a plane.</param>
		/// <returns>List of parameter of the intersections.</returns>
		private List<double> GetIntersections(dvec4 plane, double lowerBound, double upperBound, Func<double, dvec3> getPoint, int maxIntersections)
		{
			//Compose intersection algorithm
			var results = new List<double>();

			int iterations = 0;

			var delta = 0.1;

			var denominator = Math.Sqrt(plane.x * plane.x + plane.y * plane.y + plane.z * plane.z);

			void SolverFunction(double min, double max)
			{
				// Recursion stops once the maximum possible number of roots is found or after
				// about 100 solver calls, bounding the cost for curves lying close to the plane.
				if (results.Count == maxIntersections || iterations > 100)
					return;

				iterations++;

				//solve parameterized plane-curve intersect
				Func<double, double> getDistance = t =>
				{
					var point = getPoint(t);

					return (plane.x * point.x + plane.y * point.y + plane.z * point.z + plane.w) / denominator;
				};

				var xTolerance = 1e-6;

				// The interval is shrunk by the tolerance so a root already found at its boundary
				// is not found again.
				var x1 = min + xTolerance;
				var x2 = max - xTolerance;

				if (x2 <= x1)
					return;

				if (!ZeroCrossingBracketing.Reduce(getDistance, ref x1, ref x2, 1000))
					return;

				var f1 = getDistance(x1);
				var f2 = getDistance(x2);

				if (!Brent.TryFindRoot(getDistance, x1, x2, xTolerance, 10000, out var root))
					return;

				var f = getDistance(root);

				// Brent can converge to a sign change that is not a zero; only results within 0.1
				// units of the plane count as intersections. The negated comparison also rejects
				// NaN.
				if (!(f <= delta))
					return;

				//Root found
				//Check bounds via Ellipse for validity within the range
				if (root >= lowerBound && root <= upperBound)
					if (!results.Any(x => Math.Abs(root - x) < xTolerance))
						results.Add(root);

				// Both sides of the root are searched again to find further crossings in the
				// sub-intervals.
				SolverFunction(min, root);
				SolverFunction(root, max);
			}

			SolverFunction(lowerBound, upperBound);
			
			// Intersections are ordered by distance from parameter zero, so for a negative arc or
			// ellipse sweep the nearest crossing along the sweep comes first, as the splitting
			// loop expects.
			return results.OrderBy(Math.Abs).ToList();
		}

		/// <summary>
		/// Gets the above-below classification of a location in regards to the tiling plane.
		/// </summary>
		/// <param name="plane">Plane in plane equation form.</param>
		/// <param name="point">Location to classify.</param>
		/// <returns>Classification of the location.</returns>
		internal Space GetSpaceSingleBound(dvec4 plane, dvec3 point)
		{
			var distance = Utils.GetPointPlaneDistance(plane, point);

			if (Math.Abs(distance) < _delta)
				return Space.Neutral;

			return distance > 0 ? Space.Positive : Space.Negative;
		}

		/// <summary>
		/// Gets the above-below classification of a location in regards to the tiling planes.
		/// </summary>
		/// <param name="point">Location to classify.</param>
		/// <returns>Classification of the location.</returns>
		internal Space GetSpaceDualBound(dvec3 point)
		{
			if (!_dualBound)
			{
				var distance = Utils.GetPointPlaneDistance(Plane, point);

				if (Math.Abs(distance) < _delta)
					return Space.Neutral;

				return distance > 0 ? Space.Positive : Space.Negative;
			}

			//Check for above
			var upperBoundDistance = Utils.GetPointPlaneDistance(_upperPlane, point);

			// Points within the delta of the upper plane or above it count as above, so a point in
			// the band near a boundary is never neutral; neutral means strictly inside the band
			// between the planes.
			if (upperBoundDistance > -_delta)
				return Space.Positive;

			var lowerBoundDistance = Utils.GetPointPlaneDistance(_lowerPlane, point);

			if (lowerBoundDistance < _delta)
				return Space.Negative;

			return Space.Neutral;
		}

		/// <summary>
		/// Removes empty paths and layers.
		/// </summary>
		/// <param name="items">Layers.</param>
		internal static void RemoveEmptyItems(List<VectorGraphicLayer> items)
		{
			// Iterating backwards lets items be removed without skipping the next entry.
			for (int layerIndex = items.Count; --layerIndex >= 0;)
			{
				var layer = items[layerIndex];

				for (var pathIndex = layer.Paths.Count; --pathIndex >= 0;)
				{
					if (layer.Paths[pathIndex].IsEmpty())
						layer.RemovePath(pathIndex, true);
				}

				if (layer.IsEmpty())
				{
					items.RemoveAt(layerIndex);
					// Removed layers are disposed because they are no longer part of any result
					// list.
					layer.Dispose();
				}
			}
		}
	}
}
