/*
 * Holds a set of power values plus a separate count of how many are in use, and gives it value
 * equality, a matching hash code and a text form. Clear, which Dispose also calls, drops the array
 * and zeroes the count, so a cleared command equals a new empty one.
 */
using System;
using System.Linq;
using System.Text;

using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.LegacyCommand
{
    [Serializable]
    internal class BitmapCommand : IDisposable, IClearable, IEquatable<BitmapCommand>
    {
        private int _powerCount;

        public int PowerCount
        {
            get { return this._powerCount; }
        }
        public ushort[] PowerValues { get; private set; }

        public BitmapCommand() { }

        public BitmapCommand(ushort[] list)
        {
            // A null list leaves the count at 0 and the values null, the same state as the empty
            // constructor.
            if (list != null)
            {
                this.Init(list, list.Length);
            }
        }

        /// <summary>
        /// Keeps the array reference without copying; len may be smaller than the array, and only
        /// the first len values are printed.
        /// </summary>
        public void Init(ushort[] list, int len)
        {
            _powerCount = len;
            this.PowerValues = list;
        }

        public void Clear()
        {
            _powerCount = 0;
            this.PowerValues = null;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("PowerValues={");
            // With values {5, 7} and count 2 the text is "PowerValues={ 5 7 }"; a count of 0 gives
            // "PowerValues={ }".
            for (int i = 0; i < _powerCount; i++)
            {
                sb.AppendFormat(" {0}", this.PowerValues[i]);
            }
            sb.Append(" }");

            return sb.ToString();
        }

        public void Dispose()
        {
            this.Clear();
        }

        public override int GetHashCode()
        {
            // Multiplication binds tighter than XOR, so the count term is 83 times the count; the
            // array part folds every element from 17 by h*31+v, matching what Equals compares.
            return 83 * _powerCount ^ (this.PowerValues == null ? 0 : this.PowerValues.Aggregate(17, (h, v) => unchecked(h * 31 + v)));
        }

        public override bool Equals(object other)
        {
            if (other == null)
                return false;

            if (object.ReferenceEquals(this, other))
                return true;

            // An exact type match is required, so a subclass instance never equals a base
            // instance.
            if (other.GetType() != this.GetType())
                return false;

            return this.Equals(other as BitmapCommand);
        }

        public bool Equals(BitmapCommand other)
        {
            if (object.ReferenceEquals(this, other))
                return true;

            if (other == null || this.PowerCount != other.PowerCount)
                return false;

            if ((this.PowerValues == null) != (other.PowerValues == null))
                return false;

            // Compares all array elements, not only the first PowerCount.
            return this.PowerValues == null || this.PowerValues.SequenceEqual(other.PowerValues);
        }
    }
}
