/*
 * Turns a move between two times into a whole-frame plan for three integer axes, at one frame per
 * 10 time units. Init fixes the fractional and whole frame positions of both times. The caller
 * then fills PrevX..Z and TargetX..Z. ComputeVelocityAndN0 derives each axis's velocity per frame
 * and its position at whole frame FrameN1. ComputeOthers derives the position at whole frame
 * FrameN0 and splits the gap into a per-frame whole step plus a doubled remainder and sign
 * corrections for an error buffer. The calls must run in that order, since each reads fields the
 * one before it writes.
 */
using OBNELIN.SPICE3.Utils;
using System.Runtime.CompilerServices;

namespace OBNELIN.SPICE3.Driver
{
    internal class MicroVectorVariables
    {
        /// <summary>
        /// Frames per time unit: time t lies at frame t * 0.1, so frame boundaries fall on
        /// multiples of 10.
        /// </summary>
        private const double StepFrequency = 0.1;

        /// <summary>
        /// Fractional frame positions of t0 and t1, written by Init.
        /// </summary>
        public double Frame0;
        public double Frame1;

        /// <summary>
        /// FrameN0 and FrameN1 are Frame0 and Frame1 truncated to whole frames, and FramesN is the
        /// number of whole frames between them.
        /// </summary>
        public long FrameN0;
        public long FrameN1;
        public int FramesN;

        /// <summary>
        /// Axis positions at t0 and t1; nothing in this class writes them, so they must be filled
        /// in before ComputeVelocityAndN0.
        /// </summary>
        public int PrevX;
        public int PrevY;
        public int PrevZ;


        public int TargetX;
        public int TargetY;
        public int TargetZ;


        public double VelocityX;
        public double VelocityY;
        public double VelocityZ;


        /// <summary>
        /// Position at whole frame FrameN1, extrapolated back from the target along the velocity.
        /// </summary>
        public int N0X;
        public int N0Y;
        public int N0Z;


        /// <summary>
        /// Position at whole frame FrameN0, extrapolated from the previous position.
        /// </summary>
        public int XN0X;
        public int XN0Y;
        public int XN0Z;

        public int XN0CorrX;
        public int XN0CorrY;
        public int XN0CorrZ;


        /// <summary>
        /// IncrI is the per-frame whole step of N0 - XN0 over FramesN and IncrP the doubled
        /// remainder; XN0Corr is the remainder's sign and ErrorCorr that sign times 2 * FramesN.
        /// </summary>
        public int IncrIX;
        public int IncrIY;
        public int IncrIZ;

        public int ErrorCorrX;
        public int ErrorCorrY;
        public int ErrorCorrZ;

        public int IncrPX;
        public int IncrPY;
        public int IncrPZ;


        public int LastFillFrame;
        public int FillFrameCount;

        /// <summary>
        /// T0 is the current time.
        /// T1 is the next target time. 
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Init(double t0, ref double t1)
        {
            // If t1 sits a hair below a frame boundary, nudging it by 1E-6 crosses that boundary.
            // Then both t1 (seen by the caller through ref) and FrameN1 move on: t1 = 29.9999999
            // gives FrameN1 2, but the nudged value gives 3. Frame1 keeps the un-nudged value.
            var t11 = t1 + 1E-6;

            Frame0 = t0 * StepFrequency;
            FrameN0 = (long)Frame0;

            Frame1 = t1 * StepFrequency;
            FrameN1 = (long)Frame1;

            var f = (long)(t11 * StepFrequency);
            if (FrameN1 != f)
            {
                t1 = t11;
                FrameN1 = f;
            }

            FramesN = (int)(FrameN1 - FrameN0);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ComputeVelocityAndN0(int engineMinimumRuntime)
        {
            // Velocity is measured in position units per frame over the fractional span from
            // Frame0 to Frame1.
            var invDF = 1.0 / (Frame1 - Frame0);
            var fn1MinusF1 = FrameN1 - Frame1;
            var tx = TargetX;
            var dPosX = tx - PrevX;
            var vx = dPosX * invDF;
            VelocityX = vx;
            // The 0.5 carries the offset's expected sign before the cast truncates toward zero, so
            // the offset is rounded to the nearest integer. Example: Target 100, Prev 0 and frames
            // 0 to 2.5 give velocity 40 and offset 40 * (2 - 2.5) - 0.5 = -20.5, which truncates
            // to -20, so N0X = 80.
            N0X = tx + (int)(vx * fn1MinusF1 + ((dPosX < 0) ? (0.5) : (-0.5)));

            var ty = TargetY;
            var dPosY = ty - PrevY;
            var vy = dPosY * invDF;
            VelocityY = vy;
            N0Y = ty + (int)(vy * fn1MinusF1 + ((dPosY < 0) ? (0.5) : (-0.5)));

            var tz = TargetZ;
            var dPosZ = tz - PrevZ;
            // With no Z motion the velocity is 0 and N0Z is the target itself, and no multiply by
            // invDF is done.
            if (dPosZ == 0)
            {
                VelocityZ = 0;
                N0Z = tz;
            }
            else
            {
                var vz = dPosZ * invDF;
                VelocityZ = vz;
                N0Z = tz + (int)(vz * fn1MinusF1 + ((dPosZ < 0) ? (0.5) : (-0.5)));
            }

            // Rounds engineMinimumRuntime to whole frames: 25 gives 2.5 + 0.5, which becomes 3.
            FillFrameCount = (int)(engineMinimumRuntime * StepFrequency + 0.5);
        }

        public void ComputeOthers()
        {
            // Offset from t0's fractional frame back to its whole frame FrameN0; it is zero or
            // negative for non-negative times.
            var dTN0minusT0 = FrameN0 - Frame0;
            XN0X = ((int)System.Math.Round(VelocityX * dTN0minusT0)) + PrevX;
            XN0Y = ((int)System.Math.Round(VelocityY * dTN0minusT0)) + PrevY;
            XN0Z = ((int)System.Math.Round(VelocityZ * dTN0minusT0)) + PrevZ;
            var dN0X = this.N0X - XN0X;
            var dN0Y = this.N0Y - XN0Y;
            var dN0Z = this.N0Z - XN0Z;

            LastFillFrame = 0;

            switch (FramesN)
            {
                case 1:
                    this.IncrIX = dN0X; //  /= 1
                    this.IncrIY = dN0Y; //  /= 1
                    this.IncrIZ = dN0Z; //  /= 1
                    this.IncrPX = 0; //     %= 1
                    this.IncrPY = 0; //     %= 1
                    this.IncrPZ = 0; //     %= 1

                    this.XN0CorrX = 0;
                    this.XN0CorrY = 0;
                    this.XN0CorrZ = 0;

                    this.ErrorCorrX = 0;
                    this.ErrorCorrY = 0;
                    this.ErrorCorrZ = 0;

                    break;
                case 2:
                    // The shifts floor the quotient, so the remainder here is 0 or 1 even when dN0
                    // is negative: -3 gives IncrI -2 and remainder 1. XN0Corr then equals the
                    // remainder's sign, and ErrorCorr is that sign times 2 * FramesN, as in the
                    // general case.
                    this.IncrIX = dN0X >> 1; //      /= 2
                    this.IncrIY = dN0Y >> 1; //      /= 2
                    this.IncrIZ = dN0Z >> 1; //      /= 2
                    this.IncrPX = dN0X - ((this.IncrIX) << 1); //   %= 2
                    this.IncrPY = dN0Y - ((this.IncrIY) << 1); //   %= 2
                    this.IncrPZ = dN0Z - ((this.IncrIZ) << 1); //   %= 2

                    this.XN0CorrX = IncrPX;
                    this.XN0CorrY = IncrPY;
                    this.XN0CorrZ = IncrPZ;

                    this.ErrorCorrX = XN0CorrX * 4;
                    this.ErrorCorrY = XN0CorrY * 4;
                    this.ErrorCorrZ = XN0CorrZ * 4;

                    this.IncrPX <<= 1; // *= 2 for the error buffer.
                    this.IncrPY <<= 1; // *= 2 for the error buffer.
                    this.IncrPZ <<= 1; // *= 2 for the error buffer.

                    break;
                default:

                    // Division truncates toward zero, so the remainder takes dN0's sign. For dN0
                    // 10 over 3 frames: IncrI 3, remainder 1, XN0Corr 1, ErrorCorr 6, IncrP 2. For
                    // dN0 -10: IncrI -3, remainder -1, XN0Corr -1, ErrorCorr -6, IncrP -2.
                    this.IncrIX = dN0X / this.FramesN; //     /= n
                    this.IncrIY = dN0Y / this.FramesN; //     /= n
                    this.IncrIZ = dN0Z / this.FramesN; //     /= n
                    this.IncrPX = dN0X - this.IncrIX * this.FramesN; //  %= n
                    this.IncrPY = dN0Y - this.IncrIY * this.FramesN; //  %= n
                    this.IncrPZ = dN0Z - this.IncrIZ * this.FramesN; //  %= n

                    this.XN0CorrX = System.Math.Sign(this.IncrPX);
                    this.XN0CorrY = System.Math.Sign(this.IncrPY);
                    this.XN0CorrZ = System.Math.Sign(this.IncrPZ);

                    var framesN2 = FramesN << 1;
                    this.ErrorCorrX = XN0CorrX * (framesN2);
                    this.ErrorCorrY = XN0CorrY * (framesN2);
                    this.ErrorCorrZ = XN0CorrZ * (framesN2);

                    this.IncrPX <<= 1; // *= 2 for the error buffer.
                    this.IncrPY <<= 1; // *= 2 for the error buffer.
                    this.IncrPZ <<= 1; // *= 2 for the error buffer.
                    break;
            }
        }
    }
}
