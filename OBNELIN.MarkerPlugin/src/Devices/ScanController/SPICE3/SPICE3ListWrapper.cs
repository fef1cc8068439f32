/*
 * Tree node that holds one job's SPICE3 command lists and builds their flattened output.
 * RecursivelyGetContent walks the tree depth-first. In single-list mode, the MOTF head and tail
 * wrap everything below the node. A node with children adds the children's output, and a leaf adds
 * the shared progress list, an optional mark-in-progress entry and its own content. Each node's
 * result is then wrapped with its IO condition. The child list is changed and read under a lock,
 * and readers iterate over a snapshot copy. FreeCommandLists drops the list objects but keeps the
 * pen list IDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device;
using OBNELIN.SPICE3.ClientLib;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
	/// <summary>
	/// A node in a tree of command lists; a node with children emits its head, its children's
	/// content and its tail, while a leaf emits its own head, progress, content and tail.
	/// </summary>
	internal class SPICE3ListWrapper
	{
		private readonly List<SPICE3ListWrapper> _childLists;
		/// <summary>
		/// Guards _childLists only; AddChildList and RemoveChildList may run while another thread
		/// reads the children.
		/// </summary>
		private readonly object _childListLock;
		private double _lastMotfPosition;

 		public Guid Guid { get; set; }
		public IOPortCondition Condition { get; set; }
		public IList<SPICE3ListWrapper> ChildListsCopies
		{
			get
			{
				lock (_childListLock)
				{
					// Returns a new list, so callers can iterate it without holding the lock while
					// the children change.
					return _childLists.ToList();
				}
			}
		}
		public bool HasChildList
		{
			get
			{
				lock (_childListLock)
				{
					return _childLists.Any();
				}
			}
		}
		public SPICE3ListWrapper SingleListWrapper { get; set; }
		public int? MasterID { get; set; }
		public (CommandList List, int? ListID) Transformation { get; set; }
		public IDictionary<int, (MarkerPen pen, CommandList list, int? listID)> PenIdMap { get; set; }
		public (CommandList List, int? ListID) Content { get; set; }
		public (CommandList List, int? ListID) MotfHead { get; set; }
		public (CommandList List, int? ListID) MotfTail { get; set; }

		public dvec3 ScanControllerOffset { get; set; }

		public bool SingleListMode { get; set; }
		public bool CallProcessTransformationList { get; set; }
		public bool SetTransformation { get; set; }
		public bool SetPens { get; set; }
		public bool SetContent { get; set; }
		public bool SetMotfHead { get; set; }
		public bool SetMotfTail { get; set; }

		public dvec3? MotfStopPosition { get; set; }

		public bool? MarkInProgress { get; set; }

		public bool SuppressMarkInprogress { get; set; } = false;
		public int EvaluationLeadTime { get; set; } = 0;
		public double LastMotfPosition
		{
			get
			{
				var selfLastMotfPosition = _lastMotfPosition;
				// Prepending the node's own value keeps the sequence non-empty, so Max does not
				// throw for a leaf. If the node holds 10 and its children 25 and 12, the result is
				// 25.
				var maximumLastMotfPosition = ChildListsCopies.Select(child => child.LastMotfPosition).Prepend(selfLastMotfPosition).Max();
				return maximumLastMotfPosition;
			}
			set => _lastMotfPosition = value;
		}
		public double StartWaitDistance { get; set; }
		public bool ResetTileOffset { get; set; }

		public SPICE3ListWrapper()
		{
			Guid = Guid.NewGuid();
			PenIdMap = new Dictionary<int, (MarkerPen pen, CommandList list, int? listID)>();
			_childLists = new List<SPICE3ListWrapper>();
			_childListLock = new object();
		}

		public CommandList RecursivelyGetContent(SPICE3IOController ioController, CommandList progressList, Action<CommandList, bool> markInProgressAppender)
        {
			// The null appender is passed down, so it also suppresses the entry for every
			// descendant.
			if (SuppressMarkInprogress)
				markInProgressAppender = null;

			var content = new CommandList();
			// A master list's head and tail (its loop) wrap its children as they wrap its own content.
			if (SingleListMode && MotfHead.Item1 != null)
				content.AddRange(MotfHead.Item1);

			if (HasChildList)
			{
				foreach (var childList in ChildListsCopies)
				{
					// Each child wraps its own output with its own condition before it is added
					// here, so conditions nest in tree order.
					var childContent = childList.RecursivelyGetContent(ioController, progressList, markInProgressAppender);
					content.AddRange(childContent);
				}
			}
			else
			{
				// Every leaf receives the same progress list. A leaf with MarkInProgress left null
				// gets the progress commands but no appender call.
				if (progressList.Any())
				{
					content.AddRange(progressList);
					if (MarkInProgress != null)
						markInProgressAppender?.Invoke(content, MarkInProgress.Value);
				}

				content.AddRange(Content.Item1);
			}

			if (SingleListMode && MotfTail.Item1 != null)
				content.AddRange(MotfTail.Item1);

			// An empty result is returned unwrapped, so a node without commands adds no condition
			// wrapper.
			if (content.Any())
				SPICE3Extension.WrapContentWithCondition(content, Condition, SingleListMode, ioController, EvaluationLeadTime);

			return content;
		}

		public void FreeCommandLists()
		{
			Transformation = (null, default);

			// Keys are fetched by index instead of using foreach over the dictionary, because the
			// loop writes entries back into it. Each entry keeps only its list ID.
			for (int i = 0; i < PenIdMap.Count; i++)
			{
				var key = PenIdMap.Keys.ElementAt(i);
				PenIdMap[key] = (null, null, PenIdMap[key].Item3);
			}

			Content = (null, default);
			MotfHead = (null, default);
			MotfTail = (null, default);
		}

		public void AddChildList(SPICE3ListWrapper childList)
		{
			lock (_childListLock)
			{
				_childLists.Add(childList);
			}
		}

		public void RemoveChildList(SPICE3ListWrapper childList)
		{
			lock (_childListLock)
			{
				_childLists.Remove(childList);
			}
		}
	}
}
