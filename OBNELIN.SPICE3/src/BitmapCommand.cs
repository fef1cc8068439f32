/*
 * Holds a list of 16-bit power values with a separately stored count, and gives it content-based
 * equality, hashing and text output. Init stores the caller's array reference without copying it
 * and takes the count from its argument, so the count can differ from the array length. ToString
 * walks only the first PowerCount entries, while Equals compares the whole arrays. Clear and
 * Dispose both reset the count to zero and the values to null.
 */
using System;
using System.Linq;
using System.Text;

using OBNELIN.SPICE3.Utils;


namespace OBNELIN.SPICE3
{
  [Serializable]
  public class BitmapCommand: IDisposable, IClearable, IEquatable<BitmapCommand>
  {
    private Int32 _powerCount;
    public Int32 PowerCount { get { return _powerCount; } }
    public UInt16[] PowerValues { get; private set; }

    public BitmapCommand() : base() { }

    public BitmapCommand(UInt16[] list)
      : base()
    {
      // A null list leaves the object as the parameterless constructor does, with count 0 and
      // values null.
      if (list == null)
        return;

      Init(list, list.Length);
    }

    public void Init(UInt16[] list, Int32 len)
    {
      _powerCount = len;
      PowerValues = list;
    }

    public void Clear()
    {
      _powerCount = 0;
      PowerValues = null;
    }

    public override String ToString()
    {
      StringBuilder stringBuilder = new StringBuilder();
      stringBuilder.Append("PowerValues={");
      for (Int32 i = 0; i < _powerCount; i++)
        stringBuilder.AppendFormat(" {0}", PowerValues[i]);

      stringBuilder.Append(" }");
      return stringBuilder.ToString();
    }

    public void Dispose()
    {
      Clear();
    }

    /// <summary>
    /// Worked example: values {1, 2} with count 2 fold as 17*31+1 = 528, then 528*31+2 = 16370, and
    /// 83*2 = 166 XOR 16370 gives 16212.
    /// </summary>
    public override Int32 GetHashCode()
    {
      // Hashes the array contents, so this is consistent with the content-based Equals.
      return (83 * _powerCount) ^ ((PowerValues == null) ? 0 : PowerValues.Aggregate(17, (h, v) => unchecked((h * 31) + v)));
    }

    public override Boolean Equals(Object other)
    {
      if (other == null)
        return false;

      if (ReferenceEquals(this, other))
        return true;

      if (other.GetType() != GetType())
        return false;

      return Equals(other as BitmapCommand);
    }

    public Boolean Equals(BitmapCommand other)
    {
      if (ReferenceEquals(this, other))
        return true;

      if ((other == null) ||
          (PowerCount != other.PowerCount) ||
          ((PowerValues == null) != (other.PowerValues == null)))
        return false;

      return (PowerValues == null) || (PowerValues.SequenceEqual(other.PowerValues));
    }
  } // end of class BitmapCommand
} // end of namespace OBNELIN.SPICE3
