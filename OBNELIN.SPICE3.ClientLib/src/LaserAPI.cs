/*
 * Forwards laser configuration, power calibration, power scale, pilot, arming and on/off commands
 * to the controller through Client.Adapter. The power-calibration methods take a PowerChannels
 * target: DontCare selects the plain command, and any other channel selects the ByEngine variant,
 * which also carries the channel. Two overloads add host-side file handling, writing a calibration
 * table as text and parsing one back. A file produced by GetPowerCalibration(localFile) can
 * therefore be fed to SetPowerCalibration(localFile, channel).
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.IO;

using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.ClientLib
{
    /// <summary>
    /// ClientAPI entries responsible for the mangement of lasers.
    /// </summary>
    public class LaserAPI : Spice3API, IConfigAPI<LaserConfig>
    {
        internal LaserAPI(ClientAPI client) : base(client)
        { }

        [SPICE3APICALL]
        public void LoadConfig()
        {
            Client.Adapter.Call("LoadLaserConfig");
        }

        [SPICE3APICALL]
        public void StoreConfig()
        {
            Client.Adapter.Call("StoreLaserConfig");
        }

        [SPICE3APICALL]
        public LaserConfig GetConfig()
        {
            return Client.Adapter.Call<LaserConfig>("GetLaserConfig");
        }

        [SPICE3APICALL]
        public void SetConfig(LaserConfig config)
        {
            Client.Adapter.Call("SetLaserConfig", config);
        }

        [SPICE3APICALL]
        public void CreatePowerCalibration(PowerChannels powerTargetChannel = PowerChannels.DontCare)
        {
            // CreatePowerCalibration() sends CreatePowerCalibration with no arguments. With any
            // other channel, the call sends CreatePowerCalibrationByEngine with that channel.
            if (powerTargetChannel == PowerChannels.DontCare)
                Client.Adapter.Call("CreatePowerCalibration");
            else
                Client.Adapter.Call("CreatePowerCalibrationByEngine", powerTargetChannel);
        }

        [SPICE3APICALL]
        public void LoadPowerCalibration(PowerChannels powerTargetChannel = PowerChannels.DontCare)
        {
            if (powerTargetChannel == PowerChannels.DontCare)
                Client.Adapter.Call("LoadPowerCalibration");
            else
                Client.Adapter.Call("LoadPowerCalibrationByEngine", powerTargetChannel);
        }

        [SPICE3APICALL]
        public void StorePowerCalibration(PowerChannels powerTargetChannel = PowerChannels.DontCare)
        {
            if (powerTargetChannel == PowerChannels.DontCare)
                Client.Adapter.Call("StorePowerCalibration");
            else
                Client.Adapter.Call("StorePowerCalibrationByEngine", powerTargetChannel);
        }

        [SPICE3APICALL]
        public UInt32[] GetPowerCalibration(PowerChannels powerTargetChannel = PowerChannels.DontCare)
        {
            if (powerTargetChannel == PowerChannels.DontCare)
                return Client.Adapter.Call<UInt32[]>("GetPowerCalibration");
            else
                return Client.Adapter.Call<UInt32[]>("GetPowerCalibrationByEngine", powerTargetChannel);
        }

        public void GetPowerCalibration(String localFile, PowerChannels powerTargetChannel = PowerChannels.DontCare)
        {
            UInt32[] pwr = GetPowerCalibration(powerTargetChannel);
            // FileMode.Create overwrites an existing file. Each value is written in decimal on its
            // own line, which is the format the file overload of SetPowerCalibration parses.
            using (StreamWriter sw = new StreamWriter(new FileStream(localFile, FileMode.Create, FileAccess.Write)))
            {
                foreach (UInt32 val in pwr)
                    sw.WriteLine(val);
            }
        }

        [SPICE3APICALL]
        public void SetPowerCalibration(UInt32[] calibrationValues, PowerChannels powerTargetChannel = PowerChannels.DontCare)
        {
            // With an explicit channel, the values come first and the channel second in the
            // ByEngine command.
            if (powerTargetChannel == PowerChannels.DontCare)
                Client.Adapter.Call("SetPowerCalibration", calibrationValues);
            else
                Client.Adapter.Call("SetPowerCalibrationByEngine", calibrationValues, powerTargetChannel);
        }

        /// <summary>
        /// Unlike the other calibration methods, the channel has no default here and must be
        /// passed; DontCare still selects the plain SetPowerCalibration command.
        /// </summary>
        public void SetPowerCalibration(String localFile, PowerChannels powerTargetChannel)
        {
            // A missing file raises ArgumentException rather than FileNotFoundException.
            if (!File.Exists(localFile))
                throw new ArgumentException(String.Format("The given file {0} could not be fond!", localFile));

            using (StreamReader sr = new StreamReader(localFile))
            {
                // Splits on CR and LF, keeps only lines whose first character is a digit, and
                // parses the text before the first ';'. For example, "100;low\r\n#
                // header\r\n\r\n250" yields [100, 250]. A line starting with a space or '-' is
                // skipped, while "12a" throws FormatException and a value above UInt32.MaxValue
                // throws OverflowException.
                UInt32[] pwrTable = sr.ReadToEnd().Split(new char[] { '\n', '\r' }).Where(n => !String.IsNullOrWhiteSpace(n) && Char.IsDigit(n[0])).Select(n => UInt32.Parse(n.Split(new char[] { ';' })[0])).ToArray();
                // A file with no digit-leading lines yields an empty array, which is rejected
                // before anything is sent.
                if ((pwrTable == null) || (pwrTable.Length == 0))
                    throw new FormatException("Unable to parse power calibration!");

                SetPowerCalibration(pwrTable, powerTargetChannel);
            }
        }

        [SPICE3APICALL]
        public Boolean IsPilotEnabled()
        {
            return Client.Adapter.Call<Boolean>("IsPilotEnabled");
        }

        [SPICE3APICALL]
        public void EnablePilot(Boolean enable)
        {
            Client.Adapter.Call("EnablePilot", enable);
        }

        [SPICE3APICALL]
        public Boolean IsLaserArmed()
        {
            return Client.Adapter.Call<Boolean>("IsLaserArmed");
        }

        [SPICE3APICALL]
        public void ArmLaser(Boolean enable)
        {
            Client.Adapter.Call("ArmLaser", enable);
        }

        [SPICE3APICALL]
        public LaserStatus ReadLaserStatus()
        {
            return Client.Adapter.Call<LaserStatus>("ReadLaserStatus");
        }

        [SPICE3APICALL]
        public double GetPowerScale()
        {
            return Client.Adapter.Call<double>("GetPowerScale");
        }

        /// <summary>
        /// The overload with a target sends GetPowerScaleByTarget and the one without sends
        /// GetPowerScale; SetPowerScale pairs its commands the same way.
        /// </summary>
        [SPICE3APICALL]
        public double GetPowerScale(PowerChannels target)
        {
            return Client.Adapter.Call<double>("GetPowerScaleByTarget", target);
        }

        [SPICE3APICALL]
        public void SetPowerScale(Double scale)
        {
            Client.Adapter.Call("SetPowerScale", scale);
        }

        [SPICE3APICALL]
        public void SetPowerScale(PowerChannels target, Double scale)
        {
            Client.Adapter.Call("SetPowerScaleByTarget", target, scale);
        }

        [SPICE3APICALL]
        public void LaserOn()
        {
            Client.Adapter.Call("LaserOn");
        }

        [SPICE3APICALL]
        public void LaserOff()
        {
            Client.Adapter.Call("LaserOff");
        }
    }
}
