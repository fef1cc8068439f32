/*
 * Represents a cubic Bezier segment whose start is the inherited segment start, with its two
 * control points and end point held in fields. Property setters and the indexer raise a command
 * change on each write, whereas DoCopyFrom writes the fields directly without notification.
 * Geometry helpers evaluate the curve in Bernstein form, sample it into a polyline that in turn
 * yields an arc, halve it by de Casteljau subdivision and reduce it to one quadratic curve. Length
 * work goes to BezierArithmetic; transformed lengths are measured on a temporary command built
 * from transformed points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Controls;
using System.Xml.Serialization;
using GlmSharp;
using OBNELIN.Marker.VectorGraphicElement.GUI;


namespace OBNELIN.Marker.VectorGraphicElement.MetafileCommand
{
	public class CubicCurveToMetafileCommand : BaseMetafileCommand
	{
		private dvec3 _firstControlPoint;
		private dvec3 _secondControlPoint;
		private dvec3 _endPoint;

		public dvec3 FirstControlPoint
		{
			get { return this._firstControlPoint; }
			set
			{
				this._firstControlPoint = value;
				this.InvokeCommandChanged();
			}
		}

		public dvec3 SecondControlPoint
		{
			get { return this._secondControlPoint; }
			set
			{
				this._secondControlPoint = value;
				this.InvokeCommandChanged();
			}
		}

		public dvec3 EndPoint
		{
			get { return this._endPoint; }
			set
			{
				this._endPoint = value;
				this.InvokeCommandChanged();
			}
		}

		/// <summary>
		/// Counts only the stored points; the start point lives in SegmentEndPointPair.
		/// </summary>
		public override Int32 PointCount => 3;

		public override dvec3 this[Int32 index]
		{
			get
			{
				if (index >= PointCount || index < 0)
					throw new IndexOutOfRangeException($"Index {index} is larger than the maximum of {PointCount}.");

				// Indices 0 and 1 are the control points; 2 falls to default and maps to the end
				// point.
				switch (index)
				{
					case 0:
						return (this.FirstControlPoint);
					case 1:
						return (this.SecondControlPoint);
					default:
						return (this.EndPoint);
				}
			}
			set
			{
				if (!(index < PointCount))
					throw new IndexOutOfRangeException($"Index {index} is larger than the maximum of {PointCount}.");
				// Each branch writes through a property setter, so every indexed write raises a
				// command change.
				switch (index)
				{
					case 0:
						this.FirstControlPoint = value;
						break;
					case 1:
						this.SecondControlPoint = value;
						break;
					default:
						this.EndPoint = value;
						break;
				}
			}
		}

		public override BaseMetafileCommandView ShowUI(String id, Common.PropertyMask dirtyStatusMask)
		{
			var baseMetafileCommandView = new CubicCurveView()
			{
				EndPoint = EndPoint,
				FirstControlPoint = FirstControlPoint,
				SecondControlPoint = SecondControlPoint
			};
			return (baseMetafileCommandView);
		}

		public override void ShowUICallback(BaseMetafileCommandView settingsView)
		{
			if (settingsView is CubicCurveView pv)
			{
				// Three setters run, so three command changes are raised in turn.
				this.EndPoint = pv.EndPoint;
				this.FirstControlPoint = pv.FirstControlPoint;
				this.SecondControlPoint = pv.SecondControlPoint;
			}
		}

		public override double? Length => BezierArithmetic.GetLength(this);

		/// <summary>
		/// A fresh list on each call, ordered as the indexer (controls, then end); the start point
		/// is not included.
		/// </summary>
		public override IList<dvec3> GenerateCommandPoints()
		{
			return new List<dvec3>()
			{
				FirstControlPoint,
				SecondControlPoint,
				EndPoint
			};
		}

		protected override void DoCopyFrom(BaseMetafileCommand source)
		{
			var bSource = (CubicCurveToMetafileCommand) source;

			// Fields are written directly, so copying raises no command change.
			this._firstControlPoint = bSource.FirstControlPoint;
			this._secondControlPoint = bSource.SecondControlPoint;
			this._endPoint = bSource.EndPoint;
		}

		public override String Label => Assets.GUIResources.CubicCurve;

		public override string ToString()
		{
			// Invariant culture keeps '.' as the decimal separator whatever the system culture;
			// the vector components are separated by spaces.
			return "CubicCurveTo[ " + FirstControlPoint.ToString(" ", CultureInfo.InvariantCulture)
			       + "; " + SecondControlPoint.ToString(" ", CultureInfo.InvariantCulture)
			       + "; " + EndPoint.ToString(" ", CultureInfo.InvariantCulture) + " ]";
		}

		protected override void DoTransform(dmat4 transformation)
		{
			// The local function fixes the transformation and the third argument for all three
			// points.
			dvec3 TransformPoint(dvec3 point) => Utils.TransformPoint(point, transformation, true);

			this.FirstControlPoint = TransformPoint(FirstControlPoint);
			this.SecondControlPoint = TransformPoint(SecondControlPoint);
			this.EndPoint = TransformPoint(EndPoint);
		}

		/// <summary>
		/// Reverses the curve: for start S, controls A, B and end E, the result holds B, A and S,
		/// which read from E is the same shape run backwards. Each assignment goes through a
		/// setter, so four changes are raised.
		/// </summary>
		protected override void DoInvert()
		{
			dvec3 secondControlPoint = this.FirstControlPoint;
			dvec3 firstControlPoint = this.SecondControlPoint;
			this.SecondControlPoint = secondControlPoint;
			this.FirstControlPoint = firstControlPoint;
			this.EndPoint = this.SegmentEndPointPair.Item1;
		}

		public override double? GetTransformedLength(dmat4 transformation)
		{
			// The start is transformed as well, because a cubic's shape depends on all four
			// points. The temporary command carries p0 as its segment start, so BezierArithmetic
			// measures the transformed curve.
			dvec3 p0 = Utils.TransformPoint(this.SegmentEndPointPair.Item1, transformation,false);
			dvec3 p1 = Utils.TransformPoint(this.FirstControlPoint, transformation,false);
			dvec3 p2 = Utils.TransformPoint(this.SecondControlPoint, transformation,false);
			dvec3 p3 = Utils.TransformPoint(this.EndPoint, transformation,false);
			return BezierArithmetic.GetLength(new CubicCurveToMetafileCommand()
			{
				SegmentEndPointPair = new ValueTuple<dvec3, dvec3>(p0, p3),
				EndPoint = p3,
				FirstControlPoint = p1,
				SecondControlPoint = p2
			});
		}

		protected override dvec3 DoUpdateEndPoint(dvec3 startingPoint)
		{
			return EndPoint;
		}

		/// <summary>
		/// Test if metafilecommands are identical or not
		/// The earlier last point of previousCommand or the effective start coordinate becomes the starting point of current command. 
		/// Now the previousCommand will not be updated according to that and thus segment starting point of current command is diferrent from the endpoint of the previousCommand.
		/// Consider comparing the segment end point distance with the point distance (RASTAR-3681)
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="d">is the limit limit for equality (tolerance).</param>
		/// <returns></returns>
		public override bool IsEqual(object obj, double d = 500.0)
		{
			var o = obj as CubicCurveToMetafileCommand;
			var result = o != null;
			result = result && AreVecsEqual(this.SegmentEndPointPair.Item1, o.SegmentEndPointPair.Item1, d);
			result = result && AreVecsEqual(this._firstControlPoint, o._firstControlPoint, d);
			result = result && AreVecsEqual(this._secondControlPoint, o._secondControlPoint, d);
			result = result && AreVecsEqual(this._endPoint, o._endPoint, d);
			return result;
		}

		/// <summary>
		/// Inspects if the curve is linear, and could be approximated by a linear line 
		/// </summary>
		/// <param name="delta"></param>
		internal bool CheckOnLinearity(double delta)
		{
			dvec3 start = this.SegmentEndPointPair.Item1;
			dvec3 end = this.SegmentEndPointPair.Item2;
			dvec3 p1 = this.FirstControlPoint;
			dvec3 p2 = this.SecondControlPoint;


			dvec3 d = (end - start).Normalized;

			dvec3 d1 = (p1 - start).Normalized;
			dvec3 d2 = (p2 - start).Normalized;
			// A control point lying on either end point contributes zero, because its direction
			// from the start is either undefined or the chord itself.
			dvec3 dR1 = (p1 - start != dvec3.Zero) && (p1 - end != dvec3.Zero) ? dvec3.Cross(d, d1) : dvec3.Zero;
			dvec3 dR2 = (p2 - start != dvec3.Zero) && (p2 - end != dvec3.Zero) ? dvec3.Cross(d, d2) : dvec3.Zero;
			// Both sines must be under delta. This tests angles, not distances, so the result does
			// not change when the curve is scaled.
			var ret = (dR1.Length < delta && dR2.Length < delta);

			return ret;
		}


		/// <summary>
		/// Inspects if the curve is linear, and could be approximated by a linear line 
		/// based on the distance of the points and the segment end points
		/// </summary>
		/// <param name="delta"></param>
		internal bool CheckOnLinearityWithDistance(double delta = 100.0)
		{
			// Each control point is tested against the chord on its own, and both must pass.
			bool result1 = Utils.CheckThreePointsOnLinearityWithDistance(this.SegmentEndPointPair.Item1,
				this.SegmentEndPointPair.Item2, this.FirstControlPoint, delta);
			bool result2 = Utils.CheckThreePointsOnLinearityWithDistance(this.SegmentEndPointPair.Item1,
				this.SegmentEndPointPair.Item2, this.SecondControlPoint, delta);
			return result1 && result2;
		}

		public override PolyLineMetafileCommand CreatePolyline(int numOfPoints = 500, double collinearityDistance = 100.0)
		{
			var polyLineMetafileCommand = (PolyLineMetafileCommand) MetafileCommandFactory(typeof(PolyLineMetafileCommand));
			// A count of zero falls back to 10 samples.
			var numOfLines = numOfPoints == 0 ? 10 : numOfPoints;
			polyLineMetafileCommand.SegmentEndPointPair = this.SegmentEndPointPair;
			// Starts at i = 1 because t = 0 is the segment start, which the polyline takes from
			// its SegmentEndPointPair. The last sample, t = 1, lands on the segment end. With 4
			// samples, t runs 0.25, 0.5, 0.75 and 1.0; a negative count adds no points.
			for (int i = 1; i < numOfLines + 1; i++)
			{
				var t = (double) i / numOfLines;
				polyLineMetafileCommand.AddPoint(this.CalcPoint(t));
			}

			// The samples are thinned by RemoveStraightPoints using collinearityDistance.
			polyLineMetafileCommand.RemoveStraightPoints(collinearityDistance);

			return polyLineMetafileCommand;
		}

		/// <summary>
		/// Calculates a point on the cubic bezier curve depending on a parameter t, 0 &lt;= t &lt;= 1
		/// </summary>
		/// <param name="t1"></param>
		/// <returns></returns>
		private dvec3 CalcPoint(double t1)
		{
			var t0 = 1.0 - t1;

			var t0_2 = Math.Pow(t0, 2);
			var t0_3 = Math.Pow(t0, 3);

			var t1_2 = Math.Pow(t1, 2);
			var t1_3 = Math.Pow(t1, 3);

			var startPoint = this.SegmentEndPointPair.Item1;
			var firstControlPoint = this.FirstControlPoint;
			var secondControlPoint = this.SecondControlPoint;
			// The end weight uses SegmentEndPointPair.Item2 rather than the EndPoint field.
			var endPoint = this.SegmentEndPointPair.Item2;

			var ret = t0_3 * startPoint + 3.0 * t1 * t0_2 * firstControlPoint + 3.0 * t1_2 * t0 * secondControlPoint +
			          t1_3 * endPoint;

			return ret;
		}

		public override ArcToMetafileCommand CreateArc(int startIdx = -1, int numOfPoints = 0, double delta = 100.0)
		{
			// The arc comes from the sampled polyline, with numOfPoints and delta passed on as
			// sample count and collinearity distance.
			var polyLineMetafileCommand = this.CreatePolyline(numOfPoints, delta);
			var arcMetafileCommand = polyLineMetafileCommand.CreateArc();
			return arcMetafileCommand;
		}

		/// <summary>
		/// Collapses the two cubic controls into one quadratic control at their midpoint: controls
		/// (0,3,0) and (6,3,0) give (3,3,0). The list always holds exactly one curve.
		/// </summary>
		public override List<QuadraticCurveToMetafileCommand> CreateQuadraticCurves()
		{
			var quadraticCurves =
				(QuadraticCurveToMetafileCommand) MetafileCommandFactory(typeof(QuadraticCurveToMetafileCommand));
			List<QuadraticCurveToMetafileCommand> curveToMetafileCommandList =
				new List<QuadraticCurveToMetafileCommand>();
			quadraticCurves.SegmentEndPointPair = this.SegmentEndPointPair;
			quadraticCurves.ControlPoint =
				new dvec3((this.FirstControlPoint + this.SecondControlPoint) / 2.0);
			quadraticCurves.EndPoint = this.EndPoint;
			curveToMetafileCommandList.Add(quadraticCurves);
			return curveToMetafileCommandList;
		}

		public override void SetZCoordsToZero()
		{
			var start = this.SegmentEndPointPair.Item1;
			var end = this.SegmentEndPointPair.Item2;
			dvec3 firstControlPoint = this.FirstControlPoint;
			dvec3 secondControlPoint = this.SecondControlPoint;
			// dvec3 is a struct, so these locals are copies. The chained assignment zeroes z on
			// each copy, and the setters below write them back.
			start.z = end.z = firstControlPoint.z = secondControlPoint.z = 0.0;
			this.FirstControlPoint = firstControlPoint;
			this.SecondControlPoint = secondControlPoint;
			this.SegmentEndPointPair = new ValueTuple<dvec3, dvec3>(start, end);
			// EndPoint is set to the flattened segment end, not to a flattened copy of the old
			// EndPoint.
			this.EndPoint = end;
		}

		/// <summary>
		/// Splits at t = 0.5 by de Casteljau midpoints. Example: points (0,0), (0,4), (4,4), (4,0)
		/// give mid12 (0,2), mid23 (2,4), mid34 (4,2), mid123 (1,3), mid234 (3,3) and the split
		/// point (2,3). Together the two halves trace the original curve exactly.
		/// </summary>
		public override List<BaseMetafileCommand> SplitIntoTwo()
		{
			var splitResult = new List<BaseMetafileCommand>();
			var firstCubicCurveToMetafileCommand =
				(CubicCurveToMetafileCommand) MetafileCommandFactory(typeof(CubicCurveToMetafileCommand));
			var secondCubicCurveToMetafileCommand =
				(CubicCurveToMetafileCommand) MetafileCommandFactory(typeof(CubicCurveToMetafileCommand));
			dvec3 point1 = SegmentEndPointPair.Item1;
			dvec3 point2 = FirstControlPoint;
			dvec3 point3 = SecondControlPoint;
			dvec3 point4 = EndPoint;
			dvec3 mid12 = (point1 + point2) / 2.0;
			dvec3 mid23 = (point2 + point3) / 2.0;
			dvec3 mid34 = (point3 + point4) / 2.0;
			dvec3 mid123 = (mid12 + mid23) / 2.0;
			dvec3 mid234 = (mid23 + mid34) / 2.0;
			dvec3 splitPoint = (mid123 + mid234) / 2.0;
			// Each half carries its start in the segment pair, because only the controls and the
			// end are fields.
			firstCubicCurveToMetafileCommand.SegmentEndPointPair = new ValueTuple<dvec3, dvec3>(point1, splitPoint);
			firstCubicCurveToMetafileCommand.FirstControlPoint = mid12;
			firstCubicCurveToMetafileCommand.SecondControlPoint = mid123;
			firstCubicCurveToMetafileCommand.EndPoint = splitPoint;
			secondCubicCurveToMetafileCommand.SegmentEndPointPair = new ValueTuple<dvec3, dvec3>(splitPoint, point4);
			secondCubicCurveToMetafileCommand.FirstControlPoint = mid234;
			secondCubicCurveToMetafileCommand.SecondControlPoint = mid34;
			secondCubicCurveToMetafileCommand.EndPoint = point4;
			splitResult.Add((BaseMetafileCommand) firstCubicCurveToMetafileCommand);
			splitResult.Add((BaseMetafileCommand) secondCubicCurveToMetafileCommand);
			return splitResult;
		}

		/// <summary>
		/// BezierArithmetic receives the length, this curve and the transformation, and returns
		/// both parts through out parameters.
		/// </summary>
		protected override (BaseMetafileCommand, BaseMetafileCommand) DoSplitByLength(double length,
			dmat4 transformation)
		{
			BaseMetafileCommand baseMetafileCommand1;
			BaseMetafileCommand baseMetafileCommand2;
			BezierArithmetic.SplitMetafileCommandByLength(length, this, transformation, 1.0, out baseMetafileCommand1,
				out baseMetafileCommand2);
			return (baseMetafileCommand1, baseMetafileCommand2);
		}
	}
}
