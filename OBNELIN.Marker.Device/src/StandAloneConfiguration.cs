using OBNELIN.Marker.Device.IOController;
using System;
using System.Collections.Generic;

namespace OBNELIN.Marker.Device
{
    public class StandAloneConfiguration
    {
        /// <summary>
        /// Laser arm mode for the stand alone job
        /// </summary>
        public enum LaserArmMode
        {
            /// <summary>
            /// Do not arm the laser. Assume the customer uses external shutters.
            /// </summary>
            Disabled = 0,

            /// <summary>
            /// Arm laser if it's disarmed. Standard process uses CtrlLaser which processes a few special commands. 
            /// </summary>
            Enabled = 1,

            /// <summary>
            /// Arm laser if it's disarmed. Double Edge mode (three-wire contact) uses different commands. 
            /// </summary>
            DoubleEdge = 2
        }

        public class ErrorConfiguration
        {
            /// <summary>
            /// When a mark error occurs, wait DelayOnError amount of time. 
            /// </summary>
            public double DelayOnError { get; set; }


            public bool RestartOnError { get; set; } = true;

            /// <summary>
            /// When an mark error occurs write given value to port. 
            /// </summary>
            public bool DoWritePort { get; set; }

            /// <summary>
            /// Value to be written to port.
            /// </summary>
            public uint WritePortValue { get; set; }

            public PortDefinition WritePort { get; set; }

            /// <summary>
            /// When an mark error occurs disarm the laser. 
            /// </summary>
            public bool DisarmLaser { get; set; }

            /// <summary>
            /// Enable pulse 
            /// </summary>
            public bool EnablePulse { get; set; } = true;

            /// <summary>
            /// Pulse width
            /// </summary>
            public double PulseWidth { get; set; } = 100;

            /// <summary>
            /// Enable setup time
            /// </summary>
            public bool EnableSetupTime { get; set; } = true;

            /// <summary>
            /// Enabled setup time duration
            /// </summary>
            public int SetupTime { get; set; } = 100;
        }

        public class StandAloneJob
        {
            /// <summary>
            /// Enable binning for the jobs to be marked
            /// </summary>
            public bool UseBinning { get; set; }

            /// <summary>
            /// Defaults to 0 when no list ID is set.
            /// </summary>
            public int ListID { get; set; } = 0;

            public uint PortValue { get; set; }

            public string Path { get; set; }
        }

        /// <summary>
        /// Each new instance gets a fresh ID; a deserializer that sets ID replaces it.
        /// </summary>
        public Guid ID { get; set; } = Guid.NewGuid();

        public string Name { get; set; }

        public bool RunSequential { get; set; }

        /// <summary>
        /// Starts empty rather than null, so callers can add jobs without a null check.
        /// </summary>
        public List<StandAloneJob> JobLists { get; set; } = new List<StandAloneJob>();

        public bool WaitStart { get; set; } = true;

        public bool UseProcessTransformationQueue { get; set; }

        /// <summary>
        /// Get-only and created once, so the error settings object is never replaced; only its
        /// properties can change.
        /// </summary>
        public ErrorConfiguration Error { get; } = new ErrorConfiguration();

        /// <summary>
        /// Defines how the laser is armed and disarmed.
        /// </summary>
        public LaserArmMode ArmLaser { get; set; } = LaserArmMode.Enabled;

        /// <summary>
        /// Port used to arm/disarm the laser.
        /// Valid only when ArmLaser is not set to 'Disabled'.
        /// </summary>
        public PortDefinition Port { get; set; }

        /// <summary>
        /// Enable the stand alone job
        /// </summary>
        public bool Enable { get; set; }
    }
}
