using GlmSharp;
using System;
using System.Linq;
using System.Windows.Media;

namespace OBNELIN.Marker.JobElement.ImageProcessing
{
    /// <summary>
    /// Base type for one object found by an image search, holding geometry in either pixel or
    /// millimetre units as given by ObjectUnit.
    /// </summary>
    public class BaseFoundImageProcessingObject
    {
        public static string[] NoFilter = { "none" };

        protected dvec3? _center = null;
        protected double? _area = null;
        protected double? _angle = null;
        protected double? _length = null;
        private  Color? _objectColor = null;

        /// <summary>
        /// The ROI index associated with the ImageProcessingAutomation, Note: this field is used to identify a object result
        /// within an ImageProcessingElementResult
        /// </summary>
        public int SearchNo { get; set; }

        /// <summary>
        /// Center, Length and Area keep their own storage; the copy constructor fills both them and
        /// the protected nullable fields that subclasses cache in.
        /// </summary>
        public virtual dvec3 Center { get; internal set; }
        public virtual double DistanceToOrigin => Center.Length;

        public virtual double Length { get; internal set; }
        public virtual double Area { get; internal set; }

        public virtual double Angle { get; set; } = 0;
        public virtual dvec2 Size { get; set; } = new dvec2(0d);
        public int ImageIndex { get; set; } = -1;

        public enum FoundObjectUnits { Pixel, MilliMeter };

        public FoundObjectUnits ObjectUnit { get; set; } = FoundObjectUnits.Pixel;

        /// <summary>
        /// Center of the ROI (specified via the ImageProcessingAutomation that was used to create the object
        /// </summary>
        public dvec3 RoiCenter { get; set; }
        /// <summary>
        /// Distance to the center of the ROI
        /// RoiCenter - Center
        /// </summary>
        public double DistanceToRoiCenter => (RoiCenter - Center).Length;

        public Color? ObjectColor { get => _objectColor; set => _objectColor = value; }

        public BaseFoundImageProcessingObject() { }

        /// <summary>
        /// Copies values from another found object; Center and Size are copied into new vectors,
        /// and RoiCenter is not copied.
        /// </summary>
        public BaseFoundImageProcessingObject(BaseFoundImageProcessingObject other)
        {
            SearchNo = other.SearchNo;
            _center = new dvec3(other.Center);
            _area = other.Area;
            _angle = other.Angle;
            _length = other.Length;
            Center = new dvec3(other.Center);
            Area = other.Area;
            Length = other.Length;
            Angle = other.Angle;
            Size = new dvec2(other.Size);
            ImageIndex = other.ImageIndex;
            _objectColor = other.ObjectColor;
            ObjectUnit = other.ObjectUnit;
        }

        public virtual BaseFoundImageProcessingObject CloneDeep()
        {
            return new BaseFoundImageProcessingObject(this);
        }

        /// <summary>
        /// With millimetre units the factor is 1000, so 0.5 mm scales to 500; pixel units keep a
        /// factor of 1.
        /// </summary>
        protected double UnitFactor => ObjectUnit == FoundObjectUnits.MilliMeter ? 1000 : 1;

        public string ToString()
        {
            throw new NotImplementedException("Please override in subclasses");
        }

        /// <summary>
        /// A null or empty filter list accepts every property. Otherwise a property whose name is
        /// not in the list has its name and value cleared, which makes IsFilterable false for it.
        /// </summary>
        protected bool SetFilter(string[] filterFields, ref FoundObjectProperty objectToCheck)
        {
            if (filterFields == null || filterFields.Length == 0) return true;

            var filterIsSet = filterFields.Contains(objectToCheck.PropertyName);

            if (!filterIsSet)
            {
                objectToCheck.PropertyName = null;
                objectToCheck.PropertyValue = null;
            }

            return filterIsSet;
        }

        /// <summary>
        /// Each axis is compared on its own against delta, so this is a box test and not a distance
        /// test: centers 0.9 apart in both x and y pass with delta 1.
        /// </summary>
        public bool IsCenterEqual(BaseFoundImageProcessingObject fo, double delta)
        {
            bool isObjectEqual = true;

            isObjectEqual &= Math.Abs(Center.x - fo.Center.x) <= delta;
            isObjectEqual &= Math.Abs(Center.y - fo.Center.y) <= delta;
            isObjectEqual &= Math.Abs(Center.z - fo.Center.z) <= delta;

            return isObjectEqual;
        }
    }
}
