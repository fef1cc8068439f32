/*
 * Updates SP-ICE 3 card firmware from the command line. Options are parsed, then the cards are
 * either discovered or built by hand from the given address, port and serial number. One
 * SPICE3DeviceUpdater reads their versions and uploads the image. Progress and completion arrive
 * as events on that updater, and the Completed handler records the outcome that becomes the exit
 * code. The exit code is 0 only when a card was found, no UpdateException surfaced and the last
 * Completed event reported success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommandLine;
using OBNELIN.DeviceUpdater.SPICE3;

namespace OBNELIN.ProductInstaller.Example
{
    /// <summary>
    /// Does the installer's part for SP-ICE 3 cards: finds the card (by discovery, or the address
    /// given), reads its firmware version and uploads the update image to its web interface.
    /// </summary>
    internal class Program
    {
        private class Options
        {
            [Value(0, Required = true, MetaName = "image", HelpText = "Update image (update-spice3-<version>.tar.bz2).")]
            public string Image { get; set; }

            [Option('a', "address", HelpText = "The card's address; without it the card is discovered.")]
            public string Address { get; set; }

            [Option('p', "port", Default = 443, HelpText = "The web interface's HTTPS port (with --address).")]
            public int Port { get; set; }

            [Option('s', "serial", Default = "SN300000", HelpText = "The card's serial number (with --address).")]
            public string Serial { get; set; }

            [Option('u', "user", Default = "spice3", HelpText = "Web interface user.")]
            public string User { get; set; }

            [Option('w', "password", Default = "obnelin", HelpText = "Web interface password.")]
            public string Password { get; set; }
        }

        private static int Main(string[] args)
        {
            // MapResult hands parsed options to Run; any parse error, such as a missing image
            // argument, gives exit code 1.
            return Parser.Default.ParseArguments<Options>(args).MapResult(Run, errors => 1);
        }

        private static int Run(Options options)
        {
            var updater = new SPICE3DeviceUpdater();
            // Written by the Completed handler, so with several cards only the last completion
            // counts; it stays false if Completed never fires.
            bool success = false;
            updater.Progress += (sender, e) => Console.WriteLine("{0}: {1}%", e.Device.ID, e.Progress);
            updater.Completed += (sender, e) =>
            {
                success = e.Success;
                Console.WriteLine("{0}: completed, success={1}: {2}", e.Device.ID, e.Success, e.ErrorMessage);
            };

            List<Device> devices;
            if (options.Address == null)
            {
                Console.WriteLine("Discovering SP-ICE 3 cards...");
                devices = updater.Discover().ToList();
            }
            else
            {
                // With an address, one device is built by hand, and its Properties hold IP and
                // Port as a JSON string map.
                devices = new List<Device>
                {
                    new Device
                    {
                        ID = options.Serial,
                        Description = "SPICE3: SerialNumber " + options.Serial,
                        Properties = Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<string, string>
                        {
                            { "IP", options.Address }, { "Port", options.Port.ToString() },
                        }),
                    },
                };
            }
            // Credentials go on every device, discovered or built, before versions are read or the
            // image is uploaded.
            foreach (var device in devices)
            {
                device.Username = options.User;
                device.Password = options.Password;
                Console.WriteLine("Found {0} ({1}) {2}", device.ID, device.Description, device.Properties);
            }
            if (devices.Count == 0)
            {
                Console.WriteLine("No card found.");
                return 1;
            }

            // An UpdateException, even one wrapped in others (GetBaseException unwraps to the
            // innermost), is printed with its device and gives exit code 1; any other exception
            // propagates.
            try
            {
                updater.RetrieveVersion(devices);
                devices.ForEach(d => Console.WriteLine("{0}: firmware version {1}", d.ID, d.Version));

                Console.WriteLine("Uploading {0}...", options.Image);
                updater.Update(devices, options.Image);
            }
            catch (Exception e) when (e.GetBaseException() is UpdateException error)
            {
                Console.WriteLine("{0}: {1}", error.Device.ID, error.Message);
                return 1;
            }
            return success ? 0 : 1;
        }
    }
}
