/*
 * Base for elements that locate objects. It keeps parallel pixel and world result lists capped at
 * 20 entries, together with drawing settings (radius, line thickness, bounding box, verbose) that
 * are snapshot and restored around the settings dialog. Subclasses clear results with
 * ResetFoundObjects and then fill them with SetFoundObjects or AddFoundObjects. Readers get array
 * copies. CreateResultObjects turns the stored or given objects into IFoundObject results that
 * carry the filter fields, and the Calc methods scale marker sizes for the preview image.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace OBNELIN.Marker.JobElement.ImageProcessing
{
    public abstract class BaseImageProcessingSearcherElement : BaseImageProcessingVariationCapableElement
    {
        /// <summary>
        /// Cap for both lists; for example, a 21st AddFoundObjects call is ignored and
        /// SetFoundObjects keeps only the first 20 of each sequence.
        /// </summary>
        private const int _maxFoundObjects = 20;

        private bool _oldIsVerbose;
        private int _oldLineThickness;
        private int _oldRadius;
        private bool _oldIsBoundingBox;

        public int Radius { get; set; } = 3;
        public bool IsBoundingBox { get; set; } = true;

        /// <summary>
        /// World and pixel entries correspond by index; AddFoundObjects keeps that pairing, whereas
        /// SetFoundObjects truncates each input independently.
        /// </summary>
        List<BaseFoundImageProcessingObject> _foundObjectsWorld = new List<BaseFoundImageProcessingObject>();
        List<BaseFoundImageProcessingObject> _foundObjectsPixel = new List<BaseFoundImageProcessingObject>();

        protected BaseImageProcessingSearcherElement(BaseImageProcessingAutomation imageProcessingAutomation) : base(imageProcessingAutomation)
        {
        }

        /// <summary>
        /// The ROI index associated with this instance
        /// </summary>
        public int SearchNo { get; set; }

        protected void ResetFoundObjects()
        {
            _foundObjectsPixel.Clear();
            _foundObjectsWorld.Clear();
        }

        protected void SetFoundObjects(IEnumerable<BaseFoundImageProcessingObject> pixel, IEnumerable<BaseFoundImageProcessingObject> world)
        {
            _foundObjectsPixel = new List<BaseFoundImageProcessingObject>(pixel.Take(_maxFoundObjects));
            _foundObjectsWorld = new List<BaseFoundImageProcessingObject>(world.Take(_maxFoundObjects));
        }

        protected void AddFoundObjects(BaseFoundImageProcessingObject pixel, BaseFoundImageProcessingObject world)
        {
            // Only the pixel count is checked; both lists grow together here, so the world count
            // matches.
            if (_foundObjectsPixel.Count < _maxFoundObjects)
            {
                _foundObjectsPixel.Add(pixel);
                _foundObjectsWorld.Add(world);
            }
        }

        [JsonIgnore]
        public BaseFoundImageProcessingObject[] FoundObjectsWorld => _foundObjectsWorld.ToArray();

        [JsonIgnore]
        public BaseFoundImageProcessingObject[] FoundObjectsPixel => _foundObjectsPixel.ToArray();

        /// <summary>
        /// True only when exactly one world object is stored.
        /// </summary>
        [JsonIgnore]
        public override bool IsSingleObjectFound => FoundObjectsWorld?.Length == 1;

        public bool IsVerbose { get; set; }

        private int _lineThickness = 3;

        public int LineThickness
        {
            get => _lineThickness;
            set
            {
                // Values below 1 are clamped; for example, 0 or -5 becomes 1.
                _lineThickness = value >= 1 ? value : 1;
            }
        }

        protected override void SaveInputData()
        {
            base.SaveInputData();
            _oldIsVerbose = IsVerbose;
            _oldLineThickness = LineThickness;
            _oldRadius = Radius;
            _oldIsBoundingBox = IsBoundingBox;
        }

        protected override void RestoreInputData()
        {
            base.RestoreInputData();
            IsVerbose = _oldIsVerbose;
            // Restoring through the setter applies the clamp again.
            LineThickness = _oldLineThickness;
            Radius = _oldRadius;
            IsBoundingBox = _oldIsBoundingBox;
        }

        protected int CalcOptimizedLineThickness(int imageWidth, int imageHeight, int lineThickness)
        {
            /*
		      * Monitor images are scaled down to 318x240 px, if settings image size is larger, factor and set new lineThickness
		      * Circle always has a radius of 2 * Linethickness
		      */

            double optWidth = 318d;
            double optHeight = 240d;

            //correct line thickness for scaled down images to preview size

            var currentSize = System.Math.Sqrt(imageWidth * imageHeight);
            var optSize = System.Math.Sqrt(optWidth * optHeight);
            // Example: a 1280x960 image gives sqrt(1228800) ≈ 1108.5 against sqrt(318*240) ≈
            // 276.3, a ratio of about 4.01, so thickness 3 becomes 12; 100x100 with thickness 1
            // gives about 0.36, which rounds to 0.
            var optLineThickness = (int)System.Math.Round(lineThickness * currentSize / optSize);

            // Rounding can reach 0 for small images, so the result is raised to at least 1.
            if (optLineThickness <= 0) optLineThickness = 1;

            return optLineThickness;
        }

        /// <summary>
        /// The radius is twice the scaled thickness; for example, thickness 12 gives radius 24.
        /// </summary>
        protected int CalcCircleRadius(int optLineThickness) => 2 * optLineThickness;

        /// Get a list of result objects depending on the verbose status
        public IFoundObject[] CreateResultObjects<T>(bool isVerbose, string[] filterFields = null, IEnumerable<BaseFoundImageProcessingObject> worldObjects = null, IEnumerable<BaseFoundImageProcessingObject> pixelObjects = null) where  T : IFoundObject
        {
            // Null arguments fall back to the stored lists.
            IEnumerable<BaseFoundImageProcessingObject> wo = worldObjects ?? FoundObjectsWorld;

            var resultObjects = wo.OfType<T>().ToList();

            if (isVerbose)
            {
                IEnumerable<BaseFoundImageProcessingObject> fow = pixelObjects ?? FoundObjectsPixel;

                // Verbose output appends pixel objects after the world objects; for example, 2
                // world and 2 pixel objects give 4 results with the world objects first.
                resultObjects.AddRange(fow.OfType<T>());
            }

            var objects = new List<IFoundObject>();

            foreach (var foundObject in resultObjects)
            {
                if (foundObject is not IFoundObject foundObjectInterface) continue;

                // The filter is written onto the stored object itself, so it persists on that
                // object for later readers.
                foundObjectInterface.FilterFields = filterFields;
                objects.Add(foundObjectInterface);
            }

            return objects.ToArray();
        }
    }
}
