/*
 * Describes a change to a child job element. Its setters are internal, so only this assembly fills
 * it in.
 */
namespace OBNELIN.Marker.JobElement
{
    public class ChildJobElementsChangedEventArgs
    {
        public int Position { get; internal set; }
        public BaseJobElement JobElement { get; internal set; }
        public bool IsRemoved { get; internal set; }
        public bool IsElseJobElement { get; internal set; }

        public ChildJobElementsChangedEventArgs()
        {
            // Starts at -1 rather than 0, so an unset position is not mistaken for the first slot.
            this.Position = -1;
        }
    }
}
