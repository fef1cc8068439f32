/*
 * Holds one tile of a tiled layout: its grid position and tile counts as integer vectors, a model
 * matrix, a boundary, a skip flag and the tiled element's holder, plus a tag and iteration number.
 */
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.Marker.JobElement {
  public class TileItem {
    public string Tag { get; set; }
    public int Iteration { get; set; }
    
    public GlmSharp.dmat4 ModelMatrix { get; set; }
    
    public Cuboid Boundary { get; set; }
    public GlmSharp.ivec3 Position { get; set; }
    public GlmSharp.ivec3 TileCount { get; set; }
    
    public bool IsSkipped { get; set; }
    
    public JobElementHolder TiledJobElementHolder { get; set; }
    
    /// <summary>
    /// Copies every property from source and returns this for chaining; the holder reference is
    /// shared, not cloned.
    /// </summary>
    public TileItem CopyFrom(TileItem source) {
      Tag = source.Tag;
      Iteration = source.Iteration;
      ModelMatrix = source.ModelMatrix;
      Boundary = source.Boundary;
      Position = source.Position;
      TileCount = source.TileCount;
      IsSkipped = source.IsSkipped;
      TiledJobElementHolder = source.TiledJobElementHolder;

      return this;
    }

    public override string ToString() {
      return $"{Position} => {IsSkipped}, ({ModelMatrix.Column3.xy}) : {Boundary}";
    }
  }
}
