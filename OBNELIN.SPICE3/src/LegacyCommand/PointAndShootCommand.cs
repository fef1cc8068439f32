/*
 * A bitmap command adds exposure times to its inherited power values. Init takes the exposure
 * count apart from the array, and ToString prints only that many entries. Clear and Dispose reset
 * both parts, and equality and hashing cover the count, the whole array and the base state.
 */
using OBNELIN.SPICE3.CommandConverter;
using OBNELIN.SPICE3.Utils;
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace OBNELIN.SPICE3.LegacyCommand
{
	[Serializable]
	internal class PointAndShootCommand : BitmapCommand, IDisposable, IClearable, IEquatable<PointAndShootCommand>
	{
		private int _exposureTimeCount;

		public int ExposureTimeCount
		{
			get
			{
				return _exposureTimeCount;
			}
		}

		public double[] ExposureTimes { get; private set; }

		public PointAndShootCommand()
		{
		}

		public PointAndShootCommand(ushort[] powerValues, double[] exposureTimes)
		{
			// If either array is null, nothing is set.
			if (powerValues != null && exposureTimes != null)
			{
				Init(powerValues, powerValues.Length, exposureTimes, exposureTimes.Length);
			}
		}

		public void Init(ushort[] powerValues, int plen, double[] exposureTimes, int elen)
		{
			base.Init(powerValues, plen);
			_exposureTimeCount = elen;
			ExposureTimes = exposureTimes;
		}

		/// <summary>
		/// Sets only the exposure part, so power values from an earlier Init stay.
		/// </summary>
		public void Init(double[] exposureTimes, int elen)
		{
			_exposureTimeCount = elen;
			ExposureTimes = exposureTimes;
		}

		/// <summary>
		/// Declared with new, so a call through a BitmapCommand reference runs only the base Clear.
		/// </summary>
		public new void Clear()
		{
			base.Clear();
			_exposureTimeCount = 0;
			ExposureTimes = null;
		}

		public override string ToString()
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("PowerValues={ ");
			for (int i = 0; i < base.PowerCount; i++)
			{
				stringBuilder.AppendFormat("{0} ", base.PowerValues[i]);
			}
			stringBuilder.Append("}, ");
			stringBuilder.Append("ExposureTimes={ ");
			for (int j = 0; j < ExposureTimeCount; j++)
			{
				stringBuilder.AppendFormat("{0} ", ExposureTimes[j].ToString(CultureInfo.InvariantCulture));
			}
			stringBuilder.Append("}");
			return stringBuilder.ToString();
		}

		/// <summary>
		/// IDisposable is listed again on this class, so disposing through the interface reaches
		/// this method.
		/// </summary>
		public new void Dispose()
		{
			Clear();
		}

		public override int GetHashCode()
		{
			// Multiplication binds before XOR. A null array contributes 0, and otherwise each
			// element is folded as h*31+v from 17.
			return 89 * _exposureTimeCount ^ ((ExposureTimes != null ? ExposureTimes.Aggregate(17, (h, v) => unchecked(h * 31 + v.GetHashCode())) : 0) ^ base.GetHashCode());
		}

		public override bool Equals(object other)
		{
			if (other == null)
			{
				return false;
			}
			if (this == other)
			{
				return true;
			}
			if (other.GetType() != GetType())
			{
				return false;
			}
			return Equals(other as PointAndShootCommand);
		}

		public bool Equals(PointAndShootCommand other)
		{
			if (this == other)
			{
				return true;
			}
			if (other == null || ExposureTimeCount != other.ExposureTimeCount)
			{
				return false;
			}
			if ((ExposureTimes == null) != (other.ExposureTimes == null))
			{
				return false;
			}
			// SequenceEqual compares every element, not only the first ExposureTimeCount.
			if (ExposureTimes != null && !ExposureTimes.SequenceEqual(other.ExposureTimes))
			{
				return false;
			}
			return base.Equals((BitmapCommand)other);
		}
	}
}
