/*
 * Holds the settings for rendering the workspace to an image. Every property has a default, and
 * callers can change all of them except the identifier.
 */
using System;
using System.Drawing;
using System.Windows.Media;
using OBNELIN.Marker.ClickAndTeachPlugin.Properties;
using Color = System.Windows.Media.Color;

namespace OBNELIN.Marker.ClickAndTeachPlugin.JobElements
{
    public class ClickAndTeachRenderWorkspaceToImageArgument
    {
        /// <summary>
        /// Each instance gets a new identifier, which cannot be reassigned.
        /// </summary>
        public Guid ImageId { get; } = Guid.NewGuid();
        public string ImageType { get; set; } = OBNELIN.Marker.ClickAndTeachPlugin.Properties.Resources.WorkspaceRenderedImageType;
        /// <summary>
        /// The default is an empty size, with zero width and height.
        /// </summary>
        public Size ImageSize { get; set; } = new Size();
        public double StrokeThickness { get; set; } = 1;
        public Color BackgroundColor { get; set; } = Colors.Transparent;
        /// <summary>
        /// Null means no foreground color has been chosen.
        /// </summary>
        public Color? ForegroundColor { get; set; } = null;

        public ClickAndTeachRenderWorkspaceToImageArgument()
        {
        }
    }
}
