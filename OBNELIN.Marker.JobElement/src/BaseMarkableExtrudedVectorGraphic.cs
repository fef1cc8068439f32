using System.IO;
using System.Linq;
using GlmSharp;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Importer;

namespace OBNELIN.Marker.JobElement
{
    /// <summary>
    /// Represents the combination model of a markable vector graphic that has a 2D contour that is extruded along a Z axis, with optional Z shifting at the beginning.
    /// </summary>
	public abstract class BaseMarkableExtrudedVectorGraphic : BaseMultiCrossSectionVectorGraphic
    {
        /// <summary>
        /// Gets or sets the contour layer with the vector graphic to which calculations are being performed.
        /// </summary>
        public VectorGraphicLayer Contour { get; set; }

        /// <summary>
        /// Gets or sets the import settings.
        /// </summary>
        /// <value>
        /// The import settings.
        /// </value>
        protected ImportSettings ImportSettings { get; set; }

        /// <summary>
        /// Gets or sets the chamfer top.
        /// </summary>
        /// <value>
        /// The chamfer top.
        /// </value>
        public Chamfer TopChamfer { get; set; } = new Chamfer();
        /// <summary>
        /// Gets or sets the chamfer bottom.
        /// </summary>
        /// <value>
        /// The chamfer bottom.
        /// </value>
        public Chamfer BottomChamfer { get; set; } = new Chamfer();

        /// <summary>
        /// Gets or sets the starting point shift.
        /// </summary>
        /// <value>
        /// The starting point shift.
        /// </value>
        public double StartingPointShift { get; set; } = 1000;

        /// <summary>
        /// Gets or sets the count of extruded slices, without the chamfer layers.
        /// </summary>
        /// <value>
        /// The quantity of extruded slices.
        /// </value>
        public int ExtrudedSliceCount { get; set; } = 100;
		
        /// <summary>
        /// Gets the total slice count, including the enabled chamfer layers.
        /// </summary>
        /// <value>
        /// The total slice count.
        /// </value>
        public override int SliceCount => ExtrudedSliceCount + (TopChamfer.IsEnabled ? TopChamfer.LayerCount : 0) + (BottomChamfer.IsEnabled ? BottomChamfer.LayerCount : 0);
        
        private readonly VectorGraphicRenderer _vectorGraphicRenderer;

        private readonly VectorGraphicImporter _importer = new VectorGraphicImporter();

        /// <summary>
        /// The job element manager
        /// </summary>
        protected IJobElementManager JobElementManager { get; private set; }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="BaseMarkableExtrudedVectorGraphic"/> class.
        /// </summary>
        protected BaseMarkableExtrudedVectorGraphic()
        {
            // Initialize non-disposable children
            Contour = LayerFactory.Invoke();
            JobElementManager = InstanceResolver.Create<IJobElementManager>();

            // Dependency-injection instantiate methods
            _vectorGraphicRenderer = InstanceResolver.Create<VectorGraphicRenderer>();
        }

        /// <summary>
        /// Determines whether this instance is empty.
        /// </summary>
        public override bool IsEmpty() => Contour?.IsEmpty() ?? true;

        /// <summary>
        /// Imports a vector graphic from file.
        /// </summary>
        /// <param name="settings">The settings to be used when importing the vector graphic.</param>
        /// <returns>The information of any unimported or unsupported content in the vector graphic, or <c>null</c>.</returns>
        public virtual string ImportVectorGraphic(ImportSettings settings)
        {
            // Joining layers makes a multilayer DXF import as a single layer, so taking only the
            // first layer below keeps all of its content.
            settings.OptimizationSettings.JoinLayers = true;// using join because of the way multilayer DXF files are handled
            settings.TextAsVectors = true; // Import text
            string exportMessage;
            // If the import returns no layer, an empty layer is used, so Contour is not left null
            // and IsEmpty reports true.
            Contour = _importer.Import(settings, VectorGraphicEngine.PenSet, out exportMessage).FirstOrDefault() ?? LayerFactory();
            PostImport(settings);
            // Open paths are kept, but the user is told that only closed paths get shifted.
            if (Contour?.Paths.Any(x => !x.IsClosed) == true)
            {
                string message = "Not all paths are closed. Only closed paths will be shifted.";
                if (string.IsNullOrEmpty(exportMessage)) exportMessage = message;
                else exportMessage += "\n" + message;
            }

            // Stored only after the import succeeds, so a failed import keeps the previous
            // settings.
            ImportSettings = settings;
            return exportMessage;
        }

        /// <summary>
        /// Posts the import action.
        /// </summary>
        /// <param name="settings">The settings.</param>
        protected virtual void PostImport(ImportSettings settings)
        {
        }

        /// <summary>
        /// Gets the import settings.
        /// </summary>
        /// <returns>The import settings.</returns>
        public ImportSettings GetImportSettings() => ImportSettings;

        /// <summary>
        /// Gets the transformed bounding box.
        /// </summary>
        /// <param name="transformation">The transformation.</param>
        /// <returns>The transformed bounding box.</returns>
        protected override Cuboid GetTransformedBoundingBox(dmat4 transformation)
        {
            // An empty contour gives an empty box instead of a box measured over paths that do not
            // exist.
            if (IsEmpty()) return new Cuboid();
            Cuboid result = _vectorGraphicRenderer.GetBoundingBox(transformation, Contour.Paths);
            // The extrusion adds height over SliceCount - 1 steps, so 100 slices with DeltaZ 10
            // add 990.
            double height = (SliceCount - 1) * DeltaZ;
            result.SizeZ += height;
            // Top-down processing moves away from the contour plane in negative Z, so the box is
            // lowered by the same height.
            if (ProcessingOrder == ProcessingOrder.TopDown) result.Z -= height;
            return result;
        }

        /// <summary>
        /// Disposes the object, with parameter to mark whether it is disposed from explicit code or by destructor call.
        /// </summary>
        /// <param name="disposing"><c>true</c> if disposed directly from code; otherwise, <c>false</c>.</param>
        protected override void Dispose(bool disposing)
        {
            // Contour is disposed before base.Dispose and is set to null, so IsEmpty reports true
            // afterwards.
            Contour.Dispose();
            Contour = null;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Holds the settings of a chamfer at the top or bottom of the extrusion.
        /// </summary>
        public class Chamfer
        {
            /// <summary>
            /// Gets or sets the layer count.
            /// </summary>
            /// <value>
            /// The layer count.
            /// </value>
            public int LayerCount { get; set; } = 10;
            /// <summary>
            /// Gets or sets a value indicating whether this instance is enabled.
            /// </summary>
            /// <value>
            /// <c>true</c> if this instance is enabled; otherwise, <c>false</c>.
            /// </value>
            public bool IsEnabled { get; set; }
            /// <summary>
            /// Gets or sets the count.
            /// </summary>
            /// <value>
            /// The count.
            /// </value>
            public int Count { get; set; } = 10;
            /// <summary>
            /// Gets or sets the pitch.
            /// </summary>
            /// <value>
            /// The pitch.
            /// </value>
            public double Pitch { get; set; } = 100;
            /// <summary>
            /// Gets or sets the layer offset.
            /// </summary>
            /// <value>
            /// The layer offset.
            /// </value>
            public int LayerOffset { get; set; }
        }
    }
}
