/*
 * Holds the settings for filling a shape with a rotated, repeating hatch pattern and names
 * PatternFiller as the filler type that uses them; equality compares these settings together with
 * the base profile's join and end types.
 */
using System;
using Clipper2Lib;

namespace OBNELIN.Marker.VectorGraphicElement.Filling
{
	public class PatternFillingProfile : BaseFillingProfile
	{
		private double angle;

		private HatchPattern hatchPattern;

		/// <summary>
		/// Width and height each start at 10000 until set.
		/// </summary>
		private double patternWidth = 10000;

		private double patternHeight = 10000;

		private FillRule fillType;

		public override Type FillerType => typeof(PatternFiller);

		public double Angle
		{
			get
			{
				return angle;
			}
			set
			{
				angle = value;
			}
		}

		public HatchPattern HatchPattern
		{
			get
			{
				return hatchPattern;
			}
			set
			{
				hatchPattern = value;
			}
		}

		public double PatternWidth
		{
			get
			{
				return patternWidth;
			}
			set
			{
				patternWidth = value;
			}
		}

		public double PatternHeight
		{
			get
			{
				return patternHeight;
			}
			set
			{
				patternHeight = value;
			}
		}

		public FillRule FillType
		{
			get
			{
				return fillType;
			}
			set
			{
				fillType = value;
			}
		}

		/// <summary>
		/// HatchPattern is compared with object.Equals, so two null patterns count as equal.
		/// </summary>
		protected bool Equals(PatternFillingProfile other)
		{
			if (base.Equals(other) && Angle.Equals(other.Angle) && object.Equals(HatchPattern, other.HatchPattern) && PatternWidth.Equals(other.PatternWidth) && PatternHeight.Equals(other.PatternHeight) && base.JoinType == other.JoinType)
			{
				return base.EndType == other.EndType;
			}
			return false;
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}
			if (this == obj)
			{
				return true;
			}
			// Requires the exact runtime type, so a subclass instance never equals a plain
			// PatternFillingProfile holding the same values.
			if (obj.GetType() != GetType())
			{
				return false;
			}
			return Equals((PatternFillingProfile)obj);
		}

		public override int GetHashCode()
		{
			// Width and height are cast to int, so 10000.4 and 10000.9 hash alike; equal profiles
			// still always hash equally.
			return (((((base.GetHashCode() * 397 ^ Angle.GetHashCode()) * 397 ^ ((HatchPattern != null) ? HatchPattern.GetHashCode() : 0)) * 397 ^ (int)PatternWidth) * 397 ^ (int)PatternHeight) * 397 ^ (int)base.JoinType) * 397 ^ (int)base.EndType;
		}
	}
}
