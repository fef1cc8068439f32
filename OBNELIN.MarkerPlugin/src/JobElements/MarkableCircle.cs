/*
 * Defines a circle marking element as a plugin vector graphic. Its geometry is rebuilt from Radius
 * as one closed arc around the origin. Placement and any stretch into an ellipse come from the
 * model matrix that CreateFromBox sets. The radius is edited in a MarkableCircleSettingView:
 * DoShowUI fills the view, DoShowUICallback copies the value back when the mask allows, and
 * DoCompareWith flags radii that differ within a multi-selection.
 */
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using System;
using System.Windows.Controls;

namespace OBNELIN.MarkerPlugin.JobElements
{
	[PluginMetadata("Circle", "Simple circle")]
	public class MarkableCircle : BaseMarkableVectorGraphic
	{
		private double _radius = 25000;
		public double Radius
		{
			get => _radius;
			set => UpdateField(ref _radius, value);
		}

		public MarkableCircle()
		{
			EnvelopingOutline = EnvelopingOutline.Circle;
		}

		public override void Initialize()
		{
			BuildContent();
		}

		protected override void BuildContent()
		{
			lock (DirtyFlagLocker)
			{
				Logger.Debug($"Rebuilding circle '{PluginMetadata.ShortLabel}' " +
					$"of radius {Radius} with center at {MarkableConfiguration.Offset}");
				// The path starts at (-Radius, 0, 0) and sweeps a full 2π about the origin, so the
				// center stays at the origin.
				VectorGraphicEngine.AddLayer().AddPath(-Radius * dvec3.UnitX)
					.ArcTo(2 * Math.PI, dvec3.Zero);
			}
		}

		protected override Control DoShowUI(	JobElementHolder jobElementHolder, string id)
			=> DoShowUI(jobElementHolder, id, null);

		protected override Control DoShowUI(JobElementHolder jobElementHolder, string id, PropertyMask dirtyStatusMask)
		{
			var view = new MarkableCircleSettingView
			{
				Mask = dirtyStatusMask,
				Radius = Radius
			};

			return view;
		}

		protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
		{
			if (!(settingsView.CustomSettingsView is MarkableCircleSettingView viewContent)) return;

			var mask = viewContent.Mask as MarkableJobElementMask;
			MultipleValuesFlag dirtyStatus = default;
			if (mask != null)
			{
				string propFullName = mask.GetPropertyFullName(typeof(MarkableCircleSettingView), nameof(viewContent.Radius));
				dirtyStatus = mask.PropertyMap[propFullName];
			}

			// The radius is written back only for a single-element edit, or when the mask marks it
			// IGNORE. A null from the view keeps the current value.
			if (mask == null || dirtyStatus.HasFlag(MultipleValuesFlag.IGNORE))
			{
				Radius = viewContent.Radius ?? _radius;
			}
		}

		protected override PropertyMask DoGetUIMask()
		{
			return new MarkableJobElementMask();
		}

		protected override void DoCompareWith(JobElementHolder jobElementHolder, JobElementHolder other, PropertyMask dirtyStatusMask)
		{
			if (dirtyStatusMask is MarkableJobElementMask == false
				|| !(other.JobElement is MarkableCircle otherElement)) return;

			var propFullName = dirtyStatusMask.GetPropertyFullName(typeof(MarkableCircleSettingView), nameof(Radius));
			var mask = dirtyStatusMask.PropertyMap[propFullName];
			if (!mask.HasFlag(MultipleValuesFlag.COLLISION))
			{
				// Radii closer than 5e-7 count as equal, so tiny floating-point differences do not
				// mark a collision.
				if (Math.Abs(Radius - otherElement.Radius) >= 5e-7)
					dirtyStatusMask.AddFlag(propFullName, MultipleValuesFlag.COLLISION);
			}
		}

		public override void CreateFromBox(dvec3 p0, dvec3 p1)
		{
			var d = (p1 - p0).xy;
			Radius = Math.Abs(d.x / 2);
			var center = p0 + new dvec3(d, 0) / 2;
			// The box width sets the radius and the height becomes a y scale. A 100 by 50 box
			// gives radius 50, a center at the box middle, and y scale 0.5.
			MarkableConfiguration.ModelMatrix = dmat4.Translate(center) * dmat4.Scale(1, Math.Abs(d.y / d.x), 1);
		}
	}
}
