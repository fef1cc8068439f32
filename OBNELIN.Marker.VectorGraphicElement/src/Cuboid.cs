/*
 * Models an axis-aligned box by its minimum corner (X, Y, Z) and its extents, plus a corner radius
 * that rounds only the edges parallel to Z, since the rounding tests use XY distances alone.
 * Origin, Size, Center and the named corners are rebuilt from the six scalar fields on each read,
 * and the vector setters write back into those fields. The containment and separation tests share
 * one small tolerance, so points on a face or just past it count as inside. Scale and Transform
 * change this instance, while UnionWith and IntersectWith return new boxes.
 */
using System;
using GlmSharp;

namespace OBNELIN.Marker.VectorGraphicElement
{
  public class Cuboid
  {

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    public double SizeX { get; set; }
    public double SizeY { get; set; }
    public double SizeZ { get; set; }

    /// <summary>
    /// The getter builds a new vector on each call, so changing a component of the returned value
    /// does not move the box; assign the whole property instead.
    /// </summary>
    public dvec3 Origin 
    { 
      get => new dvec3(X, Y, Z); 
      set { X = value.x; Y = value.y; Z = value.z; }
    }

    public dvec3 Size 
    { 
      get => new dvec3(SizeX, SizeY, SizeZ); 
      set { SizeX = value.x; SizeY = value.y; SizeZ = value.z; } 
    }


    public double Volume { get => SizeX * SizeY * SizeZ;}
    public double XYArea { get => SizeX * SizeY; }

    /// <summary>
    /// The midpoint along X: X = 2 with SizeX = 6 gives 5.
    /// </summary>
    public double CenterX { get => X + SizeX / 2.0; }
    public double CenterY { get => Y + SizeY / 2.0; }
    public double CenterZ { get => Z + SizeZ / 2.0; }
    public dvec3 Center { get => new dvec3(CenterX, CenterY, CenterZ); }


    /// <summary>
    /// Each Min/Max triple picks x, y, z in that order: Min keeps the origin coordinate and Max
    /// adds the extent, so MaxMinMax is (X + SizeX, Y, Z + SizeZ).
    /// </summary>
    public dvec3 MaxMaxMax { get => Origin + Size; }
    public dvec3 MinMinMin { get => Origin; }
    public dvec3 MinMaxMin { get => new dvec3(X, Y + SizeY, Z); }
    public dvec3 MaxMaxMin { get => new dvec3(X + SizeX, Y + SizeY, Z); }
    public dvec3 MaxMinMin { get => new dvec3(X + SizeX, Y, Z); }
    public dvec3 MinMinMax { get => new dvec3(X, Y, Z + SizeZ); }
    public dvec3 MaxMinMax { get => new dvec3(X + SizeX, Y, Z + SizeZ); }
    public dvec3 MinMaxMax { get => new dvec3(X, Y + SizeY, Z + SizeZ); }

    public double CornerRadius { get; set; }

    /// <summary>
    /// The tolerance that Contains, IsSeparatedCuboid and IsSizeEqual share.
    /// </summary>
    private readonly double _delta = 0.0005;

    public Cuboid(double x = 0.0, double y = 0.0, double z = 0.0, double sx = 0.0, double sy = 0.0, double sz = 0.0)
    {
      this.X = x; this.Y = y; this.Z = z;
      this.SizeX = sx; this.SizeY = sy; this.SizeZ = sz;
    }

    /// <summary>
    /// Creates Cuboid from center and size values.
    /// </summary>
    /// <param name="center">The center.</param>
    /// <param name="size">The size.</param>
    public Cuboid(dvec3 center, dvec3 size)
    {
      // The center minus half the size gives the minimum corner: center x 10 with size x 4 gives X
      // = 8.
      X = center.x - size.x / 2;
      Y = center.y - size.y / 2;
      Z = center.z - size.z / 2;
      SizeX = size.x;
      SizeY = size.y;
      SizeZ = size.z;
    }

    /// <summary>
    /// Only position and size are copied, so CornerRadius stays 0 here, while CopyFrom also copies
    /// the radius.
    /// </summary>
    public Cuboid(Cuboid source)
    {
      this.Origin = source.Origin;
      this.Size = source.Size;
    }

    /// <summary>
    /// Bit 0 of i selects the far X side, bit 1 the far Y side and bit 2 the far Z side, so i = 5
    /// (binary 101) gives (X + SizeX, Y, Z + SizeZ). This order differs from GetCorners.
    /// </summary>
    public dvec3 this[int i]
    {
      get
      {
        if (i < 0 || i > 7) throw new ArgumentException("Index must be in the range from 0 to 7.");
        var d0 = i & 1;
        var d1 = (i >> 1) & 1;
        var d2 = (i >> 2) & 1;
        return Origin + new dvec3(d0, d1, d2) * Size;
      }
    }

    public Cuboid()
    {

    }

    /// <summary>
    /// Origin is scaled too, so the box scales about the world origin and not about its own center.
    /// Origin x 2 with size x 1, scaled by 2, becomes origin 4 and size 2.
    /// </summary>
    public void Scale(dvec3 scale)
    {
      this.Size *= scale;
      this.Origin *= scale;
    }

    /// <summary>
    /// A z factor of 1 leaves Z and SizeZ unchanged.
    /// </summary>
    public void Scale(dvec2 scale) => this.Scale(new dvec3(scale, 1));

    public bool Contains(dvec3 point)
    {
      // The strict comparisons are widened by _delta on both sides, so a point lying exactly on a
      // face is inside.
      bool withinCube = point.x > X - _delta && point.x < X + SizeX + _delta &&
                        point.y > Y - _delta && point.y < Y + SizeY + _delta &&
                        point.z > Z - _delta && point.z < Z + SizeZ + _delta;
      if (!withinCube) return false;
      else if (CornerRadius > 0)
      {
        // If either coordinate falls in the straight band between the arcs, the point is inside.
        // Otherwise inner becomes the nearest arc center. For a 10×10 box at 0 with radius 2,
        // point (0.5, 0.5) has inner (2, 2), lies about 2.12 away, and is outside.
        dvec2 inner;
        if (point.x < X + CornerRadius) inner.x = X + CornerRadius;
        else if (point.x > X + SizeX - CornerRadius) inner.x = X + SizeX - CornerRadius;
        else return true;
        if (point.y < Y + CornerRadius) inner.y = Y + CornerRadius;
        else if (point.y > Y + SizeY - CornerRadius) inner.y = Y + SizeY - CornerRadius;
        else return true;
        return (point.xy - inner).Length <= CornerRadius + _delta;
      }
      else return true;
    }

    /// <summary>
    /// A null argument gives false. Only the minimum and maximum corners of the other box are
    /// tested.
    /// </summary>
    public bool Contains(Cuboid cuboid)
    {
      if (cuboid == null) return false;

      var containsMin = this.Contains(cuboid.Origin);
      var containsMax = this.Contains(cuboid.MaxMaxMax);

      return (containsMin && containsMax);
    }

    private dvec3[] GetCorners(Cuboid cuboid)
    {
      // The bottom face (z = Z) runs counterclockwise from the origin, then the top face follows
      // in the same order.
      var corners = new dvec3[] { cuboid.MinMinMin, cuboid.MaxMinMin ,cuboid.MaxMaxMin,cuboid.MinMaxMin,
      cuboid.MinMinMax, cuboid.MaxMinMax, cuboid.MaxMaxMax, cuboid.MinMaxMax };
      return corners;
    }

    /// <summary>
    /// These three tests inherit the tolerance and corner rounding of Contains(dvec3).
    /// </summary>
    public bool IsNoCornerInCuboid(Cuboid cuboid)
    {
      var corners = GetCorners(cuboid);
      foreach (var c in corners) if (Contains(c)) return false;
      return true;
    }

    public bool IsAnyCornerInCuboid(Cuboid cuboid)
    {
      var corners = GetCorners(cuboid);
      foreach (var c in corners) if (Contains(c)) return true;
      return false;
    }

    public bool IsAnyCornerNotInCuboid(Cuboid cuboid)
    {
      var corners = GetCorners(cuboid);
      foreach (var c in corners) if (!Contains(c)) return true;
      return false;
    }

    public bool IsSeparatedCuboid(Cuboid cuboid)
    {
      // The boxes are separated if the gap along any axis exceeds _delta. Boxes that touch or
      // overlap fall through.
      if (cuboid.MaxMaxMax.x + _delta < this.Origin.x ||
        this.MaxMaxMax.x + _delta < cuboid.Origin.x ||
        cuboid.MaxMaxMax.y + _delta < this.Origin.y ||
        this.MaxMaxMax.y + _delta < cuboid.Origin.y ||
        cuboid.MaxMaxMax.z + _delta < this.Origin.z ||
        this.MaxMaxMax.z + _delta < cuboid.Origin.z) return true;
      else if (CornerRadius > 0 || cuboid.CornerRadius > 0)
      {
        // The bounds overlap, but rounded corners may still keep the boxes apart. If the shrunk
        // ranges overlap in x or y, the boxes touch. Otherwise the two facing arc centers are
        // compared. Two 10×10 boxes at (0,0) and (9,9) with radius 2 give centers (8,8) and
        // (11,11). Their distance is 4.24, which is more than 4.0005, so they are separated.
        dvec2 point0, point1;
        if (MaxMaxMax.x - CornerRadius < cuboid.Origin.x + cuboid.CornerRadius)
        {
          point0.x = MaxMaxMax.x - CornerRadius;
          point1.x = cuboid.Origin.x + cuboid.CornerRadius;
        }
        else if (cuboid.MaxMaxMax.x - cuboid.CornerRadius < Origin.x + CornerRadius)
        {
          point0.x = Origin.x + CornerRadius;
          point1.x = cuboid.MaxMaxMax.x - cuboid.CornerRadius;
        }
        else return false;
        if (MaxMaxMax.y - CornerRadius < cuboid.Origin.y + cuboid.CornerRadius)
        {
          point0.y = MaxMaxMax.y - CornerRadius;
          point1.y = cuboid.Origin.y + cuboid.CornerRadius;
        }
        else if (cuboid.MaxMaxMax.y - cuboid.CornerRadius < Origin.y + CornerRadius)
        {
          point0.y = Origin.y + CornerRadius;
          point1.y = cuboid.MaxMaxMax.y - cuboid.CornerRadius;
        }
        else return false;

        return (point0 - point1).Length > CornerRadius + cuboid.CornerRadius + _delta;
      }
      else return false;
    }

    public bool IsPartlyInCuboid(Cuboid cuboid)
    {
      // This is also true when the argument encloses this box, because that case is neither
      // contained nor separated.
      return !this.Contains(cuboid) && !this.IsSeparatedCuboid(cuboid);
    }

    /// <summary>
    /// The result is the common bounding box, and its CornerRadius is 0.
    /// </summary>
    public Cuboid UnionWith(Cuboid cuboid)
    {
      var minX = Math.Min(this.X, cuboid.X);
      var minY = Math.Min(this.Y, cuboid.Y);
      var minZ = Math.Min(this.Z, cuboid.Z);

      var maxX = Math.Max(this.X + this.Size.x, cuboid.X + cuboid.Size.x);
      var maxY = Math.Max(this.Y + this.Size.y, cuboid.Y + cuboid.Size.y);
      var maxZ = Math.Max(this.Z + this.Size.z, cuboid.Z + cuboid.Size.z);

      return new Cuboid() { Origin = new dvec3(minX, minY, minZ), Size = new dvec3(maxX - minX, maxY - minY, maxZ - minZ) };
    }
    public Cuboid IntersectWith(Cuboid cuboid)
    {
      // Boxes that do not overlap give negative extents: x ranges 0..2 and 3..5 give origin 3 and
      // size -1. HasAnyDimension reports such a box as false.
      var minUnion = GlmSharp.dvec3.Max(this.Origin, cuboid.Origin);
      var maxUnion = GlmSharp.dvec3.Min(this.Origin + this.Size, cuboid.Origin + cuboid.Size);

      return new Cuboid() { Origin = minUnion, Size = maxUnion - minUnion };
    }

    public bool HasVolumeOrArea()
    {
      // True when at least two of the extents are positive.
      return SizeX > 0 && SizeY > 0 || SizeX > 0 && SizeZ > 0 || SizeY > 0 && SizeZ > 0;
    }

    /// <summary>
    /// No extent may be negative, and at least one must be positive.
    /// </summary>
    public bool HasAnyDimension() => (this.SizeX > 0 || this.SizeY > 0 || this.SizeZ > 0)
      && !(this.SizeX < 0 || this.SizeY < 0 || this.SizeZ < 0);

    public bool IsSizeEqual(Cuboid c) => Math.Abs(SizeX - c.SizeX) < _delta &&
        Math.Abs(SizeY - c.SizeY) < _delta && Math.Abs(SizeZ - c.SizeZ) < _delta;

    /// <summary>
    /// All eight corners are transformed as points (w = 1), and this box becomes their axis-aligned
    /// bounds. A unit square rotated 45° about Z therefore grows to about 1.414 wide. CornerRadius
    /// is kept.
    /// </summary>
    public Cuboid Transform(dmat4 transform)
    {
      var corners = GetCorners(this);
      var minPoint = dvec3.MaxValue;
      var maxPoint = dvec3.MinValue;
      foreach (var corner in corners)
      {
        var trafo = (transform * new dvec4(corner, 1)).xyz;
        minPoint = dvec3.Min(minPoint, trafo);
        maxPoint = dvec3.Max(maxPoint, trafo);
      }
      this.Origin = minPoint;
      this.Size = maxPoint - minPoint;
      return this;
    }

    /// <summary>
    /// Returns the corners in GetCorners order and leaves this box unchanged.
    /// </summary>
    public dvec3[] TransformCorners(dmat4 transform)
    {
      var corners = GetCorners(this);
      var result = new dvec3[8];
      for (var i = 0; i < 8; i++) result[i] = (transform * new dvec4(corners[i], 1)).xyz;
      return result;
    }

    public Cuboid CopyFrom(Cuboid source)
    {
      this.Origin = source.Origin;
      this.Size = source.Size;
      this.CornerRadius = source.CornerRadius;
      return this;
    }

    /// <summary>
    /// Gives where the world origin lies along each axis, as a percentage of the extent: X = -5
    /// with SizeX = 20 gives 25. A zero extent gives an infinite or NaN component.
    /// </summary>
    public dvec3 Get000InPercent()
    {
      var x = -X / SizeX * 100;
      var y = -Y / SizeY * 100;
      var z = -Z / SizeZ * 100;

      return new dvec3(x, y, z);
    }

    /// <summary>
    /// The F0 format rounds the center, size and far corner to whole numbers.
    /// </summary>
    public override string ToString() => "C:(" + Center.ToString(", ", "F0") + "), S:(" + Size.ToString(", ", "F0") + ") -> " + MaxMaxMax.ToString(", ", "F0");
  }
}
