/*
 * Applies the laser configuration read from "LaserConfig.json" to the engine driver and the
 * power-related components. Init switches off power correction, velocity correction and power
 * calibration on channels 0 and 1 before the base initialization runs. ApplyConfig disables the
 * laser interface while it sets signal polarities, tickle, power targets and simmer power, then
 * enables it again. It then sets scaling, the corrections and the power change setup shared by the
 * vector executor and both power ramps.
 */
using OBNELIN.SPICE3.Driver;
using OBNELIN.SPICE3.Utils;
using OBNELIN.SPICE3.RTB.DeprecatedConfig.LC6;
using OBNELIN.SPICE3.RTB.DeprecatedConfig.LC7;
using System;
using NLog;

namespace OBNELIN.SPICE3.RTB
{
    /// <summary>
    /// Laser Configuration Manager that controls the execution of a Laser Configuration.
    /// </summary>
    internal class LaserConfigManager : ConfigManager<LaserConfig>
    {
        internal static LaserConfigManager Instance { get; } = new LaserConfigManager();

        private const string _fileName = "LaserConfig.json";

        private LaserConfigManager()
            : base(_fileName)
        {
            // Registers one converter each from the LC6 and LC7 configuration namespaces with the
            // base class.
            AddConverterConfig(new LaserConfigV6());
            AddConverterConfig(new LaserConfigV7());
        }

        internal void Init()
        {
            PowerCorrection.Instance.Enable(false, 0);
            PowerCorrection.Instance.Enable(false, 1);
            EngineSysOperations.Instance.EnableVelocityCorrection(false, 0);
            EngineSysOperations.Instance.EnableVelocityCorrection(false, 1);
            EngineSysOperations.Instance.EnablePowerCalibration(false, 0);
            EngineSysOperations.Instance.EnablePowerCalibration(false, 1);
            base.Init();
        }
      
       
        protected override void ApplyConfig()
        {
            // This runs before any laser setting, so the scanner-side update happens even when a
            // check below throws.
            ScannerConfigManager.Instance.UpdateTrackingErrorCompensation();

            var driver = EngineSysOperations.Instance;
            // The laser interface stays off while polarities, tickle, power targets and simmer
            // power change; if a check below throws, it is left off.
            PortSysOperations.Instance.EnableLaserInterface(false);
            driver.SetPolarity(LaserSignal.FPS, Config.FpsPolarity);
            driver.SetPolarity(LaserSignal.GATE, Config.GatePolarity);
            driver.SetPolarity(LaserSignal.LM, Config.LMPolarity);
            // Tickle is switched off before its frequency and width change, and is only turned
            // back on afterwards if the config asks for it.
            driver.EnableTickle(false);
            driver.SetTickle(Config.TickleFrequency, Config.TickleWidth);
            driver.EnableTickle(Config.EnableTickle);
            driver.EnableLaserSync(Config.EnableLaserSync);
            driver.EnableGateModulatesLm(Config.EnableGateModulatesLm);

            if (Config.EnableEquallySpacedPulses)
            {
                // Checked only when equally spaced pulses are requested. Either violation throws
                // before the driver is told to enable them.
                if (!ScannerConfigManager.Instance.VelocityDependentPowerCorrectionAllowed)
                {
                    throw new ArgumentException("For any axis the sum of LaserConfig.PowerChangeSetup plus ( Max( ScannerConfig.Head[].TrackingError ) - ScannerConfig.Head[].TrackingError[axis] ) may not be larger than 5000 μs in order to enable equally spaced pulses. Either disable equally spaced pulses or change PowerChangeSetup and TrackingError to appropriate values.");
                }
                if (Config.HotPowerTarget == PowerTarget.LmFrequency)
                {
                    throw new ArgumentException("equally spaced pulses is not supported when using LmFrequency as HotPowerTarget!");
                }
            }
            driver.EnableEquallySpacedPulses(Config.EnableEquallySpacedPulses);

            driver.SetPowerTarget(0, Config.HotPowerTarget);
            driver.SetPowerTarget(1, Config.HotPowerTarget1);
            // Simmer power is written while the interface is still off.
            SetSimmerPower();

            PortSysOperations.Instance.EnableLaserInterface(true);

            driver.SetPowerScale(0, Config.PowerScale);
            driver.SetPowerScale(1, Config.PowerScale1);
            driver.SetPowerWriteDelay(Config.PowerWriteDelay);
            driver.SetPowerWriteWidth(Config.PowerWriteWidth);

            PowerCorrection.Instance.Enable(Config.EnablePowerCorrection, 0);
            PowerCorrection.Instance.Enable(Config.EnablePowerCorrection1, 1);
            driver.EnableVelocityCorrection(Config.EnableVelocityCorrection, 0);
            driver.EnableVelocityCorrection(Config.EnableVelocityCorrection1, 1);
            driver.EnablePowerCalibration(Config.EnablePowerCalibration, 0);
            driver.EnablePowerCalibration(Config.EnablePowerCalibration1, 1);
            MacroVectorExecutor.Instance.PowerChangeSetup = Config.PowerChangeSetup;
            Controller.Instance.PowerRamp0.PowerChangeSetup = Config.PowerChangeSetup;
            Controller.Instance.PowerRamp1.PowerChangeSetup = Config.PowerChangeSetup;

            // Called last so that the executor picks up the PowerChangeSetup value assigned just
            // above.
            MacroVectorExecutor.Instance.UpdateConfigInstance();//adapt macro vector executor vel limit dependent  parameters

        }

        internal void SetSimmerPower()
        {
            // Only the DAC0 and DAC1 targets write anything; any other target leaves the DACs as
            // they are. SimmerPower is cast to int before it is written.
            switch (Config.SimmerPowerTarget)
            {
                case PowerTarget.DAC0:
                    EngineSysOperations.Instance.SetDac(0, (int)Config.SimmerPower);
                    break;
                case PowerTarget.DAC1:
                    EngineSysOperations.Instance.SetDac(1, (int)Config.SimmerPower);
                    break;
            }
        }

    }
}
