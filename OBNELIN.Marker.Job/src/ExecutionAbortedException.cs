using System;

namespace OBNELIN.Marker.Job
{
    /// <summary>
    /// Ends a job run that was aborted (cancelled) before it finished; callers treat it as a user
    /// abort, not as an error.
    /// </summary>
    public class ExecutionAbortedException : Exception
    {
        public ExecutionAbortedException() : base("The job execution was aborted.")
        {
        }

        public ExecutionAbortedException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}
