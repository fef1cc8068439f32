/*
 * Pairs one target position with a delay and an exposure time, for any IPointDouble point type.
 */
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3 {
    public class JumpAndShootItem<T> where T : IPointDouble {
        public T Position { get; set; }
        public double Delay { get; set; }
        public double ExposureTime { get; set; }
    }
}
