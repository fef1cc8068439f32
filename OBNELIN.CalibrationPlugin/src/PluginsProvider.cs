/*
 * Lists the calibration pattern element types this plugin offers through IPluginsProvider: circle,
 * cross, drill, grid and 3D patterns, in a list built once when the provider is created.
 */
using System;
using System.Collections.Generic;
using OBNELIN.Marker.Plugin;

namespace OBNELIN.CalibrationPlugin
{
    public class PluginsProvider : IPluginsProvider
    {
        public IList<Type> PluginTypes { get; } = new List<Type>
        {
            typeof(JobElements.MarkableCalibrationCirclePattern),
            typeof(JobElements.MarkableCalibrationCrossPattern),
            typeof(JobElements.MarkableCalibrationDrillPattern),
            typeof(JobElements.MarkableCalibrationGridPattern),
            typeof(JobElements.MarkableCalibrationPattern3D)
        };
    }
}
