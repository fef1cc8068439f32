/*
 * Connects to a scan controller card at an IP address taken from the single command-line argument
 * or read from the console. It then sets the scan head's correction file and pushes that
 * configuration to the controller. After that it loops forever, once a second: it reads the three
 * axis positions, maps them to field coordinates through the same correction file, and prints them
 * with the laser power.
 */
using System;
using CommonCode;
using System.Threading.Tasks;
using OBNELIN.Marker;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Corrections;
using GlmSharp;
using OBNELIN.Marker.Common;

namespace QueryHardware
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("\n\nQuery hardware\n--------\n\n");
            string ipAddress;

            if (args.Length == 1)
            {
                ipAddress = args[0];
            }
            else
            {
                Console.WriteLine("Enter SP-ICE-3 IP address");
                ipAddress = Console.ReadLine();
            }

            using (MarkerAPI markerApi = new MarkerAPI())
            {

                BaseScanController scanController;
                OBNELIN.MarkerPlugin.Devices.ScanHead.GenericScanHead scanHead;
                BaseLaserController laserController;

                try
                {
                    Helper.CreateScannerScanheadAndLaser(markerApi, ipAddress, "", out scanController, out scanHead, out laserController);
                }
                catch
                {
                    // Any failure in setup is replaced by this exception, so the original error is
                    // not passed on.
                    throw new ApplicationException("Unable to connect to SP-ICE-3 card with IP address " + ipAddress);
                }

                // HACKing the scanhead configuration to make it work
                scanHead.CorrectionFile = "corr_file.fc3";
                // Runs after the correction file is assigned, so the controller gets the new scan
                // head configuration.
                scanController.UpdateScanHeadConfiguration();

                int maxDimensions = 3;

                // Evaluates to 1024 + 256 + 1 = 1281, sent as the value for all three axes.
                uint scannerCenterDAC = (1 << 10) + (1 << 8) + 1;

                using (var correctionFileAnalyzer = new CorrectionFileAnalyzer(scanHead.CorrectionFile))
                {
                    while (true)
                    {
                        uint[] rawPosition =
                            scanController.TransceiveEnhanced(
                                0, Axes.X | Axes.Y | Axes.Z,
                                new uint[] { scannerCenterDAC, scannerCenterDAC, scannerCenterDAC }, 100);

                        int[] scannerDAC = new int[maxDimensions];

                        for (int ii = 0; ii < maxDimensions; ++ii)
                        {
                            // Reads the low 16 bits as two's complement. For example, raw 0x8010
                            // gives 16 - 32768 = -32752. Bits above 15 are ignored.
                            scannerDAC[ii] = (int)(rawPosition[ii] & 0x7FFF) - (((rawPosition[ii] & (1 << 15)) == (1 << 15)) ? (1 << 15) : 0);
                        }

                        // Arithmetic shift keeps the sign: -32752 >> 4 = -2047.
                        ivec3 scannerPosition = new ivec3(scannerDAC) >> 4;

                        dvec3 positionInWorldCoordinates = correctionFileAnalyzer.ScannerToFieldPosition(scannerPosition);

                        Console.WriteLine(string.Format("Positions: {0}", positionInWorldCoordinates));

                        // A missing power value becomes 0, and the value is scaled by 100 for
                        // display.
                        double power = scanController.GetProcessVariables().LaserPower.GetValueOrDefault() * 100.0;

                        Console.WriteLine(string.Format("Power: {0}", power));

                        // The loop has no exit, so the using blocks are disposed only if an
                        // exception escapes.
                        Task.Delay(1000).Wait();
                    }
                }
            }
        }
    }
}
