/*
 * Adds to a job element holder two lists of holders placed before and after it. Prepend and Append
 * each replace their list as a whole, and the lists are exposed only as enumerables.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBNELIN.Marker.JobElement
{
    internal class JobMasterFlowJobElementHolder : JobElementHolder
    {
        private readonly List<JobElementHolder> _prependedJobElementHolders;
        private readonly List<JobElementHolder> _appendedJobElementHolders;

        public IEnumerable<JobElementHolder> PrependedJobElementHolders => _prependedJobElementHolders.AsEnumerable();
        public IEnumerable<JobElementHolder> AppendedJobElementHolders => _appendedJobElementHolders.AsEnumerable();

        public JobMasterFlowJobElementHolder()
        {
            _prependedJobElementHolders = new List<JobElementHolder>();
            _appendedJobElementHolders = new List<JobElementHolder>();
        }

        public void Prepend(IList<JobElementHolder> jobElementHolders)
        {
            // Each call replaces the earlier prepended holders rather than adding to them.
            _prependedJobElementHolders.Clear();
            // Inserting the reversed items at index 0 restores the input order. For [A, B, C], C,
            // then B, then A go to the front, leaving A, B, C.
            foreach (var jobElementHolder in jobElementHolders.Reverse())
                _prependedJobElementHolders.Insert(0, jobElementHolder);
        }

        public void Append(IList<JobElementHolder> jobElementHolders)
        {
            // Like Prepend, this replaces the earlier appended holders, keeping the input order.
            _appendedJobElementHolders.Clear();
            foreach (var jobElementHolder in jobElementHolders)
                _appendedJobElementHolders.Add(jobElementHolder);
        }
    }
}
