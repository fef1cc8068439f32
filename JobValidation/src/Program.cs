/*
 * Builds a rectangle of the given size at (x, y, 0), sets its default pen power and speeds and
 * single marking mode, then initializes it.
 */
using System;
using OBNELIN.Marker;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Job;
using OBNELIN.MarkerPlugin.JobElements;
using GlmSharp;
using OBNELIN.Marker.Profile.Model;

namespace JobValidation
{
    class Program
    {
        private static MarkableRectangle CreateRectangle(double x, double y,
            double width, double height)
        {
            var rect = new MarkableRectangle { Size = new dvec2(width, height) };
            rect.MoveTo(new dvec3(x, y, 0));
            // The explicit cast throws InvalidCastException if the rectangle's profile is not a
            // VectorGraphicMarkerProfile.
            var msconfig = (VectorGraphicMarkerProfile)rect.MarkableConfiguration.MarkerProfile;
            rect.MarkableConfiguration.MarkerProfile.DefaultPen.LaserPower = 1;
            // Speeds are divided by 1000, so 100 becomes 0.1 and 5000 becomes 5.
            rect.MarkableConfiguration.MarkerProfile.DefaultPen.MarkSpeed = 100.0/1000;
            rect.MarkableConfiguration.MarkerProfile.DefaultPen.JumpSpeed = 5000.0/1000;
            msconfig.MarkingMode = MarkingMode.Single;
            
            rect.Initialize();
            return rect;
        }

    }

}
