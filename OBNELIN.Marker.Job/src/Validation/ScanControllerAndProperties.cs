/*
 * Holds one scan controller with the offset and field size it is validated against. It answers
 * whether a bounding cuboid lies fully inside, partly inside or fully outside the controller's
 * field or one scan head's field. The constructor computes the field cuboid and collects each scan
 * head with its field transformation, and the per-head checks then index into that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GlmSharp;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.Marker.Job.Validation
{
    internal class ScanControllerAndProperties
    {
        /// <summary>
        /// Filled only by the constructor; a head's position in this list is the index the per-head
        /// methods expect.
        /// </summary>
        public List<(BaseScanHead scanhead, dmat4 trafo)> ScanHeadsAndTrafos { get; set; } =
            new List<(BaseScanHead scanhead, dmat4 trafo)>();

        public BaseScanController ScanController { get; set; }
        /// <summary>
        /// Throws NullReferenceException when ScanController is null.
        /// </summary>
        public string Name => ScanController.PluginMetadata.ShortLabel;
        public dvec3 FieldSize { get; set; }
        public dvec3 Offset { get; set; }
        public Cuboid ScanFieldCuboid { get; set; }
        public dmat4 ProcessTransformation { get; set; }

        public ScanControllerAndProperties(BaseScanController scanController, dvec3 offset, dvec3 fieldSize)
        {
            ScanController = scanController;
            Offset = offset;
            FieldSize = fieldSize;

            // The first three cuboid arguments are the offset minus half the field size on each
            // axis; for example, offset x 0 and field width 100 give -50.
            double centerx = Offset.x-fieldSize.x/2;
            double centery = Offset.y-fieldSize.y/2;
            double centerz = Offset.z-fieldSize.z/2;
            double lengthx = fieldSize.x;
            double lengthy = fieldSize.y;
            double lengthz = fieldSize.z;
            ScanFieldCuboid = new Cuboid(centerx, centery, centerz, lengthx, lengthy, lengthz);

            // With no controller, ProcessTransformation keeps its default value and no scan heads
            // are collected.
            if (scanController is null) return;
            ProcessTransformation = scanController.GetProcessTransformation();
            var scanheads = scanController.ScanHeads.ToList();
            // At most ScanHeadCount heads are taken, and null entries are skipped, so each later
            // head moves down one index in ScanHeadsAndTrafos.
            for (int i = 0; i < Math.Min(scanheads.Count, scanController.ScanHeadCount); i++)
            {
                BaseScanHead scanhead = scanheads[i];
                if (scanhead != null)
                {
                    dmat4 trafo = scanhead.GetFieldTransformation();
                    ScanHeadsAndTrafos.Add(new ValueTuple<BaseScanHead, dmat4>(scanhead, trafo));
                }
            }
        }

        public bool IsCompletelyInField(Cuboid boundingBox)
        {
            bool contains = ScanFieldCuboid.Contains(boundingBox);
            return contains;
        }

        public bool IsCompletelyOutOfField(Cuboid boundingBox)
            => ScanFieldCuboid.IsNoCornerInCuboid(boundingBox);

        public bool IsPartlyInField(Cuboid boundingBox)
            => ScanFieldCuboid.IsPartlyInCuboid(boundingBox);

        public bool IsCompletelyOutOfScanHeadField(int i, Cuboid boundingBox)
        {
            Cuboid scanheadCuboid = GetScanHeadCuboid(i);
            return scanheadCuboid.IsNoCornerInCuboid(boundingBox);
        }

        /// <summary>
        /// The head's cuboid is built like ScanFieldCuboid but uses the head's own FieldSize with
        /// the controller's Offset. i must be a valid index into ScanHeadsAndTrafos, otherwise the
        /// list throws ArgumentOutOfRangeException.
        /// </summary>
        internal Cuboid GetScanHeadCuboid(int i)
        {
            var scanhead = ScanHeadsAndTrafos[i].scanhead;
            Cuboid scanheadCuboid = new Cuboid(
                Offset.x - scanhead.FieldSize.x / 2, 
                Offset.y - scanhead.FieldSize.y / 2,
                Offset.z - scanhead.FieldSize.z / 2, 
                scanhead.FieldSize.x,
                scanhead.FieldSize.y, 
                scanhead.FieldSize.z);
            return scanheadCuboid;
        }

        public bool IsCompletelyInScanHeadField(int i, Cuboid boundingBox)
        {
            Cuboid ScanHeadCuboid = GetScanHeadCuboid(i);
            return ScanHeadCuboid.Contains(boundingBox);
        }

        public bool IsPartlyInScanHeadField(int i, Cuboid boundingBox)
        {
            Cuboid ScanHeadCuboid = GetScanHeadCuboid(i);
            return ScanHeadCuboid.IsPartlyInCuboid(boundingBox);
        }
    }
}
