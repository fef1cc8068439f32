/*
 * Loads a CAD file through CADImport and turns every 3D face in its current layout into one or two
 * triangular Facets, appended to the caller's list. Import first works out a per-axis scale (unit
 * scale or fit-to-size, with optional flips) and an offset (optional XY centering plus a Z
 * alignment shift) and stores them in fields. ConvertPoint then applies both to each corner, so
 * Import must set them before any point is converted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CADImport;
using OBNELIN.Marker.VectorGraphicElement.Solid;

namespace OBNELIN.Marker.VectorGraphicElement.Importer
{
    class CadSurfaceImporter
    {
        /// <summary>
        /// Per-axis multiplier: ±1 for each flip, times the unit scale.
        /// </summary>
        GlmSharp.dvec3 _scale;
        /// <summary>
        /// Added before scaling, so it is in the file's own units.
        /// </summary>
        GlmSharp.dvec3 _offset;
        public CadSurfaceImporter()
        {
            // Runs in the constructor, so registration with the CADImport Protection class happens
            // before Import can load anything.
            Protection.Register("Sample Licensee",
                "licensee@company.example",
                "LICENSE_KEY_PLACEHOLDER",
                false);
        }

        public void Import(SolidImportSettings settings, IList<Facet> facets)
        {
            if (!File.Exists(settings.FilePath))
                throw new FileNotFoundException("File to import not found:\n" + settings.FilePath);
                
            var cadImage = CADImage.CreateImageByExtension(settings.FilePath) ??
                           throw new ArgumentException("invalid file " + settings.FilePath);
            cadImage.LoadFromFile(settings.FilePath);
            if (cadImage.CurrentLayout == null)
                throw new ArgumentException("invalid layout " + settings.FilePath);

            var height = cadImage.PureExtents.Height;
            var width = cadImage.PureExtents.Width;
            var maxDimension = Math.Max(height, width);
            var unitScale = settings.UnitScale;

            // Fit-to-size replaces UnitScale: the larger extent maps to ScaleSize. Extents 200 x
            // 50 with ScaleSize 100 give unitScale 0.5.
            if (settings.ScaleSize != null)
                unitScale = settings.ScaleSize.Value / maxDimension;

            _scale = new GlmSharp.dvec3(settings.FlipHorizontally ? -1 : 1, settings.FlipVertically ? -1 : 1,
                     settings.FlipZ ? -1 : 1) *
                     unitScale;

            // Dividing ZReference by _scale.z turns the target into file units, because the offset
            // is added before scaling. With a negative Z scale the lower file z ends up on top, so
            // Top and Bottom swap z1 and z2. Example for Top: ZReference 10, scale.z 2, z2 4 gives
            // zAlign 1, and z=4 maps to (4+1)*2 = 10.
            var zAlign = settings.ZAlignment switch
            {
                ZRefereceMode.None => 0,
                ZRefereceMode.Top => settings.ZReference / _scale.z -
                                     (_scale.z < 0 ? cadImage.PureExtents.z1 : cadImage.PureExtents.z2),
                ZRefereceMode.Center => settings.ZReference / _scale.z - cadImage.PureExtents.z1 -
                                        cadImage.PureExtents.Size.Z / 2,
                ZRefereceMode.Bottom => settings.ZReference / _scale.z -
                                        (_scale.z < 0 ? cadImage.PureExtents.z2 : cadImage.PureExtents.z1),
                _ => throw new ArgumentException($"Unknown alignment: {settings.ZAlignment}")
            };

            _offset = settings.Center ? new GlmSharp.dvec3 (-cadImage.Center.X, -cadImage.Center.Y, zAlign) : new GlmSharp.dvec3 (0, 0, zAlign);
            
            for (var i = 0 ; i < cadImage.CurrentLayout.Count; i++)
            {
                var ent = cadImage.CurrentLayout.Entities[i];
                // only import 3DFaces: other entity types are not supported at the moment

                if (ent is not CAD3dFace face)
                    continue;
                // A quad face gives two triangles; a face whose fourth corner repeats the third gives one.
                facets.Add(new Facet(ConvertPoint(face.Point), ConvertPoint(face.Point1), ConvertPoint(face.Point2)));
                // The second triangle is added only if the fourth corner differs from the third in
                // at least one coordinate, compared exactly.
                if (face.Point3.X != face.Point2.X || face.Point3.Y != face.Point2.Y || face.Point3.Z != face.Point2.Z)
                    facets.Add(new Facet(ConvertPoint(face.Point), ConvertPoint(face.Point2), ConvertPoint(face.Point3)));
            }

        }

        /// <summary>
        /// Offset first, then scale, per axis: (p + offset) * scale.
        /// </summary>
        GlmSharp.dvec3 ConvertPoint(DPoint point)
        {
            return new GlmSharp.dvec3 ((point.X + _offset.x) * _scale.x, (point.Y + _offset.y) * _scale.y, (point.Z + _offset.z) * _scale.z);
        }
    }
}
