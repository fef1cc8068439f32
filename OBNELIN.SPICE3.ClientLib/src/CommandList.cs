using System;
using System.Collections.Generic;
using System.Linq;
using MsgPack;
using OBNELIN.SPICE3.Utils;
using NLog;

namespace OBNELIN.SPICE3.ClientLib
{
    /// <summary>
    /// List of commands for execution with a SPICE 3 stysem
    /// </summary>
    public partial class CommandList : Spice3CommandList
    {
        #region fields

        /// <summary>
        /// Depth of currently open loops: AppendLoopStart raises it and AppendLoopEnd lowers it.
        /// Clear resets it to 0.
        /// </summary>
        private int _openLoopCounter;

        /// <summary>
        /// Label declarations and references keyed by list index. Every method that shifts or
        /// removes commands must adjust these indices, or branches will resolve to the wrong
        /// command.
        /// </summary>
        internal LabelList Labels = new LabelList();

        #endregion

        #region properties

        internal bool HasOpenLoops
        {
            get { return _openLoopCounter != 0; }
            private set { }
        }

        internal int PrevSplitPosition { get => base.PrevSplitPosition; set => base.PrevSplitPosition = value; }
        internal int CurrentSplitPosition { get => base.CurrentSplitPosition; set => base.CurrentSplitPosition = value; }
        
        #region Execution Limit
        /// <summary>
        /// This will throw a <see cref="LoopExecutionTimeoutException"/> on execution on the system when the limit is exceeded.
        /// </summary>
        public new int ExecutionLimit { get => base.ExecutionLimit; internal set => base.ExecutionLimit = value; }

        #endregion

        #endregion

        #region c'tors
        public CommandList()
        {
            _openLoopCounter = 0;
        }
        #endregion

        #region methods

        /// <summary>
        /// Resolves all branch and label commands. This will be done implicitly 
        /// on execution, but can also be done manually as server side work.
        /// </summary>
        public void ResolveBranchesAndLabels()
        {
            Labels.Resolve(this);
        }

        /// <summary>
        /// Returns the index of a label.
        /// <para>It is recommended to call <see cref="ResolveBranchesAndLabels"/>,
        /// before retrieving labels.</para>
        /// </summary>
        /// <param name="label">Label name without quotationmarks.</param>
        /// <returns>Index of label or null if it doesn't exist.</returns>
        public int? GetLabelIndex(string label)
        {
            // An unknown label gives null rather than an exception. Target is returned as it is
            // stored, so it reflects the last resolution.
            if (!Labels.ContainsKey(label))
                return null;
            return Labels[label].Target;
        }

        /// <summary>
        /// Inserts a command at the given index
        /// </summary>
        /// <param name="index">Position to insert the <see cref="Command"/></param>
        /// <param name="c"></param>
        public new void Insert(int index, Command c)
        {
            // Label indices at or after the insertion point must move by the inserted count. This
            // adjustment runs before the base insert, while the index still describes the old
            // layout.
            Labels.AdjustForInsert(index, 1);
            base.Insert(index, c);
        }

        /// <summary>
        /// Inserts a command list at the given index
        /// </summary>
        /// <param name="index">Position to insert the <see cref="CommandList"/></param>
        /// <param name="cl"></param>
        public new void InsertRange(int index, CommandList cl)
        {
            // Shifts labels by the number of commands inserted. Inserting a list of 3 at index 5
            // moves a label at 7 to 10.
            Labels.AdjustForInsert(index, cl.Count);
            base.InsertRange(index, cl);
        }

        public new bool Remove(Command item)
        {
            // IndexOf finds the first equal command, so only that occurrence is removed and its
            // index is reported to the label list.
            int r = IndexOf(item);
            if (r >= 0)
            {
                // Labels are adjusted before the command disappears, using the index it held.
                Labels.AdjustForRemove(r, 1);
                base.RemoveAt(r);
                return true;
            }
            return false;
        }

        public new void RemoveAt(int index)
        {
            // Same order as in Remove: label indices are fixed first, then the command is dropped.
            Labels.AdjustForRemove(index, 1);
            base.RemoveAt(index);
        }

        public new void RemoveRange(int index, int count)
        {
            // Removing count commands at index pulls later label indices back by count.
            Labels.AdjustForRemove(index, count);
            base.RemoveRange(index, count);
        }

        public new void Reverse()
        {
            // Reversal mirrors every label index, so a label at i in a list of n lands at n-1-i.
            Labels.AdjustForReverse(Count);
            base.Reverse();
        }

        /// <summary>
        /// Sorting has no label adjustment and would leave branch targets pointing at arbitrary
        /// commands, so every Sort overload refuses.
        /// </summary>
        public new void Sort()
        {
            throw new NotSupportedException();
        }

        public new void Sort(Comparison<Command> c)
        {
            throw new NotSupportedException();
        }

        public new void Sort(IComparer<Command> c)
        {
            throw new NotSupportedException();
        }

        public new void Sort(int b, int e, IComparer<Command> c)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Clears this <see cref="CommandList"/> of all <see cref="Command"/>s and resets it to default state
        /// </summary>
        public new void Clear()
        {
            // The loop depth is reset along with the commands and labels, so a cleared list starts
            // with no open loops.
            _openLoopCounter = 0;
            base.Clear();
            Labels.Clear();
        }

        #endregion

        #region printing

        #region laser power corrections

        /// <summary>
        /// Append command for modifying the laser modulation frequency.
        /// <para>Note: Not supported by all laser sources</para>
        /// </summary>
        /// <param name="frequency">Laser modulation frequency</param>
        public void AppendLmFrequency(double frequency)
        {
            addListEntry(CommandCodeAcronym.CCA_SET_LM_FREQUENCY);
            addValue(frequency);
        }

        /// <summary>
        /// Append command for modifying the laser pulse length.
        /// <para>Note: Not supported by all laser sources</para>
        /// </summary>
        /// <param name="width">Laser pulse length</param>
        public void AppendLmWidth(double width)
        {
            addListEntry(CommandCodeAcronym.CCA_SET_LM_WIDTH);
            addValue(width);
        }

        /// <summary>
        /// Defines a global power scaling factor to be used during vector and bitmap processing
        /// </summary>
        /// <param name="factor"></param>
        /// <param name="powerTargetChannel"></param>
        public void AppendPowerScale(double factor, PowerChannels powerTargetChannel = PowerChannels.PowerChannel1)
        {
            addListEntry(CommandCodeAcronym.CCA_SET_POWER_SCALE);
            addValue(factor);
            addValue((int) powerTargetChannel);
        }

        #endregion
        #region laser timing functions

        /// <summary>
        /// sets the jump speed in bits/ms
        /// </summary>
        /// <param name="speed"></param>
        public void AppendJumpSpeed(double speed)
        {
            addListEntry(CommandCodeAcronym.CCA_SET_JUMP_SPEED);
            addValue(speed);
        }

        /// <summary>
        /// sets the mark/poly speed in bits/ms
        /// </summary>
        /// <param name="speed"></param>
        public void AppendMarkSpeed(double speed)
        {
            addListEntry(CommandCodeAcronym.CCA_SET_MARK_SPEED);
            addValue(speed);
        }

        /// <summary>
        /// sets magnification speed in bits/ms (only for "fly in" mode)
        /// </summary>
        /// <param name="speed"></param>
        public void AppendMagnificationSpeed(double speed)
        {
            addListEntry(CommandCodeAcronym.CCA_SET_MAGNIFICATION_SPEED);
            addValue(speed);
        }

        /// <summary>
        /// sets global speed scaling factor for all galvos, all speeds
        /// are multiplied with the given factor prior to execution
        /// </summary>
        /// <param name="factor"></param>
        public void AppendSpeedScale(double factor)
        {
            addListEntry(CommandCodeAcronym.CCA_SET_SPEED_SCALE);
            addValue(factor);
        }

        /// <summary>
        /// sets the laser shut off time in microseconds (for jumps only)
        /// </summary>
        /// <param name="delay"></param>
        public void AppendJumpDelay(double delay)
        {
            addListEntry(CommandCodeAcronym.CCA_SET_JUMP_DELAY);
            addValue(delay);
        }

        /// <summary>
        /// Enables position-dependant jump delay computation
        /// </summary>
        /// <param name="enable">Toggle state</param>
        public void AppendEnableVariableJumpDelay(bool enable)
        {
            addListEntry(CommandCodeAcronym.CCA_SET_VARIABLE_JUMP_DELAY);
            addValue(enable);
        }

        /// <summary>
        /// Set the minimum jump delay
        /// </summary>
        /// <param name="delay">Minimum delay in microseconds</param>
        public void AppendMinimumJumpDelay(double delay)
        {
            addListEntry(CommandCodeAcronym.CCA_SET_MINIMUM_JUMP_DELAY);
            addValue(delay);
        }

        /// <summary>
        /// Set the jump length threshold. For jump lengths that shorter than set,
        /// the jump delay is set to 0.
        /// </summary>
        /// <param name="limit">Jump threshold in microseconds</param>
        public void AppendJumpLengthLimit(double limit)
        {
            addListEntry(CommandCodeAcronym.CCA_SET_JUMP_LENGTH_LIMIT);
            addValue(limit);
        }

        /// <summary>
        /// sets the laser mark on in microseconds 
        /// </summary>
        /// <param name="delay"></param>
        public void AppendMarkDelay(double delay)
        {
            addListEntry(CommandCodeAcronym.CCA_SET_MARK_DELAY);
            addValue(delay);
        }

        /// <summary>
        /// sets the laser shut off time between vectors in microseconds, 
        /// this is used for dashed lines & n-gons only
        /// </summary>
        /// <param name="delay"></param>
        public void AppendPolyDelay(double delay)
        {
            addListEntry(CommandCodeAcronym.CCA_SET_POLY_DELAY);
            addValue(delay);
        }

        /// <summary>
        /// Enables poly delay computation depending on connection angle
        /// </summary>
        /// <param name="enable">Toggle state</param>
        public void AppendEnableVariablePolyDelay(bool enable)
        {
            addListEntry(CommandCodeAcronym.CCA_SET_VARIABLE_POLY_DELAY);
            addValue(enable);
        }

        /// <summary>
        /// sets the laser pre-on delay in microseconds
        /// This is delays the laser pulses for the given time period
        /// but does not affect scanner motion
        /// </summary>
        /// <param name="delay"></param>
        public void AppendLaserOnDelay(double delay)
        {
            addListEntry(CommandCodeAcronym.CCA_SET_LON_DELAY);
            addValue(delay);
        }

        /// <summary>
        /// sets the laser post-off delay in microseconds
        /// This is delays the laser turn off for the given time period
        /// but does not affect scanner motion
        /// </summary>
        /// <param name="delay"></param>
        public void AppendLaserOffDelay(double delay)
        {
            addListEntry(CommandCodeAcronym.CCA_SET_LOFF_DELAY);
            addValue(delay);
        }

        /// <summary>
        /// sets delay before laser shutter return signal is evaluated in microseconds
        /// This is used to compensate for the response time of external laser shutter
        /// </summary>
        /// <param name="time"></param>
        public void AppendEvaluationLeadTime(double time)
        {
            addListEntry(CommandCodeAcronym.CCA_SET_EVALUATION_LEAD_TIME);
            addValue(time);
        }
        #endregion

        #region variables
        /// <summary>
        /// Appends a command to increment a mark counter.
        /// </summary>
        /// <param name="markCounterName">The name of the counter to increment.</param>
        public void AppendIncrementCounter(string markCounterName)
        {
            addListEntry(CommandCodeAcronym.CCA_INCREMENT_COUNTER);
            addValue(Variable.GetHash(markCounterName));
        }
        /// <summary>
        /// Sets a global boolean variable to a new value.
        /// </summary>
        /// <param name="booleanVariableName">The variables name.</param>
        /// <param name="value">The new value.</param>
        public void AppendBooleanSet(string booleanVariableName, bool value)
        {
            addListEntry(CommandCodeAcronym.CCA_BOOL_SET);
            addValue(Variable.GetHash(booleanVariableName));
            addValue(value);
        }
        /// <summary>
        /// sets or resets a global integer variable to a new value.
        /// </summary>
        /// <param name="integerVariableName">The variables name.</param>
        /// <param name="value">The new value.</param>
        public void AppendIntegerSet(string integerVariableName, int value)
        {
            addListEntry(CommandCodeAcronym.CCA_INT_SET);
            addValue(Variable.GetHash(integerVariableName));
            addValue(value);
        }
        /// <summary>
        /// sets a user-defined signal to true.
        /// </summary>
        /// <param name="signalName">The signals name.</param>
        public void AppendSignalSet(string signalName)
        {
            addListEntry(CommandCodeAcronym.CCA_SIGNAL_SET);
            addValue(Variable.GetHash(signalName));
        }
        /// <summary>
        /// resets a user-defined signal to false.
        /// </summary>
        /// <param name="signalName">The signals name.</param>
        public void AppendSignalReset(string signalName)
        {
            addListEntry(CommandCodeAcronym.CCA_SIGNAL_RESET);
            addValue(Variable.GetHash(signalName));
        }
        #endregion

        #region interaction with host

        /// <summary>
        /// Record an event to be traced.
        /// Progress events can be traced for debugging purposes, but are not used on production code.
        /// </summary>
        /// <param name="id">Identifier for this event. Must be positive.</param>
        public void AppendProgress(int id)
        {
            addListEntry(CommandCodeAcronym.CCA_PROGRESS);
            addValue(id);
        }
        #endregion
        #region laser control
        /// <summary>
        /// Enables or disables pilot lasers
        /// </summary>
        /// <param name="enable">toggle state</param>
        public void AppendEnablePilot(bool enable)
        {
            addListEntry(CommandCodeAcronym.CCA_PILOT);
            addValue(enable);
        }

        /// <summary>
        /// Enables or disables all laser output 
        /// </summary>
        /// <param name="enable">toggle state</param>
        public void AppendArmLaser(bool enable)
        {
            addListEntry(CommandCodeAcronym.CCA_ARM_LASER);
            addValue(enable);
        }

        /// <summary>
        /// Toggles velocity-dependent power corection
        /// </summary>
        /// <param name="enable">Toggle state</param>
        /// <param name="powerTargetChannel">Power target channel of the correction</param>
        public void AppendEnableVelocityCorrection(bool enable, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            addListEntry(CommandCodeAcronym.CCA_VELOCITY_CORRECTION);
            addValue(enable);
            addValue((int)powerTargetChannel);
        }

        /// <summary>
        /// Toggles power corection
        /// </summary>
        /// <param name="enable">Toggle state</param>
        /// <param name="powerTargetChannel">Power target channel of the correction</param>
        public void AppendEnablePowerCorrection(bool enable, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            addListEntry(CommandCodeAcronym.CCA_POWER_CORRECTION);
            addValue(enable);
            addValue((int)powerTargetChannel);
        }

        /// <summary>
        /// Toggles power calibration
        /// </summary>
        /// <param name="enable">Toggle state</param>
        /// <param name="powerTargetChannel">Power target channel of the correction</param>
        public void AppendEnablePowerCalibration(bool enable, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            addListEntry(CommandCodeAcronym.CCA_LASER_POWER_CALIBRATION);
            addValue(enable);
            addValue((int)powerTargetChannel);
        }

        /// <summary>
        /// triggers a number of pulses with current laser parameters
        /// </summary>
        /// <param name="pulses">number of pulses to trigger</param>
        /// <param name="async">wait for completion or maximum of 25 ms if false</param>
        public void AppendLaserOn(int pulses, bool async = true)
        {
            addListEntry(CommandCodeAcronym.CCA_LASER_ON_N);
            addValue(pulses);
            addValue(async);
        }

        /// <summary>
        /// switches laser on
        /// </summary>
        public void AppendLaserOn()
        {
            addListEntry(CommandCodeAcronym.CCA_LASER_ON);
        }

        /// <summary>
        /// switches laser off
        /// </summary>
        public void AppendLaserOff()
        {
            addListEntry(CommandCodeAcronym.CCA_LASER_OFF);
        }

        /// <summary>
        /// sets target laser power for subsequent marking operations. Used to cancel a DynamicPower command
        /// </summary>
        /// <param name="power"></param>
        /// <param name="powerChangeRate"></param>
        /// <param name="powerTargetChannel">power override target (0: global; 3: power level from CCA_POWER_RAMP_CHANGE_EVENT)</param>
        public void AppendPower(ushort power, double powerChangeRate, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            addListEntry(CommandCodeAcronym.CCA_POWER_RAMP);
            addValue(power);
            addValue(powerChangeRate);
            addValue((int)powerTargetChannel);
        }

        /// <summary>
        /// sets target power for subsequent marking operations using maximum change rate
        /// </summary>
        /// <param name="power"></param>
        /// <param name="powerTargetChannel">power override target; use AddDynamicPower(..) commands to set a target if power override target is set as dynamic</param>
        public void AppendPower(ushort power, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            addListEntry(CommandCodeAcronym.CCA_SET_POWER);
            addValue(power);
            addValue((int)powerTargetChannel);
        }

        /// <summary>
        /// Enable or disable simmer laser power level
        /// </summary>
        public void AppendSimmerPower(ushort power)
        {
            addListEntry(CommandCodeAcronym.CCA_SIMMER_POWER);
            addValue(power);
        }

        /// <summary>
        /// enables or disables dashed line processing
        /// </summary>
        /// <param name="enable"></param>
        /// <param name="position">initial vector position</param>
        public void AppendEnableDashedLine(bool enable, double position = -1)
        {
            addListEntry(CommandCodeAcronym.CCA_ENABLE_DASHLINE);
            addValue(enable);
            addValue(position);
        }

        /// <summary>
        /// sets dashed line on/off pattern
        /// </summary>
        /// <param name="pattern"></param>
        public void AppendDashedLinePattern(List<double> pattern)
        {
            addOnOffPattern(CommandCodeAcronym.CCA_DASHLINE_TABLE, pattern);
        }

        /// <summary>
        /// Adds an on-off-pattern command
        /// </summary>
        /// <param name="cca"></param>
        /// <param name="pattern"></param>
        private void addOnOffPattern(CommandCodeAcronym cca, List<double> pattern)
        {
            // Size is 8 bytes per double plus 4. For a pattern of 4 entries that is 4*8+4 = 36.
            var cmd = new Command(cca, pattern.Count * 8 + 4);
            cmd.Add(pattern.ToArray(), false);
            Add(cmd);
        }
        #endregion

        #region affine transformation

        /// <summary>
        /// sets scaling factors for subsequent 2d motion data - deprecated, use AppendTransformation instead
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public void AppendScalingFactor(double x, double y)
        {
            addListEntry(CommandCodeAcronym.CCA_SET_SCALE_MOD);
            addValue(x, y);
        }

        /// <summary>
        /// sets scaling factor for subsequent 2d motion data 
        /// </summary>
        /// <param name="factor"></param>
        public void AppendScalingFactor(Point2D factor)
        {
            addListEntry(CommandCodeAcronym.CCA_SET_SCALE_MOD);
            addValue(factor);
        }

        /// <summary>
        /// sets the linear affine transformation matrix for subsequent motion data
        /// <para>Transform order: scale, shear, rotation, translation</para>
        /// </summary>
        /// <param name="transformation"></param>
        public void AppendTransformation(Transform3D transformation)
        {
            addTransformation(CommandCodeAcronym.CCA_SET_TARGET_AXES, transformation);
        }

        /// <summary>
        /// Adds a transformation command
        /// </summary>
        /// <param name="cca"></param>
        /// <param name="transformation"></param>
        private void addTransformation(CommandCodeAcronym cca, Transform3D transformation)
        {
            // The size is fixed at 104 bytes because _A and _b are written back to back with no
            // length prefix.
            var cmd = new Command(cca, 104);
            cmd.Add(transformation._A, false);
            cmd.Add(transformation._b, false);

            Add(cmd);
        }

        /// <summary>
        /// sets the scaling factor for each axes
        /// used for scaling in different speeds without translation
        /// </summary>
        /// <param name="scaling">(XScaling, YScaling, ZScaling)</param>
        public void AppendHeadingScale(Point3D scaling)
        {
            addListEntry(CommandCodeAcronym.CCA_SET_HEADING_SCALE);
            addValue(scaling);
        }

        #endregion

        #region heading corrections

        /// <summary>
        /// sets x,y,z axis positional bias for a given heading
        /// </summary>
        /// <param name="head"></param>
        /// <param name="axes"></param>
        /// <param name="biases"></param>
        public void AppendHeadBias(int head, Axes axes, double[] biases)
        {
            // Size is 4 for head, 8 per bias, two 4-byte words, and 2 more. For 3 biases: 4+24+8+2
            // = 38.
            var cmd = new Command(CommandCodeAcronym.CCA_SET_HEAD_BIAS, 4 + 8*biases.Length + 2*4 + 2);
            cmd.Add(head);
            cmd.Add((int) axes);
            cmd.Add(biases);
            Add(cmd);
        }

        /// <summary>
        /// selects a correction file as "default" for a heading
        /// </summary>
        /// <param name="head"></param>
        /// <param name="correction"></param>
        public void AppendSelectHeadCorrection(int head, int correction)
        {
            addListEntry(CommandCodeAcronym.CCA_CORRECTION_SELECT);
            addValue(head);
            addValue(correction);

        }

        /// <summary>
        /// enable wobble (epsilon correction mode)
        /// </summary>
        /// <param name="enable"></param>
        public void AppendEnableWobble(bool enable)
        {
            addListEntry(CommandCodeAcronym.CCA_WOBBLE_ENABLE);
            addValue(enable);
        }

        /// <summary>
        /// sets wobble amplitude, used for epsilon - only giving a x value is enough to make a circle
        /// </summary>
        /// <param name="amplitude"></param>
        public void AppendWobbleAmplitude(Point2D amplitude)
        {
            addListEntry(CommandCodeAcronym.CCA_WOBBLE_AMPLITUDE);
            addValue(amplitude);
        }

        /// <summary>
        /// sets wobble frequency, used for epsilon
        /// </summary>
        /// <param name="frequency"></param>
        public void AppendWobbleFrequency(Point2D frequency)
        {
            addListEntry(CommandCodeAcronym.CCA_WOBBLE_FREQUENCY);
            addValue(frequency);
        }

        /// <summary>
        /// sets wobble phase, used for epsilon - 0 and pi*0.5 is enough to create a cirle
        /// </summary>
        /// <param name="phase"></param>
        public void AppendWobblePhase(Point2D phase)
        {
            addListEntry(CommandCodeAcronym.CCA_WOBBLE_PHASE);
            addValue(phase);
        }

        /// <summary>
        /// Appends a wobble profile to a circle
        /// </summary>
        /// <param name="amplitude">Wobble amplitude</param>
        /// <param name="frequency">Wobble frequency</param>
        public void AppendWobbleCircle(double amplitude, double frequency)
        {
            AppendWobbleAmplitude(new Point2D(amplitude, amplitude));
            AppendWobbleFrequency(new Point2D(frequency, frequency));
            // Equal amplitude and frequency with a quarter-turn phase offset between the axes
            // traces a circle.
            AppendWobblePhase(new Point2D(0, Math.PI/2));
        }

        /// <summary>
        /// Appends a wobble profile to an eight
        /// </summary>
        /// <param name="amplitude">Wobble amplitude</param>
        /// <param name="baseFrequency">Base wobble frequency</param>
        public void AppendWobbleEight(Point2D amplitude, double baseFrequency)
        {
            AppendWobbleAmplitude(amplitude);
            // Y at twice the X frequency with both phases at 0 traces a figure eight.
            AppendWobbleFrequency(new Point2D(baseFrequency, 2*baseFrequency));
            AppendWobblePhase(new Point2D(0, 0));
        }

        #endregion
        #region input blocking
        /// <summary>
        /// Starts position time measurement
        /// </summary>
        /// <param name="timeout"></param>
        public void AppendWaitStart(int timeout = -1)
        {
            addListEntry(CommandCodeAcronym.CCA_START_WAIT);
            addValue(timeout);
        }

        /// <summary>
        /// pauses list processing until I/O condition is true
        /// </summary>
        /// <param name="cond"></param>
        /// <param name="port"></param>
        /// <param name="compareCondAsMask"></param>
        /// <param name="ifNotTrue"></param>
        /// <param name="mask"></param>
        /// <param name="timeout"></param>
        public void AppendWaitForInput(uint cond, IOPort port, bool compareCondAsMask, bool ifNotTrue = false, uint mask = 0xffffffff, int timeout = -1)
        {
            addListEntry(CommandCodeAcronym.CCA_WAIT_INPUT);
            addValue(cond);
            addValue((int)port);
            addValue(ifNotTrue);
            addValue(compareCondAsMask);
            addValue(mask);
            addValue(timeout);
        }

        /// <summary>
        /// pauses list processing until I/O condition is true
        /// </summary>
        /// <param name="signalName"></param>
        /// <param name="timeout"></param>
        public void AppendWaitForSignal(string signalName, int timeout = -1)
        {
            addListEntry(CommandCodeAcronym.CCA_WAIT_SIGNAL_TIMEOUT);
            addValue(Variable.GetHash(signalName));
            addValue(timeout);
        }

        /// <summary>
        /// pauses list processing until RTC timer is hit
        /// as msg for custom logic (handle this logic in OnRtcMessage() in BaseContext!).
        /// </summary>
        public void AppendSuspend()
        {
            this.addListEntry(CommandCodeAcronym.CCA_SUSPEND_UNTIL_TIME);
        }
        #endregion

        #region motf interface

        /// <summary>
        /// start of data block to be MOTF corrected
        /// </summary>
        public void AppendStartMotf()
        {
            addListEntry(CommandCodeAcronym.CCA_START_MOTF);
        }

        /// <summary>
        /// end of data block to be MOTF corrected
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public void AppendStopMotf(double x, double y) // FOR MOTF TILE OFFSET VIA CALIBRATION
        {
            addListEntry(CommandCodeAcronym.CCA_STOP_MOTF);
            addValue(x, y);
        }
        ///<summary>
        ///for MOTF tile offset using calibration
        ///</summary>
        public void AppendStopMotf(Point2D point)
        {
            addListEntry(CommandCodeAcronym.CCA_STOP_MOTF);
            addValue(point);
        }

        /// <summary>
        /// For MOTF tile offset using user defined datum and offset values.
        /// Example: the offset sequence in traveler direction in 3d printing
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        public void AppendStopMotf(double x, double y, double z)
        {
            addListEntry(CommandCodeAcronym.CCA_STOP_MOTF_3_PAR);
            addValue(x, y, z);
        }
        ///<summary>
        ///for MOTF tile offset using user defined datum and offset values;
        ///Example: the offset sequence in traveler direction in 3d printing
        ///</summary>
        public void AppendStopMotf(Point3D point)
        {
            addListEntry(CommandCodeAcronym.CCA_STOP_MOTF_3_PAR);
            addValue(point);
        }

        /// <summary>
        /// wait until target is reached in the mode specified with CCA_SET_TARGET_TOPOLOGY_MODE
        /// </summary>
        private void AppendMotfWaitPart(bool shouldTrack, int timeout)
        {
            addListEntry(CommandCodeAcronym.CCA_WAIT_PART);
            addValue(timeout);
            addValue(shouldTrack);
        }

        /// <summary>
        /// wait until target is reached in the mode specified with CCA_SET_TARGET_TOPOLOGY_MODE
        /// </summary>
        public void AppendMotfWaitPart(int timeout = -1)
        {
            AppendMotfWaitPart(true, timeout);
        }

        /// <summary>
        /// wait until target is reached in the mode specified with CCA_SET_TARGET_TOPOLOGY_MODE
        /// </summary>
        /// <remarks>
        /// tracking of mirror error is disabled</remarks>
        public void AppendMotfWaitPartWithoutTracking(int timeout = -1)
        {
            AppendMotfWaitPart(false, timeout);
        }

        /// <summary>
        /// wait until measuring point exceeds or is less than the number of bit shifts using tracking calculator in mode specified by CCA_SET_MEASURING_DISTANCE_MODE
        /// </summary>
        private void AppendMotfWaitDistance(double distance, MotfDistanceMode mode, bool shouldTrack, int timeout)
        {
            addListEntry(CommandCodeAcronym.CCA_WAIT_DISTANCE);
            addValue(distance);
            addValue((int)mode);
            addValue(timeout);
            addValue(shouldTrack);
        }

        /// <summary>
        /// wait until measuring point exceeds or is less than the number of bit shifts using tracking calculator in mode specified by CCA_SET_MEASURING_DISTANCE_MODE
        /// </summary>
        public void AppendMotfWaitDistance(double distance, MotfDistanceMode mode, int timeout = -1)
        {
            AppendMotfWaitDistance(distance, mode, true, timeout);
        }

        /// <summary>
        /// wait until measuring point exceeds or is less than the number of bit shifts using tracking calculator in mode specified by CCA_SET_MEASURING_DISTANCE_MODE
        /// </summary>
        /// <remarks>
        /// tracking of mirror error is disabled</remarks>
        public void AppendMotfWaitDistanceWithoutTracking(double distance, MotfDistanceMode mode, int timeout = -1)
        {
            AppendMotfWaitDistance(distance, mode, false, timeout);
        }

        /// <summary>
        /// 2D MOTF: tile position data offset to be the user defined datum
        /// </summary>
        /// <param name="tileOffset"></param>
        public void AppendMotfTileOffset(double tileOffset)
        {
            addListEntry(CommandCodeAcronym.CCA_OFFSET_POSITION_TO_DATUM);
            addValue(tileOffset);
        }

        #endregion
        #region sleep

        /// <summary>
        /// Waits for a given time period before continuing command processing
        /// </summary>
        /// <param name="delay"></param>
        public void AppendSleep(double delay)
        {
            addListEntry(CommandCodeAcronym.CCA_SLEEP);
            addValue(delay);
        }
        #endregion

        #region Sky Writing
        /// <summary>
        /// Sets the sky writing mode.
        /// </summary>
        /// <param name="mode">The mode.</param>
        public void AppendSkyWritingMode(SkyWritingMode mode)
        {
            addListEntry(CommandCodeAcronym.CCA_SET_SKYWRITING_MODE);
            addValue((int)mode);
        }
        /// <summary>
        /// Sets the sky writing minimum curve-of-robustness value.
        /// </summary>
        /// <param name="minCoH">The minimum curve-of-robustness value.</param>
        public void AppendSkyWritingMinCoH(double minCoH)
        {
            addListEntry(CommandCodeAcronym.CCA_SET_SKYWRITING_MIN_COH);
            addValue(minCoH);
        }
        /// <summary>
        /// Sets the sky writing merged extensions maximum curve-of-robustness value.
        /// </summary>
        /// <param name="maxCoH">The maximum curve-of-robustness value.</param>
        public void AppendSkyWritingMergedExtensionsMaxCoH(double maxCoH)
        {
            addListEntry(CommandCodeAcronym.CCA_SET_SKYWRITING_MERGED_EXTENSIONS_MAX_COH);
            addValue(maxCoH);
        }
        /// <summary>
        /// Sets the sky writing acceleration delay.
        /// </summary>
        /// <param name="accelerationDelay">The acceleration delay.</param>
        public void AppendSkyWritingAccelerationDelay(double accelerationDelay)
        {
            addListEntry(CommandCodeAcronym.CCA_SET_SKYWRITING_ACCELERATION_DELAY);
            addValue(accelerationDelay);
        }
        /// <summary>
        /// Sets the sky writing deceleration delay.
        /// </summary>
        /// <param name="decelerationDelay">The deceleration delay.</param>
        public void AppendSkyWritingDecelerationDelay(double decelerationDelay)
        {
            addListEntry(CommandCodeAcronym.CCA_SET_SKYWRITING_DECELERATION_DELAY);
            addValue(decelerationDelay);
        }
        /// <summary>
        /// Sets the sky writing bit extension time.
        /// </summary>
        /// <param name="extensionTime">The bit extension time.</param>
        public void AppendSkyWritingExtensionTime(double extensionTime)
        {
            addListEntry(CommandCodeAcronym.CCA_SET_SKYWRITING_BIT_EXTENSION_TIME);
            addValue(extensionTime);
        }
        /// <summary>
        /// Sets the sky writing laser on delay.
        /// </summary>
        /// <param name="laserOnDelay">The laser on delay.</param>
        public void AppendSkyWritingLaserOnDelay(double laserOnDelay)
        {
            addListEntry(CommandCodeAcronym.CCA_SET_SKYWRITING_LASER_ON_DELAY);
            addValue(laserOnDelay);
        }
        /// <summary>
        /// Sets the sky writing laser off delay.
        /// </summary>
        /// <param name="laserOffDelay">The laser off delay.</param>
        public void AppendSkyWritingLaserOffDelay(double laserOffDelay)
        {
            addListEntry(CommandCodeAcronym.CCA_SET_SKYWRITING_LASER_OFF_DELAY);
            addValue(laserOffDelay);
        }
        #endregion

        #region motion commands

        /// <summary>
        /// jump to target position in 2D
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public void AppendJumpAbs(double x, double y)
        {
            addListEntry(CommandCodeAcronym.CCA_GOTO_POS_2D);
            addValue(x, y);
        }
        ///<summary>
        ///jump to relative target position in 2D
        ///</summary>
        public void AppendJumpRel(double x, double y)
        {
            addListEntry(CommandCodeAcronym.CCA_RELGOTO_POS_2D);
            addValue(x, y);
        }
        /// <summary>
        /// jump to target position in 2D
        /// </summary>
        public void AppendJumpAbs(Point2D point)
        {
            addListEntry(CommandCodeAcronym.CCA_GOTO_POS_2D);
            addValue(point);
        }
        ///<summary>
        ///jump to relative target position in 2D
        ///</summary>
        public void AppendJumpRel(Point2D point)
        {
            addListEntry(CommandCodeAcronym.CCA_RELGOTO_POS_2D);
            addValue(point);
        }

        /// <summary>
        /// goto target position in 3D
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        public void AppendJumpAbs(double x, double y, double z)
        {
            addListEntry(CommandCodeAcronym.CCA_GOTO_POS_3D);
            addValue(x, y, z);
        }
        ///<summary>
        ///goto relative target position in 3D
        ///</summary>
        public void AppendJumpRel(double x, double y, double z)
        {
            addListEntry(CommandCodeAcronym.CCA_RELGOTO_POS_3D);
            addValue(x, y, z);
        }
        /// <summary>
        /// goto target position in 3D
        /// </summary>
        public void AppendJumpAbs(Point3D point)
        {
            addListEntry(CommandCodeAcronym.CCA_GOTO_POS_3D);
            addValue(point);
        }
        ///<summary>
        ///goto relative target position in 3D
        ///</summary>
        public void AppendJumpRel(Point3D point)
        {
            addListEntry(CommandCodeAcronym.CCA_RELGOTO_POS_3D);
            addValue(point);
        }

        /// <summary>
        /// laser on mark to target position in 2D
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public void AppendMarkAbs(double x, double y)
        {
            addListEntry(CommandCodeAcronym.CCA_POLY_POS_2D);
            addValue(x, y);
        }
        ///<summary>
        ///laser on mark to relative target position in 2D
        ///</summary>
        public void AppendMarkRel(double x, double y)
        {
            addListEntry(CommandCodeAcronym.CCA_RELPOLY_POS_2D);
            addValue(x, y);
        }
        /// <summary>
        /// laser on mark to target position in 2D
        /// </summary>
        public void AppendMarkAbs(Point2D point)
        {
            addListEntry(CommandCodeAcronym.CCA_POLY_POS_2D);
            addValue(point);
        }
        ///<summary>
        ///laser on mark to relative target position in 2D
        ///</summary>
        public void AppendMarkRel(Point2D point)
        {
            addListEntry(CommandCodeAcronym.CCA_RELPOLY_POS_2D);
            addValue(point);
        }

        /// <summary>
        /// laser on mark to target position in 3D
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        public void AppendMarkAbs(double x, double y, double z)
        {
            addListEntry(CommandCodeAcronym.CCA_POLY_POS_3D);
            addValue(x, y, z);
        }
        ///<summary>
        ///laser on mark to relative target position in 3D
        ///</summary>
        public void AppendMarkRel(double x, double y, double z)
        {
            addListEntry(CommandCodeAcronym.CCA_RELPOLY_POS_3D);
            addValue(x, y, z);
        }
        /// <summary>
        /// laser on mark to target position in 3D
        /// </summary>
        public void AppendMarkAbs(Point3D point)
        {
            addListEntry(CommandCodeAcronym.CCA_POLY_POS_3D);
            addValue(point);
        }
        ///<summary>
        ///laser on mark to relative target position in 3D
        ///</summary>
        public void AppendMarkRel(Point3D point)
        {
            addListEntry(CommandCodeAcronym.CCA_RELPOLY_POS_3D);
            addValue(point);
        }

        #region magnification
        /// <summary>
        /// goto magnification position in 2D. This command will return to standby position.
        /// </summary>
        /// <param name="target"></param>
        /// <param name="async"></param>
        public void AppendMagnificationAbs(double target, bool async)
        {
            appendMagnification(target, async, true);
        }

        /// <summary>
        /// goto magnification position relative to current in 2D. This command will return to standby position.
        /// </summary>
        /// <param name="target"></param>
        /// <param name="async"></param>
        public void AppendMagnificationRel(double target, bool async)
        {
            appendMagnification(target, async, false);
        }

        private void appendMagnification(double target, bool async, bool absolute)
        {
            if (absolute)
            {
                addListEntry(CommandCodeAcronym.CCA_SET_ZOOM_LEVL_2D);
            }
            else
            {
                addListEntry(CommandCodeAcronym.CCA_SET_REL_ZOOM_LEVL_2D);
            }
            addValue(target);
            addValue(async);
        }

        #endregion
        #endregion

        #region list flow control

        /// <summary>
        /// jumps to target command in this <see cref="CommandList"/>
        /// </summary>
        /// <param name="pos"></param>
        public void AppendBranchAbs(int pos)
        {
            addListEntry(CommandCodeAcronym.CCA_JUMP);
            addValue(pos);
        }
        /// <summary>
        /// jumps relatively to target command in this <see cref="CommandList"/>
        /// </summary>
        /// <param name="pos"></param>
        public void AppendBranchRel(int pos)
        {
            addListEntry(CommandCodeAcronym.CCA_JUMP_REL);
            addValue(pos);
        }
        /// <summary>
        /// jumps to labeled command
        /// </summary>
        /// <param name="label"></param>
        public void AppendBranchToLabel(string label)
        {
            // Count is read before the branch is appended, so the reference records the index the
            // new branch command will occupy.
            Labels.AddReference(label, Count);
            // The 0 target is a placeholder. The real position comes from the label when branches
            // and labels are resolved.
            AppendBranchAbs(0);
        }

        /// <summary>
        /// conditional jump
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="cond"></param>
        /// <param name="port"></param>
        /// <param name="compareCondAsMask"></param>
        /// <param name="ifNotTrue"></param>
        /// <param name="mask"></param>
        public void AppendBranchAbs(int pos, uint cond, IOPort port, bool compareCondAsMask, bool ifNotTrue = false, uint mask = 0xffffffff)
        {
            addListEntry(CommandCodeAcronym.CCA_JUMP_CONDITIONAL);
            addValue(pos);
            addValue(cond);
            addValue((int)port);
            addValue(ifNotTrue);
            addValue(compareCondAsMask);
            addValue(mask);
        }
        /// <summary>
        /// conditional jump
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="cond"></param>
        /// <param name="port"></param>
        /// <param name="compareCondAsMask"></param>
        /// <param name="ifNotTrue"></param>
        /// <param name="mask"></param>
        public void AppendBranchRel(int pos, uint cond, IOPort port, bool compareCondAsMask, bool ifNotTrue = false, uint mask = 0xffffffff)
        {
            addListEntry(CommandCodeAcronym.CCA_JUMP_REL_CONDITIONAL);
            addValue(pos);
            addValue(cond);
            addValue((int)port);
            addValue(ifNotTrue);
            addValue(compareCondAsMask);
            addValue(mask);
        }
        /// <summary>
        /// conditional jump
        /// </summary>
        /// <param name="label"></param>
        /// <param name="cond"></param>
        /// <param name="port"></param>
        /// <param name="compareCondAsMask"></param>
        /// <param name="ifNotTrue"></param>
        /// <param name="mask"></param>
        public void AppendBranchToLabel(string label, uint cond, IOPort port, bool compareCondAsMask, bool ifNotTrue = false, uint mask = 0xffffffff)
        {
            // Records the conditional branch's own index before appending it, as in the
            // unconditional form.
            Labels.AddReference(label, Count);
            AppendBranchAbs(0, cond, port, compareCondAsMask, ifNotTrue, mask);
        }
        /// <summary>
        /// conditional jump
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="booleanVariableName"></param>
        /// <param name="ifNotTrue"></param>
        public void AppendBranchAbs(int pos, string booleanVariableName, bool ifNotTrue = false)
        {
            addListEntry(CommandCodeAcronym.CCA_BOOLEAN_JUMP);
            addValue(pos);
            addValue(Variable.GetHash(booleanVariableName));
            addValue(ifNotTrue);
        }
        /// <summary>
        /// conditional jump
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="booleanVariableName"></param>
        /// <param name="ifNotTrue"></param>
        public void AppendBranchRel(int pos, string booleanVariableName, bool ifNotTrue = false)
        {
            addListEntry(CommandCodeAcronym.CCA_BOOLEAN_JUMP_REL);
            addValue(pos);
            addValue(Variable.GetHash(booleanVariableName));
            addValue(ifNotTrue);
        }
        /// <summary>
        /// conditional jump
        /// </summary>
        /// <param name="label"></param>
        /// <param name="booleanVariableName"></param>
        /// <param name="ifNotTrue"></param>
        public void AppendBranchToLabel(string label, string booleanVariableName, bool ifNotTrue = false)
        {
            // Same placeholder scheme as the other label branches, here for a boolean-variable
            // condition.
            Labels.AddReference(label, Count);
            AppendBranchAbs(0, booleanVariableName, ifNotTrue);
        }
        /// <summary>
        /// jumps to target command in target <see cref="CommandList"/>
        /// </summary>
        /// <param name="listID"></param>
        public void AppendCallList(int listID)
        {
            addListEntry(CommandCodeAcronym.CCA_JUMP_LIST);
            addValue(listID);
        }
        /// <summary>
        /// branches to target command in target <see cref="CommandList"/>
        /// </summary>
        /// <param name="listID"></param>
        public void AppendBranchList(int listID)
        {
            addListEntry(CommandCodeAcronym.CCA_BRANCH_LIST);
            addValue(listID);
        }
        /// <summary>
        /// conditional jump
        /// </summary>
        /// <param name="listID"></param>
        /// <param name="cond"></param>
        /// <param name="port"></param>
        /// <param name="compareCondAsMask"></param>
        /// <param name="ifNotTrue"></param>
        /// <param name="mask"></param>
        public void AppendCallList(int listID, uint cond, IOPort port, bool compareCondAsMask, bool ifNotTrue = false, uint mask = 0xffffffff)
        {
            addListEntry(CommandCodeAcronym.CCA_JUMP_LIST_CONDITIONAL);
            addValue(listID);
            addValue(cond);
            addValue((int)port);
            addValue(ifNotTrue);
            addValue(compareCondAsMask);
            addValue(mask);
        }
        /// <summary>
        /// conditional jump
        /// </summary>
        /// <param name="listID"></param>
        /// <param name="cond"></param>
        /// <param name="port"></param>
        /// <param name="compareCondAsMask"></param>
        /// <param name="ifNotTrue"></param>
        /// <param name="mask"></param>
        public void AppendBranchList(int listID, uint cond, IOPort port, bool compareCondAsMask, bool ifNotTrue = false, uint mask = 0xffffffff)
        {
            addListEntry(CommandCodeAcronym.CCA_BRANCH_LIST_CONDITIONAL);
            addValue(listID);
            addValue(cond);
            addValue((int)port);
            addValue(ifNotTrue);
            addValue(compareCondAsMask);
            addValue(mask);
        }
        /// <summary>
        /// conditional jump
        /// </summary>
        /// <param name="listID"></param>
        /// <param name="booleanVariableName"></param>
        /// <param name="ifNotTrue"></param>
        public void AppendCallList(int listID, string booleanVariableName, bool ifNotTrue = false)
        {
            addListEntry(CommandCodeAcronym.CCA_JUMP_LIST_BOOLEAN);
            addValue(listID);
            addValue(Variable.GetHash(booleanVariableName));
            addValue(ifNotTrue);
        }
        /// <summary>
        /// conditional jump
        /// </summary>
        /// <param name="listID"></param>
        /// <param name="booleanVariableName"></param>
        /// <param name="ifNotTrue"></param>
        public void AppendBranchList(int listID, string booleanVariableName, bool ifNotTrue = false)
        {
            addListEntry(CommandCodeAcronym.CCA_BRANCH_LIST_BOOLEAN);
            addValue(listID);
            addValue(Variable.GetHash(booleanVariableName));
            addValue(ifNotTrue);
        }

        /// <summary>
        /// Starts a marking loop.
        /// </summary>
        /// <param name="count">Number of iterations to execute.</param>
        public void AppendLoopStart(int count)
        {
            // Incremented first, so the outermost loop carries depth 1 and nested loops carry 2, 3
            // and so on.
            _openLoopCounter++;
            addListEntry(CommandCodeAcronym.CCA_LOOP_START);
            addValue(count);
            addValue(_openLoopCounter);
        }
        /// <summary>
        /// Ends the innermost marking loop.
        /// </summary>
        public void AppendLoopEnd()
        {
            addListEntry(CommandCodeAcronym.CCA_LOOP_END);
            // Writes the depth before decrementing it, so each end carries the same number as its
            // matching start.
            addValue(_openLoopCounter);
            _openLoopCounter--;

        }
        /// <summary>
        /// break out from loop
        /// </summary>
        public void AppendLoopBreak()
        {
            // A break is only accepted while at least one loop is open.
            if (_openLoopCounter <= 0)
                throw new InvalidOperationException("No loop opened!");
            addListEntry(CommandCodeAcronym.CCA_LOOP_LEAVE);
        }
        /// <summary>
        /// reads multiple I/O ports, branches to labeled position for a single mask and evaluates zero position of masked port condition.
        /// </summary>
        /// <param name="port"></param>
        /// <param name="compareCondAsMask"></param>
        /// <param name="mask"></param>
        public void AppendSwitch(IOPort port, bool compareCondAsMask, uint mask = 0xffffffff)
        {
            addListEntry(CommandCodeAcronym.CCA_SWITCH);
            addValue((int)port);
            addValue(compareCondAsMask);
            addValue(mask);
        }
        /// <summary>
        /// reads multiple global integer variables branches to labeled position for a single mask and evaluates zero position of masked variable condition.
        /// </summary>
        /// <param name="integerVariableName"></param>
        public void AppendSwitch(string integerVariableName)
        {
            addListEntry(CommandCodeAcronym.CCA_SWITCH_INT);
            addValue(0);
            addValue(Variable.GetHash(integerVariableName));
        }
        /// <summary>
        /// sets mask for multi-case evaluation
        /// </summary>
        /// <param name="listID"></param>
        /// <param name="cond"></param>
        public void AppendCaseCallList(int listID, uint cond)
        {
            // The uint is cast to int and only the low 24 bits are kept. 0xFF123456 becomes
            // 0x123456.
            AppendCaseCallList(listID, (int)cond & 0x00FFFFFF);
        }
        /// <summary>
        /// switch to target labeled position, condition must match specified mask and match value compare
        /// </summary>
        /// <param name="listID"></param>
        /// <param name="cond"></param>
        public void AppendCaseBranchList(int listID, uint cond)
        {
            // Same 24-bit masking as the case-call overload.
            AppendCaseBranchList(listID, (int)cond & 0x00FFFFFF);
        }
        /// <summary>
        /// Case call with an integer value
        /// </summary>
        /// <param name="listID"></param>
        /// <param name="value"></param>
        public void AppendCaseCallList(int listID, int value)
        {
            addListEntry(CommandCodeAcronym.CCA_CASE_JUMP_LIST);
            addValue(listID);
            addValue(value);
        }
        /// <summary>
        /// Case branch with an integer value
        /// </summary>
        /// <param name="listID"></param>
        /// <param name="value"></param>
        public void AppendCaseBranchList(int listID, int value)
        {
            addListEntry(CommandCodeAcronym.CCA_CASE_BRANCH_LIST);
            addValue(listID);
            addValue(value);
        }
        /// <summary>
        /// sets mask for multi-case evaluation of integer
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="cond"></param>
        public void AppendCaseAbs(int pos, uint cond)
        {
            // Low 24 bits only: the top byte of cond never reaches the command.
            AppendCaseAbs(pos, (int)cond & 0x00FFFFFF);
        }
        /// <summary>
        /// Absolute case jump with an integer value
        /// </summary>
        /// <param name="pos">Address</param>
        /// <param name="value">Integer value</param>
        public void AppendCaseAbs(int pos, int value)
        {
            addListEntry(CommandCodeAcronym.CCA_CASE_ABS);
            addValue(pos);
            addValue(value);
        }
        /// <summary>
        /// sets mask for multi-case evaluation of integer
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="cond"></param>
        public void AppendCaseRel(int pos, uint cond)
        {
            // Low 24 bits only, as in AppendCaseAbs.
            AppendCaseRel(pos, (int)cond & 0x00FFFFFF);
        }
        /// <summary>
        /// Relative case jump with an integer value
        /// </summary>
        /// <param name="pos">Address</param>
        /// <param name="value">Integer value</param>
        public void AppendCaseRel(int pos, int value)
        {
            addListEntry(CommandCodeAcronym.CCA_CASE_REL);
            addValue(pos);
            addValue(value);
        }
        /// <summary>
        /// Conditional case jump
        /// </summary>
        /// <param name="label">Label name</param>
        /// <param name="cond">Condition</param>
        public void AppendCaseToLabel(string label, uint cond)
        {
            // Low 24 bits only, then handled as an integer case to a label.
            AppendCaseToLabel(label, (int)cond & 0x00FFFFFF);
        }
        /// <summary>
        /// Conditional case jump using an integer value
        /// </summary>
        /// <param name="label">Label name</param>
        /// <param name="value">Integer value</param>
        public void AppendCaseToLabel(string label, int value)
        {
            // The case command's index is recorded before it is appended, and its target 0 is
            // filled from the label on resolution.
            Labels.AddReference(label, Count);
            AppendCaseAbs(0, value);
        }
        /// <summary>
        /// default call
        /// </summary>
        /// <param name="listID"></param>
        public void AppendDefaultCallList(int listID)
        {
            addListEntry(CommandCodeAcronym.CCA_DEFAULT_JUMP_LIST);
            addValue(listID);
        }
        /// <summary>
        /// default branch
        /// </summary>
        /// <param name="listID"></param>
        public void AppendDefaultBranchList(int listID)
        {
            addListEntry(CommandCodeAcronym.CCA_DEFAULT_BRANCH_LIST);
            addValue(listID);
        }
        /// <summary>
        /// default to target command
        /// </summary>
        /// <param name="pos"></param>
        public void AppendDefaultAbs(int pos)
        {
            addListEntry(CommandCodeAcronym.CCA_DEFAULT_ABS);
            addValue(pos);
        }
        /// <summary>
        /// default relative
        /// </summary>
        /// <param name="pos"></param>
        public void AppendDefaultRel(int pos)
        {
            addListEntry(CommandCodeAcronym.CCA_DEFAULT_REL);
            addValue(pos);
        }
        /// <summary>
        /// default branch
        /// </summary>
        /// <param name="label"></param>
        public void AppendDefaultToLabel(string label)
        {
            // The default branch's index is recorded before it is appended, and its target 0 is
            // filled from the label.
            Labels.AddReference(label, Count);
            AppendDefaultAbs(0);
        }
        /// <summary>
        /// returns from a sub-list
        /// </summary>
        public void AppendExitList()
        {
            addListEntry(CommandCodeAcronym.CCA_RETURN_BRANCH_LIST);
        }
        /// <summary>
        /// conditional jump back from a sub-list
        /// </summary>
        /// <param name="booleanVariableName"></param>
        /// <param name="ifNotTrue"></param>
        public void AppendExitList(string booleanVariableName, bool ifNotTrue = false)
        {
            addListEntry(CommandCodeAcronym.CCA_RETURN_BRANCH_LIST_BOOLEAN);
            addValue(Variable.GetHash(booleanVariableName));
            addValue(ifNotTrue);
        }
        /// <summary>
        /// conditional jump back from a sub-list
        /// </summary>
        /// <param name="cond"></param>
        /// <param name="port"></param>
        /// <param name="compareCondAsMask"></param>
        /// <param name="ifNotTrue"></param>
        /// <param name="mask"></param>
        public void AppendExitList(uint cond, IOPort port, bool compareCondAsMask, bool ifNotTrue = false, uint mask = 0xffffffff)
        {
            addListEntry(CommandCodeAcronym.CCA_RETURN_BRANCH_LIST_CONDITIONAL);
            addValue(cond);
            addValue((int)port);
            addValue(ifNotTrue);
            addValue(compareCondAsMask);
            addValue(mask);
        }
        /// <summary>
        /// For use within stand-alone lists as a no operation branch target
        /// </summary>
        public void AppendBranchStandAloneList()
        {
            addListEntry(CommandCodeAcronym.CCA_SYNCH_BRANCH_LIST);
        }
        #endregion

        #region marking text

        /// <summary>
        /// Changes the current font
        /// </summary>
        /// <param name="fontID"></param>
        public void AppendSelectFont(int fontID)
        {
            addListEntry(CommandCodeAcronym.CCA_SELECT_FONT);
            addValue(fontID);
        }

        /// <summary>
        /// Mark a single character using the current marking parameter.
        /// Note: Consider using stored fonts and corresponding commands, in those fonts.
        /// </summary>
        /// <param name="c">The character to mark.</param>
        public void AppendMarkChar(char c)
        {
            addListEntry(CommandCodeAcronym.CCA_MARK_CHAR);
            addValue((int)c);
        }
        /// <summary>
        /// Mark a string of characters using the current marking parameter.
        /// Note: Consider using stored fonts and corresponding commands, in those fonts.
        /// </summary>
        /// <param name="text">The string to mark.</param>
        public void AppendMarkText(string text)
        {
            // Each character becomes its own command, so an empty string appends nothing. A null
            // string throws when enumerated.
            foreach (var c in text)
            {
                AppendMarkChar(c);
            }
        }

        /// <summary>
        /// Mark a date/time stamp using the current marking parameter.
        /// </summary>
        public void AppendMarkTime()
        {
            addListEntry(CommandCodeAcronym.CCA_MARK_TIME);
        }

        /// <summary>
        /// Mark counter using the current marking parameter
        /// </summary>
        /// <param name="markCounterName"></param>
        /// <param name="len"></param>
        public void AppendMarkCounter(string markCounterName, int len = 0)
        {
            addListEntry(CommandCodeAcronym.CCA_MARK_COUNTER);
            // The hash is written as int here, while other counter commands pass it unconverted.
            addValue((int)Variable.GetHash(markCounterName));
            addValue(len);
        }
        #endregion

        #region vector commands

        /// <summary>
        /// laser on mark to target position in 2D
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="sweep"></param>
        public void AppendArcAbs(double x, double y, double sweep)
        {
            addListEntry(CommandCodeAcronym.CCA_ARC_POS_2D);
            addValue(x, y);
            addValue(sweep);
        }
        ///<summary>
        ///laser on mark to target position in 2D
        ///</summary>
        public void AppendArcAbs(Point2D point, double sweep)
        {
            addListEntry(CommandCodeAcronym.CCA_ARC_POS_2D);
            addValue(point);
            addValue(sweep);
        }
        /// <summary>
        /// laser on mark to target position in 3D
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        /// <param name="sweep"></param>
        public void AppendArcAbs(double x, double y, double z, double sweep)
        {
            addListEntry(CommandCodeAcronym.CCA_ARC_POS_3D);
            addValue(x, y, z);
            addValue(sweep);
        }
        ///<summary>
        ///laser on mark to target position in 3D
        ///</summary>
        public void AppendArcAbs(Point3D point, double sweep)
        {
            addListEntry(CommandCodeAcronym.CCA_ARC_POS_3D);
            addValue(point);
            addValue(sweep);
        }
        /// <summary>
        /// laser on mark to target relative (to last defined position) position in 2D
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="sweep"></param>
        public void AppendArcRel(double x, double y, double sweep)
        {
            addListEntry(CommandCodeAcronym.CCA_RELARC_POS_2D);
            addValue(x, y);
            addValue(sweep);
        }
        ///<summary>
        ///laser on mark to target relative (to last defined position) position in 2D
        ///</summary>
        public void AppendArcRel(Point2D point, double sweep)
        {
            addListEntry(CommandCodeAcronym.CCA_RELARC_POS_2D);
            addValue(point);
            addValue(sweep);
        }
        /// <summary>
        /// laser on mark to target relative (to last defined position) position in 3D
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        /// <param name="sweep"></param>
        public void AppendArcRel(double x, double y, double z, double sweep)
        {
            addListEntry(CommandCodeAcronym.CCA_RELARC_POS_3D);
            addValue(x, y, z);
            addValue(sweep);
        }
        ///<summary>
        ///laser on mark to target relative (to last defined position) position in 3D
        ///</summary>
        public void AppendArcRel(Point3D point, double sweep)
        {
            addListEntry(CommandCodeAcronym.CCA_RELARC_POS_3D);
            addValue(point);
            addValue(sweep);
        }

        /// <summary>
        /// laser on executes an absolute ellipse 2d path. Last defined position is used as center.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="sweep"></param>
        /// <param name="rotation"></param>
        /// <param name="ratio"></param>
        public void AppendEllipseAbs(double x, double y, double sweep, double rotation, double ratio)
        {
            addListEntry(CommandCodeAcronym.CCA_ELLIPSE_POS_2D);
            addValue(x, y);
            addValue(sweep);
            addValue(rotation);
            addValue(ratio);
        }
        /// <summary>
        /// laser on executes an absolute ellipse 2d path. Last defined position is used as center.
        /// </summary>
        /// <param name="point"></param>
        /// <param name="sweep"></param>
        /// <param name="rotation"></param>
        /// <param name="ratio"></param>
        public void AppendEllipseAbs(Point2D point, double sweep, double rotation, double ratio)
        {
            addListEntry(CommandCodeAcronym.CCA_ELLIPSE_POS_2D);
            addValue(point);
            addValue(sweep);
            addValue(rotation);
            addValue(ratio);
        }
        /// <summary>
        /// laser on executes an absolute ellipse 3d path. Last defined position is used as center.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        /// <param name="sweep"></param>
        /// <param name="rotation"></param>
        /// <param name="ratio"></param>
        public void AppendEllipseAbs(double x, double y, double z, double sweep, double rotation, double ratio)
        {
            addListEntry(CommandCodeAcronym.CCA_ELLIPSE_POS_3D);
            addValue(x, y, z);
            addValue(sweep);
            addValue(rotation);
            addValue(ratio);
        }
        /// <summary>
        /// laser on executes an absolute ellipse 3d path. Last defined position is used as center.
        /// </summary>
        /// <param name="point"></param>
        /// <param name="sweep"></param>
        /// <param name="rotation"></param>
        /// <param name="ratio"></param>
        public void AppendEllipseAbs(Point3D point, double sweep, double rotation, double ratio)
        {
            addListEntry(CommandCodeAcronym.CCA_ELLIPSE_POS_3D);
            addValue(point);
            addValue(sweep);
            addValue(rotation);
            addValue(ratio);
        }
        /// <summary>
        /// laser on executes a relative ellipse 2d path. Last defined position is used as center.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="sweep"></param>
        /// <param name="rotation"></param>
        /// <param name="ratio"></param>
        public void AppendEllipseRel(double x, double y, double sweep, double rotation, double ratio)
        {
            addListEntry(CommandCodeAcronym.CCA_RELELLIPSE_POS_2D);
            addValue(x, y);
            addValue(sweep);
            addValue(rotation);
            addValue(ratio);
        }
        /// <summary>
        /// laser on executes a relative ellipse 2d path. Last defined position is used as center.
        /// </summary>
        /// <param name="point"></param>
        /// <param name="sweep"></param>
        /// <param name="rotation"></param>
        /// <param name="ratio"></param>
        public void AppendEllipseRel(Point2D point, double sweep, double rotation, double ratio)
        {
            addListEntry(CommandCodeAcronym.CCA_RELELLIPSE_POS_2D);
            addValue(point);
            addValue(sweep);
            addValue(rotation);
            addValue(ratio);
        }
        /// <summary>
        /// laser on executes a relative ellipse 3d path. Last defined position is used as center.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        /// <param name="sweep"></param>
        /// <param name="rotation"></param>
        /// <param name="ratio"></param>
        public void AppendEllipseRel(double x, double y, double z, double sweep, double rotation, double ratio)
        {
            addListEntry(CommandCodeAcronym.CCA_RELELLIPSE_POS_3D);
            addValue(x, y, z);
            addValue(sweep);
            addValue(rotation);
            addValue(ratio);
        }
        /// <summary>
        /// laser on executes a relative ellipse 3d path. Last defined position is used as center.
        /// </summary>
        /// <param name="point"></param>
        /// <param name="sweep"></param>
        /// <param name="rotation"></param>
        /// <param name="ratio"></param>
        public void AppendEllipseRel(Point3D point, double sweep, double rotation, double ratio)
        {
            addListEntry(CommandCodeAcronym.CCA_RELELLIPSE_POS_3D);
            addValue(point);
            addValue(sweep);
            addValue(rotation);
            addValue(ratio);
        }

        /// <summary>
        /// lasers on executes an absolute elliptic curve 2d path. Last defined position is used as center.
        /// </summary>
        /// <param name="point"></param>
        /// <param name="sweep"></param>
        /// <param name="rotation"></param>
        /// <param name="ratio"></param>
        public void AppendEllipticCurveAbs(Point2D point, double sweep, double rotation, double ratio)
        {
            addListEntry(CommandCodeAcronym.CCA_ELLIPLTIC_CURVE_POS_2D);
            addValue(point);
            addValue(sweep);
            addValue(rotation);
            addValue(ratio);
        }
        /// <summary>
        /// laser on executes an absolute elliptic curve 2d path. Last defined position is used as center.
        /// </summary>
        /// <param name="pointX"></param>
        /// <param name="pointY"></param>
        /// <param name="sweep"></param>
        /// <param name="rotation"></param>
        /// <param name="ratio"></param>
        public void AppendEllipticCurveAbs(double pointX, double pointY, double sweep, double rotation, double ratio)
        {
            addListEntry(CommandCodeAcronym.CCA_ELLIPLTIC_CURVE_POS_2D);
            addValue(pointX, pointY);
            addValue(sweep);
            addValue(rotation);
            addValue(ratio);
        }
        /// <summary>
        /// laser on executes an absolute elliptic curve 3d path. Last defined position is used as center.
        /// </summary>
        /// <param name="point"></param>
        /// <param name="sweep"></param>
        /// <param name="rotation"></param>
        /// <param name="ratio"></param>
        public void AppendEllipticCurveAbs(Point3D point, double sweep, double rotation, double ratio)
        {
            addListEntry(CommandCodeAcronym.CCA_ELLIPLTIC_CURVE_POS_3D);
            addValue(point);
            addValue(sweep);
            addValue(rotation);
            addValue(ratio);
        }
        /// <summary>
        /// laser on executes an absolute elliptic curve 3d path. Last defined position is used as center.
        /// </summary>
        /// <param name="pointX"></param>
        /// <param name="pointY"></param>
        /// <param name="pointZ"></param>
        /// <param name="sweep"></param>
        /// <param name="rotation"></param>
        /// <param name="ratio"></param>
        public void AppendEllipticCurveAbs(double pointX, double pointY, double pointZ, double sweep, double rotation, double ratio)
        {
            addListEntry(CommandCodeAcronym.CCA_ELLIPLTIC_CURVE_POS_3D);
            addValue(pointX, pointY, pointZ);
            addValue(sweep);
            addValue(rotation);
            addValue(ratio);
        }
        /// <summary>
        /// laser on executes a relative elliptic curve 2d path. Last defined position is used as center.
        /// </summary>
        /// <param name="point"></param>
        /// <param name="sweep"></param>
        /// <param name="rotation"></param>
        /// <param name="ratio"></param>
        public void AppendEllipticCurveRel(Point2D point, double sweep, double rotation, double ratio)
        {
            addListEntry(CommandCodeAcronym.CCA_RELELLIPLTIC_CURVE_POS_2D);
            addValue(point);
            addValue(sweep);
            addValue(rotation);
            addValue(ratio);
        }
        /// <summary>
        /// laser on executes a relative elliptic curve 2d path. Last defined position is used as center.
        /// </summary>
        /// <param name="pointX"></param>
        /// <param name="pointY"></param>
        /// <param name="sweep"></param>
        /// <param name="rotation"></param>
        /// <param name="ratio"></param>
        public void AppendEllipticCurveRel(double pointX, double pointY, double sweep, double rotation, double ratio)
        {
            addListEntry(CommandCodeAcronym.CCA_RELELLIPLTIC_CURVE_POS_2D);
            addValue(pointX, pointY);
            addValue(sweep);
            addValue(rotation);
            addValue(ratio);
        }
        /// <summary>
        /// laser on executes a relative elliptic curve 3d path. Last defined position is used as center.
        /// </summary>
        /// <param name="point"></param>
        /// <param name="sweep"></param>
        /// <param name="rotation"></param>
        /// <param name="ratio"></param>
        public void AppendEllipticCurveRel(Point3D point, double sweep, double rotation, double ratio)
        {
            addListEntry(CommandCodeAcronym.CCA_RELELLIPLTIC_CURVE_POS_3D);
            addValue(point);
            addValue(sweep);
            addValue(rotation);
            addValue(ratio);
        }
        /// <summary>
        /// laser on executes a relative elliptic curve 3d path. Last defined position is used as center.
        /// </summary>
        /// <param name="pointX"></param>
        /// <param name="pointY"></param>
        /// <param name="pointZ"></param>
        /// <param name="sweep"></param>
        /// <param name="rotation"></param>
        /// <param name="ratio"></param>
        public void AppendEllipticCurveRel(double pointX, double pointY, double pointZ, double sweep, double rotation, double ratio)
        {
            addListEntry(CommandCodeAcronym.CCA_RELELLIPLTIC_CURVE_POS_3D);
            addValue(pointX, pointY, pointZ);
            addValue(sweep);
            addValue(rotation);
            addValue(ratio);
        }

        /// <summary>
        /// laser on executes a general ellipse path. Last defined position is used as center
        /// </summary>
        /// <param name="u"></param>
        /// <param name="v"></param>
        /// <param name="w"></param>
        /// <param name="sweepTurns"></param>
        public void AppendGeneralEllipse(Point3D u, Point3D v, Point3D w, double sweepTurns)
        {
            addListEntry(CommandCodeAcronym.CCA_GENERAL_ELLISPE);
            addValue(u);
            addValue(v);
            addValue(w);
            addValue(sweepTurns);
        }
        #endregion
        #region bezier curves

        /// <summary>
        /// laser on quadratic bezier curve in 2D
        /// </summary>
        /// <param name="target"></param>
        /// <param name="control"></param>
        public void AppendQuadraticBezierAbs(Point2D target, Point2D control)
        {
            addListEntry(CommandCodeAcronym.CCA_QUAD_BEZIER_2D);
            addValue(target);
            addValue(control);
        }
        ///<summary>
        ///laser on quadratic bezier curve in 2D
        ///</summary>
        public void AppendQuadraticBezierAbs(double targetX, double targetY, double controlX, double controlY)
        {
            addListEntry(CommandCodeAcronym.CCA_QUAD_BEZIER_2D);
            addValue(targetX, targetY);
            addValue(controlX, controlY);
        }
        /// <summary>
        /// laser on cubic bezier curve in 2D
        /// </summary>
        /// <param name="target"></param>
        /// <param name="control0"></param>
        /// <param name="control1"></param>
        public void AppendCubicBezierAbs(Point2D target, Point2D control0, Point2D control1)
        {
            addListEntry(CommandCodeAcronym.CCA_BEZIER_2D);
            addValue(target);
            addValue(control0);
            addValue(control1);
        }
        ///<summary>
        ///laser on cubic bezier curve in 2D
        ///</summary>
        public void AppendCubicBezierAbs(double targetX, double targetY, double control0X, double control0Y, double control1X, double control1Y)
        {
            addListEntry(CommandCodeAcronym.CCA_BEZIER_2D);
            addValue(targetX, targetY);
            addValue(control0X, control0Y);
            addValue(control1X, control1Y);
        }
        /// <summary>
        /// laser on quadratic bezier curve in 3D
        /// </summary>
        /// <param name="target"></param>
        /// <param name="control"></param>
        public void AppendQuadraticBezierAbs(Point3D target, Point3D control)
        {
            addListEntry(CommandCodeAcronym.CCA_QUAD_BEZIER_3D);
            addValue(target);
            addValue(control);
        }
        ///<summary>
        ///laser on quadratic bezier curve in 3D
        ///</summary>
        public void AppendQuadraticBezierAbs(double targetX, double targetY, double targetZ, double controlX, double controlY, double controlZ)
        {
            addListEntry(CommandCodeAcronym.CCA_QUAD_BEZIER_3D);
            addValue(targetX, targetY, targetZ);
            addValue(controlX, controlY, controlZ);
        }
        /// <summary>
        /// laser on cubic bezier curve in 3D
        /// </summary>
        /// <param name="target"></param>
        /// <param name="control0"></param>
        /// <param name="control1"></param>
        public void AppendCubicBezierAbs(Point3D target, Point3D control0, Point3D control1)
        {
            addListEntry(CommandCodeAcronym.CCA_BEZIER_3D);
            addValue(target);
            addValue(control0);
            addValue(control1);
        }
        ///<summary>
        ///laser on cubic bezier curve in 3D
        ///</summary>
        public void AppendCubicBezierAbs(double targetX, double targetY, double targetZ, double control0X, double control0Y, double control0Z, double control1X, double control1Y, double control1Z)
        {
            addListEntry(CommandCodeAcronym.CCA_BEZIER_3D);
            addValue(targetX, targetY, targetZ);
            addValue(control0X, control0Y, control0Z);
            addValue(control1X, control1Y, control1Z);
        }
        /// <summary>
        /// laser on relative quadratic bezier curve in 2D
        /// </summary>
        /// <param name="target"></param>
        /// <param name="control"></param>
        public void AppendQuadraticBezierRel(Point2D target, Point2D control)
        {
            addListEntry(CommandCodeAcronym.CCA_RELQUAD_BEZIER_2D);
            addValue(target);
            addValue(control);
        }
        ///<summary>
        ///laser on relative quadratic bezier curve in 2D
        ///</summary>
        public void AppendQuadraticBezierRel(double targetX, double targetY, double controlX, double controlY)
        {
            addListEntry(CommandCodeAcronym.CCA_RELQUAD_BEZIER_2D);
            addValue(targetX, targetY);
            addValue(controlX, controlY);
        }
        /// <summary>
        /// laser on cubic bezier curve in 2D
        /// </summary>
        /// <param name="target"></param>
        /// <param name="control0"></param>
        /// <param name="control1"></param>
        public void AppendCubicBezierRel(Point2D target, Point2D control0, Point2D control1)
        {
            addListEntry(CommandCodeAcronym.CCA_RELBEZIER_2D);
            addValue(target);
            addValue(control0);
            addValue(control1);
        }
        ///<summary>
        ///laser on cubic bezier curve in 2D
        ///</summary>
        public void AppendCubicBezierRel(double targetX, double targetY, double control0X, double control0Y, double control1X, double control1Y)
        {
            addListEntry(CommandCodeAcronym.CCA_RELBEZIER_2D);
            addValue(targetX, targetY);
            addValue(control0X, control0Y);
            addValue(control1X, control1Y);
        }
        /// <summary>
        /// laser on relative quadratic bezier curve in 3D
        /// </summary>
        /// <param name="target"></param>
        /// <param name="control"></param>
        public void AppendQuadraticBezierRel(Point3D target, Point3D control)
        {
            addListEntry(CommandCodeAcronym.CCA_RELQUAD_BEZIER_3D);
            addValue(target);
            addValue(control);
        }
        ///<summary>
        ///laser on relative quadratic bezier curve in 3D
        ///</summary>
        public void AppendQuadraticBezierRel(double targetX, double targetY, double targetZ, double controlX, double controlY, double controlZ)
        {
            addListEntry(CommandCodeAcronym.CCA_RELQUAD_BEZIER_3D);
            addValue(targetX, targetY, targetZ);
            addValue(controlX, controlY, controlZ);
        }
        /// <summary>
        /// laser on cubic bezier curve in 3D
        /// </summary>
        /// <param name="target"></param>
        /// <param name="control0"></param>
        /// <param name="control1"></param>
        public void AppendCubicBezierRel(Point3D target, Point3D control0, Point3D control1)
        {
            addListEntry(CommandCodeAcronym.CCA_RELBEZIER_3D);
            addValue(target);
            addValue(control0);
            addValue(control1);
        }
        ///<summary>
        ///laser on cubic bezier curve in 3D
        ///</summary>
        public void AppendCubicBezierRel(double targetX, double targetY, double targetZ, double control0X, double control0Y, double control0Z, double control1X, double control1Y, double control1Z)
        {
            addListEntry(CommandCodeAcronym.CCA_RELBEZIER_3D);
            addValue(targetX, targetY, targetZ);
            addValue(control0X, control0Y, control0Z);
            addValue(control1X, control1Y, control1Z);
        }

        #endregion
        #region dynamic power commands

        /// <summary>
        /// absolute laser on line using supplied power values
        /// </summary>
        /// <param name="powerValues"></param>
        /// <param name="startX"></param>
        /// <param name="startY"></param>
        /// <param name="endX"></param>
        /// <param name="endY"></param>
        /// <param name="powerTargetChannel">power override target</param>
        public void AppendBitmapLineAbs(double startX, double startY,
            double endX, double endY, IEnumerable<ushort> powerValues, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            addBitmapLine(CommandCodeAcronym.CCA_BITMAP_2D, powerTargetChannel, startX, startY, endX, endY, powerValues);
        }
        ///<summary>
        ///absolute laser on line using supplied power values
        ///</summary>
        public void AppendBitmapLineAbs(Point2D start, Point2D end,
            IEnumerable<ushort> powerValues, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            addBitmapLine(CommandCodeAcronym.CCA_BITMAP_2D, powerTargetChannel, start.X, start.Y, end.X, end.Y, powerValues);
        }
        /// <summary>
        /// relative laser on line using supplied power values
        /// </summary>
        /// <param name="powerValues"></param>
        /// <param name="startX"></param>
        /// <param name="startY"></param>
        /// <param name="endX"></param>
        /// <param name="endY"></param>
        /// <param name="powerTargetChannel">power override target</param>
        public void AppendBitmapLineRel(double startX, double startY,
            double endX, double endY, IEnumerable<ushort> powerValues, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            addBitmapLine(CommandCodeAcronym.CCA_RELBITMAP_2D, powerTargetChannel, startX, startY, endX, endY, powerValues);
        }
        ///<summary>
        ///relative laser on line using supplied power values
        ///</summary>
        public void AppendBitmapLineRel(Point2D start, Point2D end,
            IEnumerable<ushort> powerValues, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            addBitmapLine(CommandCodeAcronym.CCA_RELBITMAP_2D, powerTargetChannel, start.X, start.Y, end.X, end.Y, powerValues);
        }

        private void addBitmapLine(CommandCodeAcronym cca, PowerChannels powerTargetChannel,
            double startX, double startY, double endX, double endY, IEnumerable<ushort> powerValues)
        {
            // Materialised once, so the length used for sizing matches the data written.
            var pv = powerValues.ToArray();
            // Size is 2 bytes per power value plus fixed parts. For 10 values: 20+4+34+4+1 = 63.
            var cmd = new Command(cca, (pv.Length) * 2 + 2 * 2 + 34 + 2 * 2 + 1 * 1);
            cmd.Add(startX, startY, false);
            cmd.Add(endX, endY, false);
            cmd.Add(pv, false);
            cmd.Add((int)powerTargetChannel, false);
            Add(cmd);
        }

        private void addPaSLine(CommandCodeAcronym cca, PowerChannels powerTargetChannel,
            double startX, double startY, double endX, double endY, IEnumerable<double> exposureTimes, IEnumerable<ushort> powerValues)
        {
            var et = exposureTimes.ToArray();
            // At least one exposure time is required.
            if (et.Length == 0)
                throw new ArgumentException("Please provide at least one exposure time.", "exposureTimes");
            var pv = powerValues.ToArray();
            // At least one power value is required.
            if (pv.Length == 0)
                throw new ArgumentException("Please provide at least one power value.", "powerValues");

            // A single exposure time or a single power value may pair with any count of the other.
            // Otherwise the two counts must match: 3 and 3 pass, 3 and 4 throw.
            if (et.Length > 1 && pv.Length > 1 && et.Length != pv.Length)
                throw new ArgumentException("Please provide either a single power value, or an equal number of power values and exposure times.", "powerValues");

            // For 3 exposure times and 3 power values: 24+6+8+34+4+1 = 77 bytes.
            var cmd = new Command(cca, (et.Length) * 8 + (pv.Length) * 2 + 2 * 4 + 34 + 2 * 2 + 1 * 1);
            cmd.Add(startX, startY, false);
            cmd.Add(endX, endY, false);
            cmd.Add(pv, false);
            cmd.Add(et, false);
            cmd.Add((int)powerTargetChannel, false);
            Add(cmd);
        }

        /// <summary>
        /// absolute laser on line using supplied power values
        /// </summary>
        /// <param name="powerValues"></param>
        /// <param name="startX"></param>
        /// <param name="startY"></param>
        /// <param name="startZ"></param>
        /// <param name="endX"></param>
        /// <param name="endY"></param>
        /// <param name="endZ"></param>
        /// <param name="powerTargetChannel">power override target</param>
        public void AppendBitmapLineAbs(double startX, double startY, double startZ,
            double endX, double endY, double endZ, IEnumerable<ushort> powerValues, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            addBitmapLine(CommandCodeAcronym.CCA_BITMAP_3D, powerTargetChannel, startX, startY, startZ, endX, endY, endZ, powerValues);
        }
        ///<summary>
        ///absolute laser on line using supplied power values
        ///</summary>
        public void AppendBitmapLineAbs(Point3D start, Point3D end,
            IEnumerable<ushort> powerValues, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            addBitmapLine(CommandCodeAcronym.CCA_BITMAP_3D, powerTargetChannel, start.X, start.Y, start.Z, end.X, end.Y, end.Z, powerValues);
        }
        /// <summary>
        /// relative laser on line using supplied power values
        /// </summary>
        /// <param name="powerValues"></param>
        /// <param name="startX"></param>
        /// <param name="startY"></param>
        /// <param name="startZ"></param>
        /// <param name="endX"></param>
        /// <param name="endY"></param>
        /// <param name="endZ"></param>
        /// <param name="powerTargetChannel">power override target</param>
        public void AppendBitmapLineRel(double startX, double startY, double startZ,
            double endX, double endY, double endZ, IEnumerable<ushort> powerValues, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            addBitmapLine(CommandCodeAcronym.CCA_RELBITMAP_3D, powerTargetChannel, startX, startY, startZ, endX, endY, endZ, powerValues);
        }
        ///<summary>
        ///relative laser on line using supplied power values
        ///</summary>
        public void AppendBitmapLineRel(Point3D start, Point3D end,
            IEnumerable<ushort> powerValues, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            addBitmapLine(CommandCodeAcronym.CCA_RELBITMAP_3D, powerTargetChannel, start.X, start.Y, start.Z, end.X, end.Y, end.Z, powerValues);
        }

        private void addBitmapLine(CommandCodeAcronym cca, PowerChannels powerTargetChannel,
            double startX, double startY, double startZ, double endX, double endY, double endZ, IEnumerable<ushort> powerValues)
        {
            var pv = powerValues.ToArray();
            // The 3D form uses 50 in place of 34 for the coordinate part. For 10 values:
            // 20+4+50+4+1 = 79.
            var cmd = new Command(cca, (pv.Length) * 2 + 2 * 2 + 50 + 2 * 2 + 1 * 1);
            cmd.Add(startX, startY, startZ, false);
            cmd.Add(endX, endY, endZ, false);
            cmd.Add(pv, false);
            cmd.Add((int)powerTargetChannel, false);
            Add(cmd);
        }

        private void addPaSLine(CommandCodeAcronym cca, PowerChannels powerTargetChannel,
            double startX, double startY, double startZ, double endX, double endY, double endZ, IEnumerable<double> exposureTimes, IEnumerable<ushort> powerValues)
        {
            // Same argument rules as the 2D point-and-shoot line.
            var et = exposureTimes.ToArray();
            if (et.Length == 0)
                throw new ArgumentException("Please provide at least one exposure time.", "exposureTimes");
            var pv = powerValues.ToArray();
            if (pv.Length == 0)
                throw new ArgumentException("Please provide at least one power value.", "powerValues");

            if (et.Length > 1 && pv.Length > 1 && et.Length != pv.Length)
                throw new ArgumentException("Please provide either a single power value, or an equal number of power values and exposure times.", "powerValues");

            // For 3 exposure times and 3 power values: 24+6+8+50+4+1 = 93 bytes.
            var cmd = new Command(cca, (et.Length) * 8 + (pv.Length) * 2 + 2 * 4 + 50 + 2 * 2 + 1 * 1);
            cmd.Add(startX, startY, startZ, false);
            cmd.Add(endX, endY, endZ, false);
            cmd.Add(pv, false);
            cmd.Add(et, false);
            cmd.Add((int)powerTargetChannel, false);
            Add(cmd);
        }

        /// <summary>
        /// absolute laser on line using supplied exposure times and power values
        /// </summary>
        /// <param name="exposureTimes"></param>
        /// <param name="powerValues"></param>
        /// <param name="startX"></param>
        /// <param name="startY"></param>
        /// <param name="endX"></param>
        /// <param name="endY"></param>
        /// <param name="powerTargetChannel">power override target</param>
        public void AppendPointAndShootLineAbs(double startX, double startY,
            double endX, double endY, IEnumerable<double> exposureTimes, IEnumerable<ushort> powerValues, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            addPaSLine(CommandCodeAcronym.CCA_PAS_2D, powerTargetChannel, startX, startY, endX, endY, exposureTimes, powerValues);
        }
        ///<summary>
        ///absolute laser on line using supplied exposure times and constant power value
        ///</summary>
        public void AppendPointAndShootLineAbs(double startX, double startY,
            double endX, double endY, IEnumerable<double> exposureTimes, ushort powerValue, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            // A constant power is passed as a one-element list, which the single-value rule
            // accepts with any number of exposure times.
            addPaSLine(CommandCodeAcronym.CCA_PAS_2D, powerTargetChannel, startX, startY, endX, endY, exposureTimes, new List<ushort> { powerValue });
        }
        ///<summary>
        ///absolute laser on line using equal exposure times and supplied power values
        ///</summary>
        public void AppendPointAndShootLineAbs(double startX, double startY,
            double endX, double endY, double exposureTime, IEnumerable<ushort> powerValues, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            // One exposure time is wrapped into a list and paired with every power value.
            AppendPointAndShootLineAbs(startX, startY, endX, endY, new List<double> { exposureTime }, powerValues, powerTargetChannel);
        }
        ///<summary>
        ///absolute laser on line using supplied exposure times and power values
        ///</summary>
        public void AppendPointAndShootLineAbs(Point2D start, Point2D end,
            IEnumerable<double> exposureTimes, IEnumerable<ushort> powerValues, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            addPaSLine(CommandCodeAcronym.CCA_PAS_2D, powerTargetChannel, start.X, start.Y, end.X, end.Y, exposureTimes, powerValues);
        }
        ///<summary>
        ///absolute laser on line using supplied exposure times and constant power value
        ///</summary>
        public void AppendPointAndShootLineAbs(Point2D start, Point2D end,
            IEnumerable<double> exposureTimes, ushort powerValue, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            addPaSLine(CommandCodeAcronym.CCA_PAS_2D, powerTargetChannel, start.X, start.Y, end.X, end.Y, exposureTimes, new List<ushort> { powerValue });
        }
        ///<summary>
        ///absolute laser on line using equal exposure times and supplied power values
        ///</summary>
        public void AppendPointAndShootLineAbs(Point2D start, Point2D end,
            double exposureTime, IEnumerable<ushort> powerValues, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            AppendPointAndShootLineAbs(start, end, new List<double> { exposureTime }, powerValues, powerTargetChannel);
        }

        /// <summary>
        /// relative laser on line using supplied exposure times and power values
        /// </summary>
        /// <param name="exposureTimes"></param>
        /// <param name="powerValues"></param>
        /// <param name="startX"></param>
        /// <param name="startY"></param>
        /// <param name="endX"></param>
        /// <param name="endY"></param>
        /// <param name="powerTargetChannel">power override target</param>
        public void AppendPointAndShootLineRel(double startX, double startY,
            double endX, double endY, IEnumerable<double> exposureTimes, IEnumerable<ushort> powerValues, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            addPaSLine(CommandCodeAcronym.CCA_RELPAS_2D, powerTargetChannel, startX, startY, endX, endY, exposureTimes, powerValues);
        }
        ///<summary>
        ///relative laser on line using supplied exposure times and constant power value
        ///</summary>
        public void AppendPointAndShootLineRel(double startX, double startY,
            double endX, double endY, IEnumerable<double> exposureTimes, ushort powerValue, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            addPaSLine(CommandCodeAcronym.CCA_RELPAS_2D, powerTargetChannel, startX, startY, endX, endY, exposureTimes, new List<ushort> { powerValue });
        }
        ///<summary>
        ///relative laser on line using equal exposure times and supplied power values
        ///</summary>
        public void AppendPointAndShootLineRel(double startX, double startY,
            double endX, double endY, double exposureTime, IEnumerable<ushort> powerValues, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            AppendPointAndShootLineRel(startX, startY, endX, endY, new List<double> { exposureTime }, powerValues, powerTargetChannel);
        }
        ///<summary>
        ///relative laser on line using supplied exposure times and power values
        ///</summary>
        public void AppendPointAndShootLineRel(Point2D start, Point2D end,
            IEnumerable<double> exposureTimes, IEnumerable<ushort> powerValues, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            addPaSLine(CommandCodeAcronym.CCA_RELPAS_2D, powerTargetChannel, start.X, start.Y, end.X, end.Y, exposureTimes, powerValues);
        }
        ///<summary>
        ///relative laser on line using supplied exposure times and constant power value
        ///</summary>
        public void AppendPointAndShootLineRel(Point2D start, Point2D end,
            IEnumerable<double> exposureTimes, ushort powerValue, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            addPaSLine(CommandCodeAcronym.CCA_RELPAS_2D, powerTargetChannel, start.X, start.Y, end.X, end.Y, exposureTimes, new List<ushort> { powerValue });
        }
        ///<summary>
        ///relative laser on line using equal exposure times and supplied power values
        ///</summary>
        public void AppendPointAndShootLineRel(Point2D start, Point2D end,
            double exposureTime, IEnumerable<ushort> powerValues, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            AppendPointAndShootLineRel(start, end, new List<double> { exposureTime }, powerValues, powerTargetChannel);
        }

        /// <summary>
        /// absolute laser on line using supplied exposure times and power values
        /// </summary>
        /// <param name="exposureTimes"></param>
        /// <param name="powerValues"></param>
        /// <param name="startX"></param>
        /// <param name="startY"></param>
        /// <param name="startZ"></param>
        /// <param name="endX"></param>
        /// <param name="endY"></param>
        /// <param name="endZ"></param>
        /// <param name="powerTargetChannel">power override target</param>
        public void AppendPointAndShootLineAbs(double startX, double startY, double startZ,
            double endX, double endY, double endZ, IEnumerable<double> exposureTimes, IEnumerable<ushort> powerValues, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            addPaSLine(CommandCodeAcronym.CCA_PAS_3D, powerTargetChannel, startX, startY, startZ, endX, endY, endZ, exposureTimes, powerValues);
        }
        ///<summary>
        ///absolute laser on line using supplied exposure times and constant power value
        ///</summary>
        /// <param name="powerTargetChannel">power override target</param>
        public void AppendPointAndShootLineAbs(double startX, double startY, double startZ,
            double endX, double endY, double endZ, IEnumerable<double> exposureTimes, ushort powerValue, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            addPaSLine(CommandCodeAcronym.CCA_PAS_3D, powerTargetChannel, startX, startY, startZ, endX, endY, endZ, exposureTimes, new List<ushort> { powerValue });
        }
        ///<summary>
        ///absolute laser on line using equal exposure times and supplied power values
        ///</summary>
        public void AppendPointAndShootLineAbs(double startX, double startY, double startZ,
            double endX, double endY, double endZ, double exposureTime, IEnumerable<ushort> powerValues, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            AppendPointAndShootLineAbs(startX, startY, startZ, endX, endY, endZ, new List<double> { exposureTime }, powerValues, powerTargetChannel);
        }
        ///<summary>
        ///absolute laser on line using supplied exposure times and power values
        ///</summary>
        public void AppendPointAndShootLineAbs(Point3D start, Point3D end,
            IEnumerable<double> exposureTimes, IEnumerable<ushort> powerValues, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            addPaSLine(CommandCodeAcronym.CCA_PAS_3D, powerTargetChannel, start.X, start.Y, start.Z, end.X, end.Y, end.Z, exposureTimes, powerValues);
        }
        ///<summary>
        ///absolute laser on line using supplied exposure times and constant power value
        ///</summary>
        public void AppendPointAndShootLineAbs(Point3D start, Point3D end,
            IEnumerable<double> exposureTimes, ushort powerValue, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            addPaSLine(CommandCodeAcronym.CCA_PAS_3D, powerTargetChannel, start.X, start.Y, start.Z, end.X, end.Y, end.Z, exposureTimes, new List<ushort> { powerValue });
        }
        ///<summary>
        ///absolute laser on line using equal exposure times and supplied power values
        ///</summary>
        public void AppendPointAndShootLineAbs(Point3D start, Point3D end,
            double exposureTime, IEnumerable<ushort> powerValues, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            AppendPointAndShootLineAbs(start, end, new List<double> { exposureTime }, powerValues, powerTargetChannel);
        }

        /// <summary>
        /// relative laser on line using supplied exposure times and power values
        /// </summary>
        /// <param name="exposureTimes"></param>
        /// <param name="powerValues"></param>
        /// <param name="startX"></param>
        /// <param name="startY"></param>
        /// <param name="startZ"></param>
        /// <param name="endX"></param>
        /// <param name="endY"></param>
        /// <param name="endZ"></param>
        /// <param name="powerTargetChannel">power override target</param>
        public void AppendPointAndShootLineRel(double startX, double startY, double startZ,
            double endX, double endY, double endZ, IEnumerable<double> exposureTimes, IEnumerable<ushort> powerValues, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            addPaSLine(CommandCodeAcronym.CCA_RELPAS_3D, powerTargetChannel, startX, startY, startZ, endX, endY, endZ, exposureTimes, powerValues);
        }
        ///<summary>
        ///relative laser on line using supplied exposure times and constant power value
        ///</summary>
        /// <param name="powerTargetChannel">power override target</param>
        public void AppendPointAndShootLineRel(double startX, double startY, double startZ,
            double endX, double endY, double endZ, IEnumerable<double> exposureTimes, ushort powerValue, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            addPaSLine(CommandCodeAcronym.CCA_RELPAS_3D, powerTargetChannel, startX, startY, startZ, endX, endY, endZ, exposureTimes, new List<ushort> { powerValue });
        }
        ///<summary>
        ///relative laser on line using equal exposure times and supplied power values
        ///</summary>
        public void AppendPointAndShootLineRel(double startX, double startY, double startZ,
            double endX, double endY, double endZ, double exposureTime, IEnumerable<ushort> powerValues, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            AppendPointAndShootLineRel(startX, startY, startZ, endX, endY, endZ, new List<double> { exposureTime }, powerValues, powerTargetChannel);
        }
        ///<summary>
        ///relative laser on line using supplied exposure times and power values
        ///</summary>
        public void AppendPointAndShootLineRel(Point3D start, Point3D end,
            IEnumerable<double> exposureTimes, IEnumerable<ushort> powerValues, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            addPaSLine(CommandCodeAcronym.CCA_RELPAS_3D, powerTargetChannel, start.X, start.Y, start.Z, end.X, end.Y, end.Z, exposureTimes, powerValues);
        }
        ///<summary>
        ///relative laser on line using supplied exposure times and constant power value
        ///</summary>
        public void AppendPointAndShootLineRel(Point3D start, Point3D end,
            IEnumerable<double> exposureTimes, ushort powerValue, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            addPaSLine(CommandCodeAcronym.CCA_RELPAS_3D, powerTargetChannel, start.X, start.Y, start.Z, end.X, end.Y, end.Z, exposureTimes, new List<ushort> { powerValue });
        }
        ///<summary>
        ///relative laser on line using equal exposure times and supplied power values
        ///</summary>
        public void AppendPointAndShootLineRel(Point3D start, Point3D end,
            double exposureTime, IEnumerable<ushort> powerValues, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            AppendPointAndShootLineRel(start, end, new List<double> { exposureTime }, powerValues, powerTargetChannel);
        }

        /// <summary>
        /// point and shoot, sky writing, high speed scanning needs points to be already scaled in bits. 
        /// targets are taken over as absolute values. 
        /// point values are supposed to be in presets compatible binary format (ushort), 
        /// but at least a dac word, else a LoadBSFromDAC macro is inserted
        /// </summary>
        public void AppendJumpAndShoot(IList<JumpAndShootItem<Point2D>> points, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            this.appendJumpAndShoot(points, powerTargetChannel);
        }

        /// <summary>
        /// point and shoot, sky writing, high speed scanning needs points to be already scaled in bits. 
        /// targets are taken over as absolute values. 
        /// point values are supposed to be in presets compatible binary format (ushort), 
        /// but at least a dac word, else a LoadBSFromDAC macro is inserted
        /// </summary>
        public void AppendJumpAndShoot(IList<JumpAndShootItem<Point3D>> points, PowerChannels powerTargetChannel = PowerChannels.Default)
        {
            this.appendJumpAndShoot(points, powerTargetChannel);
        }

        private void appendJumpAndShoot<T>(IList<JumpAndShootItem<T>> points, PowerChannels powerTargetChannel) where T : IPointDouble
        {
            // One double array holds each item's coordinates, delay and exposure time (4 values an
            // item in 2D, 5 in 3D); the power channel follows.
            var values = new List<double>();
            foreach (JumpAndShootItem<T> item in points)
            {
                for (int i = 0; i < item.Position.Dimensions; i++)
                    values.Add(item.Position[i]);
                values.Add(item.Delay);
                values.Add(item.ExposureTime);
            }
            var cmd = new Command(typeof(T) == typeof(Point2D) ? CommandCodeAcronym.CCA_TIME_POS_LIST_2D : CommandCodeAcronym.CCA_TIME_POS_LIST_3D, values.Count * 8 + 2 * 4);
            cmd.Add(values.ToArray());
            cmd.Add((int)powerTargetChannel);
            Add(cmd);
        }
        #endregion
        #region interaction
        #region misc

        /// <summary>
        /// Appends a transparent command that is passed to the given head and axis.
        /// </summary>
        /// <param name="head">The head to execute the command on.</param>
        /// <param name="axis">The axis to execute the command on.</param>
        /// <param name="command">The command to execute on the hardware.</param>
        public void AppendEnhancedCommand(int head, Axis axis, uint command)
        {
            addListEntry(CommandCodeAcronym.CCA_TRANSPARENT);
            addValue(head);
            addValue((uint)axis);
            addValue(command);
        }
        #endregion
        #region GPIO and DA-Converters

        /// <summary>
        /// Sets a value on one of the General Purpose I/O Ports
        /// </summary>
        /// <param name="port">Target GPIO Port</param>
        /// <param name="action">Action</param>
        /// <param name="value">Value</param>
        public void AppendGpioValue(IOPort port, PinAction action, uint value)
        {
            addListEntry(CommandCodeAcronym.CCA_WRITE_PORT);
            addValue((uint)port);
            addValue((uint)action);
            addValue(value);
        }

        /// <summary>
        /// Sets a value on one of the DA-Converters
        /// </summary>
        /// <param name="dac">Target DA-Converter</param>
        /// <param name="value">Port value</param>
        public void AppendDacValue(PowerTarget dac, uint value)
        {
            addListEntry(CommandCodeAcronym.CCA_SET_PORT);
            addValue((int)dac);
            addValue(value);
        }
        #endregion

        #region trace buffer functions

        /// <summary>
        /// Enables trace events signalized in system tracebuffer
        /// </summary>
        /// <param name="config">Buffer events configuration</param>
        public void AppendTraceConfig(TraceBufferConfig config)
        {
            addListEntry(CommandCodeAcronym.CCA_CONFIG_TRACE);
            addValue(3);
            addValue(config.IOEvents.ToRegValue());
            addValue(config.PositionEvents.ToRegValue());
            addValue(config.ControlEvents.ToRegValue());

        }

        /// <summary>
        /// inserts a custom word into the trace buffer
        /// </summary>
        /// <param name="value">Integer value</param>
        public void AppendTraceLabel(int value)
        {
            addListEntry(CommandCodeAcronym.CCA_TRACE_LABEL);
            addValue(value);
        }
        #endregion

        #region spi access

        /// <summary>
        /// writes to device attachted to the spi bus, can be any amount of bits, but must be availiabe in binary representation 
        /// </summary>
        /// <param name="module">module number of spi target</param>
        /// <param name="value">write value</param>
        public void AppendSpiWrite(int module, uint value)
        {
            addListEntry(CommandCodeAcronym.CCA_SPI_WRITE);
            addValue(module);
            addValue(value);
        }

        #endregion

        /// <summary>
        /// Declares a label at the current position within this CommandList.
        /// </summary>
        /// <param name="name">The name of the label</param>
        public void AppendLabel(string name)
        {
            // The label names the index of the next command appended, since Count equals that
            // index.
            Labels.AddDeclaration(name, Count);
        }


        /// <summary>
        /// transmit data on serial port
        /// </summary>
        /// <param name="message"></param>
        public void AppendSerialPortTransmit(string message)
        {
            // ASCII encoding replaces characters outside 7-bit ASCII with '?'.
            appendSerialCommand(CommandCodeAcronym.CCA_SERIAL_TX_WORD, System.Text.Encoding.ASCII.GetBytes(message), null);
        }

        public void AppendSerialPortTransmit(byte[] message)
        {
            appendSerialCommand(CommandCodeAcronym.CCA_SERIAL_TX_WORD, message, null);
        }

        /// <summary>
        /// transmit data on serial port
        /// </summary>
        /// <param name="message"></param>
        public void AppendSerialPortTransmitLine(string message)
        {
            // Encoded as ASCII, so characters outside that range become '?'.
            appendSerialCommand(CommandCodeAcronym.CCA_SERIAL_TX_LINE, System.Text.Encoding.ASCII.GetBytes(message), null);
        }

        /// <summary>
        /// transmit data on serial port, until a particular response is received
        /// </summary>
        /// <param name="message"></param>
        /// <param name="goodResponse"></param>
        public void AppendSerialPortVerifyResponse(string message, string goodResponse)
        {
            appendSerialCommand(CommandCodeAcronym.CCA_SERIAL_VERIFY_WORD, System.Text.Encoding.ASCII.GetBytes(message), System.Text.Encoding.ASCII.GetBytes(goodResponse));
        }

        public void AppendSerialPortVerifyResponse(byte[] message, byte[] goodResponse)
        {
            appendSerialCommand(CommandCodeAcronym.CCA_SERIAL_VERIFY_WORD, message, goodResponse);
        }
        /// <summary>
        /// transmit data on serial port, until a particular response is received
        /// ending character \n or \r are added to the message and the goodResponse automatically
        /// </summary>
        /// <param name="message"></param>
        /// <param name="goodResponse"></param>
        public void AppendSerialPortVerifyResponseLine(string message, string goodResponse)
        {
            appendSerialCommand(CommandCodeAcronym.CCA_SERIAL_VERIFY_LINE, System.Text.Encoding.ASCII.GetBytes(message), System.Text.Encoding.ASCII.GetBytes(goodResponse));
        }

        /// <summary>
        /// add a serial port command
        /// </summary>
        /// <param name="message"></param>
        /// <param name="goodResponse"></param>
        private void appendSerialCommand(CommandCodeAcronym cmd, byte[] message, byte[] goodResponse)
        {
            // Each present buffer takes its length plus 4, and a null buffer adds nothing. A
            // 5-byte message with a 2-byte response gives 9+6 = 15.
            var size = (message == null ? 0 : message.Length + 4) + (goodResponse == null ? 0 : goodResponse.Length + 4);
            var c = new Command(cmd, size);
            if (message != null)
            {
                c.Add(message, false);
            }

            if (goodResponse != null)
            {
                c.Add(goodResponse, false);
            }

            Add(c);
        }
        /// <summary>
        /// Adds raw micro vector data to the script
        /// </summary>
        /// <param name="bitPositions">Micro vector data in bits</param>
        [Obsolete("This method is deprecated, please use AppendPositions instead.")]
        public void AppendMicroVectors(IEnumerable<Point2DInt> bitPositions)
        {
            //XY_LIST
            var c = new Command(CommandCodeAcronym.CCA_POS_LIST_2D, 3 * 4);
            c.Add(bitPositions);
            Add(c);
        }
        ///<summary>
        ///Adds raw micro vector data to the script
        ///</summary>
        [Obsolete("This method is deprecated, please use AppendPositions instead.")]
        public void AppendMicroVectors(IEnumerable<Point3DInt> bitPositions)
        {
            //XYZ_LIST
            var c = new Command(CommandCodeAcronym.CCA_POS_LIST_3D, 3 * 4);
            c.Add(bitPositions);
            Add(c);
        }

        /// <summary>
        /// Adds raw sequential position data in a bit representation for 2d devices. 
        /// This could be used for both starcut and point and shoot bitmap purposes, where only laser on positions to be selected.
        /// </summary>
        /// <param name="positions"></param>
        public void AppendPositions(IEnumerable<Point2D> positions)
        {
            //XY_LIST
            var c = new Command(CommandCodeAcronym.CCA_TIME_POS_LIST_2D, 3 * 4);
            c.Add(positions);
            Add(c);
        }

        ///<summary>
        ///Adds raw sequential position data in a bit representation for 3d devices. 
        ///This could be used for both starcut and point and shoot bitmap purposes, where only laser on positions to be selected.
        /// </summary>
        /// <param name="positions"></param>
        public void AppendPositions(IEnumerable<Point3D> positions)
        {
            //XYZ_LIST
            var c = new Command(CommandCodeAcronym.CCA_TIME_POS_LIST_3D, 3 * 4);
            c.Add(positions);
            Add(c);
        }
        #endregion
        #endregion

        #region value adding functions
        private void addListEntry(CommandCodeAcronym cca)
        {
            // Every appended command starts at 12 bytes. The following addValue calls extend this
            // command.
            Add(new Command(cca, 3 * 4));
        }

        private void addValue(bool p)
        {
            // Every addValue writes into the last command, so it must directly follow the
            // addListEntry it belongs to.
            this[Count - 1].Add(p);
        }

        private void addValue(long p)
        {
            this[Count - 1].Add(p);
        }

        private void addValue(ulong p)
        {
            // Values above long.MaxValue wrap to negative numbers in this cast.
            this[Count - 1].Add((long)p);
        }

        private void addValue(uint p)
        {
            this[Count - 1].Add(p);
        }

        private void addValue(int p)
        {
            this[Count - 1].Add(p);
        }

        private void addValue(ushort p)
        {
            this[Count - 1].Add(p);
        }

        private void addValue(short p)
        {
            this[Count - 1].Add(p);
        }

        private void addValue(char p)
        {
            // The char is stored as its 16-bit code unit.
            this[Count - 1].Add((ushort)p);
        }

        private void addValue(byte p)
        {
            // The byte is widened to short, so it occupies a 16-bit value.
            this[Count - 1].Add((short)p);
        }
        private void addValue(double p)
        {
            this[Count - 1].Add(p);
        }

        private void addValue(Point2D p)
        {
            this[Count - 1].Add(p);
        }

        private void addValue(Point3D p)
        {
            this[Count - 1].Add(p);
        }

        private void addValue(Point4D p)
        {
            this[Count - 1].Add(p);
        }

        private void addValue(double x, double y)
        {
            this[Count - 1].Add(x, y);
        }

        private void addValue(double x, double y, double z)
        {
            this[Count - 1].Add(x, y, z);
        }
        #endregion

        #region Load save functions
        public static new CommandList Load(string filePath)
        {
            // Loads through the generic base so the result is this subclass rather than the base
            // list type.
            return Spice3CommandList.Load<CommandList>(filePath);
        }
        public override string ToString()
        {
            // Delegates to the base with false as the only option.
            return base.ToString(false);
        }

        /// <summary>
        /// Serializes a stored list of <see cref="Command"/>s
        /// </summary>
        /// <param name="listText">A <see cref="CommandList"/>  serialized as string</param>
        /// <returns>A <see cref="CommandList"/> containing all given <see cref="Command"/>s</returns>
        public static new CommandList FromString(string listText)
        {
            // Parses through the generic base so the commands land in a CommandList of this type.
            return Spice3CommandList.FromString<CommandList>(listText);           
        }

        /// <summary>
        /// Returns a new instance of a <see cref="Command"/>
        /// </summary>
        /// <returns></returns>
        protected override Command GetCommand()
        {
            return new Command();
        }

        protected override void UnpackCommand(Command c, Unpacker unpacker)
        {
            // Each command reads its own fields from the MsgPack unpacker.
            c.UnpackFromMessage(unpacker);
        }
        #endregion
    }
}
