/*
 * Holds an ordered list of 3D points as one path command. The segment start comes from the
 * inherited SegmentEndPointPair, so the stored list begins after that start and its last point is
 * the command's end. Edits through Points, the indexer, transforms or the UI callback raise a
 * command change through the collection's change event. Bulk copies and additions set
 * _suspendUpdate, so per-item events are ignored and at most one change follows. Length adds up
 * straight segments from the segment start through each stored point, and inversion rebuilds the
 * list so that it runs back toward that start.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using System.Xml.Serialization;
using GlmSharp;
using OBNELIN.Marker.VectorGraphicElement.GUI;

namespace OBNELIN.Marker.VectorGraphicElement.MetafileCommand
{
	public abstract class BasePolyLineMetafileCommand : BaseMetafileCommand
	{
		protected readonly SilentObservableCollection<dvec3> InternalPoints = new();
		/// <summary>
		/// While true, OnPointsChanged skips InvokeCommandChanged; it is set only around bulk
		/// additions.
		/// </summary>
		private bool _suspendUpdate;

		public IList<dvec3> Points
		{
			get => InternalPoints;
		}

		public override int PointCount => Points.Count;

		public override dvec3 this[int index]
		{
			get
			{
				if (index >= PointCount || index < 0)
					throw new IndexOutOfRangeException($"Index {index} is larger than the maximum of {PointCount}.");

				return Points[index];
			}
			set
			{
				if (index >= PointCount)
					throw new IndexOutOfRangeException($"Index {index} is larger than the maximum of {PointCount}.");

				Points[index] = value;
			}
		}
		
		public override IList<dvec3> GenerateCommandPoints()
		{
			// Returns the live collection, so a caller that edits the returned list edits this
			// command and raises its change events.
			return this.Points;
		}

		public override double? Length => CalculateLength();

		public override String Label => (Points.Count == 1 ? Assets.GUIResources.Line : Assets.GUIResources.Polyline) ?? "";

		protected BasePolyLineMetafileCommand()
		{
			InternalPoints.CollectionChanged += OnPointsChanged;
		}

		private void OnPointsChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (!_suspendUpdate) InvokeCommandChanged();
		}
		
		protected override void DoCopyFrom(BaseMetafileCommand source)
		{
			var bSource = (BasePolyLineMetafileCommand) source;

			// Clear runs before suspension, so it raises a change of its own; only the following
			// additions are silent.
			InternalPoints.Clear();
			_suspendUpdate = true;
			foreach (var p in bSource.Points) InternalPoints.Add(p);
			_suspendUpdate = false;
		}

		/// <summary>
		/// Walks from the segment start through each point. Example: start (0,0,0) with points
		/// (3,4,0) and (3,4,12) gives 5 + 12 = 17. An empty list gives 0.
		/// </summary>
		private double? CalculateLength()
		{
			double ret = 0;
			for (int i = 0; i < Points.Count; i++)
			{
				var p0 = i == 0 ? SegmentEndPointPair.Item1 : Points[i - 1];
				var p1 = Points[i];
				ret += (p1 - p0).Length;
			}

			return ret;
		}

		/// <summary>
		/// Suspension hides the single batch event from OnPointsChanged, and one
		/// InvokeCommandChanged is raised afterwards instead.
		/// </summary>
		protected BasePolyLineMetafileCommand DoAddPoints(IEnumerable<dvec3> points)
		{
			_suspendUpdate = true;
			InternalPoints.AddRange(points);
			_suspendUpdate = false;
			InvokeCommandChanged();

			return this;
		}

		protected BasePolyLineMetafileCommand DoAddPoint(dvec3 point)
		{
			// Goes through the observable collection, so each single add raises a command change
			// unless updates are suspended.
			Points.Add(point);
			return this;
		}

		public override BaseMetafileCommandView ShowUI(String id, Common.PropertyMask dirtyStatusMask)
		{
			var baseMetafileCommandView = new PolyLineView()
			{
				Points = Points.ToList()
			};
			return (baseMetafileCommandView);
		}

		public override void ShowUICallback(BaseMetafileCommandView settingsView)
		{
			if (settingsView is not PolyLineView pv) return;
			// Clear raises one change, then DoAddPoints copies the edited points from the view and
			// raises one more.
			Points.Clear();
			DoAddPoints(pv.Points);
		}

		protected override void DoTransform(dmat4 transformation)
		{
			dvec3 TransformPoint(dvec3 point) => Utils.TransformPoint(point, transformation, true);

			for (int i = 0; i < Points.Count; i++)
			{
				Points[i] = TransformPoint(Points[i]);
			}
		}

		/// <summary>
		/// Reverses the path: for segment start S and points [A,B,C], dropping the end C gives
		/// [A,B], the swap gives [B,A], and appending S gives [B,A,S], which is the path read
		/// backwards from C.
		/// </summary>
		protected override void DoInvert()
		{
			if (0 == PointCount) return;
			Points.RemoveAt(PointCount - 1);
			// PointCount already reflects the removal; the middle element of an odd count keeps
			// its place.
			for (int i = 0; i < PointCount / 2; i++)
			{
				(Points[PointCount - 1 - i], Points[i]) = (Points[i], Points[PointCount - 1 - i]);
			}

			DoAddPoint(SegmentEndPointPair.Item1);
		}

		public override double? GetTransformedLength(dmat4 transformation)
		{
			double length = 0.0;
			for (int i = 0; i < Points.Count; i++)
			{
				// Same walk as CalculateLength, but both ends of each piece are transformed before
				// measuring, so scaling in the matrix shows in the result.
				dvec3 p0 = Utils.TransformPoint((i == 0 ? SegmentEndPointPair.Item1 : Points[i - 1]), transformation,false);
				dvec3 p1 = Utils.TransformPoint(Points[i], transformation,false);
				length += (p1 - p0).Length;
			}
			return length;
		}

		protected override dvec3 DoUpdateEndPoint(dvec3 startingPoint)
		{
			// With no stored points the command ends where it starts.
			return (Points.Any() ? Points.Last() : startingPoint);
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
			// A null or non-polyline argument yields false. Otherwise the segment start, the point
			// count and each point pair must all match within d as judged by AreVecsEqual.
			var o = obj as PolyLineMetafileCommand;
			var result = o != null;
			result = result && AreVecsEqual(this.SegmentEndPointPair.Item1, o.SegmentEndPointPair.Item1, d);
			result = result && (this.InternalPoints.Count == o.InternalPoints.Count);
			if (result)
			{
				for (int i = 0; i < Points.Count; i++)
					if (!AreVecsEqual(this.InternalPoints[i], o.InternalPoints[i], d))
						return false;
			}


			return result;
		}

		/// <summary>
		/// ObservableCollection that can add a batch with one Add notification instead of one per
		/// item.
		/// </summary>
		protected internal class SilentObservableCollection<T> : ObservableCollection<T>
		{
			public void AddRange(IEnumerable<T> enumerable)
			{
				// Throws if a CollectionChanged handler modifies the collection during a
				// notification while more than one handler is attached.
				this.CheckReentrancy();
				var previousCount = this.Count;
				foreach (var t in enumerable)
				{
					// Writing to Items bypasses InsertItem, so no per-item events are raised.
					this.Items.Add(t);
				}

				this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add,
					new List<T>(enumerable), previousCount));
				// Count and indexer property changes are raised by hand because the per-item path
				// that would raise them was skipped.
				this.OnPropertyChanged(new PropertyChangedEventArgs("Count"));
				this.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
			}
		}
	}
}
