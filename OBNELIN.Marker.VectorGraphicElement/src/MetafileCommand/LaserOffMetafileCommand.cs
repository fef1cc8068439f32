/*
 * Marks where the laser is switched off, as a non-geometric command. It has no points, no settings
 * to copy, and transform and invert do nothing. Its end equals its start, so it leaves the path
 * position unchanged.
 */
using System;

using GlmSharp;

using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Common;

namespace OBNELIN.Marker.VectorGraphicElement.MetafileCommand
{
    public class LaserOffMetafileCommand : BaseMetafileCommand
    {
        public LaserOffMetafileCommand()
        {
            // Set in the constructor, so every instance is marked non-geometric.
            IsGeometric = false;
        }

        public override dvec3 this[int index]
        {
            get
            {
                throw new IndexOutOfRangeException("LaserOff has no points to return.");
            }
            set => throw new IndexOutOfRangeException("LaserOff has no points to set.");
        }

        public override string Label => GUIResources.LaserOff;
        
        protected override void DoCopyFrom(BaseMetafileCommand source)
        {

        }

        protected override void DoInvert()
        {
        }

        protected override void DoTransform(dmat4 transformation)
        {
        }

        protected override dvec3 DoUpdateEndPoint(
            dvec3 startingPoint) => startingPoint;
    }
}
