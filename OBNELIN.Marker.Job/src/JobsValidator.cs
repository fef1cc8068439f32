/*
 * Keeps, for each registered job definition, a stack of job element entries that are collected
 * before validation, and validates a job against them on request. ValidateJobDefinition removes
 * duplicate entries and picks the scan controllers each entry will use. Those come from the
 * element's allowed controllers, from the job's controllers, or from the enabled workspace
 * controllers and their field coverage. It can then replace their process transformations, and
 * passes pen, element and job checks to validators built for the chosen categories. A job must be
 * added with AddJobDefinition before entries are accepted or validation runs. The error collector
 * and validator set are instance fields that are replaced at the start of each validation call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using GlmSharp;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.Job.Validation;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using Orientation = OBNELIN.Marker.Device.ScanHead.Orientation;

namespace OBNELIN.Marker.Job
{
    /// <summary>
    /// Validates a list of Jobs.
    /// </summary>
    internal class JobsValidator
    {
        /// <summary>
        /// Adds a new Job for Validation.
        /// </summary>
        /// <param name="jd">The <see cref="JobDefinition"/> to add.</param>
        public void AddJobDefinition(JobDefinition jd) { _jobDefinitions[jd] = new ConcurrentStack<JobElementHolderAndProcessData>(); }

        /// <summary>
        /// Removes a Job from Validation.
        /// </summary>
        /// <param name="jd">The <see cref="JobDefinition"/> to remove.</param>
        public void RemoveJobDefinition(JobDefinition jd) { _jobDefinitions.Remove(jd); }

        /// <summary>
        /// Adds a <see cref="JobElementHolder"/> for Validation.
        /// </summary>
        /// <param name="jobDefinition">The <see cref="JobDefinition"/> holding the <see cref="JobElementHolder"/>.</param>
        /// <param name="jobElementHolder">The <see cref="JobElementHolder"/> to add.</param>
        /// <param name="markableConfiguration">The <see cref="MarkableConfiguration"/>.</param>
        /// <param name="tag">The <see cref="JobElementHolder"/> Tag.</param>
        /// <param name="tileItem">The <see cref="TileItem"/> of the <see cref="JobElementHolder"/> in a <see cref="TileArrayJobElement"/>.</param>
        public void AddJobElementHolder(JobDefinition jobDefinition, JobElementHolder jobElementHolder, MarkableConfiguration markableConfiguration, string tag, TileItem tileItem)
        {
            // Entries for a job that was never added, or was already removed, are dropped silently
            // instead of creating a new stack.
            if (!_jobDefinitions.ContainsKey(jobDefinition)) return;

            var ltv = _jobDefinitions[jobDefinition];
            var jehpd = new JobElementHolderAndProcessData(jobElementHolder, markableConfiguration, tag, tileItem);
            // Entries are pushed, so the stack later enumerates newest first; the same element can
            // be pushed repeatedly, and duplicates are only collapsed at validation time.
            ltv.Push(jehpd);
        }

        /// <summary>
        /// Clears <see cref="JobElementHolder"/> for Validation.
        /// </summary>
        /// <param name="jobDefinition">The <see cref="JobDefinition"/> holding the <see cref="JobElementHolder"/>.</param>
        public void ClearJobElementHolders(JobDefinition jobDefinition)
        {
            // Clearing an unregistered job does nothing; a registered job keeps its emptied stack,
            // so later AddJobElementHolder calls are still accepted.
            if (!_jobDefinitions.ContainsKey(jobDefinition)) return;

            var ltv = _jobDefinitions[jobDefinition];
            ltv.Clear();
        }


        /// <summary>
        /// Validates a <see cref="JobDefinition"/>.
        /// </summary>
        /// <param name="jobDefinition">The <see cref="JobDefinition"/> to check.</param>
        /// <param name="workspaceConfiguration">The <see cref="WorkspaceConfiguration"/> to use.</param>
        /// <param name="categories">The validator categories to use.</param>
        /// <param name="isVerbose"><c>true</c> if non-critical errors should also be returned, otherwise <c>false</c>.</param>
        /// <param name="processTrafos">The <see cref="Dictionary{String, dmat4}"/> of trafos assigned to the controllers. Overwrites values from <paramref name="workspaceConfiguration"/>.</param>
        /// <returns>
        ///     <list type="bullet">
        ///     <item>The categories with errors.</item>
        ///     <item>A string including all error messages.</item>
        ///     </list>
        /// </returns>
        public (HashSet<JobValidatorCategory> err, string errTxt) ValidateJobDefinition(JobDefinition jobDefinition, WorkspaceConfiguration workspaceConfiguration, JobValidatorCategory categories, bool isVerbose, Dictionary<string, dmat4> processTrafos = null)
        {
            // Both fields are replaced on every call, so errors from an earlier validation are
            // discarded and the private helpers below use the validators chosen here; they are set
            // before the registration check, so they are reset even when that check throws.
            _errTxt = new ValidationErrors();
            _validators = ValidatorFactory.CreateValidators(categories, _errTxt, isVerbose);

            if (!_jobDefinitions.ContainsKey(jobDefinition))
            {
                // Validating a job that was never added with AddJobDefinition is a hard error
                // rather than an empty result.
                throw new Exception("Job has not been registered for validation! -> run \"JobManager.DryRunAsync(Jobdefiniton)\" first.");
            }

            // Entries count as equal when both Tag and MarkableJobElement match; because the stack
            // enumerates newest first and Distinct keeps the first occurrence, the most recently
            // pushed entry of each pair survives. The list is built once and reused for the
            // job-level checks.
            var jobElementHolders = _jobDefinitions[jobDefinition].Distinct(new JobElementTagEqualityComparer()).ToList();
            foreach (var jehpd in jobElementHolders)
            {
                // Entries flagged IsFakeMotfJobElement get no controller selection, pen checks or
                // element checks, but stay in the list later handed to ValidateJob.
                if (jehpd.IsFakeMotfJobElement)
                {
                    continue;
                }

                var jobScanControllers = jehpd.MarkableJobElement.AllowedScanControllers.ToList();
                var defScanControllers = jobDefinition.GetScanControllers().ToList();
                // The job's controllers go into the parameter named jobScanControllers and the
                // element's allowed controllers into jeScanControllers.
                var usedScanControllers = GetUsedScanControllersOfJobElement(jobDefinition, jehpd,
                    workspaceConfiguration,
                    defScanControllers, jobScanControllers);

                // Overrides are applied to the controller objects just built for this element,
                // before any validator reads them, so they affect both the pen and the element
                // checks.
                if (processTrafos != null)
                {
                    ReplaceProcessTrafos(usedScanControllers, processTrafos);
                }

                // validate scp penset settings
                if (jehpd.MarkableJobElement != null)
                {
                    ValidateAllControllerPenSettings(jehpd, usedScanControllers);
                }

                // validate job element
                foreach (var validator in _validators)
                {
                    // Each validator sees the element together with its selected controllers;
                    // findings go into the shared collector rather than being returned.
                    validator.ValidateJobElement(jehpd, jobDefinition, workspaceConfiguration, usedScanControllers);
                }
            }

            // validate job
            foreach (var validator in _validators)
            {
                // Job-level checks run once, after every element, on the deduplicated list,
                // including entries skipped above.
                validator.ValidateJob(jobDefinition, workspaceConfiguration, jobElementHolders);
            }

            // The collector turns everything recorded during this call into the category set and a
            // combined message, built with the job's label.
            return _errTxt.FullError(jobDefinition.Label);
        }

        /// <summary>
        /// Picks controllers in three ways: an element with allowed controllers uses only those;
        /// otherwise tile children, or calls without a workspace configuration, use every job
        /// controller at zero offset; otherwise controllers are auto-selected from the workspace by
        /// field coverage.
        /// </summary>
        private List<ScanControllerAndProperties> GetUsedScanControllersOfJobElement(JobDefinition jobDefinition, JobElementHolderAndProcessData jehpd, WorkspaceConfiguration wrkSpcCnfg, List<BaseScanController> jobScanControllers, List<BaseScanController> jeScanControllers)
        {
            List<ScanControllerAndProperties> usedScanControllers;
            // A null and an empty allowed list are treated the same, as no explicit selection.
            if (jeScanControllers == null || jeScanControllers.Count == 0)
            {
                // no (explicitly allowed) scan controllers connected to job element
                if (wrkSpcCnfg == null || jehpd.TileItem != null)
                {
                    // use all scan controllers from job definition
                    usedScanControllers = GetAllJobScanControllerProperties(jobScanControllers);
                }
                else
                {
                    // auto select scan controllers from workspace config
                    usedScanControllers = GetAutoSelectedScanControllersOfJobElement(jobDefinition.MarkOnTheFlyMode == MarkOnTheFlyMode.Line, jobScanControllers, jehpd, wrkSpcCnfg);
                }
            }
            else
            {
                // scan controllers connected to job element either explicitly specified (i.e. allowed) or auto -> validate allowed scan controllers only
                usedScanControllers = GetAllowedScanControllersOfJobElement(jobDefinition.MarkOnTheFlyMode == MarkOnTheFlyMode.Line, jehpd, wrkSpcCnfg);
            }

            return usedScanControllers;
        }

        private List<ScanControllerAndProperties> GetAllJobScanControllerProperties(List<BaseScanController> jobScanControllers)
        {
            var usedScanControllers = new List<ScanControllerAndProperties>();
            foreach (var jbscnctlr in jobScanControllers)
            {
                // Every job controller is used with zero offset and its own field size; no field
                // coverage test is made on this path.
                var scp = new ScanControllerAndProperties(jbscnctlr, dvec3.Zero, jbscnctlr.FieldSize);
                usedScanControllers.Add(scp);
            }

            return usedScanControllers;
        }

        /// <summary>
        /// In workspace mode only controllers whose plugin short label equals the name of an
        /// enabled workspace entry are considered, and each takes that entry's offset.
        /// Mark-on-the-fly line mode keeps all of them, and so does disabled multi-head mode.
        /// Otherwise the first controller whose field fully contains the element's box replaces
        /// everything chosen so far. Example: for controllers A and B, with the element partly in A
        /// and wholly in B, A is added first, then B clears the list and is returned alone.
        /// </summary>
        private List<ScanControllerAndProperties> GetAutoSelectedScanControllersOfJobElement(bool isMotf, List<BaseScanController> jobScanControllers, JobElementHolderAndProcessData jehpd, WorkspaceConfiguration wrkSpcCnfg)
        {
            var usedScanControllers = new List<ScanControllerAndProperties>();
            foreach (var jobScanController in jobScanControllers)
            {
                if (wrkSpcCnfg == null)
                {
                    // use all scan controllers from job definition
                    var scp = new ScanControllerAndProperties(jobScanController, dvec3.Zero, jobScanController.FieldSize);
                    // The box is built without tile intersection; an element with no box, or a box
                    // without volume or area, is not assigned to this controller.
                    var bb = CalcTranslatedAndRetranslatedBoundingBox(scp, jehpd, false);
                    if (bb == null || !bb.HasVolumeOrArea())
                        continue;
                    // A controller whose field fully holds the box is kept alone, one that only
                    // partly covers it is added to the list, and one entirely outside is skipped.
                    if (scp.IsCompletelyInField(bb))
                    {
                        // A full fit wins outright: earlier partial matches are discarded and the
                        // loop stops.
                        usedScanControllers.Clear();
                        usedScanControllers.Add(scp);
                        break;
                    }
                    else if (!scp.IsCompletelyOutOfField(bb))
                        usedScanControllers.Add(scp);
                }
                else
                {
                    // auto select scan controllers from workspace config
                    foreach (var scs in wrkSpcCnfg.ScanControllers)
                    {
                        // Matching is by plugin short label against the workspace entry name, and
                        // disabled entries never match; if several enabled entries share a name,
                        // the controller can be added more than once.
                        if (scs.IsEnabled && jobScanController.PluginMetadata.ShortLabel == scs.Name)
                        {
                            // motf -> use all scan controllers from workspace configuration
                            var scp = new ScanControllerAndProperties(jobScanController, scs.Offset, jobScanController.FieldSize);
                            // In mark-on-the-fly line mode every matching controller is kept
                            // without any coverage test.
                            if (isMotf)
                            {
                                usedScanControllers.Add(scp);
                            }
                            else
                            {
                                // static -> select most suitable scan controller(s)
                                if (wrkSpcCnfg.MultiHeadMode == MultiHeadMode.Disabled) usedScanControllers.Add(scp);
                                else
                                {
                                    // A `continue` here moves on to the next workspace entry, not
                                    // to the next controller.
                                    var bb = CalcTranslatedAndRetranslatedBoundingBox(scp, jehpd, false);
                                    if (bb == null || !bb.HasVolumeOrArea())
                                        continue;
                                    // With DynamicDotSizing a full fit does not end the search;
                                    // the next branch then adds every matching controller that has
                                    // a box with volume or area, whether or not its field covers
                                    // the element.
                                    if (scp.IsCompletelyInField(bb) && (wrkSpcCnfg.MultiHeadMode != MultiHeadMode.DynamicDotSizing))
                                    {
                                        usedScanControllers.Clear();
                                        usedScanControllers.Add(scp);
                                        // Returning here ends both loops at once with the single
                                        // fitting controller.
                                        return usedScanControllers;
                                    }
                                    else if (!scp.IsCompletelyOutOfField(bb) || (wrkSpcCnfg.MultiHeadMode == MultiHeadMode.DynamicDotSizing)) usedScanControllers.Add(scp);
                                }
                            }
                        }
                    }
                }
            }

            return usedScanControllers;
        }

        /// <summary>
        /// Builds the element's box in this controller's field. The first scan head's field
        /// transformation, with its z translation removed, is combined with that head's orientation
        /// correction and with the controller's process transformation. The result is passed to the
        /// static overload with zero offset.
        /// </summary>
        private Cuboid CalcTranslatedAndRetranslatedBoundingBox(ScanControllerAndProperties scp, JobElementHolderAndProcessData jehpd, bool intersectWithTile)
        {
            var shadPsInd = 0; // it may be that the JE is not fully inside single scan field, but acutally it is fine, will use only the first

            // A controller without scan heads cannot be placed, so this throws with a resource
            // message naming the controller.
            if (scp.ScanHeadsAndTrafos.Count == 0)
                throw new ApplicationException(string.Format(Assets.GUIResources.ValidationNoScanHead, scp.Name));
            var fieldTrafo = scp.ScanHeadsAndTrafos[shadPsInd].Item2;
            // dmat4 is a GlmSharp struct, so this edits only the local copy: the x and y
            // translation are kept, the z translation becomes 0 and w becomes 1.
            fieldTrafo.Column3 = new dvec4(fieldTrafo.Column3.xy, 0, 1);
            var toCorrTrafo = CalcOrientationCorrection(scp, shadPsInd);
            var procTrafo = scp.ProcessTransformation;

            // With column vectors, the field transformation applies first, then the orientation
            // correction, then the process transformation.
            var correctedTrafor = procTrafo * toCorrTrafo * fieldTrafo;
            return CalcTranslatedAndRetranslatedBoundingBox(jehpd, correctedTrafor, dvec3.Zero, intersectWithTile);
        }

        /// <summary>
        /// Uses only the element's own allowed controllers. Without a workspace configuration each
        /// one is used at zero offset. With one, only those matching an enabled workspace entry by
        /// short label are used, each taking that entry's offset, and the rest are dropped. No
        /// field coverage test is made.
        /// </summary>
        private List<ScanControllerAndProperties> GetAllowedScanControllersOfJobElement(bool isMotf, JobElementHolderAndProcessData jehpd, WorkspaceConfiguration wrkSpcCnfg)
        {
            var usedScanControllers = new List<ScanControllerAndProperties>();
            var mje = (BaseMarkableJobElement)jehpd.Jeh.JobElement;
            foreach (var allowedScanController in mje.AllowedScanControllers)
            {
                if (wrkSpcCnfg == null)
                {
                    // use allowed scan controllers without offset
                    var scp = new ScanControllerAndProperties(allowedScanController, dvec3.Zero, allowedScanController.FieldSize);
                    usedScanControllers.Add(scp);
                }
                else
                {
                    // use allowed scan controllers enabled in workspace config
                    foreach (var scs in wrkSpcCnfg.ScanControllers)
                    {
                        if (scs.IsEnabled && allowedScanController.PluginMetadata.ShortLabel == scs.Name)
                        {
                            var scp = new ScanControllerAndProperties(allowedScanController, scs.Offset, allowedScanController.FieldSize);
                            usedScanControllers.Add(scp);
                        }
                    }
                }
            }

            return usedScanControllers;
        }

        private void ReplaceProcessTrafos(List<ScanControllerAndProperties> usedScanControllers, Dictionary<string, dmat4> processTrafos)
        {
            foreach (var entry in processTrafos)
            {
                var scp = usedScanControllers.FirstOrDefault(x => x.Name == entry.Key);
                if (scp == null)
                {
                    // A controller name not used by this element is skipped, so the remaining
                    // overrides in the dictionary are still applied to this element.
                    continue;
                }

                // Every used controller sharing the name is updated, not just the first match
                // found above, and its previous process transformation is replaced.
                foreach (var usedScp in usedScanControllers)
                {
                    if (usedScp.Name == entry.Key) usedScp.ProcessTransformation = entry.Value;
                }
            }
        }

        /// <summary>
        /// Maps the orientation of the scan head chosen by scnHdIdx to a rotation about z:
        /// OrientationA and OrientationC are quarter turns in opposite directions and OrientationB
        /// is a half turn, while z and w pass through unchanged; Default returns identity.
        /// </summary>
        internal static dmat4 CalcOrientationCorrection(ScanControllerAndProperties scp, int scnHdIdx)
        {
            // new dmat4() starts as all zeros, so each case sets every non-zero entry it needs,
            // including m22 and m33.
            var oriMat = new dmat4();
            var scsOrientation = scp.ScanHeadsAndTrafos[scnHdIdx].Item1.Orientation;
            if (scsOrientation == Orientation.Default) return dmat4.Identity;
            switch (scsOrientation)
            {
                default:
                    break;
                case Orientation.OrientationA:
                    oriMat.m01 = -1;
                    oriMat.m10 = +1;
                    oriMat.m22 = +1;
                    oriMat.m33 = +1;
                    break;
                case Orientation.OrientationB:
                    oriMat.m00 = -1;
                    oriMat.m11 = -1;
                    oriMat.m22 = +1;
                    oriMat.m33 = +1;
                    break;
                case Orientation.OrientationC:
                    oriMat.m01 = +1;
                    oriMat.m10 = -1;
                    oriMat.m22 = +1;
                    oriMat.m33 = +1;
                    break;
            }
            return oriMat;
        }

        /// <summary>
        /// Returns the element's bounding box in field coordinates. The element's own translation
        /// is taken out of its model matrix, and the box is computed under the field
        /// transformation. The translation is then added back scaled only by that transformation's
        /// scaling, so it is not rotated.
        /// </summary>
        internal static Cuboid CalcTranslatedAndRetranslatedBoundingBox(
            JobElementHolderAndProcessData jehpd,
            dmat4 correctedFieldtrafo,
            dvec3 offset,
            bool intersectWithTile)
        {
            var mje = (BaseMarkableJobElement)jehpd.Jeh.JobElement;

            var jetoTrafo = jehpd.Mc.ModelMatrix;
            if (jehpd.TileItem == null)
            {
                var trans0 = jetoTrafo.Column3.xyz;
                var new_modelmatrix = dmat4.Translate(-trans0) * jetoTrafo;
                var bb = ((BaseMarkableJobElement)jehpd.Jeh.JobElement).GetBoundingBox(correctedFieldtrafo * new_modelmatrix);
                // A null box from the element is passed on as null, which the callers in this
                // class treat like an empty box.
                if (bb == null) return null;

                // Only the scaling is used; the rotation output is discarded.
                Utils.GetScaleAbsRotation3D(correctedFieldtrafo, out var scaling, out var _);
                // Example: with model translation (10, 5, 0), field scaling (2, 2, 1) and offset
                // (1, 0, 0), X becomes bb.X + 10·2 + 1 = bb.X + 21 and Y becomes bb.Y + 10, while
                // the sizes are unchanged.
                var X = bb.X + trans0.x * scaling.x + offset.x;
                var Y = bb.Y + trans0.y * scaling.y + offset.y;
                var Z = bb.Z + trans0.z * scaling.z + offset.z;
                var SizeX = bb.SizeX;
                var SizeY = bb.SizeY;
                var SizeZ = bb.SizeZ;
                return new Cuboid(X, Y, Z, SizeX, SizeY, SizeZ);
            }
            else
            {
                // For a tile child, the element's box is computed with its full model matrix, and
                // the tile boundary is moved back by the tile's own translation.
                var jeBbox = mje.GetBoundingBox(jetoTrafo);
                var ti = jehpd.TileItem;
                var tranTi = ti.ModelMatrix.Column3.xyz;
                var X1 = ti.Boundary.X - tranTi.x;
                var Y1 = ti.Boundary.Y - tranTi.y;
                var Z1 = ti.Boundary.Z - tranTi.z;
                var jeBox = new Cuboid(X1, Y1, Z1, ti.Boundary.SizeX, ti.Boundary.SizeY, ti.Boundary.SizeZ);
                // Only with intersectWithTile is the box cut to the tile; the call in this class
                // passes false.
                var validationBox = intersectWithTile ? jeBox.IntersectWith(jeBbox) : jeBbox;
                // A skipped tile gets zero width, so the check below returns the box untransformed
                // and without area.
                if (ti.IsSkipped)
                    validationBox.SizeX = 0;

                if (!validationBox.HasVolumeOrArea())
                    return validationBox;

                // The combined element and tile translation is removed from the tile's model
                // matrix before transforming, then re-added with only the scaling applied, as in
                // the non-tile branch.
                var trans0 = jetoTrafo.Column3.xyz + tranTi;
                var new_modelmatrix = dmat4.Translate(-trans0) * ti.ModelMatrix;
                var bb = validationBox.Transform(correctedFieldtrafo * new_modelmatrix);
                if (bb == null) return null;

                Utils.GetScaleAbsRotation3D(correctedFieldtrafo, out var scaling, out var _);
                var X = bb.X + trans0.x * scaling.x;
                var Y = bb.Y + trans0.y * scaling.y;
                var Z = bb.Z + trans0.z * scaling.z;
                var SizeX = bb.SizeX;
                var SizeY = bb.SizeY;
                var SizeZ = bb.SizeZ;
                return new Cuboid(X, Y, Z, SizeX, SizeY, SizeZ);
            }
        }

        /// <summary>
        /// Checks pens only for vector graphic elements; other markable elements return at once.
        /// For each used controller, the contour pens and filling pens are merged into a set, so a
        /// pen in both is checked once per controller. Example: contour pens {1, 2}, filling pens
        /// {2, 3}, two controllers and three validators give 3 × 2 × 3 = 18 calls.
        /// </summary>
        private void ValidateAllControllerPenSettings(JobElementHolderAndProcessData jehpd, List<ScanControllerAndProperties> usedScanControllers)
        {
            var nfgJobElement = jehpd.MarkableJobElement as BaseMarkableVectorGraphic;
            // validate pen settings
            if (nfgJobElement == null) return;
            foreach (var scp in usedScanControllers)
            {
                var ps = jehpd.Mc.MarkerProfile.PenSet;
                var penIds = nfgJobElement.GetPenNumbers().Item1.Union(nfgJobElement.GetFillingPenNumbers()).ToHashSet();
                foreach (var penId in penIds)
                {
                    foreach (var validator in _validators)
                    {
                        // The pen is looked up by number in the marker profile's pen set;
                        // _validators must already have been set by ValidateJobDefinition.
                        validator.ValidateControllerPenSettings(scp, penId, ps[penId]);
                    }
                }
            }
        }

        /// <summary>
        /// Error text.
        /// </summary>
        private ValidationErrors _errTxt = new ValidationErrors();

        /// <summary>
        /// Validators to use.
        /// </summary>
        private IReadOnlyCollection<IJobValidator> _validators;

        /// <summary>
        /// Dictionary with jobs to validate.
        /// </summary>
        private readonly Dictionary<JobDefinition, ConcurrentStack<JobElementHolderAndProcessData>> _jobDefinitions = new Dictionary<JobDefinition, ConcurrentStack<JobElementHolderAndProcessData>>();

        /// <summary>Comparer of <see cref="JobElementHolderAndProcessData"/> objects.</summary>
        private class JobElementTagEqualityComparer : IEqualityComparer<JobElementHolderAndProcessData>
        {
            /// <summary>Checks equality of two <see cref="JobElementHolderAndProcessData"/> objects.</summary>
            /// <param name="x">First object.</param>
            /// <param name="y">Second object.</param>
            /// <returns>true if x and y are the same.</returns>
            public bool Equals(JobElementHolderAndProcessData x, JobElementHolderAndProcessData y) => x?.Tag == y?.Tag && x?.MarkableJobElement == y?.MarkableJobElement;

            /// <summary>Gets the hashcode.</summary>
            /// <param name="obj">The <see cref="JobElementHolderAndProcessData"/> object.</param>
            /// <returns>The hashcode.</returns>
            public int GetHashCode(JobElementHolderAndProcessData obj) => obj.Tag.GetHashCode() ^ obj.MarkableJobElement.GetHashCode();
        }
    }
}
