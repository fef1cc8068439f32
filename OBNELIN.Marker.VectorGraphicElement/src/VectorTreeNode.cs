using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using GlmSharp;

namespace OBNELIN.Marker.VectorGraphicElement
{
    /// <summary>
    /// Provides a simple class to find in which vector graphic path the other path lies.
    /// </summary>
    internal class VectorTreeNode
    {
        #region Private Fields

        /// <summary>
        /// The children of this node
        /// </summary>
        private readonly List<VectorTreeNode> _children = new List<VectorTreeNode>();

        #endregion

        #region Private Properties

        /// <summary>
        /// The index
        /// </summary>
        private int Index
        {
            get;
            set;
        }

        /// <summary>
        /// The vector graphic paths
        /// </summary>
        private List<List<dvec3>> Polygons { get; set; }


        /// <summary>
        /// Gets or sets the parent node.
        /// </summary>
        private VectorTreeNode Parent { get; set; }

        /// <summary>
        /// Gets the children of this nodes.
        /// </summary>
        private ReadOnlyCollection<VectorTreeNode> Children => _children.AsReadOnly();

        #endregion

        #region Initialization

        /// <summary>
        /// Initializes a new instance of the <see cref="VectorTreeNode"/> class.
        /// </summary>
        /// <param name="i">The index.</param>
        /// <param name="polygons">The polygons.</param>
        public VectorTreeNode(int i, List<List<dvec3>> polygons)
        {
            Index = i;
            Polygons = polygons;
        }

        #endregion

        #region Operations

        /// <summary>
        /// Adds the child to the node.
        /// </summary>
        /// <param name="child">The child.</param>
        private void AddChild(VectorTreeNode child)
        {
            _children.Add(child);
            child.Parent = this;
        }

        /// <summary>
        /// Adds the specified vector path to the tree.
        /// </summary>
        /// <param name="i">The vector path to insert into the tree.</param>
        /// <returns>
        /// Returns true when the node has been added; otherwise false.
        /// </returns>
        public bool AddNode(int i)
        {
            //First we examine the children of the current node.
            foreach (var child in _children)
            {
                if (child.AddNode(i))
                {
                    return true;
                }
            }

            // Children are tried first, so a path goes to the deepest node that contains it.
            if (VectorOperations.PolygonInsidePolygon(Polygons[Index], Polygons[i]))
            {
                // Yes, this node's path contain'd the specified path to insert.
                AddChild(new VectorTreeNode(i, Polygons));
                VectorTreeNode newChild = _children.Last();
                // Existing siblings that lie inside the new child are moved under it, which keeps
                // the tree correct whatever order the paths are added in.
                var j = _children.Count - 1; //We need to iterate backwards here because we might remove stuff.
                while (--j >= 0)
                {
                    VectorTreeNode oldChild = _children[j];
                    if (newChild.AddNode(oldChild))
                    {
                        _children.RemoveAt(j);
                    }
                }

                return true;
            }

            //Apparently not.
            return false;
        }

        /// <summary>
        /// Adds the specified node to the tree.
        /// </summary>
        /// <param name="node">The node to insert into the tree.</param>
        /// <returns>
        /// Returns true when the node has been added; otherwise false.
        /// </returns>
        public bool AddNode(VectorTreeNode node)
        {
            //First we examine the children of the current node.
            foreach (var child in _children)
            {
                if (child.AddNode(node))
                {
                    return true;
                }
            }

            // The node is adopted whole, with its subtree, and earlier siblings it contains are
            // moved below it as above.
            if (VectorOperations.PolygonInsidePolygon(Polygons[Index], Polygons[node.Index]))
            {
                //Yes, this node's path contain'd the specified path to insert.
                AddChild(node);
                VectorTreeNode newChild = _children.Last();
                var i = _children.Count - 1; //We need to iterate backwards here because we might remove stuff.
                while (--i >= 0)
                {
                    VectorTreeNode oldChild = _children[i];
                    if (newChild.AddNode(oldChild))
                    {
                        _children.RemoveAt(i);
                    }
                }

                return true;
            }

            //Apparently not.
            return false;
        }

        /// <summary>
        /// Fills the specified hash set with the index (vector path index)
        /// of the contour vector paths to invert.
        /// </summary>
        /// <param name="positive">The orientation of this vector.</param>
        /// <param name="indices">The indices of the vector paths which are not compliant (positive if level above is negative).</param>
        public void GetPolygonsToInvert(bool positive, HashSet<int> indices)
        {
            foreach (var child in _children)
            {
                // Orientation must alternate by depth: an outer contour and its holes need
                // opposite winding.
                child.GetPolygonsToInvert(!positive, indices);
            }

            // The index of each path whose winding differs from what its level needs is collected,
            // so the caller can reverse it.
            if (VectorOperations.PositiveOrientation(Polygons[Index]) != positive)
            {
                indices.Add(Index);
            }
        }

        #region Override
        /// <summary>
        /// Returns a <see cref="string"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="string"/> that represents this instance.
        /// </returns>
        public override string ToString() => $"Index = {Index}, Children = {Children.Count}";
        #endregion
        #endregion
    }
}
