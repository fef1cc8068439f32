/*
 * A single shared instance hands its file name to the base ConfigManager and, when ApplyConfig
 * runs, sends each configured axis to the controller: units per step for all axes in one call
 * first, then per-axis motor settings.
 */
using System;
using OBNELIN.SPICE3.Driver;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.RTB
{
    public class MotorConfigManager : ConfigManager<MotorConfig>
    {
        private const String _fileName = "MotorConfig.json";
        public static MotorConfigManager Instance { get; } = new MotorConfigManager();

        private MotorConfigManager() : base(_fileName)
        {
        }

        protected override void ApplyConfig()
        {
            Point4D speeds = new Point4D();
            for (int i = 0; i < Config.Axes.Length; i++)
            {
                speeds[i] = Config.Axes[i].UnitsPerStep;
            }
            Controller.Instance.SetUnitsPerStep(speeds);
            
            for (int i = 0; i < Config.Axes.Length; i++)
            {
                // The loop index is cast to MotorAxis, so Config.Axes must list axes in the enum's
                // order.
                MotorSysOperations.Instance.SetMinimumVelocity((MotorAxis)i, 0);
                MotorSysOperations.Instance.SetStepWidth((MotorAxis)i, Config.Axes[i].StepWidth);
                MotorSysOperations.Instance.EnableZeroing((MotorAxis)i, false);
                // The argument is the inverse of EnableLimitSensor: true gives DisableLimit(axis,
                // false).
                MotorSysOperations.Instance.DisableLimit((MotorAxis)i, Config.Axes[i].EnableLimitSensor? false : true);
            }
        }
    }
}
