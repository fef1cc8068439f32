/*
 * Holds one node of a tree of SPICE3 command-list pieces, with an IO condition, pen data, content
 * and MOTF head and tail parts. RecursivelyGetContent flattens the tree depth-first into one
 * CommandList and wraps each non-empty node's result in that node's condition. Leaves supply the
 * actual commands, and inner nodes only join and wrap their children. LastMotfPosition reports the
 * highest MOTF position found anywhere in the subtree. FreeCommandLists drops the held command
 * lists but keeps the master IDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device;
using OBNELIN.SPICE3.ClientLib;
using GlmSharp;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
    internal class SPICE3List
    {
        public Guid Guid { get; set; }
        public IOPortCondition Condition { get; set; }
        public IList<SPICE3List> ChildLists { get; }
        public SPICE3List SingleListWrapper { get; set; }
        public int? MasterID { get; set; }
        public (CommandList, int?) Transformation { get; set; }
        public IDictionary<int, (MarkerPen Pen, CommandList Commands, int? MasterID)> PenIdMap { get; set; }
        public (CommandList, int?) Content { get; set; }
        public (CommandList, int?) MotfHead { get; set; }
        public (CommandList, int?) MotfTail { get; set; }
        public dvec3 ScanControllerOffset { get; set; }
        public bool SingleListMode { get; set; }
        public bool SetTransformation { get; set; }
        public bool SetPens { get; set; }
        public bool SetContent { get; set; }
        public bool SetMotfHead { get; set; }
        public bool SetMotfTail { get; set; }
        public dvec3? MotfStopPosition { get; set; }
        public bool? MarkInProgress { get; set; }
        public int EvaluationLeadTime { get; set; }

        private double motfPosition;
        /// <summary>
        /// Takes the maximum of this node's value and each child's, recursively; for example own 5
        /// with children at 3 and 8 gives 8.
        /// </summary>
        public double LastMotfPosition
        {
            get
            {
                double result = motfPosition;
                foreach (SPICE3List childList in ChildLists)
                {
                    result = Math.Max(result, childList.LastMotfPosition);
                }

                return result;
            }
            set => motfPosition = value;
        }

        public SPICE3List()
        {
            Guid = Guid.NewGuid();
            PenIdMap = new Dictionary<int, (MarkerPen Pen, CommandList Commands, int? MasterID)>();
            ChildLists = new List<SPICE3List>();
        }

        /// <summary>
        /// Appends the content of all lists and sub lists while applying the wrappers from the siblings and parent lists
        /// to create the final list.
        /// </summary>
        public CommandList RecursivelyGetContent(SPICE3IOController ioController, CommandList progressList, Action<CommandList, bool> markInProgressAppender)
        {
            CommandList result = new CommandList();

            // An inner node ignores its own head, progress and content and uses only its
            // children's output.
            if (ChildLists.Any())
            {
                foreach (SPICE3List childList in ChildLists)
                {
                    CommandList content = childList.RecursivelyGetContent(ioController, progressList, markInProgressAppender);
                    result.AddRange(content);
                }
            }
            else
            {
                // Head and tail are inlined only in single-list mode.
                if (SingleListMode && MotfHead.Item1 != null)
                {
                    result.AddRange(MotfHead.Item1);
                }

                // The progress list is prepended to every leaf, so with several leaves it appears
                // once per leaf; the mark-in-progress command follows it only when that flag is
                // set.
                if (progressList.Any())
                {
                    result.AddRange(progressList);
                    if (MarkInProgress.HasValue)
                    {
                        markInProgressAppender(result, MarkInProgress.Value);
                    }
                }
                result.AddRange(Content.Item1);

                if (SingleListMode && MotfTail.Item1 != null)
                {
                    result.AddRange(MotfTail.Item1);
                }
            }

            // Wrap content with condition
            if (result.Any())
            {
                // Skipping empty results means a node with no commands gets no condition wrapper.
                result.WrapContentWithCondition(Condition, SingleListMode, ioController, EvaluationLeadTime);
            }

            return result;
        }

        public void FreeCommandLists()
        {
            Transformation = (null, null);
            // Keys are visited by index, and only values are replaced, so the key set and count
            // stay the same throughout.
            for (int i = 0; i < PenIdMap.Count; i++)
            {
                int index = PenIdMap.Keys.ElementAt(i);
                // Pen and commands are cleared, but MasterID is kept for each pen key.
                PenIdMap[index] = (null, null, PenIdMap[index].MasterID);
            }
            Content = (null, null);
            MotfHead = (null, null);
            MotfTail = (null, null);
        }
    }
}
