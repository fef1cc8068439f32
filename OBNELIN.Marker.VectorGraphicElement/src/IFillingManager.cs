/*
 * Declares how callers manage an element's fillings. Profiles are changed through AddFilling,
 * RemoveFilling, RemoveFillingAt, CloneProfile and the two clear methods. Four
 * GenerateFillingElements overloads take layers or paths with a model matrix and sequence counts.
 * Results are read through SequenceFillings and, per sequence index, GetFlattenedPaths.
 */
using System;
using System.Collections.Generic;
using GlmSharp;
using OBNELIN.Marker.VectorGraphicElement.Filling;

namespace OBNELIN.Marker.VectorGraphicElement
{
    /// <summary>
    /// The fillings of a vector graphic element: its filling profiles and, per pass, the filling
    /// layers they produce. The composition root maps it to <see cref="FillingManager"/>.
    /// </summary>
    public interface IFillingManager : IDisposable
    {
        /// <summary>
        /// A plain Action, so handlers learn only that something changed and must read
        /// SequenceFillings or FillingProfiles themselves.
        /// </summary>
        event Action FillingChanged;

        IList<IList<VectorGraphicLayer>> SequenceFillings { get; }

        IEnumerable<BaseFillingProfile> FillingProfiles { get; }

        void AddFilling(BaseFillingProfile fillingProfile);

        void RemoveFillingAt(int fillingIndex);

        void RemoveFilling(BaseFillingProfile fillingProfile);

        void ClearAllFillings();

        void ClearFillingElements();

        void GenerateFillingElements(IEnumerable<VectorGraphicLayer> layers, int sequenceCount, int defaultPenNumber, dmat4 modelMatrix, bool clearFillings = true);

        void GenerateFillingElements(IEnumerable<VectorGraphicPath> paths, int sequenceCount, int defaultPenNumber, dmat4 modelMatrix, bool clearFillings = true);

        /// <summary>
        /// This overload differs from the first layers overload only in argument order, (dmat4,
        /// int, int) against (int, int, dmat4). Moving the matrix picks the other overload, and
        /// here the second int is a sequence offset, not a default pen number.
        /// </summary>
        void GenerateFillingElements(IEnumerable<VectorGraphicLayer> layers, dmat4 modelMatrix, int sequenceCount, int sequenceOffset, bool clearFillings = true);

        /// <summary>
        /// Only this overload takes a reference mask, a transform-before-filling switch and a
        /// multithreading switch. All three are optional, so shorter calls on paths still bind
        /// here.
        /// </summary>
        void GenerateFillingElements(IEnumerable<VectorGraphicPath> paths, dmat4 modelMatrix, int sequenceCount, int sequenceOffset, bool clearFillings = true, Cuboid referenceMask = null, bool transformBeforeFilling = false, bool shouldMultiThread = true);

        IList<VectorGraphicPath> GetFlattenedPaths(int sequenceIndex);

        BaseFillingProfile CloneProfile(BaseFillingProfile fillingProfile);
    }
}
