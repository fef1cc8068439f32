using System;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.RTB
{
    /// <summary>
    /// The delay owed after the last command of the macro vector executor, settled when the next
    /// command starts: a fixed delay, a jump delay, or after a mark the mark delay (the next command
    /// is no mark) or the poly delay (the next command is a mark).
    /// </summary>
    internal struct ScheduledDelay
    {
        private double _delay;
        private bool _afterMark;
        private double _polyDelay;
        private bool _variablePolyDelay;
        private Heading _endHeading;

        internal void SetFixedDelay(double delay)
        {
            this = default;
            _delay = delay;
        }

        /// <summary>
        /// With a variable jump delay, jumps shorter than JumpLengthLimit get a delay between
        /// MinJumpDelay and JumpDelay in proportion to their length.
        /// </summary>
        internal void SetJumpDelay(ProcessVariables processVariables, in Point3D deltaPos)
        {
            var delay = processVariables.JumpDelay;
            var length = deltaPos.Magnitude;
            if (processVariables.EnableVariableJumpDelay && length < processVariables.JumpLengthLimit)
            {
                delay = processVariables.MinJumpDelay + (processVariables.JumpDelay - processVariables.MinJumpDelay) * length / processVariables.JumpLengthLimit;
            }
            SetFixedDelay(delay);
        }

        internal void SetPolyOrMarkDelay(ProcessVariables processVariables, ProcessVariableManager pvm, in Heading endHeading)
        {
            _delay = processVariables.MarkDelay;
            _afterMark = true;
            _polyDelay = processVariables.PolyDelay;
            _variablePolyDelay = processVariables.EnableVariablePolyDelay;
            _endHeading = endHeading;
        }

        internal readonly double ComputeDelayForNonMark() => _delay;

        /// <summary>
        /// A variable poly delay grows with the turn between the marks: none straight on, the whole
        /// PolyDelay when the direction reverses (or is unknown).
        /// </summary>
        internal readonly double ComputeDelayForMark(in Heading startHeading)
        {
            if (!_afterMark)
                return _delay;
            if (!_variablePolyDelay)
                return _polyDelay;
            var angle = _endHeading.Transformed.AngleTo(startHeading.Transformed);
            return double.IsNaN(angle) ? _polyDelay : _polyDelay * angle / Math.PI;
        }
    }
}
