namespace OBNELIN.Marker.Profile.Model
{
    /// <summary>
    /// What starts a mark-on-the-fly list: the trigger condition and its parameters.
    /// </summary>
    public class MarkOnTheFlyTriggerProfile
    {
        public enum Trigger
        {
        }

        public Trigger TriggerCondition { get; set; }

        public MarkOnTheFlyTriggerProfile CopyFrom(MarkOnTheFlyTriggerProfile source)
        {
            TriggerCondition = source.TriggerCondition;
            return this;
        }
    }
}
