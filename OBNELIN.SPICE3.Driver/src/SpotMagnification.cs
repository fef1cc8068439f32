/*
 * Maps a floating magnification onto a native integer range of -2097151 to 2097151 and ramps the
 * native value from its current setting to a target. Apply computes the step count, a whole
 * increment per step and a remainder. Each NextMagnification call then advances one step and
 * spreads the remainder with an integer error term, so the final call lands exactly on the target.
 * SetMaxMagnification must run first, because the conversion factors stay zero until it does.
 */
namespace OBNELIN.SPICE3.Driver
{
    using System;
    using System.Runtime.CompilerServices;

    using OBNELIN.SPICE3.Utils;

    public struct SpotMagnification
    {
        private const double MinMagnification = 0x0001;
        private const int MaxNativeMagnification = 0x1FFFFF;
        private const int MinNativeMagnification = -MaxNativeMagnification;

        private double _MaxMagnification;

        private double _MagnificationPerBit;
        private double _BitsPerMagnification;
        private double _NegligibleMagnificationChange;

        private int _CurrentMagnificationN;
        private int _TargetMagnificationN;
        private int _Steps;

        private int _IncrementI;
        private int _IncrementP;
        private int _IncrementQ;
        private int _IncrementR;

        public double MagnificationPerBit
        {
            readonly get
            {
                return this._MagnificationPerBit;
            }

            private set
            {
                this._MagnificationPerBit = value;
            }
        }

        public double BitsPerMagnification
        {
            readonly get
            {
                return this._BitsPerMagnification;
            }

            private set
            {
                this._BitsPerMagnification = value;
            }
        }

        public double NegligibleMagnificationChange
        {
            readonly get
            {
                return this._NegligibleMagnificationChange;
            }

            private set
            {
                this._NegligibleMagnificationChange = value;
            }
        }

        public int CurrentMagnificationN
        {
            get
            {
                return this._CurrentMagnificationN;
            }
        }

        public bool Enabled
        {
            get
            {
                return _Steps > 0;
            }
        }

        public SpotMagnification()
        {
            this._MaxMagnification = 0x0001;

            // This zeroes every field. A value made by default(SpotMagnification), or an array
            // element, skips this constructor, so IncrementQ stays 0.
            this = default(SpotMagnification);

            this._MaxMagnification = 0x0001;
            Reset();
        }

        public void Reset()
        {
            _CurrentMagnificationN = 0;
            _TargetMagnificationN = 0;
            _Steps = 0;

            _IncrementI = 0;
            _IncrementP = 0;
            _IncrementQ = 1;
            _IncrementR = 0;
        }

        internal int NextMagnification()
        {
            int result;
            // Steps is decremented before the test, so a ramp of n steps yields n-1 interpolated
            // values and then the target. Each interpolated call returns the value from before its
            // advance, and once Steps reaches 0 every further call returns the target.
            if (--_Steps > 0)
            {
                result = _CurrentMagnificationN;
                _CurrentMagnificationN += _IncrementI;

                _IncrementR += _IncrementP;
                // Example: deltaN 4194302 over Q 10 gives I 419430 and P 4. R then runs 4, 8,
                // 12→-8 (+1), -4, 0, 4, 8, 12→-8 (+1), -4, 0, which adds the 2 leftover units.
                if (_IncrementR >= _IncrementQ)
                {
                    // P is doubled, so subtracting 2Q keeps R between -Q and Q.
                    _IncrementR -= _IncrementQ << 1;
                    _CurrentMagnificationN += 1;
                }
                else if (_IncrementR <= -_IncrementQ)
                {
                    _IncrementR += _IncrementQ << 1;
                    _CurrentMagnificationN -= 1;
                }
            }
            else
            {
                _CurrentMagnificationN = _TargetMagnificationN;
                result = _CurrentMagnificationN;
            }

            return result;
        }

        public void SetMaxMagnification(double maxMagnification)
        {
            this._MaxMagnification = maxMagnification;
            // Spreads the native span of 4194302 over maxMagnification minus 1; for example, a
            // maximum of 2 gives 4194302 bits per unit. A maximum of 1 makes this infinity.
            this.BitsPerMagnification = (MaxNativeMagnification - MinNativeMagnification) / (maxMagnification - MinMagnification);
            this.MagnificationPerBit = 1.0 / this.BitsPerMagnification;
            // One tenth of the magnification step that a single native bit represents.
            this.NegligibleMagnificationChange = this.MagnificationPerBit * 0.1;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int ConvertToNativeMagnification(double magnification)
        {
            // Example with a maximum of 2: magnification 1 gives 0 and then -2097151, and
            // magnification 2 gives 4194302 and then 2097151. The range 0 to 4194303 is passed
            // before the offset is applied.
            return FastMath.RoundToIntChecked(
                (magnification - MinMagnification) * this.BitsPerMagnification,
                0,
                MaxNativeMagnification - MinNativeMagnification + 1,
                "Magnification") + MinNativeMagnification;
        }

        public double ConvertFromNativeMagnification(int magnificationN)
        {
            // Inverse of ConvertToNativeMagnification: -2097151 maps back to 1.0.
            magnificationN -= MinNativeMagnification;
            return MinMagnification + (this.MagnificationPerBit * magnificationN);
        }

        public void Apply(double target, double speed)
        {
            var targetN = this.ConvertToNativeMagnification(target);
            var deltaN = targetN - this._CurrentMagnificationN;
            // The step count is the magnification distance (MagnificationPerBit × |deltaN|) times
            // 0.1 / speed. Example: a distance of 1.0 at speed 0.01 gives 10 steps.
            var maxDelta = this.MagnificationPerBit * 0.1 / speed * Math.Abs(deltaN);

            // The negated test also rejects NaN; for example, speed 0 with deltaN 0 gives infinity
            // × 0, as well as infinity alone.
            if (!(maxDelta < int.MaxValue))
            {
                throw new ArgumentOutOfRangeException(nameof(speed), speed, speed > 0 ? $"The magnification speed is too close to 0. The magnification would take ${maxDelta} steps, which is too many." : "The magnification speed must be greater than 0.");
            }

            this._TargetMagnificationN = targetN;
            this._Steps = (int)(maxDelta + 0.5);
            if (this._Steps == 0)
            {
                this._Steps = 1; // Must at least be one iteration!
            }

            // After this increment Steps is at least 2, so Steps - 1 below is never zero; the
            // 10-step example becomes 11.
            this._Steps++; // One step more than the target to have a "clean" stop!
            this._IncrementI = deltaN / (this._Steps - 1);
            this._IncrementQ = this._Steps - 1;
            // Shift binds looser than subtraction, so this is twice the remainder: (4194302 -
            // 419430×10) << 1 = 4. A negative deltaN gives a negative remainder, which
            // NextMagnification's second branch handles.
            this._IncrementP = deltaN - (this._IncrementI * this._IncrementQ) << 1;
            this._IncrementR = 0;
        }
    }
}
