/*
 * Extends the power-value command with an array of exposure times and its own count. These are
 * stored the same way as the power values: by reference, with a count that Init sets independently
 * of the array length. The four-argument Init fills both parts, using the base Init for the power
 * values. The two-argument Double overload replaces only the exposure times. Equals and
 * GetHashCode first cover the exposure times and then defer to the base class for the power
 * values.
 */
using System;
using System.Linq;
using System.Text;
using MsgPack.Serialization;
using System.Globalization;

using OBNELIN.SPICE3.Utils;


namespace OBNELIN.SPICE3
{
  [Serializable]
  public class PointAndShootCommand: BitmapCommand,
                                     IDisposable,
                                     IClearable,
                                     IEquatable<PointAndShootCommand>
  {
    private Int32 _exposureTimeCount;
    public Int32 ExposureTimeCount { get { return _exposureTimeCount; } }

    public Double[] ExposureTimes { get; private set; }

    public PointAndShootCommand() : base() { }

    public PointAndShootCommand(UInt16[] powerValues, Double[] exposureTimes)
      : base()
    {
      // If either array is null, neither is stored, so both counts stay 0.
      if ((powerValues == null) || (exposureTimes == null))
        return;

      Init(powerValues, powerValues.Length, exposureTimes, exposureTimes.Length);
    }

    public void Init(UInt16[] powerValues, Int32 plen, Double[] exposureTimes, Int32 elen)
    {
      Init(powerValues, plen);
      _exposureTimeCount = elen;
      ExposureTimes = exposureTimes;
    }

    public void Init(Double[] exposureTimes, Int32 elen)
    {
      _exposureTimeCount = elen;
      ExposureTimes = exposureTimes;
    }

    /// <summary>
    /// This hides rather than overrides the base Clear, so a call made through a BitmapCommand
    /// reference resets only the power values; Dispose below hides its base method the same way.
    /// </summary>
    public new void Clear()
    {
      base.Clear();
      _exposureTimeCount = 0;
      ExposureTimes = null;
    }

    public override String ToString()
    {
      StringBuilder stringBuilder = new StringBuilder();
      stringBuilder.Append("PowerValues={ ");
      for (Int32 i = 0; i < PowerCount; i++)
        stringBuilder.AppendFormat("{0} ", PowerValues[i]);
      stringBuilder.Append("}, ");
      stringBuilder.Append("ExposureTimes={ ");
      for (Int32 i = 0; i < ExposureTimeCount; i++)
        stringBuilder.AppendFormat("{0} ", ExposureTimes[i].ToString(CultureInfo.InvariantCulture));

      stringBuilder.Append("}");
      return stringBuilder.ToString();
    }

    public new void Dispose()
    {
      Clear();
    }

    public override Int32 GetHashCode()
    {
      // The exposure times hash by content, matching the element-by-element comparison in Equals.
      return (89 * _exposureTimeCount) ^
              ((ExposureTimes == null) ? 0 : ExposureTimes.Aggregate(17, (h, d) => unchecked(h * 31 + d.GetHashCode()))) ^
              base.GetHashCode();
    }

    public override bool Equals(Object other)
    {
      if (other == null)
        return false;

      if (ReferenceEquals(this, other))
        return true;

      if (other.GetType() != GetType())
        return false;

      return Equals(other as PointAndShootCommand);
    }

    public Boolean Equals(PointAndShootCommand other)
    {
      if (ReferenceEquals(this, other))
        return true;

      if ((other == null) ||
          (ExposureTimeCount != other.ExposureTimeCount) ||
          ((ExposureTimes == null) != (other.ExposureTimes == null)) ||
          ((ExposureTimes != null) && (!ExposureTimes.SequenceEqual(other.ExposureTimes))))
        return false;

      return base.Equals(other);
    }

  } // end of class PointAndShootCommand
} // end of namespace OBNELIN.SPICE3
