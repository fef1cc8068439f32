using System;
using System.Xml.Serialization;
using System.Runtime.Serialization;

using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3
{

    [DataContractAttribute]
    public class WobbleSettings : ConfigBase
    {
        #region Constructors and Destructors

        /// <summary>
        /// Passed to the base class as this schema version; raise it when serialized members
        /// change.
        /// </summary>
        private const int CurrentConfigVersion = 1;
        public WobbleSettings() : base(CurrentConfigVersion)
        {
            this.init();
        }

        #endregion

        #region Public Properties

        [DataMemberAttribute]
        public Point2D Amplitude { get; set; }

        [DataMemberAttribute]
        public Point2D Frequency { get; set; }

        [DataMemberAttribute]
        public Point2D Phase { get; set; }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Sets up the configuration, if no file was available.
        /// </summary>
        protected override void init()
        {
            this.Amplitude = new Point2D(0, 0);
            // Frequencies start slightly above zero rather than at zero, with amplitude zero, so
            // the default produces no wobble.
            this.Frequency = new Point2D(0.0001, 0.0001);
            // A pi/2 phase shift on Y with equal X and Y settings traces a circle.
            this.Phase = new Point2D(0, Math.PI / 2);
        }

        /// <summary>
        /// Configures a circle (amplitude and phase are equal in both dirctions and phase are shifted by pi/2.
        /// </summary>
        /// <param name="amplitude">Desired amplitude</param>
        /// <param name="frequency">Desired fequency</param>
        public void SetCircle(double amplitude, double frequency)
        {
            this.Amplitude = new Point2D(amplitude, amplitude);
            this.Frequency = new Point2D(frequency, frequency);
            this.Phase = new Point2D(0, Math.PI / 2);
        }

        /// <summary>
        /// Configures an eight figure, which is rotated by pi/2
        /// </summary>
        /// <param name="amplitude">Desired amplitude</param>
        /// <param name="baseFrequency">Desired base frequency (y frequency is twice the base frequency</param>
        public void SetEight(Point2D amplitude, double baseFrequency)
        {
            this.Amplitude = amplitude;
            // Y runs at twice the X frequency with equal phases, e.g. base 100 gives X 100 and Y
            // 200, tracing a figure eight.
            this.Frequency = new Point2D(baseFrequency, 2 * baseFrequency);
            this.Phase = new Point2D(0, 0);
        }

        #endregion
    }
}
