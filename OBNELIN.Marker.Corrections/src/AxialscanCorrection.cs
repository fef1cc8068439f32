/*
 * Fills a Standard20 correction grid for a scanner with a Y mirror, an X mirror and a moving lens.
 * Each z, y and x grid point is rotated and offset, then traced back through both mirrors to two
 * mirror angles. Its total beam path is turned into a lens position with the thin-lens equation,
 * relative to the centre of the z = 0 plane. The public overload uses no offset and no rotation.
 */
using System;
using GlmSharp;
using OBNELIN.SPICE3;

namespace OBNELIN.Marker.Corrections
{
	/// <summary>
	/// Contains a method certain axial correction fields.
	/// </summary>
	public static class AxialscanCorrection
	{
		/// <summary>
		/// Calculates the correction field with the specified parameters.
		/// </summary>
		/// <param name="opticalParameters">The optical parameters.</param>
		/// <returns>Correction field.</returns>
		public static FieldCorrection CalculateCorrection(OpticalParameters opticalParameters) =>
			CalculateCorrection(opticalParameters, dvec2.Zero, 0d);

		/// <summary>
		/// Calculates the correction field with the specified parameters.
		/// </summary>
		/// <param name="opticalParameters">The optical parameters.</param>
		/// <param name="offset">The offset.</param>
		/// <param name="rotation">The rotation.</param>
		/// <returns>Correction field.</returns>
		/// <exception cref="ArgumentException">The computed Y or X angle exceeds the maximum permissable scan angle.</exception>
		internal static FieldCorrection CalculateCorrection(OpticalParameters opticalParameters, dvec2 offset, double rotation)
		{
			FieldCorrection fieldCorrection = FieldCorrection.Create(CorrectionType.Standard20, opticalParameters);

			uint xRange = (uint)opticalParameters.XLayers.ToLayerCount();
			uint yRange = (uint)opticalParameters.YLayers.ToLayerCount();
			int zRange = opticalParameters.ZLayers.ToLayerCount();

			double xInitial = -0.5 * opticalParameters.FieldSize.X;
			// The grid is symmetric around zero: FieldSize.X = 100 with 65 layers starts at -50
			// and steps 100/64 = 1.5625 up to +50, so the step needs at least two layers.
			double xIncrement = opticalParameters.FieldSize.X / (xRange - 1);

			double yInitial = -0.5 * opticalParameters.FieldSize.Y;
			double yIncrement = opticalParameters.FieldSize.Y / (yRange - 1);

			// Z runs from -FieldSize.Z up to 0, so Z = 10 with 3 layers gives -10, -5, 0; Math.Max
			// keeps a single layer from dividing by zero, and that layer then sits at
			// -FieldSize.Z.
			double zInitial = -1d * opticalParameters.FieldSize.Z;
			double zIncrement = opticalParameters.FieldSize.Z / Math.Max(zRange - 1, 1);

			double y2 = opticalParameters.O2X + opticalParameters.X2Y + opticalParameters.Y2Z0;
			// Thin-lens image distance f·o/(o−f) for the on-axis path at z = 0; each grid point's
			// own image distance is subtracted from it below.
			double zoomMagnification = opticalParameters.FocalLength * y2 / (y2 - opticalParameters.FocalLength);

			for (int zValue = 0; zValue < zRange; zValue++)
			{
				double zReal = zInitial + (zValue * zIncrement);
				double y3 = opticalParameters.Y2Z0 - zReal;
				double y32 = y3 * y3;

				for (int yValue = 0; yValue < yRange; yValue++)
				{
					for (int xValue = 0; xValue < xRange; xValue++)
					{
						double yReal = yInitial + (yValue * yIncrement);
						double xReal = xInitial + (xValue * xIncrement);
						dvec2 realCoords = new dvec2(xReal, yReal).Rotated(rotation) + offset;

						// The Y angle comes from the lateral y and the Y mirror's distance to this
						// layer; the X mirror then sees that slanted y–z path plus the X2Y
						// spacing.
						double finAngY = Math.Atan2(realCoords.y, y3);
						if (Math.Abs(finAngY) > opticalParameters.MaxAngleY)
							throw new ArgumentException($"Correction computation failed: the computed Y angle (={finAngY:F1}deg) exceeds the maximum permissable scan angle of {opticalParameters.MaxAngleY:F1}deg");
						// Scales ±MaxAngleY to ±0x80000, so half the maximum angle gives 0x40000
						// (262144).
						int azt = (int)Math.Round(0.5 * finAngY / opticalParameters.MaxAngleY * 0x100000);

						double y22 = Math.Sqrt(y32 + realCoords.y * realCoords.y);
						y22 += opticalParameters.X2Y;
						double y23 = y22 * y22;

						double finAngX = Math.Atan2(realCoords.x, y22);
						if (Math.Abs(finAngX) > opticalParameters.MaxAngleX)
							throw new ArgumentException($"Correction computation failed: the computed X angle (={finAngX:F1}deg) exceeds the maximum permissable scan angle of {opticalParameters.MaxAngleX:F1}deg");
						int axt = (int)Math.Round(0.5 * finAngX / opticalParameters.MaxAngleX * 0x100000);

						double y12 = Math.Sqrt(y23 + realCoords.x * realCoords.x);
						y12 += opticalParameters.O2X;

						// Compute distance
						double objectDistTotalNew = opticalParameters.FocalLength * y12 / (y12 - opticalParameters.FocalLength);
						// Lens steps: delta = 0 gives -0x80000 and delta = MaxLensTravel gives
						// +0x80000, so one full lens travel spans 0x100000 steps.
						double delta = zoomMagnification - objectDistTotalNew;

						// Compute lens steps
						int zt = -0x80000 + (int)Math.Round(delta / opticalParameters.MaxLensTravel * 0x100000);

						fieldCorrection[0, zValue, yValue, xValue] = axt;
						fieldCorrection[1, zValue, yValue, xValue] = azt;
						fieldCorrection[2, zValue, yValue, xValue] = zt;
					}
				}
			}

			// Only a grid with more than one z layer declares the Z axis.
			fieldCorrection.OpticalParam.UsedAxes = zRange > 1 ? Axes.SPICE | Axes.ZAxis : Axes.SPICE;

			return fieldCorrection;
		}
	}
}
