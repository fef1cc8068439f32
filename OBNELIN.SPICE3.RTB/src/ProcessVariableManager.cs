/*
 * Loads ProcessVariables.json through the ConfigManager base, with converters for older formats,
 * and turns it into derived runtime values. When a list executor exists, ApplyConfig sends the two
 * power settings as an internal command list and sets the evaluation lead time. It then recomputes
 * the scaled speeds, sky-writing thresholds and composite transformation, refreshes the macro
 * vector executor and raises LmChanged. GetAndResetLmChanged lets a consumer see each change once.
 */
using OBNELIN.SPICE3.Driver;
using OBNELIN.SPICE3.RTB.DeprecatedConfig.PV10;
using OBNELIN.SPICE3.RTB.DeprecatedConfig.PV12;
using OBNELIN.SPICE3.RTB.DeprecatedConfig.PV13;
using OBNELIN.SPICE3.RTB.DeprecatedConfig.PV14;
using OBNELIN.SPICE3.RTB.DeprecatedConfig.PV15;
using OBNELIN.SPICE3.RTB.DeprecatedConfig.PV16;
using OBNELIN.SPICE3.RTB.ListCommand;
using OBNELIN.SPICE3.Utils;
using System;

namespace OBNELIN.SPICE3.RTB
{
    internal class ProcessVariableManager : ConfigManager<ProcessVariables>
    {
        internal static ProcessVariableManager Instance { get; } = new ProcessVariableManager();

        private const string _fileName = "ProcessVariables.json";

        /// <summary>
        /// Speeds scaled by SpeedScale, with their inverses kept alongside; recomputed by
        /// UpdateScaledSpeeds.
        /// </summary>
        internal double ScaledJumpSpeed;
        internal double ScaledJumpSpeedInverse;
        internal double ScaledMarkSpeed;
        internal double ScaledMarkSpeedInverse;
        internal double ScaledMagnificationSpeed;

        /// <summary>
        /// Raised by ApplyConfig and cleared by GetAndResetLmChanged.
        /// </summary>
        internal bool LmChanged = false;

        // not exposed as configuration settings
        internal Matrix4x3 CompositeTransformation = Matrix4x3.Identity;
        internal Matrix4x3 CompositeTransformationInversed = Matrix4x3.Identity;
        /// <summary>
        /// Tile offset along the MOTF main direction, folded into CompositeTransformation.
        /// </summary>
        internal Point3D TileAdjustment;

        internal AngleThreshold SkyWritingMinCoH;
        internal AngleThreshold SkyWritingMergedExtensionsMaxCoH;

        internal double NewDashPosition = Double.NaN;

        private ProcessVariableManager() : base(_fileName)
        {
            // Converters for older file versions, registered with the base.
            AddConverterConfig(new ProcessVariablesV10());
            AddConverterConfig(new ProcessVariablesV12());
            AddConverterConfig(new ProcessVariablesV13());
            AddConverterConfig(new ProcessVariablesV14());
            AddConverterConfig(new ProcessVariablesV15());
            AddConverterConfig(new ProcessVariablesV16());
        }

        protected override void ApplyConfig()
        {
            if (CommandManager.Instance.listExecutor != null) // process variables may be read while CommandManager is empty
            {
                SetListCommandSettings();

                CommandExecutor.Instance.EvaluationLeadTime = Config.EvaluationLeadTime;
            }
            // Runs even without a list executor, so the derived values exist before any list
            // executes.
            UpdateScaledSpeeds();

            SkyWritingMinCoH = new AngleThreshold(Config.SkyWriting.MinCoH);
            SkyWritingMergedExtensionsMaxCoH = new AngleThreshold(Config.SkyWriting.MergedExtensionsMaxCoH);

            UpdateCompositeTransformation();

            MacroVectorExecutor.Instance.UpdateConfigInstance(); // MacroVector List

            LmChanged = true;
        }

        /// <summary>
        /// JumpSpeed 2000 with SpeedScale 0.5 gives 1000 and an inverse of 0.001, while a zero
        /// speed gives an infinite inverse. The hardware limit is derived from the faster of jump
        /// and mark speed, and any failure there is ignored.
        /// </summary>
        internal void UpdateScaledSpeeds()
        {
            ScaledJumpSpeed = Config.JumpSpeed * Config.SpeedScale;
            ScaledJumpSpeedInverse = 1 / ScaledJumpSpeed;
            ScaledMarkSpeed = Config.MarkSpeed * Config.SpeedScale;
            ScaledMarkSpeedInverse = 1 / ScaledMarkSpeed;
            ScaledMagnificationSpeed = Config.MagnificationSpeed * Config.SpeedScale;

            double maxJumpMarkSpeed = Math.Max(ScaledJumpSpeed, ScaledMarkSpeed);
            try
            {
                EngineSysOperations.Instance.SetSpeedLimit(Controller.Instance.ComputeSpeedLimit(maxJumpMarkSpeed));
            }
            catch
            {
                // Card not yet initialized
            }
        }

        internal void UpdateCompositeTransformation()
        {
            // The result maps p to T(p + tile) − tile: with a scale of 2 and a tile of (10,0,0), C
            // grows by 20 − 10 = 10 in X.
            TileAdjustment = MotfConfigManager.Instance.Config.MainDirection * Config.TileOffset;
            Matrix4x3 transformation = Config.Transformation;
            // Application of the general matrix transposes all components e.g. M31 * X + M32 * Y + M33 * Z + M41
            // so M41 is the x component that is translated just as if the scaling is applied last
            transformation.C += Config.Transformation.TransformWithoutTranslation(TileAdjustment) - TileAdjustment;

            CompositeTransformation = transformation;
            try
            {
                // A non-invertible matrix sets the inverse to Zero instead of throwing.
                CompositeTransformationInversed = transformation.Invert();
            }
            catch
            {
                CompositeTransformationInversed = Matrix4x3.Zero;
            }
        }

        /// <summary>
        /// Read-and-clear, so each change is reported once.
        /// </summary>
        internal bool GetAndResetLmChanged()
        {
            bool isChanged = LmChanged;
            LmChanged = false;
            return isChanged;
        }

        private void SetListCommandSettings()
        {
            lock (ListManager.InternalListId_SetPowerLock) // in case of timeout from SetPowerAsync the default power must stay active
            {
                try
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug($"Power {Config.Power}, Power1 {Config.Power1}, listID {ListManager.InternalListId_SetPower}");
                    }

                    int engine0 = (int)PowerChannels.Engine0;
                    int engine1 = (int)PowerChannels.Engine1;

                    CommandList commandList = CommandList.Create();
                    // Each SetPower command carries 12 bytes: the power value followed by the
                    // engine index.
                    int size = sizeof(int) + (2 * sizeof(float));

                    commandList.Add(CommandList.NewCommand(CommandCode.SetPower, size));
                    ((RawCommand)commandList[0]).Add(Config.Power);
                    ((RawCommand)commandList[0]).Add(engine0);

                    commandList.Add(CommandList.NewCommand(CommandCode.SetPower, size));
                    ((RawCommand)commandList[1]).Add(Config.Power1);
                    ((RawCommand)commandList[1]).Add(engine1);

                    // Replaces the internal power list rather than appending to it, then queues
                    // the list and tries to wait for it to finish.
                    CommandManager.Instance.listManager.Set(ListManager.InternalListId_SetPower, commandList, append: false);
                    ListExecutor.Instance.EnqueueInternalListAndTryWaitForDone(ListManager.InternalListId_SetPower);
                }
                catch (Exception ex)
                {
                    // Failures are only logged, and ApplyConfig carries on.
                    log.Error(ex, Strings.ListSetCommandError);
                }
            }
        }
    }
}
