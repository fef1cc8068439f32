using System;
using System.Windows;
using System.Windows.Controls;
using GlmSharp;
using Newtonsoft.Json;
using OBNELIN.Marker.VectorGraphicElement.Serialization;

namespace OBNELIN.Marker.VectorGraphicElement
{
    public class BaseJobElementPanel : Panel
    {
        /// <summary>
        /// Factor that converts element units into WPF layout units.
        /// </summary>
        public const double UiElementScale = 10000;

        public string Label { get; set; }
        public Guid Guid { get; } = Guid.NewGuid();
        public dvec2 ChildOffset { get; set; }
        public Rect BoundingBoxInitial { get; set; }
        /// <summary>
        /// BoundingBoxWithOffset adds only the translation of RenderTransform; any scale or
        /// rotation in it is ignored.
        /// </summary>
        public Rect BoundingBoxWithOffset => new Rect(BoundingBoxInitial.Left + RenderTransform.Value.OffsetX,
            BoundingBoxInitial.Top + RenderTransform.Value.OffsetY, BoundingBoxInitial.Width, BoundingBoxInitial.Height);
        public bool IsRendered { get; set; }
        public bool DraggingEnabled { get; set; }

        public override string ToString()
        {
            return $"{GetType().Name}: {Label}";
        }
    }
}
