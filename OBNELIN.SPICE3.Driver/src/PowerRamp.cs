using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.Driver
{
    /// <summary>
    /// Handler to create an interpolated power ramp on either Power0 or Power1.<br/>
    /// If you are creating a jump list read first the remarks of PowerJump() found inside Controller.
    /// </summary>
    public struct PowerRamp
    {
        /// <summary>
        /// Always Power0 or Power1; the constructor enforces this. The struct's default value
        /// leaves it unchecked.
        /// </summary>
        public readonly Engine  PowerEngine;

        /// <summary>
        /// Lead time subtracted from command start times so that the power change takes effect at
        /// the requested time.
        /// </summary>
        public double           PowerChangeSetup { get; set; }


        private double          _currentTime;

        private int             _remainingRampPulses;
        private long            _powerI;
        private long            _powerP;
        private long            _powerQ;
        private long            _powerR;

        private double _outputFrequency;
        private double _outputPeriod;

        /// <summary>
        /// The setter also caches the period. Setting the frequency to 0 makes the period infinite.
        /// </summary>
        public double OutputFrequency
        {
            get { return _outputFrequency; }
            private set
            {
                _outputFrequency = value;
                _outputPeriod = 1.0 / _outputFrequency;
            }
        }


        private bool            _isOn;


        internal ushort         LastPower { get; set; }

        public bool IsActive { get; private set; }


        /// <summary>
        /// Chaining to this() zeroes every field first, so a new ramp starts like Reset, except
        /// that _isOn is false.
        /// </summary>
        internal PowerRamp( Engine engine )
            : this()
        {
            if ( engine != Engine.Power0 && engine != Engine.Power1 )
                throw new ArgumentException( $"Selected Engine {engine} is not a PowerEngine!" );

            this.PowerEngine = engine;
        }



        public void Reset()
        {
            _currentTime             = 0;
            _remainingRampPulses     = 0;
            _powerI = _powerP = _powerQ = _powerR = 0;
            // A zero frequency makes AddRampCommit return straight away, because its pulse-count
            // test is always below 0.5.
            OutputFrequency          = 0; // => invalidates PW_delay by delete ramp
            LastPower                = 0;
            _isOn                    = true;

            IsActive                 = false;
        }


        public void Apply( double t0, ushort power, double changeRate )
        {
            // Handle time before t0 as already active:
            AddRampUntil( t0 );

            if ( changeRate <= 0 ) // => jump
            {
                // just add a normal power jump:
                double timeS = FastMath.Max( t0 - PowerChangeSetup, Controller.Instance.GetNextPossibleTime( PowerEngine ) );
                Controller.Instance.AddPower( timeS, power, PowerEngine );

                return;
            }

            IsActive = false;


            // The change rate is used as the output pulse frequency, capped at 0.1.
            OutputFrequency = FastMath.Min( changeRate, 0.1 );

            int delta_power = power - LastPower;
            var ramp_duration = (double)Math.Abs( delta_power ) / changeRate;

            // Number of output pulses rounded to nearest. For example, Δ = 100 at rate 0.05 gives
            // a duration of 2000 and 2000 × 0.05 = 100 pulses.
            _remainingRampPulses = (int)(ramp_duration * OutputFrequency + 0.5);

            // Ramps of one pulse or fewer are sent as a single jump, timed at the end of the ramp.
            if ( _remainingRampPulses <= 1 ) // => jump
            {
                _remainingRampPulses = 0;

                // just add a normal power jump:
                double timeS = FastMath.Max( t0 + ramp_duration - PowerChangeSetup, Controller.Instance.GetNextPossibleTime( PowerEngine ) );
                Controller.Instance.AddPower( timeS, power, PowerEngine );

                return;
            }
            
            _currentTime = t0;

            _powerI = delta_power / _remainingRampPulses;
            _powerQ = _remainingRampPulses;
            // Subtraction binds tighter than <<, so this is (delta − I·Q) × 2.
            _powerP = delta_power - _powerI * _powerQ << 1;
            _powerR = 0;

            _isOn = true;
        }


        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public void Activate( double t0 )
        {
            // Handle time before t0 as already active:
            _currentTime = t0;
            _isOn = true;

            // Stays inactive when nothing is pending. Activate alone never starts output without
            // an earlier Apply.
            IsActive = ( _remainingRampPulses > 0 );
        }


        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public void Deactivate( double t1 )
        {
            // Handle time before t1 as active and commit – otherwise just deactivate:
            if ( IsActive && t1 >= _currentTime )
            {
                AddRampCommit( t1 );

                IsActive = false;
            }
        }


        public void Cancel( double t1 )
        {
            // Commits up to one period before t1, so no pulse lands at or after the cancel time.
            Deactivate( t1 - _outputPeriod );

            _powerI = _powerP = _powerQ = _powerR = 0;
            _remainingRampPulses = 0;
        }


        // Only adds pulses if necessary, i.e. time before t1 is handled as active and commit:
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public void AddRampUntil( double t1 )
        {
            if ( IsActive && t1 >=_currentTime )
                AddRampCommit( t1 );
        }


        // Appends ramp from _currentTime until t1 to POWER_RAMP command stream – t1 "now":
        private void AddRampCommit( double t1 )
        {
            // Skips commits shorter than half a pulse period. This also covers a zero frequency.
            if ( (t1 - _currentTime) * OutputFrequency < 0.5 )
                return;

            double valueTime = _currentTime + _outputPeriod;
            double next_t1 = t1 + _outputPeriod;
            double toggleTime = next_t1;


            int blockSize = Controller.Instance.PowerFormatSelector.getPowerPulsesPerFrame( PowerEngine );
            int bitsPerSample = Controller.Instance.PowerFormatSelector.getBitsPerPowerValue( PowerEngine );
            ushort mask = Controller.Instance.PowerFormatSelector.getPowerMask( PowerEngine );

            int blockLevel = 0;
            uint blockValue = 0;


            int totalCount = 0;

            while ( _remainingRampPulses > 0 )
            {
                // Determine latest start of next block and check onOff-switches:
                Queue<KeyValuePair<double,bool>> onOffQueue = Controller.Instance.DashedLine.OnOffQueue;
                // Dash on/off switches due before the next value time are consumed. A switch
                // inside this span cuts it short, so on and off stretches are encoded separately.
                while ( onOffQueue.Count > 0 )
                {
                    KeyValuePair<double,bool> onOffSwitch = onOffQueue.Peek();
                    double stateSwitchTime = onOffSwitch.Key;

                    if ( valueTime >= stateSwitchTime )
                    {
                        _isOn = onOffSwitch.Value;
                        onOffQueue.Dequeue();
                    }
                    else if ( stateSwitchTime < next_t1 )
                    {
                        toggleTime = stateSwitchTime;
                        break;
                    }
                    else
                        break;
                }

                // A zero or negative count stops the loop even if ramp pulses remain. They stay
                // pending for the next commit.
                int pulseCount = (int)( ( toggleTime - valueTime ) * OutputFrequency + 0.5 );
                if ( pulseCount <= 0 )
                    break;

                // Pulses in an off stretch emit zeros and do not advance the ramp, so the ramp
                // resumes where it stopped once the dash turns on again.
                if ( !_isOn )
                {
                    totalCount += pulseCount;

                    while ( (--pulseCount) >= 0 )
                    {
                        blockValue >>= bitsPerSample;

                        if ( ++blockLevel >= blockSize )
                        {
                            blockLevel = 0;
                            Controller.Instance.WritePowerStream( blockValue, PowerEngine );
                            blockValue = 0;
                            // The break leaves the remaining off pulses to be written below as
                            // whole zero words after the partial block is flushed.
                            break;
                        }
                    }

                    if ( pulseCount >= blockSize )
                    {
                        do
                        {
                            Controller.Instance.WritePowerStream( 0, PowerEngine );
                            pulseCount -= blockSize;
                        }
                        while ( pulseCount >= blockSize );

                        // Assumes blockValue only had zeros shifted in, so only the level has to
                        // be restored.
                        blockLevel = pulseCount; // (pulseCount % blockSize)
                        blockValue = 0;
                    }
                    else if ( pulseCount > 0 )
                        blockLevel = pulseCount;
                }
                else
                {
                    // Determine number of pulses to commit (ramp might be shorter): 
                    pulseCount = Math.Min( pulseCount, _remainingRampPulses );
                    _remainingRampPulses -= pulseCount;


                    totalCount += pulseCount;

                    while ( (--pulseCount) >= 0 )
                    {
                        // Adds the integer step, then the error term R moves by P each pulse and
                        // is kept within ±Q. Overflow adds or removes one unit. With P = 4 and Q =
                        // 4 this adds 1 on every second pulse, so 4 pulses reach exactly +10.
                        LastPower += (ushort)_powerI;

                        _powerR += _powerP;

                        // Correct if error '_powerR' becomes too big:
                        if ( _powerR >= _powerQ )
                        {
                            _powerR -= _powerQ << 1;
                            ++LastPower;
                        }
                        else if ( _powerR <= -_powerQ )
                        {
                            _powerR += _powerQ << 1;
                            --LastPower;
                        }

                        blockValue >>= bitsPerSample;
                        // The mask keeps the top bits of the 16-bit power, so the shift by 16 puts
                        // each new sample at the top of the word and older ones shift right. The
                        // first sample ends at the low end once the block is full.
                        blockValue |= ( (uint)LastPower & (uint)mask ) << 16;

                        if ( ++blockLevel >= blockSize )
                        {
                            blockLevel = 0;
                            Controller.Instance.WritePowerStream( blockValue, PowerEngine );
                            blockValue = 0;
                        }
                    }
                }

                valueTime = toggleTime;
                toggleTime = next_t1;
            }


            // Internal commit of last level if remainder is not divisible by 16 
            if ( blockLevel > 0 )
            {
                // We have to shift data since shift register cannot reset to zero by writing zeros only.
                // So we shift zeros from the right for the remaining output pins.
                blockValue >>= ( 32 - blockLevel * bitsPerSample );

                // commit last memory position
                Controller.Instance.WritePowerStream( blockValue, PowerEngine );
            }


            // POWER_RAMP-command timing must always be Output Clk residual times period aligned:
            if ( totalCount > 0 ) // Note: there might be already an analog out frame...
            {
                // The ramp command starts one period after the last committed time, which matches
                // valueTime at the loop start.
                _currentTime += _outputPeriod;

                // remove 1 because of _cmdExecuteTime is already added within AddCommand
                double executeTime = ( totalCount - 1 ) * _outputPeriod;
                
                // subtract setup time only because _cmdExecuteTime was already added within AddCommand
                double startTime = _currentTime - PowerChangeSetup;

                // Ensure command starts at least at earliest start time:
                startTime = FastMath.Max( startTime, Controller.Instance.GetNextPossibleTime( PowerEngine ) );


                // The stream words must already be written before the command that plays them is
                // added. Keep this order.
                Controller.Instance.AddRampPower( startTime, executeTime, totalCount, PowerEngine );

                _currentTime += executeTime;
            }

            IsActive = ( _remainingRampPulses > 0 );
        }
    }
}
