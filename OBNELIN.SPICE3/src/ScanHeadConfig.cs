using System;
using System.Linq;
using System.Runtime.Serialization;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3
{
    /// <summary>
    /// Settings of one scan head: field transform, per-axis parameters and field correction.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class ScanHeadConfig : ConfigBase
    {
        private const Int32 CurrentConfigVersion = 10;

        #region Properties
        /// <summary>
        /// Get or set the transformation matrix to convert GCS to FCS.
        /// </summary>
        [DataMember()]
        public Transform3D FieldTransform { get; set; }

        /// <summary>
        /// Get or set separate axis parameters.
        /// </summary>
        [DataMember]
        public AxisParameterSet [] Axes { get; set; }

        /// <summary>
        /// Enable or disable field correction (distortion).
        /// </summary>
        [DataMember()]
        public bool EnableFieldCorrection { get; set; }

        #endregion

        public ScanHeadConfig()
            : base(CurrentConfigVersion)
        {
            init();
        }

        /// <summary>
        /// Runs after loading so a stored transform cannot leave the mapping singular.
        /// </summary>
        [OnDeserialized()]
        private void SetValuesOnDeserialized(StreamingContext context)
        {
            // A near-zero Z scale would make the matrix non-invertible, so it is forced to 1.
            if (Math.Abs(FieldTransform[2, 2]) < 1e-9)
            {
                // avoid a singular matrix
                FieldTransform[2, 2] = 1;
            }
            // If the 2x2 XY block has a determinant near zero, for example [[1,2],[2,4]] giving
            // 1*4-2*2=0, the block is reset to identity.
            if (Math.Abs(FieldTransform[0, 0]*FieldTransform[1, 1] - FieldTransform[0, 1]*FieldTransform[1, 0]) < 1e-9)
            {
                FieldTransform[0, 0] = 1;
                FieldTransform[0, 1] = 0;
                FieldTransform[1, 0] = 0;
                FieldTransform[1, 1] = 1;
            }
        }

        /// <summary>
        /// Fills defaults before members are read, so members missing from older files keep these
        /// values.
        /// </summary>
        [OnDeserializing]
        private void SetValuesOnDeserializing(StreamingContext context)
        {
            //Set default values for unset properties
            init();
        }

        protected override void init()
        {
            FieldTransform = new Transform3D();
            // Three axes by default; resizeAxes later matches the count to the head format.
            initAxes(3);
            EnableFieldCorrection = false;
        }

        private void initAxes(int len)
        {
            Axes = new AxisParameterSet[len];
            for (int i = 0; i < this.Axes.Length; i++)
            {
                Axes[i] = new AxisParameterSet();
            }
        }

        /// <summary>
        /// resize or allocate Axes to match new scanhead format
        /// 
        /// will try to keep already defined axes
        /// </summary>
        /// <param name="format"></param>
        internal void resizeAxes(ScanHeadFormat format)
        {
            // Keeps the old array so existing axis settings survive the resize.
            AxisParameterSet[] tmpAxes = Axes;

            this.initAxes(ScannerConfig.GetAxisCount(format));

            if (tmpAxes != null)
            {
                // Only the first min(old,new) axes are kept; e.g. going from 5 to 3 axes drops the
                // last two, and from 3 to 4 adds one fresh default axis.
                for (int i = 0; i < Math.Min(this.Axes.Length, tmpAxes.Length); i++)
                {
                    this.Axes[i] = tmpAxes[i];
                }
            }
        }
    }
}
