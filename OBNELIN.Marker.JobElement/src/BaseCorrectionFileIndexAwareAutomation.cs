/*
 * Hardware automation returning a Guid that also carries a correction file index settable only
 * within its assembly.
 */
using System;

namespace OBNELIN.Marker.JobElement
{
    public abstract class BaseCorrectionFileIndexAwareAutomation : BaseOnHardwareAutomation<Guid>
    {
        public int CorrectionFileIndex { get; internal set; }
    }
}
