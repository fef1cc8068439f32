/*
 * Builds a full circle as a vector path whose radius is the one editable setting, shown in the
 * default settings editor. Setting Radius goes through UpdateField, and BuildContent redraws the
 * shape under DirtyFlagLocker as a single layer with one arc path.
 */
using System;
using System.Windows.Controls;
using GlmSharp;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using JetBrains.Annotations;
using slf4net;

namespace SamplePlugins.JobElements
{
    [PluginMetadata("Sample Circle", "Sample of simple circle")]
    public class MarkableCircle : BaseMarkableVectorGraphic
    {
        /// <summary>
        /// Starting radius; the same value sets both the path's start point and its extent.
        /// </summary>
        private double _radius = 5000;

        [UsedImplicitly]
        public double Radius
        {
            get => _radius;
            set => UpdateField(ref _radius, value);
        }

        public override void Initialize()
        {
        }

        protected override void BuildContent()
        {
            // The lock keeps the rebuild from overlapping other work on the same dirty-flag lock.
            lock (DirtyFlagLocker)
            {
                Logger.Debug(
                    $"Rebuilding circle '{PluginMetadata.ShortLabel}' of radius {Radius} with center at {MarkableConfiguration.Offset}");

                // Adds one layer with one path that starts at (-Radius, 0, 0) and sweeps a full 2π
                // turn, passing dvec3.Zero as the arc's second argument; with Radius 5000 the
                // start point is (-5000, 0, 0).
                VectorGraphicEngine
                    .AddLayer()
                    .AddPath(new dvec3(-Radius, 0, 0), false, false)
                    .ArcTo(2 * Math.PI, dvec3.Zero);
            }
        }

        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id)
        {
            // Use the default UI editor
            return null;
        }

        protected override void DoShowUICallback(JobElementHolder jobElementHolder,
            PluginSettingsView settingsView)
        {
            // No custom UI, no callback
        }
    }
}
