/*
 * Places a bitmap at a position with a size, as a command marked non-geometric. Position and Size
 * are reached through the indexer as points 0 and 1. The segment end is derived as Position + Size
 * while the segment start is kept. Copying duplicates the bitmap, and equality compares bitmaps by
 * dimensions, format and pixel content rather than by reference.
 */
using System;
using System.Collections.Generic;
using GlmSharp;
using Newtonsoft.Json;
using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Common;
using OBNELIN.Shared;
using SkiaSharp;

namespace OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

public class SetBitmapMetafileCommand : BaseMetafileCommand
{
    #region Private Variables

    /// <summary>
    /// The setter stores the given bitmap instance as is, while DoCopyFrom stores a copy.
    /// </summary>
    private SKBitmap _bitmap;

    private dvec3 _position, _size;

    #endregion

    #region Public Properties
    
    public SKBitmap Bitmap
    {
        get => _bitmap;
        set
        {
            _bitmap = value;
            InvokeCommandChanged();
        }
    }
  

    public dvec3 Position
    {
        get => _position;
        set
        {
            _position = value;
            InvokeCommandChanged();
        }
    }

    public dvec3 Size
    {
        get => _size;
        set
        {
            _size = value;
            InvokeCommandChanged();
        }
    }


    public override int PointCount => 2;

    /// <summary>
    /// Index 0 is Position and index 1 is Size. After the range check, every index other than 1
    /// returns Position.
    /// </summary>
    public override dvec3 this[int index]
    {
        get
        {
            if (index >= PointCount || index < 0)
                throw new IndexOutOfRangeException($"Index {index} is larger than the maximum of {PointCount}.");

            return index switch
            {
                1 => Size,
                _ => Position
            };
        }
        set
        {
            if (index >= PointCount)
                throw new IndexOutOfRangeException($"Index {index} is larger than the maximum of {PointCount}.");

            switch (index)
            {
                case 0:
                    Position = value;
                    break;
                case 1:
                    Size = value;
                    break;
            }
        }
    }

    #endregion

    public SetBitmapMetafileCommand() => IsGeometric = false;


    protected override void DoCopyFrom(BaseMetafileCommand source)
    {
        var sbm = (SetBitmapMetafileCommand)source;
        // Copy() gives this command its own bitmap, and the null-conditional keeps a missing
        // bitmap null instead of throwing.
        _bitmap = sbm.Bitmap?.Copy();
        _position =sbm.Position;
        _size = sbm.Size;
    }

    protected override void DoTransform(dmat4 transformation)
    {
        dvec3 Point(dvec3 point)
        {
            return Utils.TransformPoint(point, transformation, true);
        }

        Position = Point(Position);
    }

    protected override void DoInvert()
    {
        // This command has no orientation, nothing to invert.
    }

    /// <summary>
    /// Sealed so the end is always stored the same way: the start is kept and the end becomes
    /// Position + Size, whatever startingPoint is. For example, Position (10,20,0) and Size (5,5,0)
    /// give end (15,25,0).
    /// </summary>
    public sealed override dvec3 UpdateEndPoint(dvec3 startingPoint)
    {
        var endPoint = DoUpdateEndPoint(startingPoint);
        SegmentEndPointPair = (SegmentEndPointPair.Item1, endPoint);
        return endPoint;
    }

    protected override dvec3 DoUpdateEndPoint(dvec3 startingPoint)
    {
        return Position + Size;
    }

    public override string Label => GUIResources.Bitmap;

    public override string ToString() => $"SetBitmap[ ]";

    /// <summary>
    /// Compares start point, position and size with tolerance d, then the bitmaps.
    /// </summary>
    public override bool IsEqual(object obj, double d = 500)
    {
        if (obj is not SetBitmapMetafileCommand sbm) return false;

        var isEqual = true;
        isEqual = isEqual && AreVecsEqual(SegmentEndPointPair.Item1, sbm.SegmentEndPointPair.Item1, d);
        isEqual = isEqual && AreVecsEqual(_position, sbm._position, d);
        isEqual = isEqual && AreVecsEqual(_size, sbm._size, d);
        // Bitmaps are compared by their dimensions, format and pixel content, so copies made by
        // DoCopyFrom match.
        isEqual = isEqual && AreBitmapsEqual(_bitmap, sbm._bitmap);
        return isEqual;
    }

    /// <summary>
    /// The same reference, including both null, is equal, and exactly one null is not. Dimensions,
    /// color type and alpha type must match before any pixels are read.
    /// </summary>
    private static bool AreBitmapsEqual(SKBitmap a, SKBitmap b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a == null || b == null) return false;
        if (a.Width != b.Width || a.Height != b.Height || a.ColorType != b.ColorType || a.AlphaType != b.AlphaType)
            return false;

        var spanA = a.GetPixelSpan();
        var spanB = b.GetPixelSpan();
        // If either pixel span is empty, the bitmaps match only when both spans are empty.
        if (spanA.IsEmpty || spanB.IsEmpty) return spanA.IsEmpty && spanB.IsEmpty;

        // Compares row by row over the visible bytes only, because RowBytes can include padding
        // after the last pixel. For example, width 3 at 4 bytes per pixel compares 12 bytes per
        // row even when RowBytes is 16.
        var rowLength = a.Info.BytesPerPixel * a.Width;
        for (var y = 0; y < a.Height; y++)
        {
            if (!spanA.Slice(y * a.RowBytes, rowLength).SequenceEqual(spanB.Slice(y * b.RowBytes, rowLength)))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Sets the Z values of all defining points to zero.
    /// </summary>
    public override void SetZCoordsToZero()
    {
        // Zeroes z on copies of start, end and position and writes them back. Size is left as it
        // is.
        var startPoint = SegmentEndPointPair.Item1;
        var endPoint = SegmentEndPointPair.Item2;
        var position = Position;
        position.z = endPoint.z = startPoint.z = 0;

        SegmentEndPointPair = (startPoint, endPoint);
        Position = position;
    }
}
