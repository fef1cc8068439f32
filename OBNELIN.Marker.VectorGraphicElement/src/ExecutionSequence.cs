/*
 * Describes how often a sequence runs, with which outline and filling pen numbers, and whether it
 * is reversed. CopyFrom takes over all four values, and the nested comparer treats two sequences
 * as equal when those four values and their runtime types match.
 */
using System;
using System.Collections.Generic;

namespace OBNELIN.Marker.VectorGraphicElement
{
    public class ExecutionSequence
    {
        public int Executions { get; set; }

        internal bool IsReversed { get; set; }

        public int? OutlinePenNumber { get; set; }

        public int? FillingPenNumber { get; set; }

        public ExecutionSequence()
        {
            // Defaults to a single run; the pen numbers stay null.
            Executions = 1;
        }

        /// <summary>
        /// Returns this instance so the copy can be chained after construction.
        /// </summary>
        public ExecutionSequence CopyFrom(ExecutionSequence source)
        {
            Executions = source.Executions;
            IsReversed = source.IsReversed;
            OutlinePenNumber = source.OutlinePenNumber;
            FillingPenNumber = source.FillingPenNumber;
            return this;
        }

        public override string ToString()
        {
            // Null pen numbers print as empty text, and IsReversed is not shown.
            return String.Format("{0}, {1}, {2}", OutlinePenNumber, FillingPenNumber, Executions);
        }

        public sealed class ExecutionSequenceEqualityComparer : IEqualityComparer<ExecutionSequence>
        {
            public bool Equals(ExecutionSequence x, ExecutionSequence y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (x == null) return false;
                if (y == null) return false;
                // Requires the exact same runtime type, so a derived instance never equals a base
                // instance with identical values.
                if (x.GetType() != y.GetType()) return false;
                return x.Executions == y.Executions
                       && x.IsReversed == y.IsReversed
                       && x.OutlinePenNumber == y.OutlinePenNumber
                       && x.FillingPenNumber == y.FillingPenNumber;
            }

            public int GetHashCode(ExecutionSequence obj)
            {
                unchecked
                {
                    // Combines all four compared fields by multiply-by-397 and xor, so equal
                    // sequences hash alike. A null pen number contributes 0.
                    var hashCode = obj.Executions;
                    hashCode = (hashCode * 397) ^ obj.IsReversed.GetHashCode();
                    hashCode = (hashCode * 397) ^ obj.OutlinePenNumber.GetHashCode();
                    hashCode = (hashCode * 397) ^ obj.FillingPenNumber.GetHashCode();
                    return hashCode;
                }
            }
        }
    }
}
