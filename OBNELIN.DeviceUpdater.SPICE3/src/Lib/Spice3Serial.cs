using System.Globalization;

namespace OBNELIN.DeviceUpdater.SPICE3.Lib
{
    /// <summary>
    /// A SP-ICE 3 card's serial number, "SN" and its number (e.g. SN300123); equal when the
    /// numbers are equal.
    /// </summary>
    public struct Spice3Serial
    {
        public int Number { get; }

        public Spice3Serial(int number)
        {
            Number = number;
        }

        /// <summary>
        /// Accepts the number with or without the "SN" in front.
        /// </summary>
        public static bool TryParse(string text, out Spice3Serial serial)
        {
            serial = default;
            text = text?.Trim() ?? "";
            if (text.StartsWith("SN", System.StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(2);
            }
            if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int number))
            {
                return false;
            }
            serial = new Spice3Serial(number);
            return true;
        }

        public static bool operator ==(Spice3Serial a, Spice3Serial b) => a.Number == b.Number;

        public static bool operator !=(Spice3Serial a, Spice3Serial b) => a.Number != b.Number;

        public override bool Equals(object obj) => obj is Spice3Serial other && other == this;

        public override int GetHashCode() => Number;

        public override string ToString() => "SN" + Number.ToString(CultureInfo.InvariantCulture);
    }
}
