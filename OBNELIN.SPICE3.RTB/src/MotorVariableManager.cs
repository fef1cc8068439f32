namespace OBNELIN.SPICE3.RTB
{
    /// <summary>
    /// Manages the current instance of MotorVariables.
    /// </summary>
    internal class MotorVariableManager : ConfigManager<MotorVariables>
    {
        private const string _fileName = @"MotorProcessVariables.json";

        private MotorVariableManager() : base(_fileName) { }

        protected override void ApplyConfig()
        {
            // Pushes the origin position of each of the first four axes to the motor manager, so a
            // loaded or replaced config takes effect on the stages and not only in memory.
            for (int i = 0; i < 4; i++)
                MotorManager.Instance.SetOriginPosition((MotorAxis)i, Config.Axes[i].OriginPosition);
        }

        #region Singleton pattern

        /// <summary>
        /// Gets the singleton instance of MotorVariableManager.
        /// </summary>
        internal static MotorVariableManager Instance { get; } = new();
        #endregion
    }
}
