using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using OBNELIN.SPICE3.Utils;
using static OBNELIN.SPICE3.Utils.FastMath;

namespace OBNELIN.SPICE3.Driver;

/// <summary>
/// A mutable struct: copies do not share position or index, but they do share OnOffQueue and the
/// pattern array. Callers must keep a single stored instance and not pass copies around.
/// </summary>
public struct DashedLine
{
    /// <summary>
    /// Alternating distances: even indices are on (gate open) and odd indices are off, which IsOn
    /// relies on. An odd length makes on and off swap roles after each wrap.
    /// </summary>
    private double[] _onOffPattern;
    private double _speed;
    private double _inverseSpeed;
    private double _gateSetup;
    private double _gateHold;

    private bool _prevIsActive;
    /// <summary>
    /// if the DashedLine is currently running. It can not run while <see cref="Jumping"/> or if the DashedLine feature is turned off.
    /// </summary>
    public bool IsActive { readonly get; private set; }

    internal readonly Queue<KeyValuePair<double, bool>> OnOffQueue;

    /// <summary>
    /// Currently the Gate is on or off?
    /// </summary>
    private bool IsOn => (Index & 1) == 0;

    /// <summary>
    /// Currently running time time.
    /// </summary>
    private double _currentTime;

    /// <summary>
    /// Current Index at <see cref="_onOffPattern"/>
    /// </summary>
    private int Index;

    /// <summary>
    /// Current position since last "long change", which means the last time there was a change of <see cref="Index"/>.
    /// </summary>
    private double PositionAtIndex;

    public DashedLine()
    {
        _currentTime = double.NaN;
        IsActive = false;
        Index = 0;
        PositionAtIndex = 0;
        OnOffQueue = new();
    }

    private void Advance(double positionChange)
    {
        //A bit convoluted, but it performs better than modulo operation most of the time while doing exactly the same thing.
            PositionAtIndex += positionChange;

            // A negative change walks backwards through the pattern, wrapping from index 0 to the
            // last entry, until the position fits inside the segment.
            if (PositionAtIndex < 0) //Move backwards if necessary.
                while (true)
                {
                    int newIndex = ((Index == 0) ? (_onOffPattern.Length) : Index) - 1; //Check if the array needs to be "wrapped"
                    double newLimit = _onOffPattern[newIndex];
                    if (PositionAtIndex >= 0)
                        break;
                    Index = newIndex;
                    PositionAtIndex += newLimit;
                }
            else //Move forward if necessary.
                while (true)
                {
                    // Entries that are zero or negative would make this loop spin forever, because
                    // PositionAtIndex never drops below curLimit.
                    double curLimit = _onOffPattern[Index];
                    if (PositionAtIndex < curLimit)
                        break;
                    Index = (Index + 1);
                    if (Index >= _onOffPattern.Length)
                        Index = 0;
                    PositionAtIndex -= curLimit;
                }
    }

    public void Activate(double t0, double[] onOffPattern, double newPosition, double laserOnDelay, double speed,
        double inverseSpeed, double gateSetup, double gateHold)
    {
        if (onOffPattern == null || onOffPattern.Length == 0)
            throw new ArgumentException(
                "DashedLine feature can not be enabled because there is no OnOffPattern set!");

        // Rechecks gate timing only when the pattern identity or the total of setup and hold
        // changes. The comparison is by reference, so an edited array passed again is not
        // rechecked.
        if (_onOffPattern != onOffPattern || _gateHold + _gateSetup != gateSetup + gateHold)
        {
            //Gate is pretty slow, buthere we figure out the minimum times required for the gate on and off gain (for the shortest line).
            //See https://www.desmos.com/calculator/kdcgyidfn6 A = (speed * minOffset - gatesetup) / (64*speed), d = (minOffset/speed)
            //We will just check if gatesetup+gatehold fits, but not both gatesetup and gatehold.

            //Find the smallest off line.
            double offTime = Double.PositiveInfinity;
            for (int i = 1; i < onOffPattern.Length; i += 2)
                offTime = Math.Min(offTime, onOffPattern[i]);

            // Every off segment must last at least the combined gate setup and hold at the given
            // speed, or the gate could not close and reopen in time. With a one-entry pattern
            // offTime stays infinite and the check passes.
            if (offTime >= 0 && offTime * inverseSpeed < gateSetup + gateHold)
                throw new ExecutionException(
                    $"DashedLine error: Sum of GateSetup and GateHold is larger than the time that is needed for OffDistance={offTime}. Please decrease the MarkSpeed or increase the OffDistance from the OnOffPattern.");

            if (double.IsNaN(newPosition))
                newPosition = 0;
        }

        // Only reset the pattern if it's new or explicitly requested
        if (_onOffPattern != onOffPattern && double.IsNaN(newPosition)) newPosition = 0;

        _onOffPattern = onOffPattern;
        _speed = speed;
        _inverseSpeed = inverseSpeed;
        _gateHold = gateHold;
        _gateSetup = gateSetup;

        IsActive = true;
        _prevIsActive = false;

        _currentTime = t0;

        // A NaN position keeps the current position in the pattern, so the dash continues across
        // segments. Any number restarts from index 0 at that distance.
        if (!double.IsNaN(newPosition))
        {
            PositionAtIndex = 0;
            Index = 0;

            //Apply the LaserOnDelay here by changing the DashedLine position to accommodate the delay given.
            newPosition += laserOnDelay * speed;

            if (newPosition != 0.0)
                Advance(newPosition);
        }

        var isOn = IsOn;
        // Gate switching is offset by its own latency: on-switches are issued gateSetup early and
        // off-switches gateHold late. The time is never earlier than the gate engine can accept.
        var tCur = t0 + (isOn ? -_gateSetup : _gateHold);
        tCur = FastMath.Max(tCur, Controller.Instance.GetNextPossibleTime(Engine.Gate));

        Controller.Instance.EnableGate(tCur, isOn);
    }

    /// <summary>
    /// Deactivates the DashedLine feature. The dash (or non-dash) has to be committed until this before deactivation.
    /// </summary>
    /// <param name="t1">The time to deactivate at.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Deactivate(double t1)
    {
        if (IsActive)
        {
            // Commits only up to the gate engine's minimum delay before t1. The pattern is then
            // advanced by the distance covered in that remaining delay, so the position stays
            // consistent.
            CommitDashUntil(t1 - Engines.MinDelayUs[Engine.Gate]);
            Advance(Engines.MinDelayUs[Engine.Gate] * _speed);
            _currentTime = t1;
            IsActive = false;
        }
        
        _prevIsActive = false;
    }

    /// <summary>
    /// Commit all dashes until the given time. (If the DashedLine feature makes the Gate signal flip.)
    /// </summary>
    /// <remarks>Has to be called before changing direction or inverse speed (= changing speed).</remarks>
    /// <param name="t1">The time to be committed until.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void AddDashUntil(double t1)
    {
        if (IsActive)
            CommitDashUntil(t1 - Engines.MinDelayUs[Engine.Gate]);
    }

    private void CommitDashUntil(double untilTime)
    {
        // Written with ! so that NaN times also return. A time at or before the current one does
        // nothing.
        if (!(untilTime > _currentTime))
            return;

        try
        {
            OnOffQueue.Clear();

            while (true)
            {
                // Despite the name this is a time, compared against the time left in the current
                // segment.
                var distanceRemaining = untilTime - _currentTime;
                double timeUntilNextGateStateChange = (_onOffPattern[Index] - PositionAtIndex) * _inverseSpeed;

                if (distanceRemaining < timeUntilNextGateStateChange)
                {
                    //Pattern didn't change in the up coming text
                    PositionAtIndex += distanceRemaining * _speed;
                    _currentTime = untilTime;
                    break;
                }

                //Change pattern
                Index = Index + 1;
                if (Index >= _onOffPattern.Length)
                    Index = 0;
                PositionAtIndex = 0;
                _currentTime += timeUntilNextGateStateChange;
                var isOn = IsOn;

                // Switch times are queued only while a power ramp is active. The queue is cleared
                // at the start of each commit, so it holds just the switches from the latest call.
                if (Controller.Instance.PowerRamp0.IsActive || Controller.Instance.PowerRamp1.IsActive)
                {
                    OnOffQueue.Enqueue(new KeyValuePair<double, bool>(_currentTime, isOn));
                }

                var t = _currentTime + (isOn ? -_gateSetup : _gateHold);
                t = Max(t, Controller.Instance.GetNextPossibleTime(Engine.Gate));

                Controller.Instance.EnableGate(t, isOn);
            }
        }
        catch (Exception ex)
        {
            throw new ExecutionException(
                $"Error adding Gate for DashedLine pattern at time={_currentTime} to time={untilTime}",
                ex);
        }
    }

    public void Pause()
    {
        // Pause and Resume are meant as a pair. A second Pause without a Resume overwrites the
        // saved state with false.
        _prevIsActive = IsActive;
        IsActive = false;
    }

    public void Resume()
    {
        IsActive = _prevIsActive;
        _prevIsActive = false;
    }
}
