/*
 * Turns list commands (jumps, marks, parametrized geometry, bitmaps, point-and-shoot, position
 * arrays and parameter commands) into timed controller events for scanner motion, laser gate and
 * modulation, power and peripherals. Jumps and decelerations go through a skywriting state machine
 * that holds them back until the next geometry command shows whether run-up or run-out extensions
 * are needed. Parameter commands wait in a numbered deferred queue, which is drained at the point
 * in that sequence where they must take effect. Each switchTo helper first pays the delay stored
 * by the previous segment, then turns the laser on or off with engine-time corrections, then
 * stores the delay for the following segment. CmdPosition tracks the commanded position and
 * ControllerPosition tracks where emitted motion ends. The configuration references are only
 * loaded by Reset or UpdateConfigInstance, so one of them must run before any command is executed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using MsgPack;
using OBNELIN.SPICE3.Driver;
using OBNELIN.SPICE3.RTB.ListCommand;
using OBNELIN.SPICE3.Utils;
using static System.Math;
using static OBNELIN.SPICE3.CommandCode;


namespace OBNELIN.SPICE3.RTB;

sealed class MacroVectorExecutor
{
    /// <summary>
    /// Shared instance used for list execution. The laser state, the skywriting state, the deferred
    /// queue and both positions all live on it.
    /// </summary>
    internal static MacroVectorExecutor Instance { get; } = new();

    readonly Controller controller = Controller.Instance;

    readonly ProcessVariableManager pvm = ProcessVariableManager.Instance;

    readonly LaserConfigManager lcm = LaserConfigManager.Instance;

    /// <summary>
    /// Cached references to the current process-variable and laser configuration objects, refreshed
    /// only by UpdateConfigInstance. Commands below write power, speeds, delays and flags straight
    /// into these objects, so later commands see the new values.
    /// </summary>
    ProcessVariables pvmConfig;

    SkyWritingSettings pvmConfigSkywriting;

    LaserConfig lcmConfig;


    static readonly NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Set from outside and called only by cmdEndOfListAndWait, which passes the frame ID to wait
    /// for.
    /// </summary>
    internal Action<long> _waitUntilFrame;

    /// <summary>
    /// Offset added to control time when laser, gate, power and peripheral events are placed. Both
    /// setters below derive it as MaxLag plus PowerChangeSetup when velocity-dependent power
    /// correction is allowed. For example, MaxLag 200 and PowerChangeSetup 50 give 250 when allowed
    /// and 200 when not. The allowed flag is read only when one of the two setters runs.
    /// </summary>
    double scannerLeadTime;

    double maxLag;

    internal double MaxLag
    {
        get => maxLag;
        set
        {
            maxLag = value;
            scannerLeadTime = MaxLag + (ScannerConfigManager.Instance.VelocityDependentPowerCorrectionAllowed ? PowerChangeSetup : 0);
        }
    }

    double powerChangeSetup;

    /// <summary>
    /// Delay owed by the previous segment. Each switchTo method reads it before it places its own
    /// segment, then replaces it with the delay the next segment must pay.
    /// </summary>
    ScheduledDelay scheduledDelay;

    internal double PowerChangeSetup
    {
        get => powerChangeSetup;
        set
        {
            powerChangeSetup = value;
            scannerLeadTime = MaxLag + (ScannerConfigManager.Instance.VelocityDependentPowerCorrectionAllowed ? PowerChangeSetup : 0);
        }
    }

    // this must persist
    // after a CtrlProgramEnd (needed for CmdEndOfListAndWait)
    // up to the next CmdClearGeoData (needed by some tests)
    internal Point3D ControllerPosition;
    /// <summary>
    /// Last magnification handed to the controller. CmdChangeMagnification adds its relative value
    /// to it, and addMagnification compares new targets against it so that negligible changes are
    /// skipped.
    /// </summary>
    internal double ControllerMagnification;

    /// <summary>
    /// Headings shorter than this are rejected by ComputeExtension because their direction cannot
    /// be normalized reliably. The squared form lets the check skip a square root.
    /// </summary>
    const double MinHeadingLength = 1e-10;
    const double MinHeadingLengthSquared = MinHeadingLength * MinHeadingLength;

    /// <summary>
    /// Pending skywriting work. VirtualJump means a jump to CmdPosition has been commanded but not
    /// emitted. NeedsDeceleration means the last mark still lacks its run-out extension.
    /// NeedsDecelerationVirtualJump means both are pending, in that order.
    /// </summary>
    enum SkyWritingEnum : byte
    {
        None,
        VirtualJump,
        NeedsDeceleration,
        NeedsDecelerationVirtualJump,
    }
    /// <summary>
    /// Snapshot taken when a state is entered. MinCoH and MergedExtensionsMaxCoH are the angle
    /// thresholds in force at that time, and Heading_AnyNeedsDeceleration is the end heading of the
    /// last mark. HeadingScale_AnyVirtualJump is the heading scale used to measure the jump
    /// direction. The two Before fields record the queue number and the threshold from the moment
    /// the jump was deferred after a mark.
    /// </summary>
    readonly record struct SkyWritingState(
        SkyWritingEnum Enum, AngleThreshold MinCoH, AngleThreshold MergedExtensionsMaxCoH,
        Heading Heading_AnyNeedsDeceleration, Point3D HeadingScale_AnyVirtualJump,
        uint DeferredCmdNumber_Before_NeedsDecelerationVirtualJump, AngleThreshold MinCoH_Before_NeedsDecelerationVirtualJump);


    /// <summary>
    /// Reset to default (None) by Reset and after every flush in
    /// ProcessSkyTurningOffAndDeferredQueue.
    /// </summary>
    SkyWritingState skyWritingState;


    /// <summary>
    /// Commanded position. While a virtual jump is pending it differs from ControllerPosition,
    /// because the motion to it has not been emitted yet.
    /// </summary>
    internal Point3D CmdPosition;

    /// <summary>
    /// Number is a wrapping sequence value. ProcessDeferredCmdQueue(uint) uses it to split the
    /// queue into the commands issued before a deferred jump and the commands issued after it.
    /// </summary>
    readonly record struct DeferredCommand(uint Number, Command Cmd);

    /// <summary>
    /// Commands that must take effect on the timeline only when the next motion is placed. Every
    /// entry holds a used-count reference that is released through MarkCommandUnused once the entry
    /// is processed, filtered out or reset.
    /// </summary>
    readonly List<DeferredCommand> deferredCmdQueue = new(64);
    uint deferredCmdNumber;

    /// <summary>
    /// One shared StopMOTF command, enqueued by cmdStopMotf after each stop. Its used count is
    /// raised once at creation, and again by each enqueue.
    /// </summary>
    static readonly Command deferredStopMOTF = CreateDeferredStopMOTF();

    static Command CreateDeferredStopMOTF()
    {
        var cmd = new Command(CmdStopMOTF, 12);
        CommandList.IncrementUsedCount(cmd);
        return cmd;
    }

    /// <summary>
    /// Reader reused for every command. Arguments are consumed in call order, so the order of the
    /// As... reads in each case is the wire order of the values.
    /// </summary>
    readonly CommandValueReader _valueReader = new();

    /// <summary>
    /// Measures wall-clock time spent computing a list. It is restarted by ClearStatistics and
    /// reported in microseconds by cmdEndOfList.
    /// </summary>
    readonly Stopwatch computationTimer = new();

    /// <summary>
    /// Off: no laser. Marking: the laser was turned on for marks or shots. ExplicitlyOn: turned on
    /// by CmdLaserOn. AsynchronouslyOnEventuallyOff: pulses were started that run on their own
    /// until asynchronouslyOnValidUntil.
    /// </summary>
    enum LaserState : byte
    {
        Off,
        Marking,
        ExplicitlyOn,
        AsynchronouslyOnEventuallyOff,
    }

    LaserState laserState;

    /// <summary>
    /// End time of an asynchronous pulse train, measured in the laser-delay time base. Once control
    /// time reaches it, the AsynchronouslyOnEventuallyOff state is treated as Off.
    /// </summary>
    double asynchronouslyOnValidUntil;

    /// <summary>
    /// Starts a new statistics window. MicroVectors are later counted as frames since startFrameID,
    /// and MacroVectors as the count of geometry commands.
    /// </summary>
    internal void ClearStatistics()
    {
        startFrameID = controller.GetFrameID();
        macroVectorCount = 0;
        computationTimer.Restart();
    }

    /// <summary>
    /// Returns the executor to its initial state. The configuration references are reloaded before
    /// ControllerMagnification is computed from the scanner config.
    /// </summary>
    internal void Reset()
    {
        laserState = LaserState.Off;

        ClearStatistics();

        UpdateConfigInstance();

        scheduledDelay = default;
        ControllerPosition = default;
        // Sets the midpoint between 1 and the maximum magnification. For example, MaxMagnification
        // 3 gives 0.5 + 1.5 = 2.
        ControllerMagnification = 0.5 + ScannerConfigManager.Instance.Config.MaxMagnification * 0.5;
        skyWritingState = default;

        CmdPosition = default;

        enabledWobble = false;

        // Restarts numbering. Each queued command is released before the list is cleared, so none
        // keeps a used-count reference.
        deferredCmdNumber = 0u;
        foreach (var (_, cmd) in deferredCmdQueue)
            CommandList.MarkCommandUnused(cmd);
        deferredCmdQueue.Clear();
    }

    /// <summary>
    /// Reloads the cached configuration references. SkyWriting becomes null when the
    /// process-variable config is null.
    /// </summary>
    public void UpdateConfigInstance()
    {
        pvmConfig = pvm.Config;
        pvmConfigSkywriting = pvmConfig?.SkyWriting;
        lcmConfig = lcm.Config;
    }

    bool enabledWobble;
    long startFrameID;
    long macroVectorCount;


    /// <summary>
    /// Returns NaN when laser sync is disabled, which the EnableLm and AddLmPulsed calls receive as
    /// their sync lead-in time. Otherwise it returns the scanner's maximum tracking error.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    double getLaserSyncLeadinTime(double tLm0)
    {
        if (!lcmConfig.EnableLaserSync)
            return double.NaN;

        return ScannerConfigManager.Instance.MaxTrackingError;
    }

    /// <summary>
    /// Prepares a non-marking move of deltaPos and returns its start time in control time. The
    /// pending delay is read first, the laser is turned off with the normal LaserOffDelay if it was
    /// marking, and then the jump delay for this move is stored for the next segment. The result is
    /// never earlier than the next possible control time.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    double switchToJump(in Point3D deltaPos)
    {
        var delay = scheduledDelay.ComputeDelayForNonMark();

        var tControl = controller.GetTime(Engine.Control);
        if (laserState == LaserState.Marking)
        {
            tControl = laserTurnOff(tControl, pvmConfig.LaserOffDelay);
            laserState = LaserState.Off;
        }
        // or laser is asynchronously on but (eventually) off or will be off before we are done jumping
        else if (laserState == LaserState.AsynchronouslyOnEventuallyOff && asynchronouslyOnValidUntil <= tControl)
            laserState = LaserState.Off;

        // Start time is the control time after any turn-off correction, plus the delay owed by the
        // previous segment.
        var t0 = tControl + delay;

        scheduledDelay.SetJumpDelay(pvmConfig, deltaPos);

        return Max(t0, controller.GetNextPossibleTime(Engine.Control));
    }

    /// <summary>
    /// Prepares a mark and returns its start time. An off laser, or an asynchronous pulse train
    /// that has already expired, is turned on with the delay set's on-delay. A laser already
    /// marking or explicitly on is updated in place. A still-running asynchronous train is left
    /// alone. The poly or mark delay for endHeading is then stored for the next segment.
    /// </summary>
    double switchToMark(in Heading startHeading, in Heading endHeading, in DelaySet delaySet)
    {
        var delay = scheduledDelay.ComputeDelayForMark(startHeading);


        var tControl = controller.GetTime(Engine.Control);
        var t0 = tControl + delay;

        if (laserState is LaserState.Off ||
            // or if laser is asynchronously on but will be off before we are done marking or already off.
            (laserState == LaserState.AsynchronouslyOnEventuallyOff && asynchronouslyOnValidUntil <= tControl))
        {
            t0 = laserTurnOn(t0, delaySet.LaserOnDelay);
            laserState = LaserState.Marking;
        }

        // or if laser is asynchronously on, is eventually off, and will be on before we are done marking, then leave the laser on
        else if (laserState != LaserState.AsynchronouslyOnEventuallyOff)
        {
            var lastState = laserState;

            // laserUpdateOn receives the control time and the delay separately, because it may
            // need to switch off at tControl and back on at tControl + delay.
            t0 = laserUpdateOn(tControl, delay, delaySet);
            laserState = lastState; // laserUpdateOn() resets laserState to marking; but we want it to stay what it was before.
        }

        scheduledDelay.SetPolyOrMarkDelay(pvmConfig, pvm, endHeading);

        return Max(t0, controller.GetNextPossibleTime(Engine.Control));
    }

    /// <summary>
    /// Run-up before a skywriting mark: the laser goes off with the normal LaserOffDelay if needed,
    /// and the acceleration line starts after the fixed AccelerationDelay instead of the scheduled
    /// one. The stored delay of 0 lets the mark follow the run-up directly.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    double switchToSkywritingAcceleration()
    {
        var delay = pvmConfigSkywriting.AccelerationDelay;

        var tControl = controller.GetTime(Engine.Control);
        if (laserState == LaserState.Marking)
        {
            tControl = laserTurnOff(tControl, pvmConfig.LaserOffDelay);
            laserState = LaserState.Off;
        }

        var t0 = tControl + delay;

        scheduledDelay.SetFixedDelay(0);

        return Max(t0, controller.GetNextPossibleTime(Engine.Control));
    }

    /// <summary>
    /// Run-out after a skywriting mark starts at once and switches the laser off with the
    /// skywriting LaserOffDelay. The fixed DecelerationDelay is stored so that the next segment
    /// waits for it.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    double switchToSkywritingDeceleration()
    {
        var tControl = controller.GetTime(Engine.Control);
        if (laserState == LaserState.Marking)
        {
            tControl = laserTurnOff(tControl, pvmConfigSkywriting.LaserOffDelay);
            laserState = LaserState.Off;
        }

        var t0 = tControl;

        scheduledDelay.SetFixedDelay(pvmConfigSkywriting.DecelerationDelay);

        return Max(t0, controller.GetNextPossibleTime(Engine.Control));
    }

    /// <summary>
    /// Used when a short jump between two skywriting marks is drawn as a merged extension. The
    /// laser goes off with the skywriting off-delay, and no delay is added before or after.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    double switchToSkywritingJumpAsExtension()
    {
        var tControl = controller.GetTime(Engine.Control);
        if (laserState == LaserState.Marking)
        {
            tControl = laserTurnOff(tControl, pvmConfigSkywriting.LaserOffDelay);
            laserState = LaserState.Off;
        }

        var t0 = tControl;

        scheduledDelay.SetFixedDelay(0);

        return Max(t0, controller.GetNextPossibleTime(Engine.Control));
    }

    /// <summary>
    /// Same start-time rule as a jump, but the JumpDelay value is stored as a fixed delay instead
    /// of a length-dependent jump delay.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    double switchToStopMOTF()
    {
        var delay = scheduledDelay.ComputeDelayForNonMark();

        var tControl = controller.GetTime(Engine.Control);
        if (laserState == LaserState.Marking)
        {
            tControl = laserTurnOff(tControl, pvmConfig.LaserOffDelay);
            laserState = LaserState.Off;
        }

        var t0 = tControl + delay;

        scheduledDelay.SetFixedDelay(pvmConfig.JumpDelay);

        return Max(t0, controller.GetNextPossibleTime(Engine.Control));
    }

    /// <summary>
    /// Turns the laser on only from Off or from an expired asynchronous train, and the state then
    /// becomes ExplicitlyOn. A laser that is already on keeps its state, and only the timing is
    /// returned.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    double switchToLaserOn()
    {
        var delay = scheduledDelay.ComputeDelayForNonMark();


        var tControl = controller.GetTime(Engine.Control);
        var t0 = tControl + delay;

        if (laserState is LaserState.Off ||
            // or if laser is asynchronously on but will be off before we are done marking or already off.
            (laserState == LaserState.AsynchronouslyOnEventuallyOff && asynchronouslyOnValidUntil <= tControl))
        {
            t0 = laserTurnOn(t0, pvmConfig.LaserOnDelay);
            laserState = LaserState.ExplicitlyOn;
        }

        scheduledDelay.SetFixedDelay(0);

        return Max(t0, controller.GetNextPossibleTime(Engine.Control));
    }

    /// <summary>
    /// Handles the laser-off command. A still-running asynchronous train is not cut: control time
    /// is moved to at least the LM engine time, and no off-delay is added. Marking and ExplicitlyOn
    /// are switched off with the normal off-delay. In every case the state ends as Off.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    double switchToLaserOff()
    {
        var delay = scheduledDelay.ComputeDelayForNonMark();


        var tControl = controller.GetTime(Engine.Control);
        // Laser is currently asynchronously on, will eventually be off and will be on when the command arrives
        if (laserState == LaserState.AsynchronouslyOnEventuallyOff && tControl < asynchronouslyOnValidUntil)
        {
            // Make sure the laser sychronization is established. Then switch to Off without LaserOffDelay
            // so that it stays on until the sychronization ends.
            tControl = Max(controller.GetTime(Engine.Lm), tControl);
        }
        else if (laserState is LaserState.Marking or LaserState.ExplicitlyOn)
        {
            tControl = laserTurnOff(tControl, pvmConfig.LaserOffDelay);
        }
        laserState = LaserState.Off;

        var t0 = tControl + delay;

        scheduledDelay.SetFixedDelay(0);

        return Max(t0, controller.GetNextPossibleTime(Engine.Control));
    }

    /// <summary>
    /// Emits a pulse train. With async false the returned time waits for the whole train. With
    /// async true control time continues at once, and the state records that the laser stays on
    /// until the train ends.
    /// </summary>
    double switchToLaserPulsed(int pulses, bool async)
    {
        var delay = scheduledDelay.ComputeDelayForNonMark();

        var tControl = controller.GetTime(Engine.Control);
        var t0 = tControl + delay;

        var c = laserPulsed(t0, pvmConfig.LaserOnDelay, pulses, async);
        laserState = async ? LaserState.AsynchronouslyOnEventuallyOff : LaserState.Off;

        scheduledDelay.SetFixedDelay(0);

        return Max(c, controller.GetNextPossibleTime(Engine.Control));
    }

    /// <summary>
    /// Frequency, amplitude and phase are pushed before the enable event, so the wobble starts with
    /// the current parameters.
    /// </summary>
    void enableWobble(bool enable)
    {
        if (enable)
        {
            var wobbleSettings = pvmConfig.Wobble;
            controller.AddWobbleFrequency(wobbleSettings.Frequency);
            controller.AddWobbleAmplitude(wobbleSettings.Amplitude);
            controller.AddWobblePhase(wobbleSettings.Phase);
        }

        controller.AddEnableWobble(enable);

        enabledWobble = enable;
    }

    /// <summary>
    /// Schedules gate, LM, optional FPS pulse, dashed line and power ramps for a turn-on. The laser
    /// event lies at tControl + laserOnDelay + scannerLeadTime. Gate and LM events are placed
    /// earlier by GateSetup and LaserTriggerDelay. The result is the control time shifted by the
    /// same correction that keeps every engine event at or after its next possible time.
    /// </summary>
    double laserTurnOn(double tControl, double laserOnDelay)
    {
        // Clears the pending LM change flag, because EnableLm below programs the current frequency
        // and width anyway.
        pvm.LmChanged = false;

        var laserDelay = tControl + laserOnDelay + scannerLeadTime;

        var deltaGate = laserDelay - lcmConfig.GateSetup;
        var deltaLm = laserDelay - lcmConfig.LaserTriggerDelay;

        // The correction is the largest lateness among the engines, or 0. For example, tControl
        // 100, onDelay 20 and lead 30 give laserDelay 150. With GateSetup 10 the gate falls at
        // 140; if the gate's next possible time is 142, every event moves by 2 and 102 is
        // returned.
        double correction = FastMath.Max(0, FastMath.Max(controller.GetNextPossibleTime(Engine.LmGate) - deltaGate,
                                                         controller.GetNextPossibleTime(Engine.Lm) - deltaLm));

        if (lcmConfig.FpsWidth > 0)
        {
            var deltaFps = laserDelay - lcmConfig.FpsStart;
            correction = FastMath.Max(correction, controller.GetNextPossibleTime(Engine.Fps) - deltaFps);
            deltaFps += correction;
            controller.AddFpsPulsed(deltaFps, lcmConfig.FpsWidth);
        }

        deltaGate += correction;
        deltaLm += correction;

        // With dashed lines the dash generator drives the gate and the pending dash start position
        // is consumed (set to NaN). Without dashed lines the gate is simply enabled.
        if (pvmConfig.EnableDashedLine)
        {
            controller.DashedLine.Activate(laserDelay, pvm.Config.OnOffPattern, pvm.NewDashPosition, laserOnDelay,
                                           pvm.ScaledMarkSpeed, pvm.ScaledMarkSpeedInverse, lcmConfig.GateSetup, lcmConfig.GateHold);
            pvm.NewDashPosition = double.NaN;
        }
        else
            controller.EnableGate(deltaGate, true);

        controller.EnableLm(deltaLm, pvmConfig.LmFrequency, pvmConfig.LmWidth, true, getLaserSyncLeadinTime(deltaLm));

        controller.PowerRamp0.Activate(laserDelay);
        controller.PowerRamp1.Activate(laserDelay);

        return tControl + correction;
    }

    /// <summary>
    /// Keeps a running laser on across a new mark segment. If the delay between segments exceeds
    /// MaxDwellTime, it does a full off/on cycle instead and returns the later of the two times.
    /// Otherwise it reprograms LM only if its parameters changed, restarts dashed-line and power
    /// ramps at the new segment start, and returns tControl + correction + controlDelay.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    double laserUpdateOn(double tControl, double controlDelay, in DelaySet delaySet)
    {
        if (controlDelay > pvmConfig.MaxDwellTime)
        {
            var tOff = laserTurnOff(tControl, delaySet.LaserOffDelay);
            var tOn = laserTurnOn(tControl + controlDelay, delaySet.LaserOnDelay);
            return Max(tOff, tOn);
        }

        var laserOnDelay = delaySet.LaserOnDelay;

        var laserDelay = tControl + controlDelay + laserOnDelay;
        // tControl0 is when the previous segment ends on the laser timeline, and tControl1 is when
        // the new one begins after the inter-segment delay.
        var tControl0 = tControl + scannerLeadTime;
        var tControl1 = tControl0 + controlDelay;

        double correction = 0.0;

        if (pvm.GetAndResetLmChanged())
        {
            var deltaLm = laserDelay - lcmConfig.LaserTriggerDelay;
            correction = FastMath.Max(correction, controller.GetNextPossibleTime(Engine.Lm) - deltaLm);
            deltaLm += correction;
            controller.EnableLm(deltaLm, pvmConfig.LmFrequency, pvmConfig.LmWidth, true, getLaserSyncLeadinTime(deltaLm));
        }

        // An active dash pattern is stopped at the end of the old segment if there is a pause
        // between segments or if dashes were switched off. In the second case the gate is
        // re-enabled continuously, no earlier than the gate engine allows.
        if (controller.DashedLine.IsActive && (controlDelay > 0 || !pvmConfig.EnableDashedLine))
        {
            controller.DashedLine.Deactivate(tControl0);
            if (!pvmConfig.EnableDashedLine)
                controller.EnableGate(FastMath.Max(tControl0 - lcmConfig.GateSetup, controller.GetNextPossibleTime(Engine.LmGate)), true);
        }

        // Starts dashes at the new segment when they are enabled and not running. The on-delay is
        // 0 because the laser is already on.
        if (!controller.DashedLine.IsActive && pvmConfig.EnableDashedLine)
        {
            controller.DashedLine.Activate(tControl1, pvm.Config.OnOffPattern, pvm.NewDashPosition, 0.0,
                                           pvm.ScaledMarkSpeed, pvm.ScaledMarkSpeedInverse, lcmConfig.GateSetup, lcmConfig.GateHold);
            pvm.NewDashPosition = double.NaN;
        }

        // Any pause between segments ends the power ramps at the old segment's end. The checks
        // below then restart inactive ramps at the new segment start.
        if (controlDelay > 0.0)
        {
            controller.PowerRamp0.Deactivate(tControl0);
            controller.PowerRamp1.Deactivate(tControl0);
        }

        if (!controller.PowerRamp0.IsActive) controller.PowerRamp0.Activate(tControl1);
        if (!controller.PowerRamp1.IsActive) controller.PowerRamp1.Activate(tControl1);

        return tControl + correction + controlDelay;
    }

    /// <summary>
    /// Schedules a laser turn-off at tControl + laserOffDelay + scannerLeadTime. The gate closes
    /// GateHold later and LM stops LaserTriggerDelay earlier, both shifted together if either
    /// engine is not yet free. The method also sets laserState to Off, which is why switchToMark
    /// restores the state after laserUpdateOn.
    /// </summary>
    double laserTurnOff(double tControl, double laserOffDelay)
    {
        var laserDelay = tControl + laserOffDelay + scannerLeadTime;

        if (controller.DashedLine.IsActive)
            controller.DashedLine.Deactivate(laserDelay);

        var t0 = laserDelay + lcmConfig.GateHold;
        var u0 = laserDelay - lcmConfig.LaserTriggerDelay;

        var correction = FastMath.Max(0, FastMath.Max(controller.GetNextPossibleTime(Engine.LmGate) - t0,
                                                      controller.GetNextPossibleTime(Engine.Lm) - u0));
        t0 += correction;
        u0 += correction;

        controller.EnableGate(t0, false);
        controller.EnableLm(u0, pvmConfig.LmFrequency, pvmConfig.LmWidth, false, double.NaN);
        controller.PowerRamp0.Deactivate(laserDelay);
        controller.PowerRamp1.Deactivate(laserDelay);

        laserState = LaserState.Off;

        return tControl + correction;
    }

    /// <summary>
    /// Like laserTurnOn, but for a fixed number of pulses. Duration is (pulses - 1) / LmFrequency +
    /// LmWidth. For example, 5 pulses at frequency 0.5 with width 1 give 4 / 0.5 + 1 = 9. With zero
    /// or negative pulses, LM and gate are only disabled.
    /// </summary>
    double laserPulsed(double tControl, double laserOnDelay, int pulses, bool async)
    {
        pvm.LmChanged = false;

        var laserDelay = tControl + laserOnDelay + scannerLeadTime;

        var deltaGate = laserDelay - lcmConfig.GateSetup;
        var deltaLm = laserDelay - lcmConfig.LaserTriggerDelay;

        double correction = FastMath.Max(0, FastMath.Max(controller.GetNextPossibleTime(Engine.LmGate) - deltaGate,
                                                         controller.GetNextPossibleTime(Engine.Lm) - deltaLm));

        if (lcmConfig.FpsWidth > 0)
        {
            var deltaFps = laserDelay - lcmConfig.FpsStart;
            correction = FastMath.Max(correction, controller.GetNextPossibleTime(Engine.Fps) - deltaFps);
            deltaFps += correction;
            controller.AddFpsPulsed(deltaFps, lcmConfig.FpsWidth);
        }

        deltaGate += correction;
        deltaLm += correction;

        var duration = (pulses - 1) / pvmConfig.LmFrequency + pvmConfig.LmWidth;
        var minDuration = FastMath.Max(controller.GetMinDelay(Engine.Lm), controller.GetMinDelay(Engine.LmGate));

        // A train shorter than the minimum delay of the LM or gate engine cannot be represented,
        // so it is rejected before anything is scheduled.
        if (pulses > 0)
        {
            if (duration < minDuration)
            {
                throw new ArgumentException($"Generating {pulses} pulses with a duration of {duration} µs is not possible. Please increase the number of pulses or the LM width.");
            }

            // The dash generator is paused around the explicit gate pulse and resumed afterwards.
            controller.DashedLine.Pause();

            controller.PowerRamp0.Activate(laserDelay);
            controller.PowerRamp1.Activate(laserDelay);

            controller.AddLmPulsed(deltaLm, deltaLm + duration, pvmConfig.LmFrequency, pvmConfig.LmWidth, getLaserSyncLeadinTime(deltaLm));
            controller.AddGatePulsed(deltaGate, duration);
            controller.DashedLine.Resume();
        }
        else
        {
            controller.EnableLm(deltaLm, pvmConfig.LmFrequency, pvmConfig.LmWidth, false, double.NaN);
            controller.EnableGate(deltaGate, false);
        }

        controller.PowerRamp0.Deactivate(laserDelay + duration);
        controller.PowerRamp1.Deactivate(laserDelay + duration);

        // Only an asynchronous train records its end; switchToMark, switchToLaserOn and
        // switchToLaserOff compare control time against it.
        if (async)
            asynchronouslyOnValidUntil = laserDelay + duration;

        return tControl + correction + (async ? 0.0 : duration);
    }

    /// <summary>
    /// Progress IDs must be below 1 &lt;&lt; 27 = 134217728; larger values are rejected.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void setProgress(int progressID)
    {
        if (progressID >= 1 << 27)
        {
            throw new ArgumentException("Progress ID has to be smaller than " + (1 << 27));
        }

        controller.AddProgress(progressID);
    }

    /// <summary>
    /// Changes the power scale only on the selected channels whose current value differs. Both
    /// channels get the same time: PowerChangeSetup before the lead-adjusted control time, but no
    /// earlier than either power engine allows. The new scale is written back into the laser config
    /// so that repeated values are skipped.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void setPowerScale(double powerScale, PowerChannels powerTargetChannel)
    {
        var changePowerChannel0 = powerTargetChannel.HasFlag(PowerChannels.Engine0) && powerScale != lcmConfig.PowerScale;
        var changePowerChannel1 = powerTargetChannel.HasFlag(PowerChannels.Engine1) && powerScale != lcmConfig.PowerScale1;

        if (!changePowerChannel0 && !changePowerChannel1)
            return;

        var tControl0 = controller.GetTime(Engine.Control) + scannerLeadTime;

        var powerT0 = tControl0 - PowerChangeSetup;
        var deltaPower0 = controller.GetNextPossibleTime(Engine.PowerScale0);
        var deltaPower1 = controller.GetNextPossibleTime(Engine.PowerScale1);

        // Make sure to issue the command at the correct frame tickTime (all commands are issued to both channels)
        powerT0 = FastMath.Max(powerT0, FastMath.Max(deltaPower0, deltaPower1));

        if (changePowerChannel0)
        {
            controller.AddPowerScale(powerT0, powerScale, Engine.PowerScale0);
            lcmConfig.PowerScale = powerScale;
        }

        if (changePowerChannel1)
        {
            controller.AddPowerScale(powerT0, powerScale, Engine.PowerScale1);
            lcmConfig.PowerScale1 = powerScale;
        }
    }

    /// <summary>
    /// Toggles velocity-dependent power correction on channel 0 (bit 1) and channel 1 (bit 2) only
    /// where the requested value differs from the config. The config is updated first. The event
    /// time is delayed until the gate, LM and both power engines are free, and the shift is applied
    /// to the power event time.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void enableVelocityCorrection(bool enable, PowerChannels powerTargetChannel)
    {
        var changePowerChannel0 = false;
        if (((int)powerTargetChannel & 1) == 1 && enable != lcmConfig.EnableVelocityCorrection)
        {
            changePowerChannel0 = true;
            lcmConfig.EnableVelocityCorrection = enable;
        }

        var changePowerChannel1 = false;
        if (((int)powerTargetChannel & 2) == 2 && enable != lcmConfig.EnableVelocityCorrection1)
        {
            changePowerChannel1 = true;
            lcmConfig.EnableVelocityCorrection1 = enable;
        }

        if (changePowerChannel0 || changePowerChannel1)
        {
            // Enabling requires the scanner config to allow velocity-dependent correction;
            // disabling is always accepted.
            if (enable && !ScannerConfigManager.Instance.VelocityDependentPowerCorrectionAllowed)
            {
                throw new ArgumentException("For any axis the sum of LaserConfig.PowerChangeSetup plus " +
                    "( Max( ScannerConfig.Head[].TrackingError ) - ScannerConfig.Head[].TrackingError[axis] ) may not be larger than 5000 μs in order to enable velocity dependent PowerCorrection. " +
                    "Either disable velocity dependent power correction or change PowerChangeSetup and TrackingError to appropriate values.");
            }

            var tControl0 = controller.GetTime(Engine.Control) + scannerLeadTime;

            var delta0 = tControl0 - PowerChangeSetup;              // PowerCorrection
            var delta1 = tControl0 - lcmConfig.GateSetup;
            var delta2 = tControl0 - lcmConfig.LaserTriggerDelay;   // Normal lm.

            var correction = 0.0;
            correction = FastMath.Max(correction, controller.GetNextPossibleTime(Engine.LmGate) - delta1);
            correction = FastMath.Max(correction, controller.GetNextPossibleTime(Engine.Lm) - delta2);
            correction = FastMath.Max(correction, controller.GetNextPossibleTime(Engine.PowerScale0) - delta0);
            correction = FastMath.Max(correction, controller.GetNextPossibleTime(Engine.PowerScale1) - delta0);
            delta0 += correction;

            if (changePowerChannel0)
                controller.AddEnableVelocityCorrection(delta0, enable, Engine.PowerScale0);
            if (changePowerChannel1)
                controller.AddEnableVelocityCorrection(delta0, enable, Engine.PowerScale1);
        }
    }

    /// <summary>
    /// Same scheme as enableVelocityCorrection, applied to power calibration, but without the
    /// permission check.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void enablePowerCalibration(bool enable, PowerChannels powerTargetChannel)
    {
        var changePowerChannel0 = false;
        if (((int)powerTargetChannel & 1) == 1 && enable != lcmConfig.EnablePowerCalibration)
        {
            changePowerChannel0 = true;
            lcmConfig.EnablePowerCalibration = enable;
        }

        var changePowerChannel1 = false;
        if (((int)powerTargetChannel & 2) == 2 && enable != lcmConfig.EnablePowerCalibration1)
        {
            changePowerChannel1 = true;
            lcmConfig.EnablePowerCalibration1 = enable;
        }

        if (changePowerChannel0 || changePowerChannel1)
        {
            var tControl0 = controller.GetTime(Engine.Control) + scannerLeadTime;

            var delta0 = tControl0 - PowerChangeSetup;              // PowerCorrection
            var delta1 = tControl0 - lcmConfig.GateSetup;
            var delta2 = tControl0 - lcmConfig.LaserTriggerDelay;   // Normal lm.

            var correction = 0.0;
            correction = FastMath.Max(correction, controller.GetNextPossibleTime(Engine.LmGate) - delta1);
            correction = FastMath.Max(correction, controller.GetNextPossibleTime(Engine.Lm) - delta2);
            correction = FastMath.Max(correction, controller.GetNextPossibleTime(Engine.PowerScale0) - delta0);
            correction = FastMath.Max(correction, controller.GetNextPossibleTime(Engine.PowerScale1) - delta0);
            delta0 += correction;

            if (changePowerChannel0)
                controller.AddEnablePowerCalibration(delta0, enable, Engine.PowerScale0);
            if (changePowerChannel1)
                controller.AddEnablePowerCalibration(delta0, enable, Engine.PowerScale1);
        }
    }

    /// <summary>
    /// Same scheme again, applied to power correction.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void enablePowerCorrection(bool enable, PowerChannels powerTargetChannel)
    {
        var changePowerChannel0 = false;
        if (((int)powerTargetChannel & 1) == 1 && enable != lcmConfig.EnablePowerCorrection)
        {
            changePowerChannel0 = true;
            lcmConfig.EnablePowerCorrection = enable;
        }

        var changePowerChannel1 = false;
        if (((int)powerTargetChannel & 2) == 2 && enable != lcmConfig.EnablePowerCorrection1)
        {
            changePowerChannel1 = true;
            lcmConfig.EnablePowerCorrection1 = enable;
        }

        if (changePowerChannel0 || changePowerChannel1)
        {
            var tControl0 = controller.GetTime(Engine.Control) + scannerLeadTime;

            var delta0 = tControl0 - PowerChangeSetup;              // PowerCorrection
            var delta1 = tControl0 - lcmConfig.GateSetup;
            var delta2 = tControl0 - lcmConfig.LaserTriggerDelay;   // Normal lm.

            var correction = 0.0;
            correction = FastMath.Max(correction, controller.GetNextPossibleTime(Engine.LmGate) - delta1);
            correction = FastMath.Max(correction, controller.GetNextPossibleTime(Engine.Lm) - delta2);
            correction = FastMath.Max(correction, controller.GetNextPossibleTime(Engine.PowerScale0) - delta0);
            correction = FastMath.Max(correction, controller.GetNextPossibleTime(Engine.PowerScale1) - delta0);
            delta0 += correction;

            if (changePowerChannel0)
                controller.AddEnablePowerCorrection(delta0, enable, Engine.PowerScale0);
            if (changePowerChannel1)
                controller.AddEnablePowerCorrection(delta0, enable, Engine.PowerScale1);
        }
    }

    /// <summary>
    /// An infinite change rate places one power step PowerChangeSetup ahead of the lead-adjusted
    /// control time, delayed if the ramp's engine is busy. A finite rate hands the change to the
    /// ramp object. The value is then stored in Power or Power1 depending on the ramp's engine; any
    /// other engine throws.
    /// </summary>
    void SetPowerChange(ref PowerRamp powerRamp, UInt16 power, double changeRate = double.PositiveInfinity)
    {
        var tControl0 = controller.GetTime(Engine.Control) + scannerLeadTime;

        if (changeRate == double.PositiveInfinity)
        {
            var powerT0 = FastMath.Max(tControl0 - PowerChangeSetup, controller.GetNextPossibleTime(powerRamp.PowerEngine));
            controller.AddPower(powerT0, power, powerRamp.PowerEngine);
        }
        else
        {
            powerRamp.Apply(tControl0, power, changeRate);
        }

        switch (powerRamp.PowerEngine)
        {
            case Engine.PowerScale0:
                pvmConfig.Power = power;
                break;
            case Engine.PowerScale1:
                pvmConfig.Power1 = power;
                break;
            default:
                throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Builds a channel mask from two flags, for example true/false gives Engine0 and false/false
    /// gives 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static PowerChannels toPowerTargetChannel(bool engine0, bool engine1)
    {
        return (engine0 ? PowerChannels.Engine0 : 0) | (engine1 ? PowerChannels.Engine1 : 0);
    }

    /// <summary>
    /// Peripheral events run at the lead-adjusted control time, but never before the peripheral
    /// engine is free and never at a negative time.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    double calcPeripheralT0()
    {
        return FastMath.Max(FastMath.Max(controller.GetNextPossibleTime(Engine.Peripheral),
                                controller.GetTime(Engine.Control) + scannerLeadTime), 0);
    }

    /// <summary>
    /// Duration is length times inverse speed, for example length 10 with inverse speed 0.01 gives
    /// 0.1. ControllerPosition is passed as the start point and then advanced to the target.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void addLineBySpeed(double t0, in Point3D targetPosition, in Point3D deltaPos, double speed, double inverseSpeed)
    {
        var vectorLength = deltaPos.Magnitude;
        controller.AddLine(t0, ref ControllerPosition, targetPosition, deltaPos, vectorLength, speed, vectorLength * inverseSpeed);
        ControllerPosition = targetPosition;
    }

    /// <summary>
    /// Speed is derived from a fixed duration, for example length 6 over duration 3 gives speed 2.
    /// The skywriting extensions use this so that they last exactly ExtensionTime.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void addLineByDuration(double t0, in Point3D targetPosition, in Point3D deltaPos, double duration)
    {
        var vectorLength = deltaPos.Magnitude;
        controller.AddLine(t0, ref ControllerPosition, targetPosition, deltaPos, vectorLength, vectorLength / duration, duration);
        ControllerPosition = targetPosition;
    }

    /// <summary>
    /// Emits a jump from ControllerPosition to the target. When every axis moves less than the
    /// controller's negligible change, nothing is emitted, and neither the laser state nor the
    /// scheduled delay is touched.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void addLineJump(in Point3D targetPosition)
    {
        Point3D deltaPos = targetPosition - ControllerPosition;

        if (Math.Abs(deltaPos.X) < controller.NegligiblePosChange.X &&
            Math.Abs(deltaPos.Y) < controller.NegligiblePosChange.Y &&
            Math.Abs(deltaPos.Z) < controller.NegligiblePosChange.Z)
        {
            return;
        }

        var delay = switchToJump(deltaPos);

        addLineBySpeed(delay, targetPosition, deltaPos, pvm.ScaledJumpSpeed, pvm.ScaledJumpSpeedInverse);
    }

    /// <summary>
    /// Shoots a burst of pulses at fixed power. The pulse count is exposure time times LM
    /// frequency, rounded to nearest. For example, 10 × 0.25 + 0.5 = 3.0 gives 3 pulses. A count of
    /// 0 emits nothing. The gate pulse spans the exposure plus GateSetup and GateHold.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void shootViaStandard(double tGate0, double tLm0, double tPower0, double exposureTime, UInt16 power, PowerChannels powerTargetChannel)
    {
        var laserPulses = (int)(exposureTime * pvmConfig.LmFrequency + 0.5);

        if (laserPulses > 0)
        {
            controller.AddGatePulsed(tGate0, exposureTime + lcmConfig.GateSetup + lcmConfig.GateHold);
            controller.AddLmPulsed(tLm0, tLm0 + exposureTime, pvmConfig.LmFrequency, pvmConfig.LmWidth, getLaserSyncLeadinTime(tLm0));
            if (((int)powerTargetChannel & 1) == 1)
                controller.AddPower(tPower0, tPower0 + exposureTime, laserPulses, power, Engine.PowerScale0);
            if (((int)powerTargetChannel & 2) == 2)
                controller.AddPower(tPower0, tPower0 + exposureTime, laserPulses, power, Engine.PowerScale1);
        }
    }

    /// <summary>
    /// Shoots with the gate open and power set once, shaping the exposure by LM pulse width.
    /// fullPulses is the time covered by whole LM periods and driftTime is the remainder. Depending
    /// on those two values it emits normal pulses, one pulse stretched over the whole exposure, or
    /// normal pulses followed by one shorter closing pulse. Every branch ends with LM disabled at
    /// tLm0 + exposureTime.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void shootViaLmWidth(double tGate0, double tLm0, double tPower0, double exposureTime, UInt16 power, PowerChannels powerTargetChannel)
    {
        controller.AddGatePulsed(tGate0, exposureTime + lcmConfig.GateSetup + lcmConfig.GateHold);
        if (((int)powerTargetChannel & 1) == 1)
            controller.AddPower(tPower0, power, Engine.PowerScale0);
        if (((int)powerTargetChannel & 2) == 2)
            controller.AddPower(tPower0, power, Engine.PowerScale1);

        // For example, exposure 10 at frequency 0.3: the whole-period count is 3, which gives 3 /
        // 0.3 = 10 and a drift time of 0, so the first branch is taken.
        var fullPulses = (int)(exposureTime * pvmConfig.LmFrequency) / pvmConfig.LmFrequency;
        var driftTime = exposureTime - fullPulses;

        if (driftTime <= 0.625)
        {
            // The remaining time is too short to shape a separate pulse for it.
            controller.EnableLm(tLm0, pvmConfig.LmFrequency, pvmConfig.LmWidth, true, getLaserSyncLeadinTime(tLm0));
            controller.EnableLm(tLm0 + exposureTime, 0, 0, false, double.NaN);
        }
        else if (fullPulses <= 0.625)
        {
            // Too short for full pulses: emit a single pulse covering the whole exposure time.
            controller.EnableLm(tLm0, 1 / exposureTime, Math.Min(exposureTime, pvmConfig.LmWidth), true, getLaserSyncLeadinTime(tLm0));
            controller.EnableLm(tLm0 + exposureTime, 0, 0, false, double.NaN);
        }
        else
        {
            controller.EnableLm(tLm0, pvmConfig.LmFrequency, pvmConfig.LmWidth, true, getLaserSyncLeadinTime(tLm0));
            // Normal pulsing stops just before the whole periods end, and the closing pulse then
            // runs at frequency 1 / driftTime, with its width capped at the LM width.
            controller.EnableLm(tLm0 + fullPulses - 0.625, 0, 0, false, double.NaN);
            controller.EnableLm(tLm0 + fullPulses, 1 / driftTime, Math.Min(driftTime, pvmConfig.LmWidth), true, getLaserSyncLeadinTime(tLm0));
            controller.EnableLm(tLm0 + exposureTime, 0, 0, false, double.NaN);
        }
    }

    /// <summary>
    /// Needs a head format with at least four dimensions. Changes smaller than a tenth of one
    /// magnification bit are ignored, so ControllerMagnification is only updated for real changes.
    /// A synchronous change first switches off a marking laser or an expired asynchronous train and
    /// starts at the returned time.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void addMagnification(double target, bool isAsync)
    {
        if (ScannerConfig.GetDimensions(ScannerConfigManager.Instance.Config.HeadFormat) < 4)
        {
            throw new ArgumentException(
                $"ScanHeadFormat is set to {ScannerConfigManager.Instance.Config.HeadFormat}, spot magnification not supported");
        }

        if (Math.Abs(target - ControllerMagnification) < 0.1 * controller.MagnificationModification.MagnificationPerBit)
        {
            // No change
            return;
        }

        ControllerMagnification = target;

        var tControl = controller.GetTime(Engine.Control);
        if (!isAsync)
        {
            // If synchronously modulating magnification interrupt laser for movement
            if (laserState == LaserState.Marking ||
                (laserState == LaserState.AsynchronouslyOnEventuallyOff && asynchronouslyOnValidUntil <= tControl))
                tControl = switchToLaserOff();
        }
        controller.ApplyMagnification(tControl, target, pvm.ScaledMagnificationSpeed, isAsync);
    }

    /// <summary>
    /// Queues a command for later execution, raising its used count so that it survives until the
    /// queue releases it. The increasing number marks its position relative to deferred jumps.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void EnqueueDeferredCommand(Command command)
    {
        CommandList.IncrementUsedCount(command);
        deferredCmdQueue.Add(new DeferredCommand(deferredCmdNumber++, command));
    }
    /// <summary>
    /// Executes one parameter or peripheral command on the timeline. Most cases only update the
    /// cached config or schedule a controller event at the current control time. Each case reads
    /// its arguments in wire order, and an unknown code throws. The port error check runs before
    /// every command, so no event is added while the adapter is unusable.
    /// </summary>
    void ProcessDeferredCommand(Command command)
    {
        _valueReader.SetCommand(command);

        if (PortSysOperations.Instance.PortError)
        {
            throw new IOException("Unable to proceed with port access. Configuration of connected adapter did not succeed!");
        }

        switch (command.CmdCode)
        {
            case CmdEndOfList:
                cmdEndOfList(ListExecutor.Instance.LastExecutionStats, _valueReader.AsInt32, true);
                break;
            case CmdSetProgress:
                setProgress(_valueReader.AsInt32);
                break;
            case CmdJump:
                // Pure wait: control time moves forward by the given amount without any motion.
                controller.AdvanceControlEngine(controller.GetTime(Engine.Control) + _valueReader.AsDouble);
                break;
            // See protocol: SPICE3.m4sc
            case CmdSetPower or CmdSetPowerInf:
                {
                    // CmdSetPower carries a change rate after the power value, while
                    // CmdSetPowerInf has none and uses an infinite rate, which means an immediate
                    // step.
                    var power = _valueReader.AsUInt16;

                    // Forever (INF) if not specified
                    double ChangeRateSpecified() => command.CmdCode == CmdSetPower ? _valueReader.AsDouble : double.PositiveInfinity;
                    var changeRate = ChangeRateSpecified();

                    // Legacy
                    var powerTargetChannel = !_valueReader.HasNext ? (PowerChannels)1 : (PowerChannels)(byte)_valueReader.AsInt32;

                    // Validate value
                    if ((((int)powerTargetChannel) & (0x100 - 1 - 3)) != 0 && (int)powerTargetChannel != 0xff)
                        throw new InvalidOperationException($"PowerTargetChannel {powerTargetChannel} is unknown!");

                    // Setup ramp
                    if (powerTargetChannel.HasFlag(PowerChannels.Engine0))
                        SetPowerChange(ref controller.PowerRamp0, power, changeRate);

                    if (powerTargetChannel.HasFlag(PowerChannels.Engine1))
                        SetPowerChange(ref controller.PowerRamp1, power, changeRate);
                }
                break;
            case CmdLaserOn:
                // With wobble enabled, a fixed unit heading along X is sent before the laser is
                // switched on by command rather than by a mark.
                if (enabledWobble)
                {
                    controller.AddWobbleHeadingAlreadyNormalized(new Point3D(1, 0, 0));
                }

                var tLaser = switchToLaserOn();
                controller.AdvanceControlEngine(tLaser);
                break;
            case CmdLaserOnPulsed:
                if (enabledWobble)
                {
                    controller.AddWobbleHeadingAlreadyNormalized(new Point3D(1, 0, 0));
                }

                // Pulse count first, then the async flag.
                var n = _valueReader.AsInt32;
                var async = _valueReader.AsBool;

                var t = switchToLaserPulsed(n, async);
                controller.AdvanceControlEngine(t);
                break;
            case CmdLaserOff:
                var tControl = switchToLaserOff();
                controller.AdvanceControlEngine(tControl);
                break;
            case CmdSimmerPower:
                {
                    // The simmer power is stored in the laser config and sent to the configured
                    // simmer DAC target at peripheral time.
                    var power = _valueReader.AsUInt16;

                    lcmConfig.SimmerPower = power;

                    controller.AddPeripheralDacValue(calcPeripheralT0(), lcmConfig.SimmerPowerTarget, power);

                    break;
                }
            case CmdEnablePilot:
                // Pilot and arm commands also wait for the LM gate engine's current time, so they
                // do not land before gate events already scheduled.
                var t1 = FastMath.Max(calcPeripheralT0(), controller.GetTime(Engine.LmGate));

                controller.AddEnablePilot(t1, _valueReader.AsBool);
                break;

            case CmdArmLaser:
                var t2 = FastMath.Max(calcPeripheralT0(), controller.GetTime(Engine.LmGate));

                controller.AddArmLaser(t2, _valueReader.AsBool);
                break;
            case CmdEnableVelocityCorrection:
                // The channel argument is optional here too and defaults to 1.
                enableVelocityCorrection(_valueReader.AsBool, !_valueReader.HasNext ? (PowerChannels)1 : (PowerChannels)(byte)_valueReader.AsInt32);
                break;
            case CmdEnablePowerCalibration:
                enablePowerCalibration(_valueReader.AsBool, !_valueReader.HasNext ? (PowerChannels)1 : (PowerChannels)(byte)_valueReader.AsInt32);
                break;
            case CmdEnablePowerCorrection:
                enablePowerCorrection(_valueReader.AsBool, !_valueReader.HasNext ? (PowerChannels)1 : (PowerChannels)(byte)_valueReader.AsInt32);
                break;
            case CmdEnableDash:
                var cmdDash = _valueReader.AsBool;
                pvmConfig.EnableDashedLine = cmdDash;
                // A negative dash position leaves the pending dash start unchanged. A value of 0
                // or more is used when the next dash pattern starts.
                var dashPosition = _valueReader.AsDouble;
                if (dashPosition >= 0)
                    pvm.NewDashPosition = dashPosition;
                break;
            case CmdSetDashLine:
                if (!_valueReader.HasNext)
                    throw new ArgumentException("No On/Off-pattern for dashed lines supplied!");
                // A new pattern always restarts dashes at position 0.
                using (var onOffPatternArr = _valueReader.AsArray)
                {
                    pvmConfig.OnOffPattern = onOffPatternArr.AsDoubleArray;
                    pvm.NewDashPosition = 0.0;
                }
                break;
            // These cases only store skywriting parameters; later acceleration and deceleration
            // extensions read them. CmdSetPatchLaserOffDelay sets the extension time, which
            // PredictExtensionsInDeferredCmds also looks for in the queue.
            case CmdSetPatchDelay:
                pvmConfigSkywriting.AccelerationDelay = _valueReader.AsDouble;
                break;
            case CmdSetUnpatchDelay:
                pvmConfigSkywriting.DecelerationDelay = _valueReader.AsDouble;
                break;
            case CmdSetPatchLaserOffDelay:
                pvmConfigSkywriting.ExtensionTime = _valueReader.AsDouble;
                break;
            case CmdSetPatchLaserOnDelay:
                pvmConfigSkywriting.LaserOnDelay = _valueReader.AsDouble;
                break;
            case CmdSetUnpatchLaserOffDelay:
                pvmConfigSkywriting.LaserOffDelay = _valueReader.AsDouble;
                break;
            case CmdEnableWobble:
                enableWobble(_valueReader.AsBool);
                break;
            case CmdSetWobbleAmplitude:
                // Each wobble parameter is stored in the config and also sent to the controller,
                // so a later enableWobble(true) resends the same value.
                pvmConfig.Wobble.Amplitude = _valueReader.AsPoint2D;
                controller.AddWobbleAmplitude(pvmConfig.Wobble.Amplitude);
                break;
            case CmdSetWobbleFrequency:
                pvmConfig.Wobble.Frequency = _valueReader.AsPoint2D;
                controller.AddWobbleFrequency(pvmConfig.Wobble.Frequency);
                break;
            case CmdSetWobblePhase:
                pvmConfig.Wobble.Phase = _valueReader.AsPoint2D;
                controller.AddWobblePhase(pvmConfig.Wobble.Phase);
                break;
            case CmdAdjustBias:
                {
                    // Reads the head, an axis bit mask and an array with one bias value per set
                    // bit. Non-3D axes are accepted only for head 0 on formats with more than
                    // three axes, and the head must exist.
                    var head = (int)(uint)_valueReader.AsInt32;
                    var axes = (Axes)_valueReader.AsInt32;
                    using var array = _valueReader.AsArray;

                    var headFormat = ScannerConfigManager.Instance.Config.HeadFormat;
                    var without3D = EnhancedProtocol.HasNon3DAxes(axes);
                    var headCount = ScannerConfig.GetHeadCount(headFormat);

                    if (without3D && head != 0) throw new ArgumentException($"Unable to set the bias for the given axes to head {head}");
                    if (without3D && ScannerConfig.GetAxisCount(headFormat) <= 3) throw new ArgumentException($"Given axes do not match the ScanHeadFormat {headFormat}");
                    if (head >= headCount) throw new ArgumentException($"Requested command for head {head} but only {headCount} heads supported.");

                    var axesSet = EnhancedProtocol.BitsSet(axes);
                    if (axesSet != array.Count) throw new ArgumentException($"Number of requested axes ({axesSet}) and number of supplied bias values ({array.Count}) do not match.");

                    var i = 0;
                    // Axis bits come in groups of three per head. Without non-3D axes only the
                    // first group is read. For example, axes 0b101 with two values assigns the
                    // first value to axis 0 and the second to axis 2 of group 0.
                    var headCnt = without3D ? 2 : 1;
                    for (var h = 0; h < headCnt; h++)
                    {
                        var singleAxes = (Axes)(((int)axes >> h * 3) & 7);
                        for (byte axisShift = 0; (int)axisShift < 3; axisShift++)
                        {
                            if (((int)singleAxes & (int)(1U << (int)axisShift)) != 0) // if the axis is set
                            {
                                Controller.Instance.AddHeadBias(h, axisShift, array.AsDouble(i++));
                            }
                        }
                    }

                    break;
                }
            case CmdSelectCorrectionTable:
                {
                    var head = _valueReader.AsInt32;
                    var correctionGroup = _valueReader.AsInt32;
                    // A correction table can be selected only if it was set up for that head and
                    // group.
                    if (!HeadCorrection.Instance.IsCorrectionValid(head, correctionGroup))
                    {
                        throw new ArgumentException($"There is no valid correction {correctionGroup} set for head {head}");
                    }

                    controller.AddSelectCorrectionTable(head, correctionGroup);
                    break;
                }
            case CmdSetJumpSpeedScale:
                pvmConfig.SpeedScale = _valueReader.AsDouble;
                // Scaled speeds depend on the speed scale, so they are recomputed together.
                pvm.UpdateScaledSpeeds();
                break;
            case CmdMarkSpeed:
                // Updates the scaled mark speed and its inverse, which addLineBySpeed uses, and
                // raises the controller speed limit to the faster of mark and jump speed. For
                // example, mark speed 1000 with scale 2 gives a scaled speed of 2000 and an
                // inverse of 0.0005.
                pvmConfig.MarkSpeed = _valueReader.AsDouble;
                pvm.ScaledMarkSpeed = pvmConfig.MarkSpeed * pvmConfig.SpeedScale;
                pvm.ScaledMarkSpeedInverse = 1 / pvm.ScaledMarkSpeed;
                controller.UpdateSpeedLimit(Max(pvmConfig.MarkSpeed, pvmConfig.JumpSpeed));
                break;
            case CmdSetScanSpeed:
                pvmConfig.JumpSpeed = _valueReader.AsDouble;
                pvm.ScaledJumpSpeed = pvmConfig.JumpSpeed * pvmConfig.SpeedScale;
                pvm.ScaledJumpSpeedInverse = 1 / pvm.ScaledJumpSpeed;
                controller.UpdateSpeedLimit(Max(pvmConfig.MarkSpeed, pvmConfig.JumpSpeed));
                break;
            case CmdSetZoomSpeed:
                pvmConfig.MagnificationSpeed = _valueReader.AsDouble;
                pvm.ScaledMagnificationSpeed = pvmConfig.MagnificationSpeed * pvmConfig.SpeedScale;
                break;
            case CmdSetMarkDelay:
                pvmConfig.MarkDelay = _valueReader.AsDouble;
                break;
            case CmdSetPolyDelay:
                pvmConfig.PolyDelay = _valueReader.AsDouble;
                break;
            case CmdEnableVariablePolyDelay:
                pvmConfig.EnableVariablePolyDelay = _valueReader.AsBool;
                break;
            case CmdSetJumpDelay:
                pvmConfig.JumpDelay = _valueReader.AsDouble;
                break;
            case CmdEnableVariableJumpDelay:
                pvmConfig.EnableVariableJumpDelay = _valueReader.AsBool;
                break;
            case CmdSetMinJumpDelay:
                pvmConfig.MinJumpDelay = _valueReader.AsDouble;
                break;
            case CmdSetJumpLengthLimit:
                pvmConfig.JumpLengthLimit = _valueReader.AsDouble;
                break;
            case CmdSetLaserOnDelay:
                pvmConfig.LaserOnDelay = _valueReader.AsDouble;
                break;
            case CmdSetLaserOffDelay:
                pvmConfig.LaserOffDelay = _valueReader.AsDouble;
                break;
            case CmdSetLMFrequency:
                // LmChanged makes the next laserUpdateOn reprogram LM while the laser stays on;
                // laserTurnOn and laserPulsed clear the flag.
                pvmConfig.LmFrequency = _valueReader.AsDouble;
                pvm.LmChanged = true;
                break;
            case CmdSetLMWidth:
                pvmConfig.LmWidth = _valueReader.AsDouble;
                pvm.LmChanged = true;
                break;
            case CmdSetPowerScaling:
                {
                    // The power scale value comes first and the optional channel argument follows,
                    // defaulting to 1.
                    var powerScale = _valueReader.AsDouble;
                    var powerTargetChannel = !_valueReader.HasNext ? (PowerChannels)1 : (PowerChannels)(byte)_valueReader.AsInt32;
                    setPowerScale(powerScale, powerTargetChannel);
                    break;
                }
            case CmdStopMOTF or CmdStopMOTF_Legacy:
                controller.AddWaitStopMotf();
                break;
            case CmdMagnification:
                addMagnification(_valueReader.AsDouble, _valueReader.AsBool);
                break;
            case CmdChangeMagnification:
                addMagnification(ControllerMagnification + _valueReader.AsDouble, _valueReader.AsBool);
                break;
            case CmdSelectFont:
                CommandManager.Instance.fontManager.SetActive(_valueReader.AsInt32);
                break;
            case CmdStartMOTF:
                controller.AddStartMotf();
                break;
            case CmdPeripheralHead:
                {
                    // Peripheral head, port, DAC, trace and SPI commands all start at
                    // calcPeripheralT0 and pass their raw arguments to the controller.
                    var t0 = calcPeripheralT0();

                    var headMode = _valueReader.AsInt32;
                    var axis = (Axis)(int)_valueReader.AsUInt32;
                    var offset = _valueReader.AsUInt32;

                    controller.AddPeripheralHeadCommand(t0, headMode, axis, offset);
                    break;
                }
            case CmdPeripheralPort:
                {
                    var t0 = calcPeripheralT0();

                    var ioPort = (IOPort)(int)_valueReader.AsUInt32;
                    var pinAction = (PinAction)(int)_valueReader.AsUInt32;
                    var eval = _valueReader.AsUInt32;

                    controller.AddPeripheralPortValue(t0, ioPort, pinAction, eval);
                    break;
                }
            case CmdPeripheralDac:
                {
                    var t0 = calcPeripheralT0();

                    var target = (PowerTarget)_valueReader.AsInt32;
                    var eval = _valueReader.AsUInt32;
                    controller.AddPeripheralDacValue(t0, target, eval);
                    break;
                }
            case CmdPeripheralTrace:
                {
                    var t0 = calcPeripheralT0();

                    var pinAction = (PinAction)_valueReader.AsInt32;
                    // The third pin entry is always 0, and the fourth has its top bit set.
                    uint[] pins = { _valueReader.AsUInt32, _valueReader.AsUInt32, 0, _valueReader.AsUInt32 | (1u << 31) };

                    controller.AddPeripheralTraceSetting(t0, pinAction, pins);
                    break;
                }
            case CmdPeripheralTraceLabel:
                {
                    var t0 = calcPeripheralT0();

                    var label = _valueReader.AsInt32;
                    controller.AddPeripheralTraceLabel(t0, (uint)label);
                    break;
                }
            case CmdPeripheralSpiWrite:
                {
                    var t0 = calcPeripheralT0();

                    var spiId = _valueReader.AsInt32;

                    // A SPI write from the list is only allowed when that module's output source
                    // is the list.
                    if (SpiConfigManager.Instance.Config.Modules[spiId].OutputSource != DataSource.List)
                    {
                        throw new ArgumentException($"Spi{spiId} output source is not {DataSource.List}.");
                    }

                    var data = _valueReader.AsUInt32;

                    controller.AddPeripheralSPIWrite(t0, spiId, data);
                    break;
                }
            case CmdMicrovectorArray or CmdMicrovectorArrayLegacyMsgPack:
                {
                    using (var compiledQuads = _valueReader.AsArray)
                    {
                        try
                        {
                            // The speed limit is lifted while the precompiled microvectors are
                            // added, and restored in finally to the faster of mark and jump speed
                            // even if adding fails.
                            controller.ClearSpeedLimit();
                            var t0 = controller.GetNextPossibleTime(Engine.Control);
                            controller.AddMicrovectorArray(t0, compiledQuads, command.CmdCode == CmdMicrovectorArray);
                            break;
                        }
                        finally
                        {
                            controller.UpdateSpeedLimit(Max(pvmConfig.MarkSpeed, pvmConfig.JumpSpeed));
                        }
                    }
                }
            case CmdSerialPortWrite:
                {
                    // Serial port traffic happens outside the list timeline, so the list is ended
                    // and execution is waited for before any bytes are sent or compared.
                    cmdEndOfListAndWait(null, 0x1800100);

                    _valueReader.SetCommand(command);

                    SerialPortDevice.Instance.TransmitBytes(_valueReader.AsArray.AsByteArray);
                    break;
                }
            case CmdSerialPortWriteString:
                {
                    cmdEndOfListAndWait(null, 0x1800100);

                    _valueReader.SetCommand(command);

                    SerialPortDevice.Instance.TransmitLine(Encoding.ASCII.GetString(_valueReader.AsArray.AsByteArray));
                    break;
                }
            case CmdSerialPortCompareResponse:
                {
                    cmdEndOfListAndWait(null, 0x1800100);

                    _valueReader.SetCommand(command);

                    // The first array read is passed as the first argument and the second array
                    // read as the second.
                    SerialPortDevice.Instance.VerifyResponseBytes(_valueReader.AsArray.AsByteArray, _valueReader.AsArray.AsByteArray);
                    break;
                }
            case CmdSerialPortCompareResponseString:
                {
                    cmdEndOfListAndWait(null, 0x1800100);

                    _valueReader.SetCommand(command);

                    SerialPortDevice.Instance.VerifyResponseLine(Encoding.ASCII.GetString(_valueReader.AsArray.AsByteArray), Encoding.ASCII.GetString(_valueReader.AsArray.AsByteArray));
                    break;
                }
            default:
                throw new InvalidOperationException(string.Format("Unexpected CmdCode: {0}", command.CmdCode));
        }
    }

    /// <summary>
    /// One shot of a jump-and-shoot sequence: where to go, the extra wait after arriving, and how
    /// long to expose.
    /// </summary>
    internal struct JumpAndShootDataPoint
    {
        internal Point3D Position;
        internal double Delay;
        internal double ExposureTime;
    }

    /// <summary>
    /// The acceleration extension is emitted before the queued commands run, so it has to be sized
    /// with the values those commands will set. The method scans the queue in order and keeps the
    /// last mark speed, speed scale and extension time it finds. For example, a queued CmdMarkSpeed
    /// 500 under scale 2 predicts a scaled speed of 1000.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    (double, double) PredictExtensionsInDeferredCmds()
    {
        var scaledMarkSpeed = pvm.ScaledMarkSpeed;
        var markSpeed = pvmConfig.MarkSpeed;
        var speedScale = pvmConfig.SpeedScale;

        var extensionTime = pvmConfigSkywriting.ExtensionTime;

        foreach (var (_, cmd) in deferredCmdQueue)
        {
            switch (cmd.CmdCode)
            {
                case CmdMarkSpeed:
                    _valueReader.SetCommand(cmd);
                    markSpeed = _valueReader.AsDouble;
                    scaledMarkSpeed = markSpeed * speedScale;
                    break;
                case CmdSetJumpSpeedScale:
                    _valueReader.SetCommand(cmd);
                    speedScale = _valueReader.AsDouble;
                    scaledMarkSpeed = markSpeed * speedScale;
                    break;
                case CmdSetPatchLaserOffDelay:
                    _valueReader.SetCommand(cmd);
                    extensionTime = _valueReader.AsDouble;
                    break;
            }
        }
        return (extensionTime, scaledMarkSpeed);
    }

    /// <summary>
    /// Runs queued commands in order until the first one numbered at or after onlyBeforeNumber,
    /// then drops the processed prefix. The queue must not be empty, which the wrapper ensures. If
    /// a command throws, the processed commands and the failing one are removed and the exception
    /// propagates. Every command touched is released in finally.
    /// </summary>
    void ProcessDeferredCmdQueueImpl(uint onlyBeforeNumber)
    {
        int i = 0;
        do
        {
            var queueItem = deferredCmdQueue[i];
            // Unsigned difference: with a limit of 10, number 8 gives 4294967294 and is processed,
            // while number 10 gives 0 and stops the loop.
            var priorToMark = queueItem.Number - onlyBeforeNumber;
            if (priorToMark < 1u << 27)
                break; // priorToMark is uint so commands before the limit wrap around to large values.

            var cmd = queueItem.Cmd;
            try
            {
                ProcessDeferredCommand(cmd);
            }
            catch
            {
                deferredCmdQueue.RemoveRange(0, i + 1);
                throw;
            }
            finally
            {
                CommandList.MarkCommandUnused(cmd);
            }
            ++i;
        } while (i < deferredCmdQueue.Count);

        deferredCmdQueue.RemoveRange(0, i);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void ProcessDeferredCmdQueue(uint onlyBeforeNumber)
    {
        if (deferredCmdQueue.Count == 0)
        {
            return;
        }

        ProcessDeferredCmdQueueImpl(onlyBeforeNumber);
    }
    /// <summary>
    /// Runs every queued command in order and clears the queue. On an exception, the commands up to
    /// and including the failing one are removed and the rest stay queued.
    /// </summary>
    void ProcessDeferredCmdQueueImpl()
    {
        for (var i = 0; i < deferredCmdQueue.Count; i++)
        {
            var queueItem = deferredCmdQueue[i];
            var cmd = queueItem.Cmd;
            try
            {
                ProcessDeferredCommand(cmd);
            }
            catch
            {
                deferredCmdQueue.RemoveRange(0, i + 1);
                throw;
            }
            finally
            {
                CommandList.MarkCommandUnused(cmd);
            }
        }
        deferredCmdQueue.Clear();
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void ProcessDeferredCmdQueue()
    {
        if (deferredCmdQueue.Count == 0)
        {
            return;
        }

        ProcessDeferredCmdQueueImpl();
    }

    /// <summary>
    /// Returns the extension vector whose length corresponds to extensionTime at scaledMarkSpeed
    /// along the heading. heading.Transformed is scaled by extensionTime × speed divided by the
    /// untransformed heading length. For example, time 10, speed 2 and length 4 give a factor of 5.
    /// Headings that are too short, or NaN, throw.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    Point3D ComputeExtension(in Heading heading, double extensionTime, double scaledMarkSpeed)
    {
        if (!(heading.UntransformedLengthSquared >= MinHeadingLengthSquared))
        {
            throw new ArgumentOutOfRangeException(
                nameof(heading),
                "The heading vector not long enough to reliably normalize it for skywriting on the scale of the field. Check the parameters of the mark after this, perhaps for example a \"mark\" has essentially zero-length in which case its direction is unspecified. Heading: " +
                heading);
        }

        var extensionMagnitude = extensionTime * scaledMarkSpeed / Sqrt(heading.UntransformedLengthSquared);
        return heading.Transformed * extensionMagnitude;
    }

    /// <summary>
    /// Run-up before a skywriting mark: jumps to CmdPosition minus the extension, runs the queued
    /// commands there, and then accelerates along the extension for ExtensionTime, so that full
    /// mark speed is reached exactly at CmdPosition. Any pending virtual jump is thereby emitted
    /// straight to the run-up start.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void insertAccelerationAndDeferredQueue(in Heading heading)
    {
        var (extensionTime, scaledMarkSpeed) = PredictExtensionsInDeferredCmds();
        var extension = ComputeExtension(heading, extensionTime, scaledMarkSpeed);

        var extensionEndPosition = CmdPosition - extension;
        addLineJump(extensionEndPosition);

        ProcessDeferredCmdQueue();

        var tControl1 = switchToSkywritingAcceleration();
        addLineByDuration(tControl1, CmdPosition, extension, extensionTime);
    }

    /// <summary>
    /// Run-out after a mark: continues from ControllerPosition along the last heading for
    /// ExtensionTime at the current scaled mark speed, with the laser off.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void insertDeceleration(in Heading heading)
    {
        var extensionTime = pvmConfigSkywriting.ExtensionTime;
        var extension = ComputeExtension(heading, extensionTime, pvm.ScaledMarkSpeed);

        var extensionEndPosition = ControllerPosition + extension;

        var tControl1 = switchToSkywritingDeceleration();
        addLineByDuration(tControl1, extensionEndPosition, extension, extensionTime);
    }

    /// <summary>
    /// Flushes all pending skywriting work and the whole deferred queue, then resets the state to
    /// None. With exactPositionNeeded false, a plain pending deceleration is emitted without
    /// jumping back to CmdPosition, so the controller may end at the run-out point.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ProcessSkyTurningOffAndDeferredQueue(bool exactPositionNeeded = true)
    {
        switch (skyWritingState.Enum)
        {
            case SkyWritingEnum.NeedsDeceleration:
                insertDeceleration(skyWritingState.Heading_AnyNeedsDeceleration);
                if (exactPositionNeeded)
                {
                    ProcessDeferredCmdQueue();
                    addLineJump(CmdPosition);
                }
                break;
            case SkyWritingEnum.NeedsDecelerationVirtualJump:
                {
                    var decelerationNeeded = true;
                    // In angular mode the deceleration can be skipped when the turn from the last
                    // mark's heading into the jump direction is within MinCoH.
                    if (pvmConfigSkywriting.Mode == SkyWritingMode.Angular)
                    {
                        var dirHeading = new Heading(CmdPosition - ControllerPosition, skyWritingState.HeadingScale_AnyVirtualJump);
                        decelerationNeeded = !skyWritingState.MinCoH.Dominates(skyWritingState.Heading_AnyNeedsDeceleration, dirHeading);
                    }
                    if (decelerationNeeded)
                        insertDeceleration(skyWritingState.Heading_AnyNeedsDeceleration);
                    // Only the commands issued before the jump run before it, and the rest run
                    // after it at CmdPosition.
                    ProcessDeferredCmdQueue(skyWritingState.DeferredCmdNumber_Before_NeedsDecelerationVirtualJump);
                    addLineJump(CmdPosition);
                    break;
                }
            case SkyWritingEnum.VirtualJump:
                addLineJump(CmdPosition);
                break;
        }
        ProcessDeferredCmdQueue();
        skyWritingState = default;
    }

    /// <summary>
    /// Handles a jump command. With skywriting off, pending work is flushed and the jump is emitted
    /// at once. Otherwise the jump is only recorded as a virtual jump, so the next mark can decide
    /// between a run-up and a merge. A jump after a mark keeps the deceleration pending and records
    /// the current queue number as the split point.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void ProcessSkyJumpAndDeferredQueue(in Point3D nextPosition)
    {
        if (pvmConfigSkywriting.Mode == SkyWritingMode.Off)
        {
            ProcessSkyTurningOffAndDeferredQueue(false);
            addLineJump(nextPosition);
            return;
        }
        switch (skyWritingState.Enum)
        {
            case SkyWritingEnum.NeedsDeceleration:
                skyWritingState = new SkyWritingState(SkyWritingEnum.NeedsDecelerationVirtualJump,
                    pvm.SkyWritingMinCoH, pvm.SkyWritingMergedExtensionsMaxCoH,
                                                      skyWritingState.Heading_AnyNeedsDeceleration, pvmConfig.HeadingScale,
                                                      deferredCmdNumber, skyWritingState.MinCoH);
                return;
            case SkyWritingEnum.NeedsDecelerationVirtualJump:
            case SkyWritingEnum.VirtualJump:
                // A second jump while one is pending: the earlier jump is emitted first, together
                // with its queue.
                ProcessSkyTurningOffAndDeferredQueue();
                break;
        }
        ProcessDeferredCmdQueue();
        skyWritingState = new SkyWritingState(SkyWritingEnum.VirtualJump,
            pvm.SkyWritingMinCoH, pvm.SkyWritingMergedExtensionsMaxCoH,
                                          default, pvmConfig.HeadingScale,
                                          default, default);
    }

    /// <summary>
    /// Laser on- and off-delays chosen for the coming mark, depending on whether a skywriting
    /// run-up precedes it.
    /// </summary>
    readonly record struct DelaySet(double LaserOnDelay, double LaserOffDelay);

    /// <summary>
    /// It ensures and returns the delays for mark; it executes pending operations from the command queue
    /// and executes any secondary non-mark-contributions (eg skywriting) for the mark and its queue.
    /// </summary>
    DelaySet preProcessSkyMarkAndDeferredQueue(in Heading startHeading, in Heading endHeading)
    {
        // With skywriting off, pending work is flushed to the exact position and the normal delays
        // are used.
        if (pvmConfigSkywriting.Mode == SkyWritingMode.Off)
        {
            ProcessSkyTurningOffAndDeferredQueue();
            return new DelaySet(pvmConfig.LaserOnDelay, pvmConfig.LaserOffDelay);
        }

        bool continueWithoutAcceleration;
        switch (skyWritingState.Enum)
        {
            case SkyWritingEnum.NeedsDecelerationVirtualJump:
                continueWithoutAcceleration = preProcessAfterVirtualJump(startHeading);
                break;
            case SkyWritingEnum.VirtualJump:
                // After a virtual jump, angular mode skips the run-up when the turn from the jump
                // direction into the mark is within MinCoH. In that case the jump is emitted
                // directly.
                continueWithoutAcceleration = pvmConfigSkywriting.Mode == SkyWritingMode.Angular &&
                    skyWritingState.MinCoH.Dominates(new Heading(CmdPosition - ControllerPosition, skyWritingState.HeadingScale_AnyVirtualJump), startHeading);
                if (continueWithoutAcceleration)
                    addLineJump(CmdPosition);
                break;
            case SkyWritingEnum.NeedsDeceleration:
                continueWithoutAcceleration = preProcessAfterDeceleration(startHeading);
                break;
            default:
                ProcessDeferredCmdQueue();
                continueWithoutAcceleration = false;
                break;
        }

        // Continuing without a run-up keeps the normal laser delays, and this mark becomes the one
        // whose deceleration is pending.
        if (continueWithoutAcceleration)
        {
            ProcessDeferredCmdQueue();
            skyWritingState = new SkyWritingState(SkyWritingEnum.NeedsDeceleration,
                pvm.SkyWritingMinCoH, pvm.SkyWritingMergedExtensionsMaxCoH,
                                                  endHeading, default,
                                                  default, default);
            return new DelaySet(pvmConfig.LaserOnDelay, pvmConfig.LaserOffDelay);
        }

        // A run-up was inserted, so the skywriting laser-on delay is used instead of the normal
        // one.
        insertAccelerationAndDeferredQueue(startHeading);
        skyWritingState = new SkyWritingState(SkyWritingEnum.NeedsDeceleration,
            pvm.SkyWritingMinCoH, pvm.SkyWritingMergedExtensionsMaxCoH,
                                              endHeading, default,
                                              default, default);
        return new DelaySet(pvmConfigSkywriting.LaserOnDelay, pvmConfig.LaserOffDelay);
    }

    /// <summary>
    /// Returns true if the pending deceleration can be skipped and the mark continues without acceleration.
    /// </summary>
    bool preProcessAfterDeceleration(in Heading startHeading)
    {
        if (skyWritingState.MinCoH.Dominates(skyWritingState.Heading_AnyNeedsDeceleration, startHeading))
            return true;

        insertDeceleration(skyWritingState.Heading_AnyNeedsDeceleration);
        ProcessDeferredCmdQueue();
        return false;
    }

    /// <summary>
    /// Returns true if the pending deceleration and the jump can be merged so that the mark continues without acceleration.
    /// </summary>
    bool preProcessAfterVirtualJump(in Heading startHeading)
    {
        var deltaPos = CmdPosition - ControllerPosition;
        if (Math.Abs(deltaPos.X) < controller.NegligiblePosChange.X &&
            Math.Abs(deltaPos.Y) < controller.NegligiblePosChange.Y &&
            Math.Abs(deltaPos.Z) < controller.NegligiblePosChange.Z)
        {
            return preProcessAfterDeceleration(startHeading);
        }

        if (pvmConfigSkywriting.Mode == SkyWritingMode.Angular)
        {
            var dirJumpHeading = new Heading(deltaPos, skyWritingState.HeadingScale_AnyVirtualJump);
            if (skyWritingState.MinCoH_Before_NeedsDecelerationVirtualJump.Dominates(skyWritingState.Heading_AnyNeedsDeceleration, dirJumpHeading) &&
                skyWritingState.MinCoH.Dominates(dirJumpHeading, startHeading))
            {
                addLineJump(CmdPosition);
                return true;
            }
        }
        else
        {
            // For example, extension time 10 at scaled speed 2 allows jumps up to 2 × 10 × 2 = 40
            // long, compared as squared lengths.
            var lengthThreshold = 2 * pvmConfigSkywriting.ExtensionTime * pvm.ScaledMarkSpeed;
            if (deltaPos.MagnitudeSquared <= lengthThreshold * lengthThreshold)
            {
                var dirJumpHeading = new Heading(deltaPos, skyWritingState.HeadingScale_AnyVirtualJump);
                var mergedExtensionsMaxCoH = skyWritingState.MergedExtensionsMaxCoH;
                if (mergedExtensionsMaxCoH.Dominates(skyWritingState.Heading_AnyNeedsDeceleration, dirJumpHeading) &&
                    mergedExtensionsMaxCoH.Dominates(dirJumpHeading, startHeading))
                {
                    ProcessDeferredCmdQueue(skyWritingState.DeferredCmdNumber_Before_NeedsDecelerationVirtualJump);
                    var tControl = switchToSkywritingJumpAsExtension();
                    addLineBySpeed(tControl, CmdPosition, deltaPos, pvm.ScaledMarkSpeed, pvm.ScaledMarkSpeedInverse);
                    return true;
                }
            }
        }

        insertDeceleration(skyWritingState.Heading_AnyNeedsDeceleration);
        ProcessDeferredCmdQueue(skyWritingState.DeferredCmdNumber_Before_NeedsDecelerationVirtualJump);
        return false;
    }

    /// <summary>
    /// Only records the target. The motion is emitted later by the skywriting logic or by an
    /// immediate jump when skywriting is off.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void cmdJump(Point3D targetPosition)
    {
        ProcessSkyJumpAndDeferredQueue(targetPosition);
        macroVectorCount++;
        CmdPosition = targetPosition;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void cmdMark(Point3D targetPosition)
    {
        // The same heading is used for the start and the end of a straight mark. A zero-length
        // mark with skywriting active reaches ComputeExtension and throws there.
        var deltaPos = targetPosition - CmdPosition;

        var heading = new Heading(deltaPos, pvmConfig.HeadingScale);

        var delaySet = preProcessSkyMarkAndDeferredQueue(heading, heading);

        var t0 = switchToMark(heading, heading, delaySet);

        addLineBySpeed(t0, targetPosition, deltaPos, pvm.ScaledMarkSpeed, pvm.ScaledMarkSpeedInverse);
        macroVectorCount++;
        CmdPosition = targetPosition;
    }

    /// <summary>
    /// The geometry reports its start point, start heading and the direction used for its run-out
    /// extension. These feed the skywriting decision and the laser timing before the controller
    /// adds the geometry at mark speed. Afterwards both ControllerPosition and CmdPosition are set
    /// to the evaluated start position.
    /// </summary>
    internal void cmdParametrizedGeometry<T>(in T geometry) where T : IParametrizedGeometry
    {
        Point3D evStartPosition = default, evHeadingAtStartPosition = default, evAccelerationExtension = default;
        geometry.EvaluateStartAndEnd(out evStartPosition, out evHeadingAtStartPosition, out evAccelerationExtension);


        var startHeading = new Heading(evHeadingAtStartPosition, pvmConfig.HeadingScale);
        // momentary heading at acceleration extension is not being used.
        var endHeading = new Heading(evAccelerationExtension, pvmConfig.HeadingScale);
        var delaySet = preProcessSkyMarkAndDeferredQueue(startHeading, endHeading);
        var laserDelay = switchToMark(startHeading, endHeading, delaySet);

        controller.AddParametrizedGeometry(laserDelay,
                                           pvm.ScaledMarkSpeed, pvm.ScaledMarkSpeedInverse, geometry,
                                           evHeadingAtStartPosition, evStartPosition);
        ControllerPosition = evStartPosition;
        macroVectorCount++;
        CmdPosition = evStartPosition;
    }

    /// <summary>
    /// Marks one bitmap line with one LM pulse slot per power value. Skywriting is flushed first
    /// and dashes are paused. The line is extended at both ends by a lead-in so the scanner is at
    /// mark speed while the power values play. The gate, LM and power events are aligned to the
    /// point where the original start is crossed, and the poly or mark delay for the line's heading
    /// is stored.
    /// </summary>
    internal void cmdBitmap(in Point3D startPosition, in Point3D targetPosition, ArrayValue powerValues, PowerChannels powerTargetChannel)
    {
        var deltaPos = targetPosition - startPosition;

        var heading = new Heading(deltaPos, pvmConfig.HeadingScale);

        ProcessSkyTurningOffAndDeferredQueue(false);
        controller.DashedLine.Pause();
        try
        {
            controller.PowerRamp0.Reset();
            controller.PowerRamp1.Reset();

            if (powerValues.Count == 0)
            {
                throw new ArgumentException("Cannot mark bitmap: at least one power value must be specified");
            }

            var totalDistance = deltaPos.Magnitude;

            var lineLeadInDuration = ScannerConfigManager.Instance.MaxAcceleration;
            // The lead-in length is half of MaxAcceleration times the scaled mark speed, along the
            // line direction. For example, a line from (0,0) to (100,0) with value 10 and speed 2
            // gives (10,0), a start at (-10,0), an end at (110,0) and a total line of (120,0).
            deltaPos = 0.5 * lineLeadInDuration * pvm.ScaledMarkSpeed / totalDistance * deltaPos;

            var leadInStartPosition = startPosition - deltaPos;
            var endPosition = targetPosition + deltaPos;

            deltaPos = endPosition - leadInStartPosition;

            addLineJump(leadInStartPosition);
            macroVectorCount++;

            var tControl0YO = switchToJump(deltaPos);
            // Half the lead-in duration is the time to cover the lead-in at mark speed. In the
            // example above, 10 units at speed 2 take 5.
            var tControl0LL = tControl0YO + lineLeadInDuration * 0.5;

            var bitmapLength = totalDistance / pvm.ScaledMarkSpeed;
            var laserOnDelay = pvmConfig.LaserOnDelay;

            var laserDelay = tControl0LL + scannerLeadTime + laserOnDelay;

            var deltaGate = laserDelay - lcmConfig.GateSetup;
            var deltaLm = laserDelay - lcmConfig.LaserTriggerDelay;
            var deltaPower = laserDelay - lcmConfig.PowerChangeSetup;

            double correction = 0.0;
            correction = FastMath.Max(correction, controller.GetNextPossibleTime(Engine.LmGate) - deltaGate);
            correction = FastMath.Max(correction, controller.GetNextPossibleTime(Engine.Lm) - deltaLm);
            // All events move by the same correction, and the line start moves with them so that
            // motion and laser stay aligned.
            correction = FastMath.Max(correction, controller.GetNextPossibleTime(Engine.PowerScale0) - deltaPower);
            correction = FastMath.Max(correction, controller.GetNextPossibleTime(Engine.PowerScale1) - deltaPower);

            if (lcmConfig.FpsWidth > 0)
            {
                var deltaFps = laserDelay - lcmConfig.FpsStart;
                correction = FastMath.Max(correction, controller.GetNextPossibleTime(Engine.Fps) - deltaFps);
                controller.AddFpsPulsed(deltaFps + correction, lcmConfig.FpsWidth);
            }

            deltaGate += correction;
            deltaLm += correction;
            deltaPower += correction;

            controller.AddGatePulsed(deltaGate, bitmapLength + lcmConfig.GateSetup + lcmConfig.GateHold);
            controller.AddLmPulsed(deltaLm, deltaLm + bitmapLength, powerValues.Count, pvmConfig.LmWidth, getLaserSyncLeadinTime(deltaLm));
            if (((int)powerTargetChannel & 1) == 1)
                controller.AddPower(deltaPower, deltaPower + bitmapLength, powerValues, Engine.PowerScale0);
            if (((int)powerTargetChannel & 2) == 2)
                controller.AddPower(deltaPower, deltaPower + bitmapLength, powerValues, Engine.PowerScale1);

            tControl0YO += correction;

            addLineBySpeed(tControl0YO, endPosition, deltaPos, pvm.ScaledMarkSpeed, pvm.ScaledMarkSpeedInverse);

            scheduledDelay.SetPolyOrMarkDelay(pvmConfig, pvm, heading);
        }
        finally
        {
            controller.DashedLine.Resume();
        }
        macroVectorCount++;
        CmdPosition = targetPosition;
    }

    /// <summary>
    /// Shoots a series of points spread evenly from startPosition to targetPosition, one per entry
    /// of the longer input array. A single-element array is reused for every point. Velocity
    /// correction is switched off for the run and switched back on in finally, and dashes are
    /// paused. Points with too short an exposure or zero power are only passed over, not visited.
    /// </summary>
    internal void cmdPointAndShoot(in Point3D startPosition, in Point3D targetPosition, ArrayValue powerValues, ArrayValue exposureTimes, PowerChannels powerTargetChannel)
    {
        ProcessSkyTurningOffAndDeferredQueue(false);

        var powerToEnableCorrection = toPowerTargetChannel(lcmConfig.EnableVelocityCorrection, lcmConfig.EnableVelocityCorrection1);
        if (powerToEnableCorrection != 0)
            this.enableVelocityCorrection(false, powerToEnableCorrection);
        controller.DashedLine.Pause();
        try
        {
            // Only a single channel, 0 or 1, selects a hot power target; any other mask yields the
            // default value.
            var powerTarget = powerTargetChannel switch
            {
                PowerChannels.Engine0 => lcmConfig.HotPowerTarget,
                PowerChannels.Engine1 => lcmConfig.HotPowerTarget1,
                _ => default,
            };

            if (powerTarget == PowerTarget.None)
            {
                throw new NotSupportedException($"Point and Shoot is not supported when using {powerTargetChannel} as PowerTargetChannel");
            }
            else if (powerTarget == PowerTarget.LmFrequency)
            {
                throw new NotSupportedException("Point and Shoot is not supported when using LmFrequency as HotPowerTarget");
            }

            var minExpTime = powerTarget == PowerTarget.LmWidth ? controller.GetMinDelay(Engine.Lm)
                : controller.GetMinDelay(Engine.LmGate);

            var maxCount = Max(powerValues.Count, exposureTimes.Count) - 1;
            if (maxCount == 0 && startPosition != targetPosition)
                throw new ArgumentOutOfRangeException("Point and shoot requires the target position to tbe equal to the source position, if only one point is shot.");

            controller.PowerRamp0.Reset();
            controller.PowerRamp1.Reset();

            var processVars = pvmConfig;

            // For example, three exposures from (0,0) to (10,0) give maxCount 2 and a step of
            // (5,0), so the points are 0, 5 and 10.
            var delta = (targetPosition - startPosition) * (1.0 / maxCount);

            var expTime = exposureTimes.AsDouble(0);
            var power = powerValues.AsUInt16(0);

            var position = startPosition;

            const double PatchControl0PopDp = 0.28125;

            for (var i = 0; i < maxCount + 1; i++)
            {
                if (exposureTimes.Count > 1)
                    expTime = exposureTimes.AsDouble(i);

                if (powerValues.Count > 1)
                    power = powerValues.AsUInt16(i);
                if (expTime >= minExpTime && power > 0)
                {
                    addLineJump(position);

                    // A zero-length jump switch pays the pending delay and turns off a marking
                    // laser before the shot is timed.
                    var tControl0 = switchToJump(new Point3D()) + scannerLeadTime + pvmConfig.LaserOnDelay;

                    var deltaGate = tControl0 - lcmConfig.GateSetup;
                    var deltaLm = tControl0 - lcmConfig.LaserTriggerDelay;
                    var deltaPower = tControl0 - PowerChangeSetup - PatchControl0PopDp;

                    double correction = 0.0;
                    correction = FastMath.Max(correction, controller.GetNextPossibleTime(Engine.LmGate) - deltaGate);
                    correction = FastMath.Max(correction, controller.GetNextPossibleTime(Engine.Lm) - deltaLm);
                    correction = FastMath.Max(correction, controller.GetNextPossibleTime(Engine.PowerScale0) - deltaPower);
                    correction = FastMath.Max(correction, controller.GetNextPossibleTime(Engine.PowerScale1) - deltaPower);

                    deltaGate += correction;
                    deltaLm += correction;
                    deltaPower += correction;

                    if (powerTarget == PowerTarget.LmWidth)
                        shootViaLmWidth(deltaGate, deltaLm, deltaPower, expTime, power, powerTargetChannel);
                    else
                        shootViaStandard(deltaGate, deltaLm, deltaPower, expTime, power, powerTargetChannel);

                    scheduledDelay.SetPolyOrMarkDelay(processVars, pvm, new Heading());
                    // Marking state makes the next switch, and finally the switchToLaserOff after
                    // the loop, emit a proper turn-off.
                    laserState = LaserState.Marking;
                }

                position += delta;
            }

            controller.AdvanceControlEngine(switchToLaserOff());
        }
        finally
        {
            controller.DashedLine.Resume();
            if (powerToEnableCorrection != 0)
                this.enableVelocityCorrection(true, powerToEnableCorrection);
        }

        macroVectorCount++;
        CmdPosition = targetPosition;
    }

    /// <summary>
    /// Like cmdPointAndShoot, but positions, extra waits and exposures come from an iterator, and
    /// the power is the current configured power of the channel. The setup times are widened or
    /// narrowed by fixed offsets. If the iterator yields nothing, CmdPosition stays where it was.
    /// </summary>
    internal void cmdJumpAndShoot<T>(T jumpAndShootIterator, PowerChannels powerTargetChannel)
        where T : IEnumerator<JumpAndShootDataPoint>
    {
        ProcessSkyTurningOffAndDeferredQueue(false);

        var deltaPos = CmdPosition;

        var powerToEnableCorrection = toPowerTargetChannel(lcmConfig.EnableVelocityCorrection, lcmConfig.EnableVelocityCorrection1);
        if (powerToEnableCorrection != 0)
            this.enableVelocityCorrection(false, powerToEnableCorrection);
        controller.DashedLine.Pause();
        try
        {
            if (lcmConfig.HotPowerTarget == PowerTarget.LmFrequency)
            {
                throw new NotSupportedException("Point and Shoot is not supported when using LmFrequency as HotPowerTarget");
            }

            var minExpTime = lcmConfig.HotPowerTarget == PowerTarget.LmWidth ? controller.GetMinDelay(Engine.Lm)
                : controller.GetMinDelay(Engine.LmGate);

            var power = powerTargetChannel == PowerChannels.Engine1 ? ProcessVariableManager.Instance.Config.Power1
                : ProcessVariableManager.Instance.Config.Power;

            controller.PowerRamp0.Reset();
            controller.PowerRamp1.Reset();

            var scannerLeadIn = scannerLeadTime;
            var gateSetup = lcmConfig.GateSetup + 0.515625;
            var laserTriggerDelay = lcmConfig.LaserTriggerDelay + 0.515625;
            var powerChangeSetup = lcmConfig.PowerChangeSetup - 0.28125;

            while (jumpAndShootIterator.MoveNext())
            {
                var dataPoint = jumpAndShootIterator.Current;
                deltaPos = dataPoint.Position;
                addLineJump(deltaPos);

                // Each shot waits for its own delay after the control time reached by the jump.
                var tControl0 = controller.GetTime(Engine.Control) + dataPoint.Delay + scannerLeadIn;

                var deltaGate = tControl0 - gateSetup;
                var deltaLm = tControl0 - laserTriggerDelay;
                var deltaPower = tControl0 - powerChangeSetup;

                double correction = 0.0;
                correction = FastMath.Max(correction, controller.GetNextPossibleTime(Engine.LmGate) - deltaGate);
                correction = FastMath.Max(correction, controller.GetNextPossibleTime(Engine.Lm) - deltaLm);
                correction = FastMath.Max(correction, controller.GetNextPossibleTime(Engine.PowerScale0) - deltaPower);
                correction = FastMath.Max(correction, controller.GetNextPossibleTime(Engine.PowerScale1) - deltaPower);

                deltaGate += correction;
                deltaLm += correction;
                deltaPower += correction;

                // Shots shorter than the engine minimum are skipped, but the point is still
                // visited and the delay is still stored.
                if (dataPoint.ExposureTime >= minExpTime)
                {
                    if (lcmConfig.HotPowerTarget == PowerTarget.LmWidth)
                        shootViaLmWidth(deltaGate, deltaLm, deltaPower, dataPoint.ExposureTime, power, powerTargetChannel);
                    else
                        shootViaStandard(deltaGate, deltaLm, deltaPower, dataPoint.ExposureTime, power, powerTargetChannel);
                }

                scheduledDelay.SetPolyOrMarkDelay(pvmConfig, pvm, new Heading());
                laserState = LaserState.Marking;
            }

            controller.AdvanceControlEngine(switchToLaserOff());
        }
        finally
        {
            controller.DashedLine.Resume();
            if (powerToEnableCorrection != 0)
                this.enableVelocityCorrection(true, powerToEnableCorrection);
        }

        macroVectorCount++;
        CmdPosition = deltaPos;
    }

    /// <summary>
    /// Hands a stream of positions to the controller after all skywriting work is flushed to the
    /// exact position. Velocity correction is off for the duration, and afterwards both positions
    /// take the last point returned by the controller.
    /// </summary>
    internal void cmdPositionArray<T>(in T positionIterator)
        where T : IEnumerator<Point3D>
    {
        ProcessSkyTurningOffAndDeferredQueue();

        var powerToEnableCorrection = toPowerTargetChannel(lcmConfig.EnableVelocityCorrection, lcmConfig.EnableVelocityCorrection1);
        if (powerToEnableCorrection != 0)
            this.enableVelocityCorrection(false, powerToEnableCorrection);
        // The PowerRamps are disabled after the latest marking operation
        // and need to be enabled for M2
        if (laserState == LaserState.ExplicitlyOn)
        {
            var t0 = controller.GetTime(Engine.Control);
            controller.PowerRamp0.Activate(t0);
            controller.PowerRamp1.Activate(t0);
        }
        Point3D lastPoint;
        try
        {
            lastPoint = controller.AddPositionArray(controller.GetNextPossibleTime(Engine.Control), positionIterator);
        }
        finally
        {
            if (powerToEnableCorrection != 0)
                this.enableVelocityCorrection(true, powerToEnableCorrection);
        }
        ControllerPosition = lastPoint;
        macroVectorCount++;
        CmdPosition = lastPoint;
    }

    /// <summary>
    /// Stops motion at the target and queues the shared StopMOTF command, so that it runs before
    /// the next motion is placed.
    /// </summary>
    internal void cmdStopMotf(Point3D targetPosition)
    {
        ProcessSkyTurningOffAndDeferredQueue(false);

        var t0 = switchToStopMOTF();

        controller.AddStopMotf(t0, targetPosition, pvm.ScaledJumpSpeed);

        ControllerPosition = targetPosition;
        macroVectorCount++;
        CmdPosition = targetPosition;

        EnqueueDeferredCommand(deferredStopMOTF);
    }

    internal void cmdMagnification(double target)
    {
        /*
         * We can change magnification while the laser is on. Although changing magnification is a physical movement, we do
         * never want to stop the laser. This is due to the fact, that every list command starts with a zero magnification.
         * The server/driver automatically resets the magnification to zero when a list command is finalized. If we would
         * abort when encountering magnification changes, the laser would always end with no new item to process. In such
         * a situation the driver should transition into listExecutionMode "synchronous" and wait for additional work.
         * Due to this, the driver never is able to return to e.g. "listExecutionMode" "stream". While it might be possible
         * to remove the magnification reset, trying to set up everything takes way to much time, is error prone and riscs
         * breaking other parts of the API contract.
         */
        ProcessSkyTurningOffAndDeferredQueue();

        addMagnification(target, false);
        macroVectorCount++;
    }

    /// <summary>
    /// Removes every queued StopMOTF command in place, keeps the order of the others, and releases
    /// the removed ones. For example, [A, Stop, B] becomes [A, B].
    /// </summary>
    internal void FilterStopMotfFromDeferredCommands()
    {
        var counter = this.deferredCmdQueue.Count;
        var swapIndex = 0;

        for (var i = 0; i < counter; i++)
        {
            var queueItem = this.deferredCmdQueue[i];

            if (queueItem.Cmd.CmdCode != CmdStopMOTF && queueItem.Cmd.CmdCode != CmdStopMOTF_Legacy)
            {
                this.deferredCmdQueue[swapIndex++] = queueItem;
            }
            else
            {
                CommandList.MarkCommandUnused(queueItem.Cmd);
            }
        }

        this.deferredCmdQueue.RemoveRange(swapIndex, counter - swapIndex);
    }

    /// <summary>
    /// Ends a list on the controller and optionally fills its statistics. Computation time is
    /// converted from stopwatch ticks to microseconds. For example, 5000 ticks at a frequency of
    /// 10,000,000 give 500. MicroVectors counts the frames since ClearStatistics.
    /// </summary>
    internal void cmdEndOfList(ListExecutionStats statisticsToFill, int listID, bool resetProgressTime)
    {
        long frameID;
        double executionTime;
        controller.AddEndOfList(listID, out executionTime, out frameID, resetProgressTime);
        if (statisticsToFill != null)
        {
            statisticsToFill.ComputationTime = computationTimer.ElapsedTicks * (1e6 /* in µs */ / Stopwatch.Frequency);
            statisticsToFill.ExecutionTime = executionTime;
            statisticsToFill.MicroVectors = (int)(frameID - startFrameID);
            statisticsToFill.MacroVectors = (int)macroVectorCount;
            _log.Trace("list[{0}]: {1}", listID, statisticsToFill);
        }
    }

    /// <summary>
    /// Ends the list without resetting the progress time, then waits for the frame one before the
    /// current frame ID minus the evaluation lead frames.
    /// </summary>
    internal void cmdEndOfListAndWait(ListExecutionStats statisticsToFill, int listID)
    {
        cmdEndOfList(statisticsToFill, listID, false);
        _waitUntilFrame(controller.GetFrameID() - 1 - CommandExecutor.Instance.EvaluationLeadFrames);
    }

    /// <summary>
    /// Final end of execution: pending skywriting and queued commands are flushed, and the laser is
    /// switched off unless it is explicitly on or running an asynchronous train.
    /// </summary>
    internal void cmdCompleteEndOfAllListExecution(ListExecutionStats statisticsToFill, int listID)
    {
        ProcessSkyTurningOffAndDeferredQueue();
        if (laserState is LaserState.Marking or LaserState.Off)
        {
            var tControl = switchToLaserOff();
            controller.AdvanceControlEngine(tControl);
        }
        cmdEndOfList(statisticsToFill, listID, true);
    }
}
