/*
 * Mutable holders for job labels, pens, pen numbers and per-element transformations, each exposing
 * public get/set properties over a private field. Collection properties start as empty
 * collections, but their setters replace the whole collection and accept any value, null included.
 */
using GlmSharp;
using System.Collections.Generic;
using OBNELIN.Marker.Common;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    internal class JsonJobElements
    {
        /// <summary>
        /// Reading Labels before any assignment returns an empty list, not null.
        /// </summary>
        public List<string> Labels { get { return PrivLabels; } set{ PrivLabels = value; } }

        private List<string> PrivLabels = new List<string>();
    }

    internal class JsonPens
    {
        /// <summary>
        /// A dictionary keeps at most one MarkerPen per int key.
        /// </summary>
        public Dictionary<int, MarkerPen> Pens { get { return PrivPens; } set { PrivPens = value; } }

        private Dictionary<int, MarkerPen> PrivPens = new Dictionary<int, MarkerPen>();
    }

    internal class JsonPenNumbers
    {
        /// <summary>
        /// SortedSet keeps numbers in ascending order and ignores a duplicate Add.
        /// </summary>
        public SortedSet<int> PenNumbers { get { return PrivPenNumbers; } set { PrivPenNumbers = value; } }

        private SortedSet<int> PrivPenNumbers = new SortedSet<int>();
    }
    internal class JsonElementTransformation {
        private string PrivLabel;

        /// <summary>
        /// Offset, Scale and Rotation stay null until assigned, so null marks a value that was
        /// never given.
        /// </summary>
        private dvec3? PrivOffset;

        private dvec3? PrivScale;

        private dvec3? PrivRotation;

        public string Label
        {
            get { return PrivLabel; }
            set { PrivLabel = value; }
        }
        public dvec3? Offset
        {
            get { return PrivOffset; }
            set { PrivOffset = value; }
        }
        public dvec3? Scale
        {
            get { return PrivScale; }
            set { PrivScale = value; }
        }
        public dvec3? Rotation
        {
            get { return PrivRotation; }
            set { PrivRotation = value; }
        }

    }

    internal class JsonElementTransformations
    {
        /// <summary>
        /// The list keeps transformations in insertion order.
        /// </summary>
        public List<JsonElementTransformation> Transformations { get { return PrivTransformations; } set { PrivTransformations = value; } }

        private List<JsonElementTransformation> PrivTransformations = new List<JsonElementTransformation>();
    }
}
