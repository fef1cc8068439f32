/*
 * Turns a CAD drawing into marker vector-graphic layers of pen-numbered paths, and separately
 * renders a PNG preview of a drawing. ImportFile loads the image under a static lock, picks the
 * first layout wider than MIN_SIZE, derives the scale and the center and Z offset, then walks
 * every entity of every layout. For each entity, CreatePensAndLayers chooses a pen by color and
 * may start a new layer, and AddCommand dispatches by entity type to a method that opens paths
 * through AddNewPath and maps coordinates through ConvertPoint. Insert entities recurse into their
 * block with an accumulated offset, and text becomes either vector paths or separate text layers.
 * The fields hold the running state between these calls, and SimplifyPens runs last to move pen
 * numbers shared by paths up to their layer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media.Imaging;
using CADImport;
using GlmSharp;
using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using Rectangle = System.Drawing.Rectangle;

namespace OBNELIN.Marker.VectorGraphicElement.Importer
{
  internal class CadImporter
  {
    /// <summary>
    /// Selects how AddCommandLwPolyline reads a polyline: PolyPoint uses the PolyPoints list in one
    /// PolyLineTo, PolyLine uses vertex points with one LineTo each, and PolyArc also turns vertex
    /// bulges into arcs.
    /// </summary>
    private enum PlMethod { PolyPoint, PolyLine, PolyArc };

    /// <summary>
    /// Static, so loading is serialized across all instances; only creating and loading the image
    /// run under it, and the entity walk runs outside it.
    /// </summary>
    private static readonly object _importLock = new object();

    /// <summary>
    /// Width in drawing units at or below which a layout is treated as empty, so the next layout is
    /// tried.
    /// </summary>
    private const double MIN_SIZE = 1;

    /// <summary>
    /// Used only when text is imported as vectors; it produces the paths that AppendText copies
    /// into the current layer.
    /// </summary>
    private TextGenerator _textGenerator;
    private Func<VectorGraphicLayer> _layerFactory;
    private Func<VectorGraphicTextLayer> _textLayerFactory;
    /// <summary>
    /// Layer that receives new paths; CreatePensAndLayers and AppendText replace it with a fresh
    /// layer when a new one is needed.
    /// </summary>
    private VectorGraphicLayer _currentLayer;
    /// <summary>
    /// Result list; the first layer is created at import start, and later layers and text layers
    /// are appended in drawing order.
    /// </summary>
    private List<VectorGraphicLayer> _layers;
    /// <summary>
    /// Path most recently opened by AddNewPath; entity methods append their commands to it.
    /// </summary>
    private VectorGraphicPath _currentPath;

    /// <summary>
    /// Distinct warning texts gathered during import, later joined into the warning output as "-
    /// text" lines.
    /// </summary>
    private readonly List<string> _warnMessages = new List<string>();
    /// <summary>
    /// Turns true once any entity has a Z coordinate or extrusion X/Y beyond _delta, and is never
    /// reset to false.
    /// </summary>
    private bool _has3DData;
    /// <summary>
    /// Pen of the last entity seen while pens are in use; -1 until the first pen is chosen, and
    /// AddNewPath applies it only when above zero.
    /// </summary>
    private int _currentPathPen = -1;
    /// <summary>
    /// Tolerance for every floating comparison here: zero bulge, equal points, equal knots and
    /// off-plane Z.
    /// </summary>
    private readonly double _delta = 5e-8;

    private ImportSettings _importSettings;
    /// <summary>
    /// Factor applied to every converted coordinate, text offset and font height, set once per
    /// ImportFile.
    /// </summary>
    private double _scale;
    /// <summary>
    /// Subtracted from every point in ConvertPoint; its Z holds the negated Z alignment offset.
    /// </summary>
    private DPoint _centerPoint;
    private bool _ignoreInvisibleEntities = true;

    /// <summary>
    /// Resolves the factories, then registers the CAD library before Preview or ImportFile create
    /// any image.
    /// </summary>
    public CadImporter()
    {
      InjectDependencies();

      Protection.Register("Example Company", "licensee@company.example", "CADIMPORT-LICENSE-KEY", false);
    }

    /// <summary>
    /// The layer factories are stored rather than called, because a new layer is created each time
    /// a layer split happens.
    /// </summary>
    private void InjectDependencies()
    {
      _textGenerator = InstanceResolver.Create<TextGenerator>();
      _layerFactory = InstanceResolver.Create<Func<VectorGraphicLayer>>();
      _textLayerFactory = InstanceResolver.Create<Func<VectorGraphicTextLayer>>();
    }

    /// <summary>
    /// Renders the drawing into an in-memory PNG of the given pixel size; nullWitdh becomes the
    /// image's NullWidth, and black switches the draw mode to black.
    /// </summary>
    public BitmapImage Preview(string path, ivec2 size, float nullWitdh, bool black)
    {
      if (!File.Exists(path))
        throw new FileNotFoundException("File to import not found:\n" + path);

      using (var img = CADImage.CreateImageByExtension(path) ?? throw new ArgumentException("unknown image \"" + path + "\" for CADImage"))
      {
        img.LoadFromFile(path);
        // The check reads the current layout before switching, so the layout chosen in the last
        // iteration is kept without a recheck; with widths 0, 0, 5 in three layouts, layouts 1 and
        // then 2 become current.
        for (var i = 1; i < img.LayoutsCount; ++i)
        {
          if (img.PureExtents.Width > MIN_SIZE)
            break;
          img.SetCurrentLayout(i);
        }

        img.IsShowLineWeight = false;
        img.NullWidth = nullWitdh;
        img.BorderSize = 0;
        img.DrawMode = black
          ? CADDrawMode.Black
          : CADDrawMode.Normal;
        img.IsWithoutMargins = false;
        img.IsWithoutBorder = true;

        // The stream is not disposed here because it becomes the bitmap's StreamSource.
        var stream = new MemoryStream();
        img.SaveToStream(stream, ImageFormat.Png, new DRect(0, 0, size.x, size.y));

        // Rewinds after SaveToStream left the position at the end, so the bitmap decodes from the
        // first byte.
        stream.Position = 0;

        var bi = new BitmapImage();
        bi.BeginInit();
        bi.StreamSource = stream;
        bi.EndInit();
        return bi;
      }
    }

    /// <summary>
    /// Builds the layer list for one drawing file; warning receives the collected messages, and any
    /// library or format exception propagates after the image is disposed.
    /// </summary>
    public IList<VectorGraphicLayer> ImportFile(ImportSettings settings, PenSet penSet, out string warning)
    {
      if (!File.Exists(settings.FilePath))
        throw new FileNotFoundException("File to import not found:\n" + settings.FilePath);

      // Hidden entities are skipped unless the settings ask for them, both at dispatch and in
      // every entity method.
      _ignoreInvisibleEntities = !settings.ImportHiddenElements;

      _importSettings = settings;
      // Each import starts with one fresh layer that also becomes the first entry of the result.
      _currentLayer = _layerFactory();
      _layers = new List<VectorGraphicLayer> { _currentLayer };

      CADImage cadImage = null;

      try
      {
        lock (_importLock)
        {
          cadImage = CADImage.CreateImageByExtension(settings.FilePath);

          if (cadImage == null)
            throw new ArgumentException("CadImporter.ImportFile cadImage == null");

          cadImage.LoadFromFile(settings.FilePath);
        }

        if (cadImage.CurrentLayout == null)
          throw new ArgumentException("CadImporter.ImportFile cadImage => CurrentLayout == null");

        // Height and width are re-read after every layout switch, so maxSize describes the layout
        // that ends up current.
        var height = cadImage.PureExtents.Height;
        var width = cadImage.PureExtents.Width;

        for (var i = 1; i < cadImage.LayoutsCount; ++i)
        {

          if (cadImage.PureExtents.Width > MIN_SIZE)
            break;
          cadImage.SetCurrentLayout(i);

          height = cadImage.PureExtents.Height;
          width = cadImage.PureExtents.Width;
        }

        // ScaleSize overrides UnitScale by mapping the larger extent onto it; extents 200 by 50
        // with ScaleSize 100 give a scale of 0.5.
        var maxSize = Math.Max(height, width);
        _scale = settings.UnitScale;
        if (settings.ScaleSize != null)
          _scale = settings.ScaleSize.Value / maxSize;

        // The offset is in drawing units, since ZReference is divided by the scale; ConvertPoint
        // adds it back and scales. For Top with ZReference 10, scale 0.5 and z2 4, the offset is
        // 20 - 4 = 16, and a point at z 4 maps to (4 + 16) * 0.5 = 10.
        double zOffset;
        switch (settings.ZAlignment)
        {
          case ZRefereceMode.None:
            zOffset = 0;
            break;
          case ZRefereceMode.Top:
            zOffset = settings.ZReference / _scale - cadImage.PureExtents.z2;
            break;
          case ZRefereceMode.Center:
            zOffset = settings.ZReference / _scale - cadImage.PureExtents.z1 - cadImage.PureExtents.Size.Z / 2;
            break;
          case ZRefereceMode.Bottom:
            zOffset = settings.ZReference / _scale - cadImage.PureExtents.z1;
            break;
          default: throw new ArgumentException($"Unknown alignment: {settings.ZAlignment}");
        }

        // Only X and Y depend on centering; Z always carries the negated offset, so the
        // subtraction in ConvertPoint adds zOffset.
        _centerPoint = settings.Center ? new DPoint(cadImage.Center.X, cadImage.Center.Y, -zOffset) : new DPoint(0, 0, -zOffset);
        var maxPen = 1;
        // Starts at zero for top-level entities; AddCommandInsert adds each insertion point for
        // the entities in its block.
        DPoint insertOffset = new DPoint();
        var extension = Path.GetExtension(settings.FilePath)?.ToLower();
        // For PLT and DWG files CreatePensAndLayers never splits or labels layers, so geometry
        // stays in the current layer; text layers are still added.
        var useLayers = extension != ".plt" && extension != ".dwg";
        // With a single pen, no pens are created and _currentPathPen keeps its last value.
        var usePens = !settings.SinglePen;

        // Loop all layouts, since entities might be located in PaperSpace as well, 
        // which will be layout instance named "paperspace"
        for (int i = 0; i < cadImage.Layouts.Count; i++)
        {
          for (int j = 0; j < cadImage.Layouts[i].Count; j++)
          {
            var entity = cadImage.Layouts[i].Entities[j];

            //if block, the pen colors in lower levels may be defined in shallower levels as well
            if (entity.EntType != EntityType.Insert)
            {
              CreatePensAndLayers(usePens, entity, penSet, useLayers, ref maxPen);
            }

            // CreatePensAndLayers runs before AddCommand checks visibility, so a hidden entity can
            // still add a pen or start a layer.
            AddCommand(entity, insertOffset, usePens, penSet, useLayers, ref maxPen);
          }
        }

        warning = "";
        if (_warnMessages.Count > 0)
        {
          foreach (var message in _warnMessages)
            warning += "- " + message + "\n";
        }

        // The trailing empty layer is dropped only when text layers exist, so an import that
        // produced nothing still returns one empty layer.
        if (_currentLayer.IsEmpty() && _layers.Any(x => x is VectorGraphicTextLayer))
          _layers.Remove(_currentLayer);

        // Runs after every path exists, because it compares the pens of all paths in each layer.
        SimplifyPens();
      }
      finally
      {
        // Disposes the image even when loading or conversion throws.
        cadImage?.Dispose();
      }

      return _layers;
    }

    /// <summary>
    /// Maps the entity color to a pen number in penSet, allocating new numbers from maxPen, and
    /// starts a new layer when the layer name or the pen changes.
    /// </summary>
    private void CreatePensAndLayers(bool usePens, CADEntity entity, PenSet penSet, bool useLayer, ref int maxPen)
    {

      // Find (or create) a pen number to match the color of this entity
      // There is no Pen number in the dxf, so find a pen that matches
      // the color of this entity - first find whether or not there is a layer that 
      // matches this color, in which case, we should use this pen number.
      // This creates the same effect as the CAD package, and is hugely helpful
      // when the object is made up of other objects at different positions that 
      // should all be black.
      var isDefaultLayerColor = (entity.Layer != null)
                                &&
                                (entity.Color.R == 255)
                                &&
                                (entity.Color.G == 255)
                                &&
                                (entity.Color.B == 255);

      //If the color is not set on the object level, take the color of the layer definition.
      var color = isDefaultLayerColor
        ? System.Windows.Media.Color.FromArgb(255, entity.Layer.Color.R, entity.Layer.Color.G, entity.Layer.Color.B)
        : System.Windows.Media.Color.FromArgb(255, entity.Color.R, entity.Color.G, entity.Color.B);

      var isNewPath = false;

      if (usePens)
      {
        // Determine if a pen already exists for this color
        var penNumber = (from x in penSet.PenMap where x.Value.Color == color select x.Key).FirstOrDefault();

        if (penNumber == 0) // We don't already have this pen, so allocate a new pen of this color
        {
          var pen = new MarkerPen()
          {
            Color = color,
            Name = entity.Layer?.EntName
          };
          penSet.AddPen(maxPen, pen);
          penNumber = maxPen++;
        }

        // A pen change forces a new layer below even when the layer name stays the same.
        isNewPath = _currentPathPen != penNumber;

        _currentPathPen = penNumber;
      }

      // The first named entity labels the initial unlabeled layer; after that, entities on layers
      // A red, A red, A blue produce a second layer labelled A at the blue entity.
      if (useLayer && entity.Layer?.Name != null)
      {
        if (string.IsNullOrWhiteSpace(_currentLayer.Label))
        {
          _currentLayer.Label = entity.Layer.Name;
        }
        else if (_currentLayer.Label != entity.Layer.Name || isNewPath)
        {
          _currentLayer = _layerFactory();
          _currentLayer.Label = entity.Layer.Name;
          _layers.Add(_currentLayer);
        }
      }
    }

    /// <summary>
    /// For each layer whose paths all share one pen, that pen moves to the layer and the paths are
    /// cleared; a layer without paths gets a null pen. If all layers end with the same pen, layer
    /// pens are cleared too, so pens 2, 2 become unset, while 2, 3 keep their values.
    /// </summary>
    private void SimplifyPens()
    {
      //reset all layer pens to null if they are all the same
      //set the pen to the layer and reset it for its paths if all pens of the paths are the same within a layer
      int? prevLayersPen = null;
      var isLayersSame = true;

      foreach (var layer in _layers)
      {
        int? prevPathPen = null;
        var isPathSame = true;

        foreach (var path in layer.Paths)
        {
          if (prevPathPen != null
              && path.PenNumber != prevPathPen)
          {
            isPathSame = false;
            break;
          }

          prevPathPen = path.PenNumber;
        }

        if (isPathSame)
        {
          layer.PenNumber = prevPathPen;
          foreach (var path in layer.Paths)
          {
            path.PenNumber = null;
          }
        }

        // Once a mismatch is found, prevLayersPen keeps the earlier value and isLayersSame stays
        // false for the rest of the loop.
        if (prevLayersPen != null
            && layer.PenNumber != prevLayersPen)
        {
          isLayersSame = false;
        }
        else
          prevLayersPen = layer.PenNumber;
      }

      if (isLayersSame)
      {
        foreach (var layer in _layers)
        {
          layer.PenNumber = null;
        }
      }
    }

    /// <summary>
    /// Adds the message only if the same text is not already in _warnMessages.
    /// </summary>
    private void AddWarningMessage(string message)
    {
      var existingMessage = _warnMessages.Find(x => x == message);
      if (existingMessage == null)
        _warnMessages.Add(message);
    }

    /// <summary>
    /// Same duplicate check as AddWarningMessage, but on the list passed in.
    /// </summary>
    private void AddWarnStr(List<string> warnMessages, string message)
    {
      var existWarnMsg = warnMessages.Find(delegate (string strLine)
      { return strLine == message; });
      if (existWarnMsg == null)
        warnMessages.Add(message);
    }

    /// <summary>
    /// Routes one entity to its converter; unknown types only add a warning, once per type name
    /// because of the duplicate check.
    /// </summary>
    private void AddCommand(CADEntity entity, DPoint insertOffset, bool usePens, PenSet penSet, bool useLayer, ref int maxPen)
    {
      // Checks the generic Visibility flag; each converter checks its own Visible property again.
      if (_ignoreInvisibleEntities && !entity.Visibility)
        return;

      switch (entity.EntType)
      {
        case EntityType.Line:
          AddCommandLine(entity, insertOffset);
          break;
        case EntityType.Point:
          AddCommandPoint(entity, insertOffset);
          break;
        case EntityType.Ellips:
          AddCommandEllipse(entity, insertOffset);
          break;
        case EntityType.Arc:
          AddCommandArc(entity, insertOffset);
          break;
        case EntityType.Circle:
          AddCommandCircle(entity, insertOffset);
          break;
        case EntityType.LWPolyLine:
        case EntityType.PolyLine:
          AddCommandLwPolyline(entity, insertOffset);
          break;
        case EntityType.FlatPoly:
          AddCommandFlatPoly(entity, insertOffset);
          break;
        case EntityType.Spline:
          AddCommandSpline(entity, insertOffset);
          break;
        case EntityType.Text:
          AddCommandText(entity, insertOffset);
          break;
        case EntityType.MText:
          AddCommandMText(entity, insertOffset);
          break;
        case EntityType.Insert:
          AddCommandInsert(entity, insertOffset, usePens, penSet, useLayer, ref maxPen);
          break;
        case EntityType.CurvePolygon:
          AddCommandCurvePolygon(entity, insertOffset);
          break;
        case EntityType.CAD3D_Face:
          AddCommand3DFace(entity, insertOffset);
          break;
        case EntityType.Hatch:
          AddCommandHatch(entity, insertOffset);
          break;
        default:
          {
            AddWarningMessage(string.Format(Assets.Notifications.CadImpObjectTypeNotSupported, entity.EntType));
            break;
          }
      }
    }

    /// <summary>
    /// Each line becomes its own two-point path from Point to Point1.
    /// </summary>
    private void AddCommandLine(CADEntity entity, DPoint insertOffset)
    {
      var lineEntity = (CADLine)entity;

      if (_ignoreInvisibleEntities && !lineEntity.Visible)
        return;

      _currentPath = AddNewPath(ConvertPoint(lineEntity.Point, insertOffset));
      _currentPath.LineTo(ConvertPoint(lineEntity.Point1, insertOffset));
      UpdateHas3DData(Math.Abs(lineEntity.Point.Z) > _delta || Math.Abs(lineEntity.Point1.Z) > _delta);
    }

    private void AddCommandPoint(CADEntity entity, DPoint insertOffset)
    {
      var pointEntity = (CADPoint)entity;

      if (_ignoreInvisibleEntities && !pointEntity.Visible)
        return;

      var location = ConvertPoint(pointEntity.Point, insertOffset);

      //Marks points with the specific pulse width and power.
      _currentPath = AddNewPath(location);
      _currentPath.LaserOn(1, 0, LaserOnMode.Pulse);

      UpdateHas3DData((Math.Abs(pointEntity.Point.Z) > _delta));
    }

    /// <summary>
    /// StartParam and EndParam are read as degrees while Angle is used as radians. The start point
    /// is the point on the axis-aligned ellipse, then rotated about the center: with Radius 10,
    /// Ratio 0.5, StartParam 90 and Angle pi/2, the unrotated offset (0, 5) becomes (-5, 0).
    /// </summary>
    private void AddCommandEllipse(CADEntity entity, DPoint insertOffset)
    {
      var ellipseEntity = (CADEllipse)entity;

      if (_ignoreInvisibleEntities && !ellipseEntity.Visible)
        return;

      //We actually have to replicate the CADImport.BaseMetafileDevice handling of angle offset,
      //as well as passing on the ratio, when we produce curves for the marker
      var semiMajorAxix = ellipseEntity.Radius;
      var semiMinorAxix = semiMajorAxix * ellipseEntity.Ratio;
      var rotAngleInRad = ellipseEntity.Angle;
      var ellipseCenter = ellipseEntity.Point;
      var startAngleInRad = ellipseEntity.StartParam * Math.PI / 180;
      var endAngleInRad = ellipseEntity.EndParam * Math.PI / 180;
      // The sweep is end minus start as given, so a negative difference stays negative, unlike in
      // AddCommandArc.
      var centeredAngleInRad = endAngleInRad - startAngleInRad;

      //Coordinates of ellipse start position without rotation
      var absolutestartXno = semiMajorAxix * Math.Cos(startAngleInRad) + ellipseCenter.X;
      var absolutestartYno = semiMinorAxix * Math.Sin(startAngleInRad) + ellipseCenter.Y;

      //Relative distance from center
      var relativestartXno = absolutestartXno - ellipseCenter.X;
      var relativestartYno = absolutestartYno - ellipseCenter.Y;

      //Now absolutely rotate from the point of view of the local X/Y coordinate system
      var absolutestartX = (relativestartXno * Math.Cos(rotAngleInRad) - relativestartYno * Math.Sin(rotAngleInRad)) + ellipseCenter.X;
      var absolutestartY = (relativestartXno * Math.Sin(rotAngleInRad) + relativestartYno * Math.Cos(rotAngleInRad)) + ellipseCenter.Y;

      // Keeps the ellipse center's Z, since the rotation above is only in the X/Y plane.
      var startPoint = new DPoint(absolutestartX, absolutestartY, ellipseEntity.Point.Z);

      _currentPath = AddNewPath(ConvertPoint(startPoint, insertOffset));
      _currentPath.EllipseTo(rotAngleInRad,
                             //Don't care where the entity starts, as the AddNewPath(.. function
                             //will have set the start point using the value returned by P1.
                             //We just need to tell the library how much to rotate our ellipse
                             //from the first vertex of this entity.
                             centeredAngleInRad,
                             ellipseEntity.Ratio,
                             ConvertPoint(ellipseEntity.Point, insertOffset),
                             false);

      UpdateHas3DData(Math.Abs(ellipseEntity.StartPoint.Z) > _delta
                      || Math.Abs(ellipseEntity.Point.Z) > _delta
                      || Math.Abs(ellipseEntity.Extrusion.X) > _delta
                      || Math.Abs(ellipseEntity.Extrusion.Y) > _delta);
    }

    /// <summary>
    /// Arcs with a non-default extrusion use the library's tessellated PolyPoints, skipping the
    /// first because AddNewPath already placed the start point; 3D tracking happens only in the
    /// planar branch.
    /// </summary>
    private void AddCommandArc(CADEntity entity, DPoint insertOffset)
    {
      var arcEntity = (CADArc)entity;

      if (_ignoreInvisibleEntities && !arcEntity.Visible)
        return;

      _currentPath = AddNewPath(ConvertPoint(arcEntity.StartPoint, insertOffset));

      if (arcEntity.Extrusion != new DPoint(0, 0, 1))
      {
        _currentPath.PolyLineTo(arcEntity.PolyPoints.Skip(1).Select(x => ConvertPoint(x, insertOffset)));
      }
      else
      {

        // Sweep in degrees wrapped into 0..360; start 350 and end 10 give -340 + 360 = 20 degrees,
        // which is passed as 0.349 radians.
        var angle = arcEntity.EndParam - arcEntity.StartParam;

        if (angle < 0)
          angle = angle + 360.0;

        _currentPath.ArcTo(angle * Math.PI / 180, ConvertPoint(arcEntity.Point, insertOffset));
        UpdateHas3DData(Math.Abs(arcEntity.Point.Z) > _delta
                        || Math.Abs(arcEntity.StartPoint.Z) > _delta
                        || Math.Abs(arcEntity.Extrusion.X) > _delta
                        || Math.Abs(arcEntity.Extrusion.Y) > _delta);
      }
    }

    /// <summary>
    /// A planar circle starts at center plus (Radius, 0, 0) and is drawn as one 2 pi arc; a center
    /// (5, 5) with radius 2 starts at (7, 5).
    /// </summary>
    private void AddCommandCircle(CADEntity entity, DPoint insertOffset)
    {
      var circleEntity = (CADCircle)entity;

      if (_ignoreInvisibleEntities && !circleEntity.Visible)
        return;

      if (circleEntity.Extrusion != new DPoint(0, 0, 1)) //polyline used as fallback for x/y plane offsets/ circles with extrusion
      {
        _currentPath = AddNewPath(ConvertPoint(circleEntity.PolyPoints[0], insertOffset));
        _currentPath.PolyLineTo(circleEntity.PolyPoints.Skip(1).Select(x => ConvertPoint(x, insertOffset)));
      }
      else
      {
        var startPoint = circleEntity.Point + new DPoint(circleEntity.Radius, 0, 0);
        _currentPath = AddNewPath(ConvertPoint(startPoint, insertOffset));
        _currentPath.ArcTo(2 * Math.PI, ConvertPoint(circleEntity.Point, insertOffset));
        UpdateHas3DData(Math.Abs(circleEntity.Point.Z) > _delta
                        || Math.Abs(circleEntity.Extrusion.X) > _delta
                        || Math.Abs(circleEntity.Extrusion.Y) > _delta);
      }
    }

    /// <summary>
    /// Converts a polyline into one path using the chosen PlMethod; PolyArc is the default, and
    /// curve polygons use PolyPoint.
    /// </summary>
    private void AddCommandLwPolyline(CADEntity entity, DPoint insertOffset, PlMethod method = PlMethod.PolyArc)
    {
      var polylineEntity = (CADPolyLine)entity;

      if (_ignoreInvisibleEntities && !polylineEntity.Visible)
        return;

      var first = true;
      var firstPoint = dvec3.Zero;
      var currentPoint = dvec3.Zero;
      var polyLinePoints = new List<dvec3>();

      // For a closed polyline whose ends differ, the first vertex object is appended to the
      // entity's own collection, so the vertex loops below return to the start; this changes the
      // entity itself.
      if (polylineEntity.Closed) //assume, that you cannot create polyline with only one segment
      {
        var areFirstAndLastPointsSame = CompareFirstAndLastPoint(polylineEntity);

        if (!areFirstAndLastPointsSame)
          polylineEntity.Entities.Add(polylineEntity.Entities[0]);
      }

      switch (method)
      {
        case PlMethod.PolyPoint:
          // The first point opens the path and the rest are buffered into a single PolyLineTo; the
          // closing point is added only if the last point differs from the first.
          foreach (var p in polylineEntity.PolyPoints)
          {
            UpdateHas3DData((Math.Abs(p.Z) > _delta));

            if (first)
            {
              firstPoint = currentPoint = ConvertPoint(p, insertOffset);
              _currentPath = AddNewPath(firstPoint);
              first = false;
            }
            else
            {
              currentPoint = ConvertPoint(p, insertOffset);
              polyLinePoints.Add(currentPoint);
            }
          }
          if (polylineEntity.Closed && currentPoint != firstPoint)
            polyLinePoints.Add(firstPoint);

          _currentPath.PolyLineTo(polyLinePoints);
          break;

        case PlMethod.PolyLine:
          foreach (CADVertex v in polylineEntity.Entities)
          {
            UpdateHas3DData((Math.Abs(v.Point.Z) > _delta));
            if (first)
            {
              _currentPath = AddNewPath(ConvertPoint(v.Point, insertOffset));
              first = false;
            }
            else
              _currentPath.LineTo(ConvertPoint(v.Point, insertOffset));
          }
          break;
        // A vertex bulge describes the arc from that vertex to the next. lastVertWasBulged records
        // that the previous arc already reached the current vertex, so no line to it is needed.
        // For A (no bulge), B (bulge 1) and C: A opens the path, B draws a line to B and an arc to
        // C, and C adds nothing.
        case PlMethod.PolyArc:
          var lastVertWasBulged = false;
          var collectionLength = polylineEntity.Entities.Count;
          for (var i = 0; i < collectionLength; i++)
          {
            var v = (CADVertex)polylineEntity.Entities[i];
            UpdateHas3DData((Math.Abs(v.Point.Z) > _delta));
            if (first)
            {
              _currentPath = AddNewPath(ConvertPoint(v.Point, insertOffset));
              first = false;

              // A first vertex without bulge needs nothing more because the path already starts
              // there.
              if (Math.Abs(v.Bulge) < _delta)
                continue;

              // Setting the flag here keeps AddBulgedLwPolylineArc from drawing a zero-length line
              // to the start point.
              lastVertWasBulged = true; //given the pervious if expression, thic vert is bulged
            }

            //if this vertice has no bulge or is the last vertice
            if (Math.Abs(v.Bulge) < _delta || i == collectionLength - 1)
            {
              if (!lastVertWasBulged)
              {
                // Extends a trailing PolyLine command when one exists, so straight runs stay a
                // single command.
                var polyLineCommand = _currentPath.Commands.LastOrDefault() as PolyLineMetafileCommand;
                if (polyLineCommand != null)
                  polyLineCommand.AddPoint(ConvertPoint(v.Point, insertOffset));
                else
                  _currentPath.LineTo(ConvertPoint(v.Point, insertOffset));
              }

              lastVertWasBulged = false;
              continue;
            }

            if (i >= collectionLength - 1)
              continue;

            AddBulgedLwPolylineArc(polylineEntity.Entities, i, lastVertWasBulged, insertOffset);
            lastVertWasBulged = true;
          }
          break;
      }
    }

    /// <summary>
    /// Compares the first and last vertices axis by axis within _delta.
    /// </summary>
    private bool CompareFirstAndLastPoint(CADPolyLine polylineEntity)
    {
      var firstIndex = 0;
      var lastIndex = polylineEntity.Count - 1;

      var firstPoint = ((CADVertex)polylineEntity.Entities[firstIndex]).Point;
      var lastPoint = ((CADVertex)polylineEntity.Entities[lastIndex]).Point;

      //CompareFirstAndLastPoint
      var areFirstAndLastPointsSame = Math.Abs(firstPoint.X - lastPoint.X) < _delta
                                      && Math.Abs(firstPoint.Y - lastPoint.Y) < _delta
                                      && Math.Abs(firstPoint.Z - lastPoint.Z) < _delta;
      return areFirstAndLastPointsSame;
    }

    /// <summary>
    /// Builds the arc from vertex j to j + 1. The sweep is 4 * atan(bulge), the radius is len(1 +
    /// b^2)/(4|b|), and the center lies d = radius - sagitta from the chord midpoint along the
    /// chord normal. For (0,0) to (2,0) with bulge 1, the radius is 1, the sagitta is 1, d is 0,
    /// and the center is (1,0) with a sweep of pi.
    /// </summary>
    private void AddBulgedLwPolylineArc(CADEntityCollection entities, int j, bool isPredVertexBulged, DPoint insertOffset)
    {
      //create arcs where needed, everywehere else use poly as it is faster
      var vertex = (CADVertex)entities[j];
      var nextVertex = (CADVertex)entities[j + 1];

      var pointZero = new DPoint(0, 0, 0);
      var currentPoint = vertex.Point;
      var nextPoint = nextVertex.Point;
      var velocity = nextPoint - currentPoint;
      // The chord length uses X and Y only, so Z differences between vertices do not affect the
      // arc.
      var len = Math.Sqrt(velocity.X * velocity.X + velocity.Y * velocity.Y);
      // A zero-length chord gives a zero normal, and the arc is skipped below.
      var normVelocity = len > 0 ? velocity * (1d / len) : pointZero;

      var normNormal = new DPoint(normVelocity.Y, -normVelocity.X, 0);

      var bulge = vertex.Bulge; //value of the tangens of an angle
      var angle = Math.Atan(bulge) * 4;

      var P = Math.Abs(len * (1.0 + bulge * bulge) / (4.0 * bulge));
      var distP = Math.Abs(bulge * len / 2);
      var d = P - distP;

      var center = (currentPoint + nextPoint) * 0.5 - d * normNormal * Math.Sign(bulge);

      // Draws a line to the arc start only when no arc already ended there.
      if (!isPredVertexBulged)
        _currentPath.LineTo(ConvertPoint(currentPoint, insertOffset));

      if (len > 0)
        _currentPath.ArcTo(angle, ConvertPoint(center, insertOffset));
    }

    /// <summary>
    /// Counts splits the flat point array into runs; each run's first point opens a new path, and
    /// the remaining points go into one PolyLineTo.
    /// </summary>
    private void AddCommandFlatPoly(CADEntity entity, DPoint insertOffset)
    {
      var fpolyEntity = (FlatPoly)entity;

      if (_ignoreInvisibleEntities && !fpolyEntity.Visible)
        return;

      int offset = 0;
      DPoint lastPoint = new DPoint(0, 0, 0);

      foreach (var pointCount in fpolyEntity.Counts)
      {
        bool first = true;

        var polyLinePoints = new List<dvec3>();

        for (var i = 0; i < pointCount; i++)
        {
          var point = fpolyEntity.GetXY(offset + i);
          UpdateHas3DData((Math.Abs(point.Z) > _delta));

          if (first)
          {
            if (i == 0 || point != lastPoint)
              _currentPath = AddNewPath(ConvertPoint(point, insertOffset));

            first = false;
          }
          else
          {
            polyLinePoints.Add(ConvertPoint(point, insertOffset));
            lastPoint = point;
          }
        }

        _currentPath.PolyLineTo(polyLinePoints);

        // Advances to the first point of the next run in the shared point array.
        offset += pointCount;
      }
    }

    /// <summary>
    /// Splines above degree 3 are replaced by a straight polyline through the library's tessellated
    /// PolyPoints; lower degrees are converted to Bezier form if needed and emitted from their
    /// control points.
    /// </summary>
    private void AddCommandSpline(CADEntity entity, DPoint insertOffset)
    {
      var spline = (CADSpline)entity;

      if (_ignoreInvisibleEntities && !spline.Visible)
        return;

      var degree = spline.Degree;

      if (degree > 3)
      {
        // The temporary polyline is registered with a new image's converter and layout before
        // AddCommandLwPolyline walks its vertices, which have zero bulge and so give straight
        // segments.
        var newImage = new CADImage();

        var layout = newImage.Layouts[0];
        var lwPoly = new CADLWPolyLine();
        newImage.InitialNewImage();

        foreach (var point in spline.PolyPoints)
        {
          var v = new CADVertex { Point = point };
          lwPoly.AddEntity(v);
        }

        lwPoly.Layer = newImage.Converter.LayerByName("new Layer");
        lwPoly.SetLType(newImage.Converter.LTypeByName("new Type"));
        newImage.Converter.Loads(lwPoly);
        layout.AddEntity(lwPoly);

        AddCommandLwPolyline(lwPoly, insertOffset);
      }
      else
      {
        foreach (var p in spline.Controls)
        {
          UpdateHas3DData((Math.Abs(p.Z) > _delta));
        }

        // True means the knot vector is not yet in piecewise Bezier form, so knots must be
        // inserted before the control points can be read as Bezier segments.
        var needsBezierConversion = CheckOnBspline(spline.Knots, spline.Controls.Count, spline.Degree);

        if (needsBezierConversion)
          spline = ConvertBsplineToBezierCurves(spline);

        AddCommandBezierCurves(spline, insertOffset);
      }
    }

    /// <summary>
    /// Returns false when the knots already describe Bezier pieces or are too few to check, and
    /// true when knots must be inserted. Cubic knots 0,0,0,0,1,1,1,1 with four controls have
    /// clamped ends and no interior knots, so it returns false.
    /// </summary>
    private bool CheckOnBspline(CADCollection<double> knots, int numOfControlPoints, int degree)
    {
      var numOfKnotValue = knots.Count - 1;

      //see B-spline basics, p. 4
      if (knots.Count < (numOfControlPoints + degree + 1))
        return false;

      //Has first group gradual value increase ?
      var prevVal = knots[0];

      // Each of the first degree knots is compared with knots[0]; any difference means the start
      // is not clamped.
      for (var i = 1; i <= degree; i++)
      {
        if (Math.Abs(knots[i] - prevVal) > _delta)
          return true;
      }

      //Has last group gradual value increase ?
      prevVal = knots[numOfKnotValue];
      // The last degree + 1 knots are compared with the final knot in the same way.
      for (var i = numOfKnotValue; i >= numOfKnotValue - degree; i--)
      {
        if (Math.Abs(knots[i] - prevVal) > _delta)
          return true;
      }

      bool equalityCheckResult;

      // Interior knots are accepted when they come in groups of degree + 1 or degree equal values;
      // other degrees fall through to true, with a warning only above 3.
      switch (degree)
      {
        case 2:
          //First degree and last degree knots must be equal in size of 3 and 2
          equalityCheckResult = CheckKnotGroupsOnEquality(knots, degree + 1, 3);
          if (equalityCheckResult)
            return false;
          equalityCheckResult = CheckKnotGroupsOnEquality(knots, degree + 1, 2);
          if (equalityCheckResult)
            return false;
          break;
        case 3:
          //First degree and last degree knots must be equal in size of 4 and 3
          equalityCheckResult = CheckKnotGroupsOnEquality(knots, degree + 1, 4);
          if (equalityCheckResult) return false;
          equalityCheckResult = CheckKnotGroupsOnEquality(knots, degree + 1, 3);
          if (equalityCheckResult) return false;
          break;
        default: //not implemented
          if (degree > 3) AddWarnStr(_warnMessages, string.Format(Assets.Notifications.CadImpWrongBezierDegree, $"{degree}"));
          break;
      }

      return true;
    }

    /// <summary>
    /// Skips start knots at each end and checks that the interior knots form runs of numInGroup
    /// equal values. For cubic knots 0,0,0,0,1,1,1,2,2,2,2 there are three interior knots: with
    /// groups of 3 the run 1,1,1 passes, but with groups of 4 the third interior knot is compared
    /// with the end value 2 and fails.
    /// </summary>
    private bool CheckKnotGroupsOnEquality(CADCollection<double> knots, int start, int numInGroup)
    {
      var numOfSmallGroups = knots.Count - 2 * start;
      var numOfIncreaseGroups = numOfSmallGroups / numInGroup + numOfSmallGroups % numInGroup;

      for (int s = start + numOfIncreaseGroups * numInGroup - 1, i = start; i < s; i += numInGroup)
      {
        var pVal = knots[i];
        for (var j = i + 1; j < i + numInGroup; j++)
        {
          if (Math.Abs(knots[j] - pVal) > _delta)
            return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Works on a clone of the spline and walks a copy of its knots, so inserting into the new
    /// spline does not disturb the loop. A sentinel knot one above the last closes the final group,
    /// and every value reached before its group has degree + 1 members is inserted until the group
    /// is full.
    /// </summary>
    private CADSpline ConvertBsplineToBezierCurves(CADSpline oldSpline)
    {
      var newSpline = new CADSpline();

      newSpline.Clone(oldSpline);
      var knots = (CADCollection<double>)oldSpline.Knots.Clone();
      var knotsInGroup = oldSpline.Degree + 1;

      var knotGroupCount = 0;

      var kc = knots[knots.Count - 1] + 1;
      knots.Add(kc);

      for (var i = 1; i < knots.Count; i++)
      {
        //if the i'th adjacent value is part of the same knot group
        var prevVal = knots[i - 1];

        //knot counter
        knotGroupCount++;

        //check if any of the new knots are present
        var val = knots[i];

        if (Math.Abs(prevVal - val) > _delta && knotGroupCount < knotsInGroup)
        {
          //same knot group, insert the missing value or values
          for (var j = knotGroupCount; j < knotsInGroup; j++)
          {
            knotGroupCount++;
            InsertKnot(newSpline, val);
          }
        }

        // The group counter restarts once it reaches the degree.
        if (knotGroupCount >= oldSpline.Degree)
          knotGroupCount = 0;
      }

      return newSpline;
    }

    /// <summary>
    /// Inserts one knot and recomputes the affected control points. For quadratic knots 0,0,0,1,1,1
    /// with controls P0, P1, P2 and U 0.5, K is 2, both blend factors are 0.5, and the controls
    /// become P0, the midpoint of P0 and P1, the midpoint of P1 and P2, and P2.
    /// </summary>
    private void InsertKnot(CADSpline spline, double newKnot)
    {
      // DeBoor Algorithm
      // b-spline knot insertion
      //    for j = n-p-1 down to k-p
      //        q[j - (n - k + p + 1) ]=((Knot[j+p]-u) * p[j] + (u - Knot[j])*p[j - 1])/(Knot[j+p]-Knot[j])
      //    Update Control points
      //    for j = n-p-1 down to k-p
      //        p[j] = q[j - (n - k + p + 1)]
      //    Store the knot

      // parameter
      var p = spline.Degree;

      //b-spline knots
      var Knot = spline.Knots;

      //control points for new b-spline
      var Q = spline.Controls;

      //last control point from the original spine
      var PLast = spline.Controls[spline.Controls.Count - 1];

      //new knot to be inserted
      var U = newKnot;

      var temp = new Double[spline.Controls.Count + 1];

      //store-new-point-in-knot-vector
      int u;

      // store new control point 
      var OriginalPoints = (CADCollection<DPoint>)spline.Controls.Clone();
      // Grows the control list by one so the shifted originals fit after the blended points.
      spline.Controls.Add(PLast);

      //find-insertion-index
      for (u = 0; u < Knot.Count; u++)
      {
        // Stops at the first knot strictly greater than U, so K is the last knot index not above
        // U; if U is not below every knot, K is the last index.
        if (U < Knot[u]) { break; }
      }

      //store-K-value
      var K = u - 1;

      //etst-new-control-points
      for (var idx = (K - p + 1); idx <= K; idx++)
      {
        // Index 0 is skipped because its blend would read OriginalPoints[-1].
        if ((idx > 0) && idx < OriginalPoints.Count)
        {
          temp[idx] = (U - Knot[idx]) / (Knot[idx + p] - Knot[idx]);

          Q[idx] = (1.0 - temp[idx]) * OriginalPoints[idx - 1] + temp[idx] * OriginalPoints[idx];
        }
      }

      //adjust-K-knots
      Knot.Insert(K + 1, U);


      //reset-control-points
      for (var i = 0; i < Q.Count; i++)
      {
        // Controls up to K - p keep their original values, and those after K take the original one
        // place earlier.
        if (i <= K - p)
          Q[i] = (i < OriginalPoints.Count) ? OriginalPoints[i] : OriginalPoints[OriginalPoints.Count - 1];
        else if (i > K)
          Q[i] = i > 0 ? OriginalPoints[i - 1] : OriginalPoints[0];
      }
    }

    /// <summary>
    /// Walks the control points segment by segment; for cubics, a segment whose handles coincide
    /// with its endpoints is drawn as a line, and everything else becomes a Bezier curve.
    /// Consecutive segments of the same kind continue one path.
    /// </summary>
    private void AddCommandBezierCurves(CADSpline spline, DPoint insertOffset)
    {
      var degree = spline.Degree;

      if (spline.Degree > 3)
      {
        throw new NotImplementedException("Spline degree higher than 3 is not yet implemented.");
      }
      var areAllPointsDoubled = CheckIfAllPointsAreDoubled(spline, spline.Degree);
      var i = 0;
      var checkResult = false;
      var lastHasBeenLine = false;
      var lastHasBeenBezier = false;

      if (spline.Controls.Count > 0)
      {
        // For a cubic with 7 controls the loop runs while i < 5, so segments start at i 0 and 4.
        while (i < spline.ControlCount - degree + 1)
        {
          if (degree == 3)
            checkResult = CheckIfControlPointsAndFixPointsEqual(spline, i);

          if (checkResult)
          {
            AddLine(spline, ref i, ref lastHasBeenLine, areAllPointsDoubled, insertOffset);
            lastHasBeenBezier = false;
          }
          else
          {
            AddBezierSegment(spline, ref i, ref lastHasBeenBezier, areAllPointsDoubled, insertOffset);
            lastHasBeenLine = false;
          }
        }
      }
    }


    /// <summary>
    /// Checks that the control point ending each segment is repeated as the next one, stepping
    /// degree + 1; with 8 cubic controls only indices 3 and 4 are compared, and with 4 controls
    /// nothing is compared and the result is true.
    /// </summary>
    private bool CheckIfAllPointsAreDoubled(CADSpline spline, int degree)
    {
      for (var i = degree; i < (spline.ControlCount - 1); i += degree + 1)
      {
        if (spline.Controls[i] != spline.Controls[i + 1])
        {
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Segment start and first handle, and second handle and end, must both coincide; after the
    /// first segment, i points one past the previous end, so the segment starts at i - 1.
    /// </summary>
    private bool CheckIfControlPointsAndFixPointsEqual(CADSpline spline, int i)
    {
      var checkResult = i == 0
        ? spline.Controls[0] == spline.Controls[1] && spline.Controls[2] == spline.Controls[3]
        : spline.Controls[i - 1] == spline.Controls[i] && spline.Controls[i + 1] == spline.Controls[i + 2];
      return checkResult;
    }

    /// <summary>
    /// Steps back to the segment start, takes the point three later as the end, and leaves i one
    /// past it, plus one to skip a duplicate; from i 0 it draws C0 to C3 and sets i to 4.
    /// </summary>
    private void AddLine(CADSpline spline, ref int i, ref bool lastHasBeenLine, bool areAllPointsDoubled, DPoint insertOffset)
    {
      i = (i == 0 ? i : i - 1);
      var p0 = new DPoint(spline.Controls[i].X, spline.Controls[i].Y, spline.Controls[i].Z);
      var p0gl = ConvertPoint(p0, insertOffset);
      i += 3;
      var p3 = new DPoint(spline.Controls[i].X, spline.Controls[i].Y, spline.Controls[i].Z);
      var p3gl = ConvertPoint(p3, insertOffset);
      if (!lastHasBeenLine)
        _currentPath = AddNewPath(p0gl);
      _currentPath.LineTo(p3gl);
      i++;
      if (areAllPointsDoubled) i++;
      lastHasBeenLine = true;
    }

    /// <summary>
    /// A new path opens at the segment start unless the previous segment was also a curve. The
    /// first cubic from i 0 uses C1, C2, C3 and ends with i 4; the next one uses C4, C5, C6 and
    /// shares C3 as its start.
    /// </summary>
    private void AddBezierSegment(CADSpline spline, ref int i, ref bool lastHasBeenBezier, bool areAllPointsDoubled, DPoint insertOffset)
    {
      if (!lastHasBeenBezier)
      {
        i = i > 0 ? i - 1 : i;
        _currentPath = AddNewPath(ConvertPoint(spline.Controls[i++], insertOffset));
      }

      var p1 = ConvertPoint(spline.Controls[i++], insertOffset);
      dvec3 p3;

      if (spline.Degree == 3)
      {
        var p2 = ConvertPoint(spline.Controls[i++], insertOffset);
        p3 = ConvertPoint(spline.Controls[i++], insertOffset);
        if (areAllPointsDoubled) i++;
        _currentPath.CubicCurveTo(p1, p2, p3);
      }
      else
      {
        // A quadratic segment with no end point left is dropped.
        if (i >= spline.Controls.Count)
          return;

        p3 = ConvertPoint(spline.Controls[i++], insertOffset);
        if (areAllPointsDoubled) i++;
        _currentPath.QuadraticCurveTo(p1, p3);
      }
      lastHasBeenBezier = true;
    }

    private void AddCommandText(CADEntity entity, DPoint insertOffset)
    {
      var textEntity = (CADText)entity;

      if (_ignoreInvisibleEntities && !textEntity.Visible)
        return;

      var attachmentPoint = RetrieveAttachmentPoint(textEntity);

      // A .ttf suffix is stripped from the font name, and any positive oblique angle is treated as
      // italic.
      var fInfo = new FontInformation()
      {
        FamilyName = textEntity.FontName.Replace(".ttf", ""),
        FontHeight = (float)textEntity.Height,
        Style = (textEntity.ObliqueAngle > 0 ? FontStyle.Italic : FontStyle.Normal),
        Alignment = TextAlignment.Left,
        AttachmentPoint = attachmentPoint,
        XScale = textEntity.XScale,
      };

      // see LAS-1160
      bool isSLDTextStyle9 = textEntity.Style.Name == "SLDTEXTSTYLE9";
      // see TMP-389: parsing of stroke fonts imported from dxf
      if (isSLDTextStyle9 || textEntity.Style.Name.Contains("Stroke"))
      {
        fInfo.FamilyName = textEntity.Style.Name == "SLDTEXTSTYLE9" ?
                           "1 Stroke Simple" :
                           textEntity.Style.Name;
        fInfo.Type = FontType.Stroke;
        fInfo.FontHeight = textEntity.Height;
      }

      // The offset is still unscaled and uncentered; AppendText applies the scale and the center.
      var textOffset = new dvec3(
          textEntity.Point.X + insertOffset.X,
          textEntity.Point.Y + insertOffset.Y,
          textEntity.Point.Z + insertOffset.Z);

      var textCenter = new dvec3(
          _centerPoint.X,
          _centerPoint.Y,
          _centerPoint.Z);

      // Inline format codes are parsed first because they set the font information, then the
      // leftover codes are stripped, and unicode escapes are resolved last on the cleaned text.
      string txt = ParseFormatSymbols(textEntity.Text, fInfo);
      txt = EliminateControls(txt);
      txt = InterpretUnicodes(txt);

      AppendText(txt, fInfo, textOffset, textCenter, textEntity.Rotation);
      UpdateHas3DData(Math.Abs(textEntity.Point.Z) > _delta || Math.Abs(textEntity.Extrusion.X) > _delta || Math.Abs(textEntity.Extrusion.Y) > _delta);
    }

    /// <summary>
    /// Vector mode generates paths with the current pen and appends them at the end of the current
    /// layer. Otherwise a separate text layer is created, whose offset is the translation column of
    /// the scaled offset, rotation and negated center, with the rotation converted from degrees to
    /// radians.
    /// </summary>
    private void AppendText(string txt, FontInformation fontInfo, dvec3 textOffset, dvec3 textCenter, double rotation)
    {
      if (_importSettings.TextAsVectors)
      {
        var textLayer = _textGenerator.GenerateText(txt, fontInfo, textOffset * _scale, rotation, new dvec2(_scale), textCenter * _scale, null);
        if (textLayer == null)
          return;

        foreach (var path in textLayer.Paths)
        {
          path.PenNumber = _currentPathPen;
          _currentLayer.InsertPath(_currentLayer.Paths.Count, path);
        }
      }
      else
      {
        var textLayer = _textLayerFactory();
        // Scales the height in the FontInformation passed in; each text entity builds its own
        // instance, so no other text is affected.
        fontInfo.FontHeight *= _scale;
        textLayer.FontInformation = fontInfo;
        textLayer.Text = txt;
        var center = textCenter * _scale;
        var matrix = dmat4.Translate(-center) * Utils.GetTransformation(dvec3.Ones, new dvec3(0, 0, rotation * Math.PI / 180), textOffset * _scale);
        textLayer.Scale = dvec2.Ones;
        textLayer.Rotation = rotation * Math.PI / 180;
        textLayer.Offset = matrix.Column3.xyz;
        textLayer.PenNumber = _currentPathPen;

        _layers.Add(textLayer);
        // A new layer after a non-empty current layer keeps geometry that follows the text after
        // it in the layer order.
        if (!_currentLayer.IsEmpty())
        {
          //force the creation of a new layer for the next path
          _currentLayer = _layerFactory();
          _layers.Add(_currentLayer);
        }
      }
    }

    /// <summary>
    /// Returns BottomLeft for every text entity.
    /// </summary>
    private AttachmentPoint RetrieveAttachmentPoint(CADText text)
    {
      var pos = AttachmentPoint.BottomLeft;

      return pos;
    }

    private void AddCommandMText(CADEntity entity, DPoint insertOffset)
    {
      var mTextEntity = (CADMText)entity;

      if (_ignoreInvisibleEntities && !mTextEntity.Visible)
        return;

      var textOffset = new dvec3(
          mTextEntity.Point.X + insertOffset.X,
          mTextEntity.Point.Y + insertOffset.Y,
          mTextEntity.Point.Z + insertOffset.Z);

      var textCenter = new dvec3(
          _centerPoint.X,
          _centerPoint.Y,
          _centerPoint.Z);

      TextAlignment alignment;

      // Align is read as row-major 1..9, and the column gives the alignment: Align 5 gives 4 % 3 =
      // 1, which is Center. Align 0 gives -1 in C#, which falls to Left.
      switch ((mTextEntity.Align - 1) % 3)
      {
        case 1:
          alignment = TextAlignment.Center;
          break;
        case 2:
          alignment = TextAlignment.Right;
          break;
        default:
          alignment = TextAlignment.Left;
          break;
      }

      // Align values up to 6 are cast as they are, and values of 7 and above are shifted by 3, so
      // Align 8 becomes 11.
      var attachmentPoint = (AttachmentPoint)(mTextEntity.Align < 7
                              ? mTextEntity.Align
                              : mTextEntity.Align + 3);

      var fInfo = new FontInformation()
      {
        FamilyName = mTextEntity.Style.FontName == "" ? mTextEntity.Style.Name : mTextEntity.Style.FontName,
        FontHeight = (float)mTextEntity.Height,
        Style = FontStyle.Normal,
        Alignment = alignment,
        XScale = mTextEntity.Style.WidthFactor,
        AttachmentPoint = attachmentPoint,
      };

      // see LAS-1160
      bool isSLDTextStyle9 = mTextEntity.Style.Name == "SLDTEXTSTYLE9";
      // see TMP-389: parsing of stroke fonts imported from dxf
      if (isSLDTextStyle9 || mTextEntity.Style.Name.Contains("Stroke"))
      {
        fInfo.FamilyName = mTextEntity.Style.Name == "SLDTEXTSTYLE9" ?
                           "1 Stroke Simple" :
                           mTextEntity.Style.Name;
        fInfo.Type = FontType.Stroke;
        fInfo.FontHeight = mTextEntity.Height;
      }

      var txt = ParseFormatSymbols(mTextEntity.Text, fInfo);
      txt = EliminateControls(txt);
      txt = InterpretUnicodes(txt);

      AppendText(txt, fInfo, textOffset, textCenter, mTextEntity.Angle);
      UpdateHas3DData(Math.Abs(mTextEntity.Point.Z) > _delta || Math.Abs(mTextEntity.Extrusion.X) > _delta || Math.Abs(mTextEntity.Extrusion.Y) > _delta);
    }

    /// <summary>
    /// ParseFormatSymbols - Parse instructions exist in the MText line, and set FontInformation
    /// as appropriate. 
    /// </summary>
    /// <param name="orgText">String to parse</param>
    /// <param name="fi">Original Void FontInformation</param>
    /// <returns>parsed string</returns>
    private string ParseFormatSymbols(string orgText, FontInformation fi)
    {
      // Handles codes in the order \f, \H, \W, \M; each one is cut up to its terminating ';', and
      // Replace removes every identical occurrence at once.
      var strLine = orgText;
      int pos;

      // Captured before any \H code, so relative sizes always scale the entity's original height.
      var baseFontSize = fi.FontHeight;

      //Search for font changes (\f).
      int fPos = strLine.IndexOf("\\f", StringComparison.Ordinal);
      while (fPos >= 0)
      {
        //If there is no format termination assume unprocessable block with printable characters of text and go out.
        pos = strLine.IndexOf(';', fPos + 0);
        // Without a ';' the code is left in the text and the search for this code ends.
        if (pos < 0)
        {
          break;
        }

        var octf = strLine.Substring(fPos, pos - fPos + 1);

        //Create new font information.
        ExtractFontInformation(octf, fi);

        //Remove the comment.
        strLine = strLine.Replace(octf, "");

        //Search for the next text format start symbol.
        fPos = strLine.IndexOf("\\f", StringComparison.Ordinal);
      }

      //Search for the text height scaler (\H).
      fPos = strLine.IndexOf("\\H", StringComparison.Ordinal);
      while (fPos >= 0)
      {
        //If there is no format termination assume unprocessable block with printable characters of text and go out.
        pos = strLine.IndexOf(';', fPos + 0);
        if (pos < 0)
        {
          break;
        }

        var octh = strLine.Substring(fPos, pos - fPos + 1);

        //Extract and apply the text size information.
        ExtractSizeInformation(octh, baseFontSize, fi);

        //Remove the comment.
        strLine = strLine.Replace(octh, "");

        //Search for the next text format start symbol.
        fPos = strLine.IndexOf("\\H", StringComparison.Ordinal);
      }

      //Search for the text width scaler (\W). Not supported yet. Remove the comment.
      fPos = strLine.IndexOf("\\W", StringComparison.Ordinal);
      while (fPos >= 0)
      {
        pos = strLine.IndexOf(';', fPos + 0);
        if (pos < 0)
        {
          break;
        }

        var octw = strLine.Substring(fPos, pos - fPos + 1);
        strLine = strLine.Replace(octw, "");

        //Search for the next text format start symbol.
        fPos = strLine.IndexOf("\\W", StringComparison.Ordinal);
      }

      //Search for the special characters (\M). Not supported yet. Remove the comment.
      fPos = strLine.IndexOf("\\M", StringComparison.Ordinal);
      while (fPos >= 0)
      {
        // \M codes have no terminator here, so eight characters are cut from the backslash on, or
        // up to the end of the string.
        pos = fPos + 7;
        if (!(pos < strLine.Length))
          pos = strLine.Length - 1;

        var octm = strLine.Substring(fPos, pos - fPos + 1);
        strLine = strLine.Replace(octm, "");

        //Search for the next text format start symbol.
        fPos = strLine.IndexOf("\\M", StringComparison.Ordinal);
      }

      // The lowercase code is checked after the uppercase one, so it wins when both appear; the
      // codes themselves stay in the text until EliminateControls removes them.
      if (strLine.IndexOf("\\L", StringComparison.Ordinal) >= 0) fi.Decorations.Underline = true;
      if (strLine.IndexOf("\\l", StringComparison.Ordinal) >= 0) fi.Decorations.Underline = false;

      if (strLine.IndexOf("\\O", StringComparison.Ordinal) >= 0) fi.Decorations.Overline = true;
      if (strLine.IndexOf("\\o", StringComparison.Ordinal) >= 0) fi.Decorations.Overline = false;

      if (strLine.IndexOf("\\K", StringComparison.Ordinal) >= 0) fi.Decorations.Strikethrough = true;
      if (strLine.IndexOf("\\k", StringComparison.Ordinal) >= 0) fi.Decorations.Strikethrough = false;

      if (strLine.IndexOf("\\B", StringComparison.Ordinal) >= 0) fi.Decorations.Baseline = true;
      if (strLine.IndexOf("\\b", StringComparison.Ordinal) >= 0) fi.Decorations.Baseline = false;

      // Paragraph breaks become newlines.
      strLine = strLine.Replace("\\P", "\n");

      return strLine;
    }

    /// <summary>
    /// Reads the family from the octet between the code and the first '|' or the final ';', so
    /// "\fArial|b1|i0;" gives Arial, bold and no italic.
    /// </summary>
    private void ExtractFontInformation(string s, FontInformation fi)
    {
      var idx = s.IndexOf('|');

      //AutoCAD stores for some reason the font filnename in the .dxf. Extract between \f and | or ;.
      fi.FamilyName = idx >= 0 ? s.Substring(2, idx - 2) : s.Substring(2, s.Length - 3);

      //Interesting attributes are alse stored in the octet self and must be extracted.
      if (s.IndexOf("b1", StringComparison.Ordinal) > -1) fi.Weight = FontWeight.Bold;
      if (s.IndexOf("i1", StringComparison.Ordinal) > -1) fi.Style = FontStyle.Italic;
    }

    /// <summary>
    /// "\H2.5x;" scales baseFontSize by 2.5, and "\H4;" sets the height to 4; a value that is not a
    /// number makes double.Parse throw, and the exception leaves ImportFile.
    /// </summary>
    private void ExtractSizeInformation(string s, double baseFontSize, FontInformation fi)
    {
      //If the scaler is expressed relative to font size the floating point representation is followd by 'x'. Extract between \H and x or ;.
      var idx = s.IndexOf('x');
      var sz = idx >= 0 ? s.Substring(2, idx - 2) : s.Substring(2, s.Length - 3);
      var scaler = double.Parse(sz, CultureInfo.InvariantCulture);

      //Apply the new size information trough the font scaler.
      fi.FontHeight = idx >= 0 ? baseFontSize * scaler : scaler;
    }

    /// <summary>
    /// After removing the listed codes, unescaped braces are dropped, escaped braces become literal
    /// braces, and other backslashes are kept; "{\{a\}}" becomes "{a}". A backslash at the very end
    /// is dropped.
    /// </summary>
    private string EliminateControls(string text)
    {
      //Remove text formattings not expressed as inline format commands. Not supported yet.
      string[] bannedStrings = { "\\L", "\\l", "\\O", "\\o", "\\K", "\\k", "\\B", "\\b", "\\A0;", "\\A1;", "\\A2;",
                                   "\\C1;", "\\C2;", "\\C3;", "\\C4;", "\\C5;", "\\C6;", "\\C7;", "\\C254;" };
      var stringBuilder = new StringBuilder();
      var slashPresent = false;

      foreach (var s in bannedStrings) text = text.Replace(s, "");

      foreach (var c in text)
      {
        switch (c)
        {
          case '\\':
            slashPresent = true;
            break;

          case '{':
          case '}':
            {
              if (slashPresent)
              {
                stringBuilder.Append(c);
                slashPresent = false;
              }
            }
            break;

          default:
            {
              if (slashPresent)
              {
                stringBuilder.Append('\\');
                slashPresent = false;
              }
              stringBuilder.Append(c);
            }
            break;
        }
      }
      return stringBuilder.ToString();
    }

    private string InterpretUnicodes(string orgText)
    {
      var strLine = orgText;

      //Replace \U+nnnn with \u+nnnn for unicode conversion.
      strLine = strLine.Replace("\\U+", "\\u+");

      //Replace \u+nnnn with \unnnn for unicode conversion.
      strLine = strLine.Replace("\\u+", "\\u");

      try
      {
        // Text with an escape Regex.Unescape rejects is returned as it stood before this call.
        strLine = Regex.Unescape(strLine);
      }
      catch (ArgumentException)
      {

      }

      return strLine;
    }

    /// <summary>
    /// Expands a block reference by converting each block entity with the insertion point added to
    /// the incoming offset, so nested inserts add up their points.
    /// </summary>
    private void AddCommandInsert(CADEntity entity, DPoint insertOffset, bool usePens, PenSet penSet, bool useLayer, ref int maxPen)
    {
      var insertEntity = (CADInsert)entity;

      if (_ignoreInvisibleEntities && !insertEntity.Visible)
        return;

      var inBlock = insertEntity.Block;
      var blockEntityCollection = inBlock.Entities;
      insertOffset += insertEntity.Point;

      foreach (var blockEntity in blockEntityCollection)
      {
        // Pens and layers are chosen here for block entities because the top-level loop skips this
        // step for Insert entities.
        if (blockEntity.EntType != EntityType.Insert)
        {
          CreatePensAndLayers(usePens, blockEntity, penSet, useLayer, ref maxPen);
        }
        AddCommand(blockEntity, insertOffset, usePens, penSet, useLayer, ref maxPen);
      }
    }

    /// <summary>
    /// Each boundary becomes a new polyline with only X and Y copied and Z set to 0, converted with
    /// PolyPoint because these polylines have points but no vertex entities.
    /// </summary>
    private void AddCommandCurvePolygon(CADEntity entity, DPoint insertOffset)
    {
      var curvedPolygonEntity = (CADCurvePolygon)entity;

      if (_ignoreInvisibleEntities && !curvedPolygonEntity.Visible)
        return;

      var bound = curvedPolygonEntity.Boundaries;

      foreach (var p in bound)
      {
        var plEntity = new CADPolyLine();

        for (var i = 0; i < p.Count; i++)
        {
          var l = p[i];
          var temp = new CAD2DPoint { X = l.X, Y = l.Y };
          plEntity.PolyPoints.Add(new DPoint(temp.X, temp.Y, 0));
        }

        AddCommandLwPolyline(plEntity, insertOffset, PlMethod.PolyPoint);
      }
    }

    private void AddCommand3DFace(CADEntity entity, DPoint insertOffset)
    {
      var faceEntity = (CAD3dFace)entity;

      if (_ignoreInvisibleEntities && !faceEntity.Visible)
        return;

      // A face whose fourth point equals its third within _delta is drawn as a triangle; in every
      // case the outline returns to the first point.
      bool isTriangle = Math.Abs(faceEntity.Point3.X - faceEntity.Point2.X) <= _delta &&
                       Math.Abs(faceEntity.Point3.Y - faceEntity.Point2.Y) <= _delta &&
                       Math.Abs(faceEntity.Point3.Z - faceEntity.Point2.Z) <= _delta;

      _currentPath = AddNewPath(ConvertPoint(faceEntity.Point, insertOffset));
      _currentPath.LineTo(ConvertPoint(faceEntity.Point1, insertOffset));
      _currentPath.LineTo(ConvertPoint(faceEntity.Point2, insertOffset));
      if (!isTriangle)
        _currentPath.LineTo(ConvertPoint(faceEntity.Point3, insertOffset));
      _currentPath.LineTo(ConvertPoint(faceEntity.Point, insertOffset));
      UpdateHas3DData(Math.Abs(faceEntity.Point.Z) > _delta || Math.Abs(faceEntity.Point1.Z) > _delta || Math.Abs(faceEntity.Point2.Z) > _delta || Math.Abs(faceEntity.Point3.Z) > _delta);
    }

    /// <summary>
    /// Centers, adds the insert offset, then scales; the point (10,0,0) with center (5,0,-16), a
    /// zero offset and scale 0.5 becomes (2.5, 0, 8).
    /// </summary>
    private dvec3 ConvertPoint(DPoint point, DPoint insertPoint)
      => new dvec3(
        (point.X - _centerPoint.X + insertPoint.X) * _scale,
        (point.Y - _centerPoint.Y + insertPoint.Y) * _scale,
        (point.Z - _centerPoint.Z + insertPoint.Z) * _scale);

    /// <summary>
    /// When the returned path already holds commands, the pen is changed only if its effective pen
    /// (last set pen, else the path pen) differs; an empty path gets the pen directly.
    /// </summary>
    private VectorGraphicPath AddNewPath(dvec3 location)
    {
      var path = _currentLayer.AddPath(location, false, true);

      if (_currentPathPen > 0)
      {
        if (path.Commands.Any())
        {
          var lastPenNumber = path.GetLastPenNumber();

          if ((lastPenNumber ?? path.PenNumber) != _currentPathPen)
            path.SetPen(_currentPathPen);
        }
        else
        {
          path.PenNumber = _currentPathPen;
        }
      }

      return path;
    }

    /// <summary>
    /// Once set to true the flag stays true for the rest of the import.
    /// </summary>
    private void UpdateHas3DData(bool has3DData)
    {
      _has3DData |= has3DData;
    }

    /// <summary>
    /// ParsedLines holds endpoints in pairs; each pair becomes its own path with a single segment.
    /// </summary>
    private void AddCommandHatch(CADEntity entity, DPoint insertOffset)
    {
      var hatchEntity = (CADHatch)entity;

      var hatchLines = hatchEntity.ParsedLines;
      for (var i = 0; i < hatchLines.Count; i += 2)
      {
        var p1 = ConvertPoint(hatchLines[i], insertOffset);
        var p2 = ConvertPoint(hatchLines[i + 1], insertOffset);

        _currentPath = AddNewPath(p1);
        _currentPath.PolyLineTo(new List<dvec3> { p2 });
      }
    }
  }
}
