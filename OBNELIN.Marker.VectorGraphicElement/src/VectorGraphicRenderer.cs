using SkiaSharp;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;

using GlmSharp;

using OBNELIN.Marker.Common;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.Profile;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommandWrapper;

#nullable enable
namespace OBNELIN.Marker.VectorGraphicElement {
	/// <summary>
	/// Provides methods for rendering vector graphics.
	/// </summary>
	internal class VectorGraphicRenderer
	{
		/// <summary>
		/// Constructs an instance of the VectorGraphicRenderer class.
		/// </summary>
		public VectorGraphicRenderer()
		{
			this.InjectDependencies();
		}

		/// <summary>
		/// Sets up instances of any required dependencies.
		/// </summary>
		private void InjectDependencies()
		{
			this._metafileCommandWrapperFactory = InstanceResolver.Create<Func<BaseMetafileCommand, Func<dvec3, SKPoint>, BaseMetafileCommandWrapper>>();
			this._metafileCommandFactory = InstanceResolver.Create<Func<Type, BaseMetafileCommand>>();
		}

		/// <summary>
		/// Determines the bounding box of a given path.
		/// </summary>
		/// <param name="transformation">Transformation matrix applied to the path when calculating the bounding box.</param>
		/// <param name="paths">Collection of paths to calculate the bounding box of.</param>
		/// <returns>The bounding box of the given path.</returns>
		public Cuboid GetBoundingBox(dmat4 transformation, IEnumerable<VectorGraphicPath> paths)
		{
			dvec3 min = dvec3.MaxValue; // First point
			dvec3 max = dvec3.MinValue; // Last point

			// An identity matrix skips the matrix multiply for each path start point.
			bool hasTransformation = !(transformation is dmat4 t && t == dmat4.Identity);

			dvec2 scaleAbs = Utils.GetScaleAbs(transformation);
			// Nonuniform is true when the absolute X and Y scale differ. It is passed on as
			// isDistorted.
			bool nonUniform = scaleAbs.x != scaleAbs.y;

			// Look at controlpoints to determine bounding box of the element
			foreach (VectorGraphicPath path in paths)
			{
				// Extend bounding box by the start point of this path
				dvec3 point = hasTransformation ? (transformation * new dvec4(path.Location, 1)).xyz : path.Location;
				min = dvec3.Min(point, min);
				max = dvec3.Max(point, max);

				foreach (BaseMetafileCommand command in path.Commands)
					this.GetCommmandBoundingBox(transformation, nonUniform, command, ref min, ref max);
			}

			// Check bounds for invalid min and max values
			if (min.x == double.MaxValue ||
				min.y == double.MaxValue ||
				min.z == double.MaxValue ||
				max.x == double.MinValue ||
				max.y == double.MinValue ||
				max.z == double.MinValue) return new Cuboid();

			// Take the min and max control points to create and return a cuboid
			return new Cuboid(min.x, min.y, min.z, max.x - min.x, max.y - min.y, max.z - min.z);
		}

		/// <summary>
		/// Determines the bounding box of a given command.
		/// </summary>
		/// <param name="transformation">Transformation matrix applied to the path when calculating the bounding box.</param>
		/// <param name="command">The command to calculate the bounding box of.</param>
		/// <returns>The bounding box of the command.</returns>
		public Cuboid GetBoundingBox(dmat4 transformation, BaseMetafileCommand command)
		{
			// Initialise candidate max and min points
			dvec3 min = Utils.TransformPoint(command.SegmentEndPointPair.Item1, transformation, true);
			// Min and max start at the transformed segment start, so a command that adds no points
			// still yields a zero-size box at that point.
			dvec3 max = min;

			dvec2 scaleAbs = Utils.GetScaleAbs(transformation);
			bool nonUniform = scaleAbs.x != scaleAbs.y;

			this.GetCommmandBoundingBox(transformation, nonUniform, command, ref min, ref max);

			// Check bounds for invalid min and max values
			if (min.x == double.MaxValue ||
				min.y == double.MaxValue ||
				min.z == double.MaxValue ||
				max.x == double.MinValue ||
				max.y == double.MinValue ||
				max.z == double.MinValue) return new Cuboid();

			// Take the min and max control points to create and return a cuboid
			return new Cuboid(min.x, min.y, min.z, max.x - min.x, max.y - min.y, max.z - min.z);
		}

		/// <summary>
		/// Determines the bounding box of a given command.
		/// </summary>
		/// <param name="transformation">Transformation matrix applied to the path when calculating the bounding box.</param>
		/// <param name="command">The command to calculate the bounding box of.</param>
		/// <param name="min">The minimum x, y, and z values currently in the bounding box. This is updated by the method.</param>
		/// <param name="max">The maximum x, y, and z values currently in the bounding box. This is updated by the method.</param>
		/// <returns>The bounding box of the command.</returns>
		private void GetCommmandBoundingBox(dmat4 transformation, bool isDistorted, BaseMetafileCommand command, ref dvec3 min, ref dvec3 max)
		{
			// Local function wrap over TransformPoint using the given transformation matrix
			static dvec3 GetTransformed3DCoordinate(dvec3 point, ref BoundingLocals locals) =>
				Utils.TransformPoint(point, locals.transformation, true);

			// Local function that updates the local min and max 3D coordinates
			static void UpdateLocalMinMax(dvec3 point, ref BoundingLocals locals)
			{
				locals.localMin = dvec3.Min(point, locals.localMin);
				locals.localMax = dvec3.Max(point, locals.localMax);
			}

			// Local function that updates the local min and max 3D coordinates
			static void UpdateLocalMinMaxRect(Rect3D r, ref BoundingLocals locals)
			{
				UpdateLocalMinMax(new(r.X, r.Y, r.Z), ref locals);
				UpdateLocalMinMax(new(r.X + r.SizeX, r.Y + r.SizeY, r.Z + r.SizeZ), ref locals);
			}

			// The running bounds are copied into a struct that the static local functions take by
			// ref, so they need no captured variables.
			var bounding = new BoundingLocals
			{
				transformation = transformation,
				localMin = min,
				localMax = max
			};

			// Handle different types of commands
			switch (command)
			{
				case BasePolyLineMetafileCommand polyline:
					foreach (dvec3 p in polyline.Points)
						UpdateLocalMinMax(GetTransformed3DCoordinate(p, ref bounding), ref bounding);
					break;
				case QuadraticCurveToMetafileCommand quadraticCurve:
					Rect3D qRect = QuadraticBezier3D.QuadraticBezierBoundingBox(
						GetTransformed3DCoordinate(command.SegmentEndPointPair.Item1, ref bounding),
						GetTransformed3DCoordinate(quadraticCurve.ControlPoint, ref bounding),
						GetTransformed3DCoordinate(quadraticCurve.EndPoint, ref bounding));

					UpdateLocalMinMaxRect(qRect, ref bounding);
					break;
				case CubicCurveToMetafileCommand cubicCurve:
					Rect3D cRect = CubicBezier3D.CubicBezierBoundingBox(
						GetTransformed3DCoordinate(command.SegmentEndPointPair.Item1, ref bounding),
						GetTransformed3DCoordinate(cubicCurve.FirstControlPoint, ref bounding),
						GetTransformed3DCoordinate(cubicCurve.SecondControlPoint, ref bounding),
						GetTransformed3DCoordinate(cubicCurve.EndPoint, ref bounding));

					UpdateLocalMinMaxRect(cRect, ref bounding);
					break;
				case SetBitmapMetafileCommand setBitmap:
					dvec3 posMin = GetTransformed3DCoordinate(setBitmap.Position, ref bounding);
					// The bitmap box is built from its two transformed corners. The corners are
					// ordered so the size is never negative, even under a mirroring or rotating
					// transform.
					dvec3 posMax = GetTransformed3DCoordinate(setBitmap.Position + setBitmap.Size, ref bounding);
					dvec3 sizeDiff = posMax - posMin;
					dvec3 rectOrigin = dvec3.Min(posMin, posMax);

					Rect3D rect = new(rectOrigin.x, rectOrigin.y, rectOrigin.z, Math.Abs(sizeDiff.x), Math.Abs(sizeDiff.y), Math.Abs(sizeDiff.z));
					UpdateLocalMinMaxRect(rect, ref bounding);
					break;
				case ArcToMetafileCommand arc:
					// Arcs are given to the ellipse bounding routine with orientation 0 and axes
					// ratio 1, which makes them circles. The untransformed points go in together
					// with the matrix.
					Rect3D arcRect = Ellipse3D.GetEllipseArcBoundingBox(arc.SegmentEndPointPair.Item1, arc.CenterPoint, arc.Angle, 0, 1, bounding.transformation, arc.IsHelix);
					UpdateLocalMinMaxRect(arcRect, ref bounding);
					break;
				case EllipseToMetafileCommand ellipse:
					Rect3D ellipseRect = Ellipse3D.GetEllipseArcBoundingBox(ellipse.SegmentEndPointPair.Item1, ellipse.CenterPoint, ellipse.SweepAngle, ellipse.OrientationAngle, ellipse.AxesRatio, bounding.transformation, ellipse.IsHelix);
					UpdateLocalMinMaxRect(ellipseRect, ref bounding);
					break;
				case SetDataMetafileCommand:
				case LaserOnMetafileCommand:
				case LaserOffMetafileCommand:
				case SetPenMetafileCommand:
				// Commands that do not move the beam add nothing to the bounds. Any other unknown
				// type throws, so every new command type must be listed here.
				case HardwareTriggerMetafileCommand: break;
				default:
					throw new ArgumentException($"Unknown command type: {command.GetType()}");
			}

			min = bounding.localMin;
			max = bounding.localMax;
		}

		/// <summary>
		/// Exports the collection of <see cref="VectorGraphicPathWrapper"/>s as an <see cref="JobElementPanel"/> for display.
		/// </summary>
		public JobElementPanel ExportAsUIElement(IList<VectorGraphicPathWrapper> pathWrappers, Dictionary<VectorGraphicPath, VectorGraphicLayer> pathMap, RenderSettings renderSettings)
		{
			// Print thin black line for not marked element
			bool shouldMarkNotMarked = true;
			double thickness = renderSettings.StrokeThickness;

			// Create projection matrix
			dmat4 p = Utils.GetProjectionMatrix(renderSettings.Projection, false);

			dvec3 currentScale = dvec3.Ones;
			dvec3 currentRotationRaw = dvec3.Zero;
			// The current scale and rotation are read from the model matrix only when the settings
			// do not give both. Only the rotation is used afterwards.
			if (!(renderSettings.Scale.HasValue && renderSettings.Rotation.HasValue))
				Utils.GetScaleAbsRotation3D(renderSettings.ModelMatrix, renderSettings.FlippedAxes, out currentScale, out currentRotationRaw);

			dvec3 rotationRaw = renderSettings.Rotation.GetValueOrDefault(currentRotationRaw);

			// Create render matrix
			dmat4 m = p * renderSettings.ModelMatrix * dmat4.Scale(renderSettings.PixelScale);
			double rotation = Utils.ProjectRotation(rotationRaw, renderSettings.Projection);
			dmat4 rotated = dmat4.RotateZ(-rotation) * m;
			// The translation column is cleared so the bounding box is measured in a frame without
			// translation.
			rotated.Column3 = new(0, 0, 0, 1);

			if (renderSettings.IgnoreNonMarked) pathWrappers = pathWrappers.Where(x => !x.IsNotMarked).ToList();
			List<VectorGraphicPathWrapper> nonFillings = pathWrappers.Where(x => !x.IsFilling).ToList();

			// Calculate bounding box
			IEnumerable<VectorGraphicPath> vectorGraphicPaths = nonFillings.Select(x => x.Path);
			// If GetBoundingBox is supplied in the settings, it replaces the bounding box computed
			// from the non-filling paths.
			Cuboid b = renderSettings.GetBoundingBox != null ? renderSettings.GetBoundingBox(rotated) : GetBoundingBox(rotated, vectorGraphicPaths);
			if (b == null)
			{
				b = new();
			}
			Cuboid boundingBox = b;

			// Determine final UI element size
			dvec2 size = boundingBox.Size.xy;
			dvec2 minCoord = boundingBox.Origin.xy;

			// Transform elements into the "local" origin, where bottom-left is [0, 0]
			// Round corner values so that they are exact on screen
			bool dimensionX = Math.Abs(size.x) > _delta; // Do not exceed epsilon rule of sender
			bool dimensionY = Math.Abs(size.y) > _delta; // Do not exceed epsilon rule of sender

			double xOffset = -minCoord.x;
			double yOffset = minCoord.y + size.y;
			dvec2 unscaled = new(size.x, size.y);

			TranslateTransform offset = new(-xOffset, -yOffset);

			// Create temporary export profile
			var profile = new ExportProfile()
			{
				// Use project from the top-left corner instead
				ModelMatrix = p * renderSettings.ModelMatrix,
				RenderMatrix = m,
				UnrotatedMatrix = dmat4.Scale(1, -1, 1) * rotated,
				Opacity = renderSettings.Opacity,
				PixelScale = renderSettings.PixelScale,
				SharpCornerThreshold = renderSettings.SharpCornerThreshold,
				InitialStrokeThickness = thickness,
				Size = unscaled,
				Rotation = rotation,
				Projection = renderSettings.Projection,
				IsExecuted = renderSettings.IsExecuted,
				TrackingError = renderSettings.TrackingError
			};

			// Export the path
			var canvas = new JobElementPanel()
			{
				Size = unscaled / renderSettings.PixelScale,
				Rotation = rotationRaw,
				IsEditMode = renderSettings.IsEditMode,
				BoundingBoxInitial = new Rect(
					offset.X / 10000d,
					-(minCoord.y + size.y) / 10000d,
					unscaled.x / 10000d,
					unscaled.y / 10000d),
				DimensionX = dimensionX,
				DimensionY = dimensionY
			};

			// When both dimensions are below the delta, as for a single point, the bounding
			// rectangle is filled blue so it can still be seen.
			Brush altFill = dimensionX || dimensionY ? Brushes.Transparent : Brushes.Blue;

			Rectangle adornerBoundingBox = new Rectangle()
			{
				Width = boundingBox.SizeX,
				Height = boundingBox.SizeY,
				Fill = altFill,
				RenderTransform = offset
			};
			adornerBoundingBox.SetValue(AutomationProperties.AutomationIdProperty, "BoundingBox");
			canvas.AddBoundingBox(adornerBoundingBox);

			List<(VectorGraphicPathWrapper, bool)> vectorPaths = new();

			// Favour nonMarkedPaths which will never be filled
			// Handle not marked paths
			// Draw black lines if should mark not marked wrappers
			if (shouldMarkNotMarked || renderSettings.MarkingMode.HasOutline())
			{
				bool opaque = renderSettings.MarkingMode.HasOutline();
				// Non-filling paths are always added, and they are opaque only when the marking
				// mode has an outline. Paths that are not marked are never opaque.
				vectorPaths.AddRange(nonFillings.Select(x => (x, opaque && !x.IsNotMarked)));
			}

			// Handle filling paths
			if (!renderSettings.IsEditMode && (shouldMarkNotMarked || renderSettings.MarkingMode.HasFilling()))
			{
				bool opaque = renderSettings.MarkingMode.HasFilling();
				vectorPaths.AddRange(pathWrappers.Where(x => x.IsFilling).Select(x => (x, opaque && !x.IsNotMarked)));
			}

			this.DoExportUIElement(
				vectorPaths,
				renderSettings.PenSet,
				profile,
				canvas,
				renderSettings.IsEditMode,
				renderSettings.OffsetMap,
				pathMap);

			// Determine the end point of the path
			for (int i = vectorPaths.Count; --i >= 0;)
			{
				(VectorGraphicPathWrapper pathWrapper, _) = vectorPaths[i];

				dvec3? lastPosition = pathWrapper.Path.GetLastExecutedPosition(pathWrapper.PenNumber, renderSettings.PenSet);
				if (lastPosition != null)
				{
					canvas.EndPoint = Utils.TransformPoint(lastPosition.Value, profile.ModelMatrix, false).xy;
					break;
				}
			}

			return canvas;
		}

		/// <summary>
		/// Generates a <see cref="SKPath"/> representation of a <see cref="VectorGraphicPath"/>.
		/// </summary>
		private void DoExportUIElement(
			IList<(VectorGraphicPathWrapper pathWrapper, bool pathOpaque)> vectorGraphicPaths,
			PenSet penSet,
			ExportProfile exportProfile,
			JobElementPanel jobElementPanel,
			bool isEditMode,
			IDictionary<object, IDictionary<int, dvec3>> offsetMap,
			Dictionary<VectorGraphicPath, VectorGraphicLayer> pathMap)
		{
			var locals = default(FactoryLocals);
			var contextMap = new Dictionary<(int, double?, bool), SKPath>();
			dvec3? lastMarkedPoint = null;
			int arrowCount = 0;
			double? lastAngle = null;
			bool shouldMark = true;
			PenSet penSetParam = penSet;

			// Set default colour
			Color currentPenColor = Colors.Black;

			dmat4 renderMatrix = dmat4.Scale(1, -1, 1) * exportProfile.RenderMatrix;
			dmat4 adornerMatrix = exportProfile.ModelMatrix;
			dvec2 scale = new(renderMatrix.Column0.xyz.Length, renderMatrix.Column1.xyz.Length);

			dvec3? offset = null;

			for (int i = 0; i < vectorGraphicPaths.Count; i++)
			{
				(VectorGraphicPathWrapper pathWrapper, bool pathOpaque) = vectorGraphicPaths[i];
				locals.vectorGraphicPath = (locals.pathWrapper = pathWrapper).Path;
				locals.pathOpaque = pathOpaque;

				int penNumber = pathWrapper.PenNumber;
				locals.pen = penSetParam.PenMap.ContainsKey(penNumber) ? penSetParam[penNumber] : penSetParam.DefaultPen;

				shouldMark = locals.pen.ShouldMark.GetValueOrDefault(true);
				locals.opaque = locals.pathOpaque & shouldMark;

				// The start point is taken from the first path that has an executed position.
				if (jobElementPanel.StartPoint == null)
				{
					dvec3? firstExecutedPosition = locals.vectorGraphicPath.GetFirstExecutedPosition(penNumber, penSetParam);
					if (firstExecutedPosition != null)
						jobElementPanel.StartPoint = Utils.TransformPoint(firstExecutedPosition.Value, adornerMatrix, false).xy;
				}

				dvec3 startPoint = locals.vectorGraphicPath.Location;
				if (offsetMap.ContainsKey(locals.vectorGraphicPath))
					startPoint += offsetMap[locals.vectorGraphicPath][0];
				// A layer offset replaces the offset of the previous path. The null case makes
				// later commands use the plain render transform.
				if (pathMap.ContainsKey(locals.vectorGraphicPath) && offsetMap.ContainsKey(pathMap[locals.vectorGraphicPath])) {
					offset = offsetMap[pathMap[locals.vectorGraphicPath]][0];
					startPoint += offset.Value;
				} else {
					offset = null;
				}

				SKPoint firstPoint = ToSKPoint(startPoint);

				// Start path
				locals.path = null!;
				// locals.path is set inside SetPen, either to a pooled path or to a new one.
				SetPen(penNumber, firstPoint, null, null, ref locals);

				// Used for detection of velocity changes (arc segments), enables developer markings
				SKPoint currentPoint = firstPoint;

				for (int j = 0, count_locals_subpath_Commands_0 = locals.vectorGraphicPath.Commands.Count; j < count_locals_subpath_Commands_0; j++)
				{
					BaseMetafileCommand metafileCommand = locals.vectorGraphicPath.Commands[j];

					// Render embedded image
					if (metafileCommand is SetBitmapMetafileCommand setBitmap)
					{
						// Using the full render matrix won't keep the Y orientation consistent, which matters for images.
						// In this case, it was decided to only use scale and translation like in the renderer.

						dvec2 sca = Utils.GetScaleAbs(renderMatrix);
						// When one dimension of the bitmap size is 0, that dimension is derived
						// from the other divided by the pixel count. The Y scale is negated to
						// keep the image upright under the flipped render matrix.
						double w = sca.x * (setBitmap.Size.x != 0 ? setBitmap.Size.x : setBitmap.Size.y / setBitmap.Bitmap.Height);
						double h = -sca.y * (setBitmap.Size.y != 0 ? setBitmap.Size.y : setBitmap.Size.x / setBitmap.Bitmap.Width);

						// Store immediate drawable bitmap
						jobElementPanel.Bitmaps.Add((setBitmap.Bitmap, new(w / setBitmap.Bitmap.Width, h / setBitmap.Bitmap.Height)));
					}
					else if (metafileCommand is SetPenMetafileCommand setPenMetafileCommand)
					{
						// A SetPen for the pen that is already active is ignored, so it starts no
						// new path and records no jump.
						if (setPenMetafileCommand.PenNumber != locals.currentPenNumber) 
						{
							SetPen(setPenMetafileCommand.PenNumber, currentPoint, setPenMetafileCommand, null, ref locals);
						}
					}
					else if (metafileCommand is SetDataMetafileCommand { Code: SetDataMetafileCommandCode.SetDashPattern, Data: { Count: 1 } } setDashPattern)
					{
						SetPen(locals.currentPenNumber, currentPoint, null, setDashPattern.Data[0], ref locals);
					}
					else if (metafileCommand is MicroVectorMetafileCommand { VectorType: MicroVectorType.Jump } microVector)
					{
						if (microVector.Points.Any())
							locals.path.MoveTo(ToSKPoint(microVector.Points.Last()));

						continue;
					}
					else
					{
						// Get SkiaSharp corners from command
						BaseMetafileCommandWrapper wrapper;
						if (offset != null)
						{
							// The translation column of the render matrix is dropped and replaced
							// by the layer offset, applied before the linear part in model space.
							dmat4 matrix = new dmat4(
								renderMatrix.Column0,
								renderMatrix.Column1,
								renderMatrix.Column2,
								dvec4.UnitW)
								* dmat4.Translate(offset.Value);
							wrapper = this._metafileCommandWrapperFactory(metafileCommand, x => Utils.TransformPoint(x, matrix, true).ToSKPoint());
						}
						else
							wrapper = this._metafileCommandWrapperFactory(metafileCommand, ToSKPoint);
						wrapper.Projection = exportProfile.Projection;
						wrapper.UnrotatedMatrix = exportProfile.UnrotatedMatrix;

						// Export normal corners
						IDictionary<int, dvec3>? metafileCommandOffset = null;
						if (offsetMap.ContainsKey(metafileCommand))
							metafileCommandOffset = offsetMap[metafileCommand];
						wrapper.AddToPath(locals.path, adornerMatrix, scale, exportProfile.Rotation, metafileCommandOffset);

						(IList<(double angle, dvec2 position)> sharpCorners, double lastAngl) = wrapper.GetSharpCorners(adornerMatrix);
						foreach ((double ang, dvec2 pos) in sharpCorners)
						{
							double angle = ang;
							dvec2 position = pos;

							if (lastAngle != null)
							{
								// Angles are mapped into [0, 2π) before they are compared with the
								// last angle, which is kept in the same range.
								double absAngle = angle;
								if (absAngle < 0) absAngle += Math.PI * 2;

								if (IsSharpAngle(absAngle))
									jobElementPanel.SharpEdges.Add(position);
							}

							lastAngle = angle;

							// Update last angle when read absolute
							// Think of the special case when the first coordinate of a c-segment is read by the laser as a sharp edge, else it will think that the path has closed.
							if (lastAngle < 0) lastAngle += Math.PI * 2;
						}

						// The exit angle of the whole command replaces the angle of its last
						// corner, so the next command compares against the direction the segment
						// leaves in.
						lastAngle = lastAngl;

						// Update last angle when read absolute
						// Think of the special case when the first coordinate of a c-segment is read by the laser as a sharp edge, else it will think that the path has closed.
						if (lastAngle < 0) lastAngle += Math.PI * 2;

						// Add arrows
						try
						{
							foreach ((dvec2 arrowStart, dvec2 arrowEnd) in wrapper.GetArrows(adornerMatrix))
							{
								if (ShouldSkipArrow(locals.vectorGraphicPath, j))
									jobElementPanel.ArrowPoints.Add((arrowStart, arrowEnd, currentPenColor, locals.opaque));

								arrowCount++;
							}
						}
						catch { }

						jobElementPanel.Drills.AddRange(wrapper.Drills.Select(x => (x, currentPenColor)));

						// Update current point
						currentPoint = locals.path.LastPoint;
					}

					// The last marked point follows the end of each geometry command drawn while
					// the pen marks. It is the start of the next jump line.
					if (metafileCommand is not (SetPenMetafileCommand or SetDataMetafileCommand) && shouldMark)
						lastMarkedPoint = metafileCommand.SegmentEndPointPair.Item2;
				}

				// Close acts on the shared pooled path, so it closes the contour that was most
				// recently started.
				if (locals.vectorGraphicPath.IsClosed) locals.path.Close();
			}

			// Remove paths with only 1 point
			// Kind of a waste to begin with
			for (int i = jobElementPanel.Paths.Count; --i >= 0;)
			{
				if (jobElementPanel.Paths[i].Item1.PointCount == 1)
					jobElementPanel.Paths.RemoveAt(i);
			}

			void SetPen(int penNumber, SKPoint start, SetPenMetafileCommand? setPenMetafileCommand, double? dashedLineOffset, ref FactoryLocals locals)
			{
				locals.currentPenNumber = penNumber;
				bool previous = shouldMark;

				locals.pen = penSet.PenMap.ContainsKey(penNumber) ? penSet[penNumber] : penSet.DefaultPen;

				currentPenColor = locals.pen.Color ?? Colors.Black; // Overwrites color on each SetPen command
				// When the job is not executed, nothing counts as marked, so all strokes are drawn
				// non-opaque and no jump lines are recorded.
				shouldMark = exportProfile.IsExecuted ? locals.pen.ShouldMark ?? true : false;
				locals.opaque = locals.pathOpaque & shouldMark;

				// Only mark jump if there is a valid marking, OR this was a set pen new to a marking
				if (shouldMark && (!previous || setPenMetafileCommand is null) && lastMarkedPoint is not null)
				{
					// Align end points of jump with that of the position of the command

					// Set pen commands have both start and end points identical, which creates a potential small line when exporting the jump.
					dvec3 targetPoint = setPenMetafileCommand?.SegmentEndPointPair.Item2 ?? locals.vectorGraphicPath.Location;

					jobElementPanel.JumpVectors.Add((Utils.TransformPoint(lastMarkedPoint.Value, adornerMatrix, false).xy, Utils.TransformPoint(targetPoint, adornerMatrix, false).xy, currentPenColor, locals.opaque));
				}

				// Start new path
				if (contextMap.ContainsKey((penNumber, dashedLineOffset, locals.opaque)))
				{
					locals.path = contextMap[(penNumber, dashedLineOffset, locals.opaque)];
					locals.path.MoveTo(start);
				}
				else
				{
					// Create new context
					// Alter stroke color and width
					double opacity = locals.pen.ShouldMark != false && !locals.pathWrapper.IsNotMarked ? exportProfile.Opacity : 0.7;
					byte alpha = (byte)(0xFF * opacity);
					double ratio = opacity;
					if (!locals.opaque)
					{
						// Unmarked or non-opaque paths are faded a second time: at opacity 1 the
						// alpha goes from 255 to 178 and the colour ratio from 1 to 0.7.
						alpha = (byte)(alpha * 0.7);
						ratio *= 0.7;
					}
					// The colour is blended toward white by hand instead of using an alpha
					// channel. At alpha 255 and ratio 1 the channel equals the pen colour; at
					// alpha 178 and ratio 0.7 a red of 200 gives 255 - 178 + 140 = 217. A white
					// pen is drawn black so it stays visible on a white background.
					SKColor penColor = currentPenColor != Colors.White
						? new SKColor((byte)(0xFF - alpha + (ratio * currentPenColor.R)), (byte)(0xFF - alpha + (ratio * currentPenColor.G)), (byte)(0xFF - alpha + (ratio * currentPenColor.B)))
						: SKColors.Black;

					float[]? pattern = null;
					float patternOffset = 0;

					float thickness = (float)((locals.pen.ZoomFactor ?? 1) * (locals.opaque ? 1 : 0.5));
					if (locals.pen.WobbleMode is not null && locals.pen.WobbleFrequency.HasValue && locals.pen.WobbleAmplitude.HasValue && locals.pen.WobbleMode != WobbleMode.Off)
					{
						// Only when X is relevant
						double amplitudeRef = locals.pen.WobbleMode is WobbleMode.X or WobbleMode.BiX ? locals.pen.WobbleAmplitude.Value.x : locals.pen.WobbleAmplitude.Value.y;
						double freqRef = locals.pen.WobbleMode switch
						{
							WobbleMode.Y => locals.pen.WobbleFrequency.Value.y,
							WobbleMode.BiX => 2 * locals.pen.WobbleFrequency.Value.x,
							_ => locals.pen.WobbleFrequency.Value.x
						};
						// The half-width of the stroke is the amplitude reduced by the roll-off
						// for this frequency and tracking error. The stroke thickness is twice
						// that, because the wobble swings to both sides of the path.
						double amp = amplitudeRef * Wobble.GetRollOff(freqRef, exportProfile.TrackingError);

						// Wobble is centered on path
						// Use this to get the closest approximation, keeping in mind that it is also dependant on dot size...
						// Along the Y axis
						thickness = (float)amp * 2;
					}

					locals.path = new SKPath();
					locals.path.MoveTo(start);
					contextMap[(penNumber, dashedLineOffset, locals.opaque)] = locals.path;

					if (locals.pen.DashedLine == true && !isEditMode)
					{
						pattern = new float[locals.pen.DashedLinePattern.Count];
						for (int i = 0; i < locals.pen.DashedLinePattern.Count; i++) pattern[i] = (float)(locals.pen.DashedLinePattern[i] * exportProfile.PixelScale);
						patternOffset = (float)((dashedLineOffset ?? locals.pen.DashedLineOffset) * exportProfile.PixelScale);
					}

					jobElementPanel.Paths.Add((locals.path, penColor, pattern, patternOffset, thickness, locals.pen.WobbleMode != WobbleMode.Off));
				}

				// Arrow counting and corner detection restart with each new pen, so no sharp
				// corner is reported across a pen change.
				arrowCount = 0;
				lastAngle = null;
			}

			SKPoint ToSKPoint(dvec3 point) => Utils.TransformPoint(point, renderMatrix, false).ToSKPoint();

			// Any integer modulo 1 is 0, so this always returns true and every arrow is added; the
			// index test never decides the result.
			bool ShouldSkipArrow(VectorGraphicPath vgPath, int index) => (arrowCount % 1 == 0) || index + 1 < vgPath.Commands.Count;

			bool IsSharpAngle(double angle)
			{
				// The difference is wrapped into [-π, π], so going from 350° to 10° counts as 20°,
				// not 340°.
				double diff = angle - lastAngle!.Value;
				if (diff > Math.PI) diff -= Math.PI * 2;
				if (diff < -Math.PI) diff += Math.PI * 2;
				return Math.Abs(diff) > exportProfile.SharpCornerThreshold;
			}
		}

		/// <summary>
		/// Supporting structure for rendering.
		/// </summary>
		private struct FactoryLocals
		{
			public int currentPenNumber;
			public MarkerPen pen;

			public bool opaque;
			public bool pathOpaque;

			public VectorGraphicPath vectorGraphicPath;
			public SKPath path;
			public VectorGraphicPathWrapper pathWrapper;
		}

		internal class ExportProfile
		{
			/// <summary>
			/// Opacity of beam during simulation.
			/// </summary>
			public double Opacity { get; set; }

			/// <summary>
			/// Stroke thickness of beam during simulation.
			/// </summary>
			public double InitialStrokeThickness { get; set; }

			/// <summary>
			/// Pixel scale of the beam.
			/// </summary>
			public double PixelScale { get; set; }

			/// <summary>
			/// Model matrix that specifies placement of the "visual" widget of the beam.
			/// </summary>
			public dmat4 ModelMatrix { get; set; }

			/// <summary>
			/// Render matrix that defines a 2D render area for the visual "pixels".
			/// </summary>
			public dmat4 RenderMatrix { get; set; }

			/// <summary>
			/// Since cube is rendered flipped for WPF, unrotatedMatrix reverts back before calculations by multiplying with another -1 affine.
			/// </summary>
			public dmat4 UnrotatedMatrix { get; set; }

			/// <summary>
			/// Render area of beam simulation.
			/// </summary>
			public dvec2 Size { get; set; }

			/// <summary>
			/// Sets projected rotation of all commands.
			/// </summary>
			public double Rotation { get; set; }
			
			/// <summary>
			/// Sets threshold used to ignore sharp corners (in radians).
			/// </summary>
			public double SharpCornerThreshold { get; set; }

			/// <summary>
			/// Beam buffer projection.
			/// </summary>
			public CartesianAxis Projection { get; set; }

			/// <summary>
			/// Whether the beam was executed, otherwise infer simulation.
			/// </summary>
			public bool IsExecuted { get; set; }
			
			public double TrackingError { get; set; }
		}

		/// <summary>
		/// Auto layout lets the runtime order the fields. The struct is used only in this class.
		/// </summary>
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
		private struct BoundingLocals
		{
			public dmat4 transformation;
			public dvec3 localMin;
			public dvec3 localMax;
		}

		private const double _delta = 0.00000005;

		private Func<BaseMetafileCommand, Func<dvec3, SKPoint>, BaseMetafileCommandWrapper> _metafileCommandWrapperFactory = null!;
		private Func<Type, BaseMetafileCommand> _metafileCommandFactory = null!;
	}
}
