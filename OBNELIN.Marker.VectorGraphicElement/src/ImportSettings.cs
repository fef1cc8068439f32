/*
 * Describes how a file is imported. BaseImportSettings holds the path, scaling, flipping,
 * centering and Z reference options shared by both kinds, ImportSettings adds vector-specific
 * options, and SolidImportSettings adds none.
 */
using OBNELIN.Marker.Configuration;

namespace OBNELIN.Marker.VectorGraphicElement
{
  public abstract class BaseImportSettings
  {
    public string FilePath { get; set; }
    public double UnitScale { get; set; } = 1;
    public bool TextAsVectors { get; set; } = true;
    public double? ScaleSize { get; set; }
    public bool FlipHorizontally { get; set; }
    public bool FlipVertically { get; set; }
    public bool FlipZ { get; set; }
    public bool Center { get; set; }
    public double ZReference { get; set; }
    public ZRefereceMode ZAlignment { get; set; }
  }

  public class ImportSettings : BaseImportSettings
  {
    public bool Append { get; set; }
    public bool ImportHiddenElements { get; set; }
    /// <summary>
    /// Get-only and created per instance, so callers change its members instead of replacing it.
    /// </summary>
    public OptimizationSettings OptimizationSettings { get; } = new OptimizationSettings();
    public bool OverwritePens { get; set; }
    public bool SinglePen { get; set; }
  }

  public class SolidImportSettings : BaseImportSettings
  {
  }

}
