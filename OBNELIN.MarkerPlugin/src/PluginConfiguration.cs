/*
 * Holds the plugin's configuration state: remembered file and folder locations, import defaults
 * for vector graphics, solids and bitmaps, and the barcode types used last. Vector graphic and
 * solid defaults share an abstract base with scaling, centering, flipping and Z reference options;
 * VectorGraphicDefaults adds flags for cleanup and optimization, and SolidDefaults adds layer
 * settings. BitmapDefaults does not share that base. Each group is created along with the
 * configuration and exposed get-only, so callers change the group's properties in place instead of
 * swapping the group.
 */
using System.Collections.Generic;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.MarkerPlugin {

  public class PluginConfiguration {

    /// <summary>
    /// Get-only and created by its initializer, so it is non-null for the object's lifetime.
    /// </summary>
    public Paths LastUsedPaths { get; } = new Paths();

    public VectorGraphicDefaults VectorGraphic { get; } = new VectorGraphicDefaults();

    public SolidDefaults Solid { get; } = new SolidDefaults();

    public BitmapDefaults Bitmap { get; } = new BitmapDefaults();

    /// <summary>
    /// Unlike the groups above this has a setter, so a caller can replace the list, or set it to
    /// null; the initializer only supplies an empty starting list.
    /// </summary>
    public List<string> LastUsedBarcodeTypes { get; set; } =
      new List<string>();

    /// <summary>
    /// Remembered locations, either as a single string or as a list of several; the string members
    /// start null except FieldCorrection.
    /// </summary>
    public class Paths {

      /// <summary>
      /// Only path with a default: a fixed absolute Windows folder. The other string paths begin as
      /// null, so code that reads them must handle null.
      /// </summary>
      public string FieldCorrection { get; set; } =
        @"C:\Documents and Settings\All Users\Application Data\OBNELIN\Correction Files";

      public string PowerCorrection { get; set; }

      public string PowerCalibration { get; set; }

      public List<string> VectorGraphics { get; set; } = new List<string>();

      public string VectorGraphic { get; set; }

      public string Drill { get; set; }

      public List<string> Bitmaps { get; set; } = new List<string>();

      public List<string> Solids { get; set; } = new List<string>();

      public string Solid { get; set; }

      public string CameraCalibration { get; set; }

      public string RegionOfInterest { get; set; }

    }

    /// <summary>
    /// Abstract, so it is only ever used through VectorGraphicDefaults and SolidDefaults; settings
    /// changed here affect both kinds of import.
    /// </summary>
    public abstract class BaseVectorGraphicDefaults {

      public bool ScaleToSize { get; set; }

      public bool Center { get; set; }

      public bool FlipHorizontally { get; set; }

      public bool FlipVertically { get; set; }

      public bool FlipZ { get; set; }

      public double ScaleSize { get; set; } = 100000;

      public double UnitScale { get; set; } = 1;

      public double Unit { get; set; } = 1000;

      public double ZReference { get; set; }

      /// <summary>
      /// Left at the enum's default value, since no initializer is given.
      /// </summary>
      public ZRefereceMode ZAlignment { get; set; }

    }

    /// <summary>
    /// Every flag in this class starts false except TextAsVectors, and SortDirection starts at 0.
    /// </summary>
    public class VectorGraphicDefaults : BaseVectorGraphicDefaults {

      public bool OverwritePens { get; set; }

      public bool SinglePen { get; set; }

      public bool SortVectors { get; set; }

      public bool SortVectorsByDirection { get; set; }

      public double SortDirection { get; set; }

      public bool ImportHiddenElements { get; set; }

      /// <summary>
      /// The only flag here with a true default, so text is turned into vectors unless a caller
      /// switches it off.
      /// </summary>
      public bool TextAsVectors { get; set; } = true;

      public bool ClosePaths { get; set; }

      public bool CloseGaps { get; set; }

      public bool ChangeOrientation { get; set; }

      public bool SetZCoordinatesToZero { get; set; }

      public bool RemoveDrills { get; set; }

      public bool RemoveDuplicates { get; set; }

      public bool RemoveStraightPoints { get; set; }

      public bool ReplaceStraightCurvesByLines { get; set; }

      public bool ReplaceArcsByCubicCurves { get; set; }

      public bool ConcatenateStraightLines { get; set; }

      public bool ConcatenateSimilarArcs { get; set; }

      public bool JoinLayers { get; set; }

      public bool GroupPathsByPen { get; set; }

      public bool JoinTouchingPaths { get; set; }

      public bool OptimizationsExpanded { get; set; }

    }

    /// <summary>
    /// Adds the settings for slicing into layers to the shared vector options: processing starts
    /// layer by layer, DeltaZ is 100, and FirstLayerOffset is 0.
    /// </summary>
    public class SolidDefaults : BaseVectorGraphicDefaults {

      public ProcessingOrder ProcessingOrder { get; set; } = ProcessingOrder.LayerByLayer;

      public double DeltaZ { get; set; } = 100;

      public double FirstLayerOffset { get; set; }

      public bool IsNegative { get; set; }

    }

    /// <summary>
    /// Standalone group; it shares none of the vector scaling or flip options.
    /// </summary>
    public class BitmapDefaults {

      public BitmapMode BitmapMode { get; set; } = BitmapMode.Mode2D;

      public bool Bidirectional { get; set; }

      public ScanDirection ScanDirection { get; set; } = ScanDirection.Horizontal;

      public bool InvertPixel { get; set; }

      public bool KeepSize { get; set; }

      /// <summary>
      /// MaxPower starts at 1 and MinPower at 0.
      /// </summary>
      public double MaxPower { get; set; } = 1;
      
      public double MinPower { get; set; }

      public double ExposureTime { get; set; } = 50;
      
      public bool TrimScanLine { get; set; }

      public ModulationType ModulationType { get; set; } = ModulationType.Continuous;

      /// <summary>
      /// The single-value GlmSharp constructor fills both components, so the default is 96 on x and
      /// on y.
      /// </summary>
      public GlmSharp.dvec2 Dpi { get; set; } = new GlmSharp.dvec2( 96 );
      
      /// <summary>
      /// Stored as a byte, so the range is 0 to 255, and the default 255 is the largest value it
      /// can hold.
      /// </summary>
      public byte WhitePixelThreshold { get; set; } = 255;

    }

  }

}
