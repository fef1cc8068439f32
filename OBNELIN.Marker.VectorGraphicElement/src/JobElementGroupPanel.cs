/*
 * WPF panel that holds several job element panels so that they are transformed as one unit. One
 * constructor derives the group frame from the children's own transforms and a group rotation. The
 * container constructor derives it from a model bounding box, transform and projection. Both set
 * ChildOffset, OffsetInitial, a rotating RenderTransform and BoundingBoxInitial, and AddChildren
 * then rewrites each child's matrix relative to the group. Ungroup applies the same steps in
 * reverse order with the opposite angle and detaches the children.
 */
using System;
using System.Collections.Generic;

using GlmSharp;

using OBNELIN.Marker.Common;

using Math = System.Math;

namespace OBNELIN.Marker.VectorGraphicElement
{
  public class JobElementGroupPanel : BaseJobElementPanel
  {
    /// <summary>
    /// Group rotation in degrees, as WPF Matrix.Rotate expects. In the container constructor it
    /// stays 0 when the child list is empty.
    /// </summary>
    private readonly double _rotationDeg;

    public dvec2 OffsetInitial { get; set; }

    /// <summary>
    /// Translation currently held by the render transform, which already includes the initial offset.
    /// </summary>
    public dvec2 OffsetActual => new dvec2(RenderTransform.Value.OffsetX, RenderTransform.Value.OffsetY);

    public double Rotation { get; set; }

    public bool IsContainer { get; }

    public JobElementGroupPanel(List<JobElementPanel> jobElements, double rotation)
    {
      Background = System.Windows.Media.Brushes.Transparent;

      Rotation = rotation;
      // rotation is given in radians; for example, Math.PI / 2 becomes 90 degrees.
      _rotationDeg = rotation * 180 / Math.PI;

      // With no children, the group keeps its default offset, transform and bounding box.
      if (jobElements.Count == 0)
        return;

      // init grouped layout
      var minX = double.MaxValue;
      var minY = double.MaxValue;
      var maxX = double.MinValue;
      var maxY = double.MinValue;

      foreach (var jobElement in jobElements)
      {
        // Matrix is a struct, so rotating this copy leaves the child's own transform untouched
        // until AddChildren writes it back.
        System.Windows.Media.Matrix matrix = jobElement.RenderTransform.Value;
        // get BBox in group coords
        matrix.Rotate(_rotationDeg);

        // unscale and transform in rotated space
        var invTrafo = new dmat3(
          matrix.M11 * UiElementScale,
          matrix.M12 * UiElementScale,
          0,
          matrix.M21 * UiElementScale,
          matrix.M22 * UiElementScale,
          0,
          matrix.OffsetX,
          matrix.OffsetY,
          1);

        var corners = new List<dvec3>(4)
        {
          new dvec3(jobElement.BoundingBoxInitial.Left, jobElement.BoundingBoxInitial.Top, 1),
          new dvec3(jobElement.BoundingBoxInitial.Right, jobElement.BoundingBoxInitial.Top, 1),
          new dvec3(jobElement.BoundingBoxInitial.Right, jobElement.BoundingBoxInitial.Bottom, 1),
          new dvec3(jobElement.BoundingBoxInitial.Left, jobElement.BoundingBoxInitial.Bottom, 1),
        };
        foreach (var corner in corners)
        {
          // Each corner maps as x' = M11*s*x + M21*s*y + OffsetX and y' = M12*s*x + M22*s*y +
          // OffsetY, with s = UiElementScale. This matches WPF's row-vector layout because
          // GlmSharp's constructor fills the matrix column by column.
          var p = invTrafo * corner;
          minX = Math.Min(minX, p.x);
          minY = Math.Min(minY, p.y);
          maxX = Math.Max(maxX, p.x);
          maxY = Math.Max(maxY, p.y);
        }
      }

      // The minimum corner of the children's box in the rotated frame becomes the origin that
      // AddChildren subtracts from every child.
      ChildOffset = new dvec2(minX, minY);

      // adjust actual position
      var sin = Math.Sin(rotation);
      var cos = Math.Cos(rotation);
      // The group matrix is WPF's rotation by minus the group angle, followed by this offset.
      // Turning the corner back by the rotation lets this translation re-add what AddChildren
      // subtracts in rotated space.
      OffsetInitial = new dvec2(minX, minY).Rotated(-rotation);
      RenderTransform = new System.Windows.Media.MatrixTransform(new System.Windows.Media.Matrix(cos, -sin, sin, cos, OffsetInitial.x, OffsetInitial.y));

      // The size is measured in the rotated group frame, so it can exceed any single child's box.
      BoundingBoxInitial = new System.Windows.Rect(minX, minY, maxX - minX, maxY - minY);

      // children offset
      AddChildren(jobElements);
    }

    /// <summary>
    /// Container variant: the group frame comes from a model bounding box and transform rather than
    /// from the children, and projection selects which model plane maps onto the canvas.
    /// </summary>
    public JobElementGroupPanel(List<JobElementPanel> jobElements, Cuboid boundingBox, dmat4 trafo, bvec3 flippedAxes, double pixelToUm, dvec2 canvasCenter, CartesianAxis projection)
    {
      IsContainer = true;
      Background = System.Windows.Media.Brushes.Transparent;

      if (jobElements.Count == 0)
        return;

      Utils.GetScaleAbsRotation3D(trafo, flippedAxes, out dvec3 Scale, out dvec3 rot);
      var modelRotation = Utils.ProjectRotation(rot, projection);
      _rotationDeg = modelRotation* 180 / System.Math.PI; 

      // init grouped layout
      var origin = new dvec3(flippedAxes.x ? -boundingBox.Origin.x - boundingBox.SizeX : boundingBox.Origin.x,
        (flippedAxes.y ^ projection == CartesianAxis.Z) ? -boundingBox.Origin.y - boundingBox.SizeY : boundingBox.Origin.y,
        (flippedAxes.z ^ projection != CartesianAxis.Z) ? -boundingBox.Origin.z - boundingBox.SizeZ : boundingBox.Origin.z);
      // A flipped axis moves the origin to the mirrored low corner, -origin - size; for example,
      // origin.y 10 with size 5 becomes -15. The y test is inverted when projecting onto Z, and
      // the z test is inverted when not. The scaled origin is then projected and divided by
      // pixelToUm to get pixels.
      var dPos = Utils.ToProjection(origin*Scale, projection) / pixelToUm;
      // The model translation is projected, converted to pixels, and has its y component negated.
      var translation = Utils.ToProjection(trafo.Column3.xyz, projection) / pixelToUm * new dvec2(1, -1);

      // Here ChildOffset and OffsetInitial are equal, unlike the first constructor, where the
      // offset is turned back by the rotation.
      ChildOffset = dPos.Rotated(-modelRotation) + canvasCenter + translation;

      OffsetInitial = ChildOffset;

      var sin = Math.Sin(modelRotation);
      var cos = Math.Cos(modelRotation);
      RenderTransform = new System.Windows.Media.MatrixTransform(new System.Windows.Media.Matrix(cos, -sin, sin, cos, OffsetInitial.x, OffsetInitial.y));


      // Width and height are the projected box size in pixels, multiplied by the projected scale
      // on that axis.
      BoundingBoxInitial = new System.Windows.Rect(
        ChildOffset.x,
        ChildOffset.y,
        (Utils.ToProjection(boundingBox.Size, CartesianAxis.X, projection) / pixelToUm)*Utils.ToProjection(Scale,CartesianAxis.X, projection),
        (Utils.ToProjection(boundingBox.Size, CartesianAxis.Y, projection) / pixelToUm)*Utils.ToProjection(Scale, CartesianAxis.Y, projection)
        );

      // children offset
      AddChildren(jobElements);
    }

    /// <summary>
    /// Children must not already belong to another panel, since WPF rejects adding an element that
    /// has a parent. The non-container case rotates first and then subtracts the offset in rotated
    /// space; the container case subtracts first and then rotates. Ungroup mirrors whichever order
    /// applies.
    /// </summary>
    private void AddChildren(List<JobElementPanel> jobElements)
    {
      // adjust relative positions of children to group
      foreach (var child in jobElements)
      {
        System.Windows.Media.Matrix matrix = child.RenderTransform.Value;
        if (!IsContainer)
          matrix.Rotate(_rotationDeg);
        matrix.OffsetX -= ChildOffset.x;
        matrix.OffsetY -= ChildOffset.y;
        if (IsContainer)
          matrix.Rotate(_rotationDeg);

        // An existing MatrixTransform is updated in place; any other kind of transform is replaced
        // with a new MatrixTransform.
        if (child.RenderTransform is System.Windows.Media.MatrixTransform transform)
          transform.Matrix = matrix;
        else
          child.RenderTransform = new System.Windows.Media.MatrixTransform(matrix);
        Children.Add(child);
      }
    }

    protected override System.Windows.Size MeasureOverride(System.Windows.Size availableSize)
    {
      if (InternalChildren.Count == 0)
        return new System.Windows.Size(0, 0);

      // Infinite available space, as inside a Canvas, falls back to the group's initial box size.
      // Children are not measured here.
      var size = new System.Windows.Size(
        double.IsInfinity(availableSize.Width) ? BoundingBoxInitial.Width : availableSize.Width,
        double.IsInfinity(availableSize.Height) ? BoundingBoxInitial.Height : availableSize.Height);

      return size;
    }

    protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize)
    {
      // Children with zero desired width or height are first measured against finalSize. Each
      // child is then placed at the panel origin at its desired size, which leaves the positioning
      // to its RenderTransform.
      foreach (System.Windows.UIElement element in InternalChildren)
      {
        // measure children whose size has not been measured
        if (element.DesiredSize.Width == 0 || element.DesiredSize.Height == 0)
          element.Measure(finalSize);

        element.Arrange(new System.Windows.Rect(new System.Windows.Point(0, 0), element.DesiredSize));
      }

      return finalSize;
    }

    public void Ungroup()
    {
      // The children are copied to a list first, because removing from Children while enumerating
      // it would invalidate the enumeration.
      var elements = new List<System.Windows.UIElement>();
      foreach (System.Windows.UIElement element in Children)
      {
        elements.Add(element);
      }
      // Undoes AddChildren by using the opposite angle and the opposite step order and adding
      // ChildOffset back, so each matrix returns to its pre-group value.
      foreach (System.Windows.UIElement element in elements)
      {
        System.Windows.Media.Matrix matrix = element.RenderTransform.Value;
        if (IsContainer)
          matrix.Rotate(-_rotationDeg);
        matrix.OffsetX += ChildOffset.x;
        matrix.OffsetY += ChildOffset.y;
        if (!IsContainer)
          matrix.Rotate(-_rotationDeg);
        if (element.RenderTransform is System.Windows.Media.MatrixTransform transform)
          transform.Matrix = matrix;
        else
          element.RenderTransform = new System.Windows.Media.MatrixTransform(matrix);
        // Removed children have no parent afterwards, so the caller has to add them to another
        // panel for them to be shown again.
        if (Children.Contains(element))
          Children.Remove(element);
      }
    }
  }
}
