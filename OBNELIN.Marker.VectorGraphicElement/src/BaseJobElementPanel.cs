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

        /// <summary>
        /// Set between BeginReplay and EndReplay, while the panel's content is drawn anew; it is
        /// laid out and drawn once at EndReplay.
        /// </summary>
        public bool IsReplaying { get; private set; }

        /// <summary>Puts the panel behind every other panel of its canvas.</summary>
        public System.Windows.Input.ICommand SendToBackCommand { get; }

        public BaseJobElementPanel()
        {
            SendToBackCommand = new Prism.Commands.DelegateCommand(() => SetZIndex(this, int.MinValue));
        }

        public void BeginReplay() => IsReplaying = true;

        public void EndReplay()
        {
            IsReplaying = false;
            RefreshTrafo();
            RefreshStyle();
        }

        /// <summary>Lays the panel out again after its transformation changed.</summary>
        public void RefreshTrafo()
        {
            if (!IsReplaying) InvalidateArrange();
        }

        /// <summary>Draws the panel again after its colours or line style changed.</summary>
        public void RefreshStyle()
        {
            if (!IsReplaying) InvalidateVisual();
        }

        public override string ToString()
        {
            return $"{GetType().Name}: {Label}";
        }
    }
}
