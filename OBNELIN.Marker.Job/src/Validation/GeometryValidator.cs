/*
 * Checks whether each markable job element's bounding box fits into the spaces it is marked in,
 * and reports each violation to the shared error collection under the geometry category. Only
 * ValidateJobElement does any work. It runs the tiler check first when the element has a tile
 * item. It then runs one geometry path, chosen by mark-on-the-fly mode or by the workspace's
 * multi-head mode. Finally it checks that flat vector graphics have a contour and, when layered,
 * filling profiles. In mark-on-the-fly mode only the workspace is tested; the fixed-field paths
 * test the workspace first and then the individual, intersected or unified scan fields, using
 * bounding boxes from JobsValidator in each head's transformation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GlmSharp;
using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Filling;

namespace OBNELIN.Marker.Job.Validation
{
    // Certain functions suggested by Resharper as static are not intended to run as static, please do not change
#pragma warning disable CA1822

    internal class GeometryValidator : BaseValidator
    {
        /// <summary>
        /// When true, each message adds the compared cuboids in parentheses after the element and
        /// field labels; when false, no suffix is added.
        /// </summary>
        private readonly bool cuboidOutput;

        public GeometryValidator(ValidationErrors errors, bool isCuboidOutput = false) : base(errors)
        {
            cuboidOutput = isCuboidOutput;
        }

        /// <summary>
        /// Job-level and pen-level checks report nothing for geometry; all the work happens per
        /// element.
        /// </summary>
        public override void ValidateJob(JobDefinition jobDefinition, WorkspaceConfiguration workspaceConfiguration, IReadOnlyCollection<JobElementHolderAndProcessData> jehpds)
        {
            // Nothing to do here ...
            return;
        }

        public override void ValidateJobElement(JobElementHolderAndProcessData jehpd, JobDefinition jobDefinition, WorkspaceConfiguration workspaceConfiguration, List<ScanControllerAndProperties> usedScanControllers)
        {
            // Every message uses the label built by the base class; only the tiler's
            // completely-outside message replaces it.
            ValidateGeometry(jobDefinition, jehpd, usedScanControllers, workspaceConfiguration, JobELementLabel(jehpd));
        }

        public override void ValidateControllerPenSettings(ScanControllerAndProperties scp, int penNum, MarkerPen fillPen)
        {
            // Nothing to do here ...
            return;
        }

        /// <summary>
        /// Validates the geometry of all job elements. Tests whether the job element geometry fits into all relevant scan fields or workspaces.
        /// </summary>
        private void ValidateGeometry(JobDefinition jobDefinition, JobElementHolderAndProcessData jehpd, List<ScanControllerAndProperties> usedScanControllers, WorkspaceConfiguration wrkSpcCnfg, string jeLabel)
        {
            dvec3 jobWorkspaceOffset = jobDefinition.WorkspaceOffset;
            dvec3 jobWorkspaceSize = jobDefinition.Workspace;

            if (jehpd.TileItem != null)
            {
                // A tiler failure returns before the field checks and before the contour and
                // filling checks, so an element outside its tiler gets only the tiler message.
                if (!ValidateTilerGeometry(jehpd, jeLabel)) { return; }
            }

            if (jobDefinition.MarkOnTheFlyMode != MarkOnTheFlyMode.None)
            {
                // In mark-on-the-fly mode only the workspace is tested, whatever the multi-head
                // mode is.
                ValidateMotfGeometry(jobWorkspaceSize, jobWorkspaceOffset, jehpd, usedScanControllers, wrkSpcCnfg, jeLabel);
            }
            else
            {
                if (usedScanControllers.Count == 0)
                {
                    // With no used scan controller the element is reported as outside all scan
                    // fields, and no further field checks run.
                    ErrTxt.AddError(string.Format(GUIResources.ValidationJobElementOutsideOfAllScanfields, jeLabel), JobValidatorCategory.Geometry);
                }
                else if (wrkSpcCnfg == null || wrkSpcCnfg.MultiHeadMode == MultiHeadMode.Individual)
                {
                    // A missing workspace configuration is handled like Individual mode, with a
                    // corner radius of 0.
                    ValidateIndividualFieldsGeometry(jobWorkspaceSize, jobWorkspaceOffset, wrkSpcCnfg?.CornerRadius ?? 0, jehpd, usedScanControllers, jeLabel);
                }
                else if (wrkSpcCnfg.MultiHeadMode == MultiHeadMode.Intersected)
                {
                    ValidateIntersectedFieldGeometry(jobWorkspaceSize, jobWorkspaceOffset, jehpd, usedScanControllers, jeLabel);
                }
                else if (wrkSpcCnfg.MultiHeadMode == MultiHeadMode.Unified)
                {
                    ValidateUnifiedFieldGeometry(jobWorkspaceSize, jobWorkspaceOffset, jehpd, usedScanControllers, jeLabel);
                }
                else
                {
                    // Any multi-head mode other than the three handled values ends validation with
                    // an exception.
                    throw new ApplicationException("Unreachable code reached!");
                }
            }

            //Each element should contain all filling profiles of all layers, else the filling might look weird
            if (jehpd.Jeh.JobElement is BaseMarkableVectorGraphic mvg && mvg is not BaseMultiCrossSectionVectorGraphic)
            {
                // An empty contour is reported in place of the filling message, so at most one of
                // the two appears; multi-cross-section graphics skip both checks.
                if (((BaseVectorGraphicElement)mvg.VectorGraphicEngine).IsEmpty())
                {
                    ErrTxt.AddError(string.Format(GUIResources.ValidationJobElementMissingContour, jeLabel), JobValidatorCategory.Geometry);
                }
                else if (mvg.MarkerProfile.MarkingMode == MarkingMode.Layered && !(mvg.FillingProfiles.Any()))
                {
                    ErrTxt.AddError(string.Format(GUIResources.ValidationJobElementMissingFilling, jeLabel), JobValidatorCategory.Geometry);
                }
            }
        }

        /// <summary>
        /// Returns false after reporting when the element's bounding box lies wholly or partly
        /// outside the tiler's box, which makes the caller stop; a skipped tile returns true
        /// without any test.
        /// </summary>
        private bool ValidateTilerGeometry(JobElementHolderAndProcessData jehpd, string jeLabel)
        {
            JobElementHolder jeh = jehpd.Jeh;
            ((BaseMarkableJobElement)jeh.JobElement).Rebuild(dmat4.Identity);
            // The element is rebuilt with an identity matrix first, and its bounding box is then
            // taken with the model matrix of the markable configuration.
            dmat4 jeModelMatrix = jehpd.Mc.ModelMatrix;
            BaseMarkableJobElement markableJobElement = (BaseMarkableJobElement)jeh.JobElement;
            Cuboid jeBbox = markableJobElement.GetBoundingBox(jeModelMatrix);

            TileItem ti = jehpd.TileItem;
            if (ti.IsSkipped) { return true; }

            double elementSizeX = jehpd.TileItem.Boundary.SizeX;
            double elementSizeY = jehpd.TileItem.Boundary.SizeY;
            double elementSizeZ = jehpd.TileItem.Boundary.SizeZ;

            // The tiler box spans all tiles: one element size times the tile count on each axis,
            // e.g. size 10 and count 4 give 40.
            double tileSizeX = elementSizeX * ti.TileCount.x;
            double tileSizeY = elementSizeY * ti.TileCount.y;
            double tileSizeZ = elementSizeZ * ti.TileCount.z;

            dvec3 tileCenterPositionTrafo = ti.ModelMatrix.Column3.xyz;

            // Each offset is the negated sum of the tiler translation, the tile position counted
            // in element sizes, and half an element; e.g. translation 5, position 2 and size 10
            // give -(5 + 20 + 5) = -30.
            double tileOffsetX = -(tileCenterPositionTrafo.x + ti.Position.x * elementSizeX + (elementSizeX / 2.0));
            double tileOffsetY = -(tileCenterPositionTrafo.y + ti.Position.y * elementSizeY + (elementSizeY / 2.0));
            double tileOffsetZ = -(tileCenterPositionTrafo.z + ti.Position.z * elementSizeZ + (elementSizeZ / 2.0));

            Cuboid tileBbox = new(tileOffsetX, tileOffsetY, tileOffsetZ, tileSizeX, tileSizeY, tileSizeZ);

            string jeBboxSuffix = cuboidOutput ? $" ({jeBbox})" : "";
            string tileBboxSuffix = cuboidOutput ? $" ({tileBbox})" : "";
            // The parent's short label names the tiler in both messages; with no parent the quotes
            // enclose nothing.
            string outerPluginLabel = $"'{jeh.Parent?.JobElement.PluginMetadata.ShortLabel}'";

            //Check for element completely outside tiler
            if (tileBbox.IsNoCornerInCuboid(jeBbox))
            {
                // Only this message replaces the passed-in label with the element's plugin short
                // label in quotes.
                jeLabel = $"'{((BasePlugin)jehpd.Jeh.JobElement).PluginMetadata.ShortLabel}'";
                ErrTxt.AddError(string.Format(GUIResources.ValidationJobElementCompletelyOutsideOfTiler, jeLabel + jeBboxSuffix, outerPluginLabel + tileBboxSuffix), JobValidatorCategory.Geometry);
                return false;
            }

            //Check for element partly inside tiler
            if (tileBbox.IsAnyCornerNotInCuboid(jeBbox))
            {
                // Reached only when at least one corner is inside the tiler box, so this covers
                // the partial case.
                ErrTxt.AddError(string.Format(GUIResources.ValidationJobElementPartlyInTiler, jeLabel + jeBboxSuffix, outerPluginLabel + tileBboxSuffix), JobValidatorCategory.Geometry);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Needs at least one used controller. The workspace props always take the job offset.
        /// Without a configuration they also take the first controller and the job workspace size;
        /// with a configuration they take no controller and the configured workspace size.
        /// </summary>
        private void ValidateMotfGeometry(dvec3 jobWorkspaceSize, dvec3 jobWorkspaceOffset, JobElementHolderAndProcessData jehpd, List<ScanControllerAndProperties> usedScanControllers, WorkspaceConfiguration wrkSpcCnfg, string jeLabel)
        {
            if (usedScanControllers.Count == 0)
            {
                ErrTxt.AddError(string.Format(GUIResources.ValidationJobElementOutsideOfWorkspace, jeLabel), JobValidatorCategory.Geometry);
                return;
            }
            else
            {
                ScanControllerAndProperties wrkSpcProps;
                if (wrkSpcCnfg == null)
                {
                    wrkSpcProps = new ScanControllerAndProperties(usedScanControllers[0].ScanController, jobWorkspaceOffset, jobWorkspaceSize);
                }
                else
                {
                    wrkSpcProps = new ScanControllerAndProperties(null, jobWorkspaceOffset, wrkSpcCnfg.Workspace.Size);
                }

                // The boolean result is dropped because nothing follows in this path.
                ValidateWorkspaceGeometry(jehpd, jeLabel, usedScanControllers, wrkSpcProps);
            }
        }

        /// <summary>
        /// Returns false at the first head whose box is wholly or partly outside the workspace, so
        /// at most one workspace message is added per element. Returns true when every box was
        /// skipped or the list is empty.
        /// </summary>
        private bool ValidateWorkspaceGeometry(JobElementHolderAndProcessData jehpd, string jeLabel, List<ScanControllerAndProperties> usedScanControllers, ScanControllerAndProperties wrkSpcProps)
        {
            foreach (ScanControllerAndProperties scpOfUsedHead in usedScanControllers)
            {
                for (int i = 0; i < scpOfUsedHead.ScanHeadsAndTrafos.Count; i++)
                {
                    // Only the controller's process transformation is applied here: both head
                    // matrices stay identity and no field offset is added.
                    dmat4 scanHeadActualTrafo = dmat4.Identity;
                    dmat4 scanHeadOffsetTrafo = dmat4.Identity;
                    dmat4 processTransformation = scpOfUsedHead.ProcessTransformation;

                    dmat4 actualTrafo = processTransformation * scanHeadOffsetTrafo * scanHeadActualTrafo;

                    Cuboid bboxInScanHeadTrafo = JobsValidator.CalcTranslatedAndRetranslatedBoundingBox(jehpd, actualTrafo, dvec3.Zero, true);

                    // A missing box, or one with no extent, cannot be placed, so that head is
                    // skipped rather than reported.
                    if (bboxInScanHeadTrafo == null || !bboxInScanHeadTrafo.HasAnyDimension())
                    {
                        continue;
                    }

                    string jeBboxSuffix = cuboidOutput ? $" ({bboxInScanHeadTrafo})" : "";
                    string wrkSpcSuffix = cuboidOutput ? $" ({wrkSpcProps.ScanFieldCuboid})" : "";

                    // If the element is neither inside nor overlapping the scan field ..
                    if (wrkSpcProps.IsCompletelyOutOfField(bboxInScanHeadTrafo))
                    {
                        ErrTxt.AddError(string.Format(GUIResources.ValidationJobElementCompletelyOutsideOfWorkspace, jeLabel + jeBboxSuffix, wrkSpcSuffix), JobValidatorCategory.Geometry);
                        return false;
                    }

                    // Reached only when the box is not wholly outside, so this catches boxes that
                    // cross the workspace border.
                    if (wrkSpcProps.IsPartlyInField(bboxInScanHeadTrafo))
                    {
                        ErrTxt.AddError(string.Format(GUIResources.ValidationJobElementPartlyInWorkspace, jeLabel + jeBboxSuffix, wrkSpcSuffix), JobValidatorCategory.Geometry);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Tests one point of the element against a field. It strips the model matrix's
        /// translation, applies the field transformation to the remaining rotation and scale part,
        /// then adds the translation back.
        /// </summary>
        private bool CheckPoint(JobElementHolderAndProcessData jehpd, dvec3 p, dmat4 correctedFieldtrafo, ScanControllerAndProperties props)
        {
            dmat4 jeModelMat = jehpd.Mc.ModelMatrix;
            dvec3 jeTranslation = jeModelMat.Column3.xyz;
            dmat4 temp = dmat4.Translate(-jeTranslation) * jeModelMat;
            dvec3 testPoint = (correctedFieldtrafo * temp * new dvec4(p, 1)).xyz + jeTranslation;

            // if a field size scaling factor is present, make the cuboid smaller
            Cuboid testCuboid = new(props.ScanFieldCuboid.Center, props.ScanFieldCuboid.Size * props.ScanController.VirtualFieldSizeScalingFactor);
            // The field is shrunk around its center by the controller's virtual field size scaling
            // factor, e.g. a size of 100 with factor 0.9 is tested as 90.
            bool cuboidContainsPoint = testCuboid.Contains(testPoint);
            return cuboidContainsPoint;
        }

        /// <summary>
        /// Checks each head of one controller on its own and continues after a message, so one
        /// element can collect a message for each head whose field it misses.
        /// </summary>
        private void ValidateSingleScanControllerGeometry(JobElementHolderAndProcessData jehpd, ScanControllerAndProperties scp, string jeLabel)
        {
            // Check whether the job element is completely inside all scan fields
            for (int i = 0; i < scp.ScanHeadsAndTrafos.Count; i++)
            {
                dmat4 scanHeadActualTrafo = scp.ScanHeadsAndTrafos[i].Item2;
                string scanHeadName = (scp.ScanHeadsAndTrafos[i].Item1).PluginMetadata.ShortLabel;

                dmat4 orientationCorrection = JobsValidator.CalcOrientationCorrection(scp, i);

                dmat4 processTransformation = scp.ProcessTransformation;

                // The matrices multiply right to left: the head's own transformation is applied
                // first, then the orientation correction, then the process transformation.
                dmat4 actualTrafo = processTransformation * orientationCorrection * scanHeadActualTrafo;

                // Add scan field offset.
                var bboxInScanHeadTrafo = JobsValidator.CalcTranslatedAndRetranslatedBoundingBox(jehpd, actualTrafo, scp.Offset, true);

                if (bboxInScanHeadTrafo == null || !bboxInScanHeadTrafo.HasAnyDimension())
                {
                    continue;
                }

                // The outside test runs before the partial one, so each head gets at most one
                // message, naming the head, its controller and, with cuboid output, the field.
                string jeBboxSuffix = cuboidOutput ? $" ({bboxInScanHeadTrafo})" : "";
                string scanFieldSuffix = cuboidOutput ? $" ({scp.ScanFieldCuboid})" : "";

                // If the element is neither inside nor overlapping the scan field ..
                if (scp.IsCompletelyOutOfScanHeadField(i, bboxInScanHeadTrafo))
                    ErrTxt.AddError(string.Format(GUIResources.ValidationJobElementCompletelyOutOfScanfield, jeLabel + jeBboxSuffix, scanHeadName, scanFieldSuffix, scp.Name), JobValidatorCategory.Geometry);
                else if (scp.IsPartlyInScanHeadField(i, bboxInScanHeadTrafo))
                    ErrTxt.AddError(string.Format(GUIResources.ValidationJobElementPartlyInScanfield, jeLabel + jeBboxSuffix, scanHeadName, scanFieldSuffix, scp.Name), JobValidatorCategory.Geometry);
            }
        }

        /// <summary>
        /// The workspace check's result is ignored, so each controller is still checked on its own
        /// after a workspace message.
        /// </summary>
        private void ValidateIndividualFieldsGeometry(dvec3 jobWorkspaceSize, dvec3 jobWorkspaceOffset, double workspaceCornerRadius, JobElementHolderAndProcessData jehpd, List<ScanControllerAndProperties> usedScanControllers, string jeLabel)
        {
            dvec3 wrkSpcoffset = jobWorkspaceOffset;
            dvec3 wrkSpcSize = jobWorkspaceSize;
            ScanControllerAndProperties wrkSpcProps = new(null, wrkSpcoffset, wrkSpcSize);
            // Only this mode gives the workspace cuboid the configured corner radius; the other
            // modes do not set it.
            wrkSpcProps.ScanFieldCuboid.CornerRadius = workspaceCornerRadius;

            ValidateWorkspaceGeometry(jehpd, jeLabel, usedScanControllers, wrkSpcProps);

            foreach (var scp in usedScanControllers)
              ValidateSingleScanControllerGeometry(jehpd, scp, jeLabel);
        }

        /// <summary>
        /// Stops at the first head whose box lies wholly or partly outside the intersection of all
        /// scan fields; a workspace message does not stop it.
        /// </summary>
        private void ValidateIntersectedFieldGeometry(dvec3 jobWorkspaceSize, dvec3 jobWorkspaceOffset, JobElementHolderAndProcessData jehpd, List<ScanControllerAndProperties> usedScanControllers, string jeLabel)
        {
            dvec3 wrkSpcoffset = jobWorkspaceOffset;
            ScanControllerAndProperties wrkSpcProps = new(null, wrkSpcoffset, jobWorkspaceSize);

            ValidateWorkspaceGeometry(jehpd, jeLabel, usedScanControllers, wrkSpcProps);

            ScanControllerAndProperties intersectedScp = CalcIntersectedScp(usedScanControllers);
            // Every head is compared against this one common cuboid, not against its own field.
            Cuboid cuboid = intersectedScp.ScanFieldCuboid;

            foreach (var scpOfUsedHead in usedScanControllers)
            {
                for (int i = 0; i < scpOfUsedHead.ScanHeadsAndTrafos.Count; i++)
                {
                    dmat4 scanHeadActualTrafo = scpOfUsedHead.ScanHeadsAndTrafos[i].Item2;
                    dmat4 orientationCorrection = JobsValidator.CalcOrientationCorrection(scpOfUsedHead, i);
                    dmat4 processTransformation = scpOfUsedHead.ProcessTransformation;
                    dmat4 actualTrafo = processTransformation * orientationCorrection * scanHeadActualTrafo;

                    // Unlike the single-controller check, no field offset is added to the box.
                    Cuboid bboxInScanHeadTrafo = JobsValidator.CalcTranslatedAndRetranslatedBoundingBox(jehpd, actualTrafo, dvec3.Zero, true);

                    // As in the other modes, a null box is skipped here.
                    if (bboxInScanHeadTrafo == null || !bboxInScanHeadTrafo.HasAnyDimension())
                    {
                        continue;
                    }

                    string jeBboxSuffix = cuboidOutput ? $" ({bboxInScanHeadTrafo})" : "";
                    string cuboidSuffix = cuboidOutput ? $" ({cuboid})" : "";
                    string scanHeadName = (scpOfUsedHead.ScanHeadsAndTrafos[i].Item1).PluginMetadata.ShortLabel;
                    string scanFieldSuffix = cuboidOutput ? $" ({scpOfUsedHead.ScanFieldCuboid})" : "";

                    // If the element is neither inside nor overlapping the intersected field, the input is invalid.
                    if (cuboid.IsNoCornerInCuboid(bboxInScanHeadTrafo))
                    {
                        ErrTxt.AddError(string.Format(GUIResources.ValidationJobElementCompletelyOutOfIntersectedScanfield, jeLabel + jeBboxSuffix, cuboidSuffix), JobValidatorCategory.Geometry);
                        return;
                    }

                    if (cuboid.IsPartlyInCuboid(bboxInScanHeadTrafo))
                    {
                        ErrTxt.AddError(string.Format(GUIResources.ValidationJobElementCompletelyPartlyInIntersectedScanfield, jeLabel + jeBboxSuffix, cuboidSuffix), JobValidatorCategory.Geometry);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Requires a non-empty list, which the count check in ValidateGeometry guarantees. It
        /// builds a new object from the first controller's controller, offset and field size, then
        /// narrows its cuboid by each further controller's field in turn; with a single controller
        /// no intersection is done.
        /// </summary>
        private ScanControllerAndProperties CalcIntersectedScp(List<ScanControllerAndProperties> usedScanControllers)
        {
            ScanControllerAndProperties tempScp = usedScanControllers[0];
            ScanControllerAndProperties intersectedScp = new(tempScp.ScanController, tempScp.Offset, tempScp.FieldSize);

            // Calculate the intersected cuboid over all scan fields
            for (int i = 1; i < usedScanControllers.Count; i++)
            {
                ScanControllerAndProperties scp = usedScanControllers[i];
                intersectedScp.ScanFieldCuboid = intersectedScp.ScanFieldCuboid.IntersectWith(scp.ScanFieldCuboid);
            }

            return intersectedScp;
        }

        /// <summary>
        /// A workspace failure suppresses only the final area check; the corner test below always
        /// runs and may add a second message.
        /// </summary>
        private void ValidateUnifiedFieldGeometry(dvec3 jobWorkspaceSize, dvec3 jobWorkspaceOffset, JobElementHolderAndProcessData jehpd, List<ScanControllerAndProperties> usedScanControllers, string jeLabel)
        {
            dvec3 wrkSpcoffset = jobWorkspaceOffset;
            ScanControllerAndProperties wrkSpcProps = new(null, wrkSpcoffset, jobWorkspaceSize);
            List<(Cuboid, Cuboid)> boundingBoxAndScanFieldCuboids = new();

            bool stopChecking = !ValidateWorkspaceGeometry(jehpd, jeLabel, usedScanControllers, wrkSpcProps);

            // Check whether the element is in the unified field. The unified field is not a rectilinear cuboid, therefore all corners of the element cuboid are tested.
            foreach (var scpOfUsedHead in usedScanControllers)
            {
                for (int i = 0; i < scpOfUsedHead.ScanHeadsAndTrafos.Count; i++)
                {
                    Cuboid scanHeadCuboid = scpOfUsedHead.GetScanHeadCuboid(i);
                    dmat4 scanHeadActualTrafo = scpOfUsedHead.ScanHeadsAndTrafos[i].Item2;
                    // Keeps the head's X and Y translation but sets Z to 0, so heads are placed
                    // only in the plane.
                    scanHeadActualTrafo.Column3 = new dvec4(scanHeadActualTrafo.Column3.xy, 0, 1);
                    dmat4 orientationCorrection = JobsValidator.CalcOrientationCorrection(scpOfUsedHead, i);
                    dmat4 processTransformation = scpOfUsedHead.ProcessTransformation;
                    dmat4 actualTrafo = processTransformation * orientationCorrection * scanHeadActualTrafo;

                    Cuboid bboxInScanHeadTrafo = JobsValidator.CalcTranslatedAndRetranslatedBoundingBox(jehpd, actualTrafo, dvec3.Zero, true);
                    
                    if (bboxInScanHeadTrafo != null && bboxInScanHeadTrafo.HasAnyDimension())
                    {
                        // Each kept pair holds the element box in one head's transformation
                        // together with that head's own field cuboid.
                        boundingBoxAndScanFieldCuboids.Add((bboxInScanHeadTrafo, scanHeadCuboid));
                    }
                }
            }

            // A corner counts when it lies in at least one head's field, tested with that head's
            // box; e.g. all 8 inside pass, 3 give the partial message, 0 give the outside message.
            int cornersInsideUnifiedField = 0;
            for (int corner = 0; corner < 8; corner++)
            {
                bool elInFld = CheckIfCornerIsInAnyScanField(corner, boundingBoxAndScanFieldCuboids);
                if (elInFld)
                    cornersInsideUnifiedField++;
            }

            if (cornersInsideUnifiedField == 0)
            {
                ErrTxt.AddError(string.Format(GUIResources.ValidationJobElementCompletelyOutOfUnifiedScanfield, jeLabel), JobValidatorCategory.Geometry);
                stopChecking = true;
            }
            else if (cornersInsideUnifiedField < 8)
            {
                ErrTxt.AddError(string.Format(GUIResources.ValidationJobElementPartlyInUnifiedScanfield, jeLabel), JobValidatorCategory.Geometry);
                stopChecking = true;
            }

            // Corner tests can pass while the middle of the box falls into a gap between fields.
            // To catch that, the XY areas of the box-field overlaps are summed and compared with
            // the first box's XY area.
            if (!stopChecking && boundingBoxAndScanFieldCuboids.Count > 0) // additional checking for weird intersections of two or more fields
            {
                double totalElFldArea = 0;
                foreach ((Cuboid boundingBoxNew, Cuboid scanfield) in boundingBoxAndScanFieldCuboids)
                {
                    totalElFldArea += boundingBoxNew.IntersectWith(scanfield).XYArea;
                }

                // A tolerance of 1e-10 times the sum absorbs rounding. E.g. box area 100 with
                // overlaps of 60 and 40 sums to 100 and passes, while a single overlap of 60 gives
                // the partial message. Overlapping fields can push the sum above the area.
                if( totalElFldArea < boundingBoxAndScanFieldCuboids[0].Item1.XYArea - totalElFldArea * 1.0e-10)
                    ErrTxt.AddError(string.Format(GUIResources.ValidationJobElementPartlyInUnifiedScanfield, jeLabel), JobValidatorCategory.Geometry);
            }
        }

        private bool CheckIfCornerIsInAnyScanField(int cornerIdx, List<(Cuboid boundingBox, Cuboid scanField)> boundingBoxAndScanFieldCuboids)
        {
            // With no pairs every corner counts as inside, so an element without any measurable
            // box passes the corner test.
            if( boundingBoxAndScanFieldCuboids.Count == 0)
              return true;
            dvec3 corner;
           
            foreach( var (cuboid, scanField) in boundingBoxAndScanFieldCuboids)
            {
                // Indices 0 to 7 map to the eight distinct corner properties, so the caller's loop
                // covers each corner once; any other index throws.
                corner = cornerIdx switch
                {
                    0 => cuboid.MinMaxMin,
                    1 => cuboid.MaxMaxMin,
                    2 => cuboid.MaxMinMin,
                    3 => cuboid.MinMinMin,
                    4 => cuboid.MinMaxMax,
                    5 => cuboid.MaxMaxMax,
                    6 => cuboid.MaxMinMax,
                    7 => cuboid.MinMinMax,
                    _ => throw new ApplicationException("Unknown corner identifier '" + cornerIdx + "' detected.")
                };

                bool contains = scanField.Contains(corner);
                if(contains)
                  return true;
            }
            return false;
        }
    }
}
