/*
 * Console sample that connects to a scan controller at an IP address, attaches an emulated camera
 * to its scan head, and saves camera pictures and click & teach tile mosaics as PNG files in the
 * temp folder. The IP comes from the single command-line argument or is typed in. The controller,
 * scan head and laser are created first because the camera takes the scan head and ClickAndTeach
 * takes the camera. Each image is produced by moving or tiling and then handing the bitmap to a
 * local PNG-writing helper.
 */
using System;
using System.IO;
using CommonCode;
using GlmSharp;
using OBNELIN.Marker;
using OBNELIN.Marker.CamerasPlugin;
using OBNELIN.Marker.CamerasPlugin.Emulator;
using OBNELIN.Marker.ClickAndTeachPlugin;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.Camera;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;

namespace CameraAndClickAndTeach
{
    class Program
    {
        static void Main(string[] args)
        {
            // Encodes the bitmap as PNG with quality 80, expands variables such as %temp% in the
            // path, and writes the bytes with File.Create, which replaces any existing file.
            void SaveBitmapHolderAsPng(BitmapHolder bitmapHolder, string fileName)
            {
                using (var data = bitmapHolder.Bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 80))
                {
                    // save the data to a stream
                    using (var stream = File.Create(Environment.ExpandEnvironmentVariables(fileName)))
                        data.SaveTo(stream);
                }
            }
            
            Console.WriteLine("\n\nClick & Teach sample\n--------------------\n\n");

            // Exactly one argument is taken as the IP address; any other count prompts for it. The
            // same flag decides whether the final key prompt is shown.
            var ipOrSimulation = args.Length==1;
            string ipAdress;
            if (ipOrSimulation)
            {
                ipAdress = args[0];
            }
            else
            {
                Console.WriteLine("Enter SP-ICE-3 IP address");
                ipAdress = Console.ReadLine();
            }
            
            // The using block disposes the API on every exit, including the exceptions thrown
            // below.
            using (var markerApi = new MarkerAPI())
            {
                BaseScanController scannerController;
                OBNELIN.MarkerPlugin.Devices.ScanHead.GenericScanHead scanHead;
                BaseLaserController laserController;
                try
                {
                    // Any failure while creating the devices is rethrown as an
                    // ApplicationException that names the IP address.
                    Helper.CreateScannerScanheadAndLaser(markerApi, ipAdress, "" , out scannerController, out scanHead, out laserController);
                }
                catch
                {
                    throw new ApplicationException("Unable to connect to SP-ICE-3 card with IP address " + ipAdress);
                }

                const string cameraEmulator = "CameraEmulator";
                var deviceManager = markerApi.DeviceManager;
                // The device is registered under a name and fetched by that same name, so both
                // calls must use the same string.
                deviceManager.AddDevice(cameraEmulator, typeof(CameraEmulator));
                var camera = (BasePluginCamera) deviceManager.GetDevice(cameraEmulator);
                    
                // Links the camera to the scan head created above.
                camera.ScanHead = scanHead;
                camera.CameraID = "Virtual camera 1";
                
                camera.DownscaleFactor = 0.3;
                camera.FieldWidthWorld = 36000;
                camera.FieldHeightWorld = 24000;
                // Connected once the world size is set: the emulator takes it as its calibration,
                // which click & teach requires.
                camera.Connect();
                // Pixel size is set after connecting. 36000 / 360 and 24000 / 240 both give 100
                // world units per pixel, so the scale is the same on both axes.
                camera.FieldWidthPixel = 360;
                camera.FieldHeightPixel = 240;
                camera.CenterOffsetWorld = new dvec2(1200, -2400);
                camera.WaveLengthScaleFactor = new dvec2(1.0, 1.0);
                camera.StartStreaming();

                try
                {
                    scannerController.Initialize();

                    // Jump settings are set here because the positioning below reads JumpSpeed
                    // from this object.
                    var clickAndTeach = new ClickAndTeach(markerApi, camera)
                    {
                        JumpDelay = 0.0,
                        JumpSpeed = 10.0,
                        OverlappingFactor = 1.02
                    };

                    var posTRIn = new dvec3( 0, 0, 0);
                    var posTROut = new dvec3(10000, 10000, 0);

                    // The emulator is positioned directly. Real hardware instead jumps the scanner
                    // there at JumpSpeed.
                    if(camera.IsEmulator) camera.ScanHeadPosition = posTRIn;
                    else scannerController.GoToXYZ(posTRIn, clickAndTeach.JumpSpeed);

                    var bitmapHolderPos0000 = camera.TakePicture(false, false, 0, 0, 1.0);
                    
                    Console.WriteLine("Writing '" + Environment.ExpandEnvironmentVariables(@"%temp%\picPos0000.png") + "' ...");
                    SaveBitmapHolderAsPng(bitmapHolderPos0000, @"%temp%\picPos0000.png");        

                    if (camera.IsEmulator) camera.ScanHeadPosition = posTROut;
                    else scannerController.GoToXYZ(posTROut, clickAndTeach.JumpSpeed);
                    var bitmapHolderPos1010 = camera.TakePicture(false, false, 0, 0, 1.0);

                    Console.WriteLine("Writing '" + Environment.ExpandEnvironmentVariables(@"%temp%\picPos1010.png") + "' ...");
                    SaveBitmapHolderAsPng(bitmapHolderPos1010, @"%temp%\picPos1010.png");        

                    // Builds a 3x3 tiled image at the origin; cross hairs are still off at this
                    // point.
                    var bitmapHolderPos0000Tile = clickAndTeach.Tile(new dvec3( 0, 0, 0), TilingSize.Size3x3);

                    Console.WriteLine("Writing '" + Environment.ExpandEnvironmentVariables(@"%temp%\tilesPos0000.png") + "' ...");
                    SaveBitmapHolderAsPng(bitmapHolderPos0000Tile, @"%temp%\tilesPos0000.png");        
                    
                    // Cross-hair settings stay in effect for every later Tile call until
                    // AreCrossHairs is cleared before TileAll.
                    clickAndTeach.CrossHairsSize = 10.0;
                    clickAndTeach.CrossHairsThickness = 3;
                    clickAndTeach.AreCrossHairs = true;
                    var bitmapHolderPos1010Tile = clickAndTeach.Tile(new dvec3( 10000, 10000, 0), TilingSize.Size5x5);

                    Console.WriteLine("Writing '" + Environment.ExpandEnvironmentVariables(@"%temp%\tilesPos1010.png") + "' ...");
                    SaveBitmapHolderAsPng(bitmapHolderPos1010Tile, @"%temp%\tilesPos1010.png");        

                    // Aerial
                    var pos0 = new dvec2(-50000, 50000);
                    var pos1 = new dvec2(+10000, -10000);
                    // Clears the image before tiling the rectangle between the two corners. Those
                    // corners span 60000 by 60000 world units.
                    clickAndTeach.ClearImage();
                    var bitmapHolderAerial = clickAndTeach.Tile(pos0, pos1);

                    Console.WriteLine("Writing '" + Environment.ExpandEnvironmentVariables(@"%temp%\tilesAerea.png") + "' ...");
                    SaveBitmapHolderAsPng(bitmapHolderAerial, @"%temp%\tilesAerea.png");   


                    // Full Tile
                    clickAndTeach.AreCrossHairs = false;
                    var bitmapHolderAll = clickAndTeach.TileAll();

                    Console.WriteLine("Writing '" + Environment.ExpandEnvironmentVariables(@"%temp%\tilesAll.png") + "' ...");
                    SaveBitmapHolderAsPng(bitmapHolderAll, @"%temp%\tilesAll.png");      


                    // Shutdown runs only if every step above succeeded. It stops streaming before
                    // disconnecting the camera, then the scan head and the controller.
                    camera.StopStreaming();
                    camera.Disconnect();
                    scanHead.Disconnect();
                    scannerController.Disconnect();
                }
                catch (ApplicationException ex)
                {
                    // Only ApplicationException is wrapped with the controller's IP address; other
                    // exception types pass through unchanged.
                    throw new ApplicationException("Initializing SP-ICE-3 card with IP address " + scannerController.IPAddress + " failed.", ex);
                }

                // The pause appears only when the IP was typed in, so a run with an argument ends
                // without waiting.
                if (ipOrSimulation == false)
                {
                    Console.WriteLine("Press any key to continue");
                    Console.ReadKey();
                }
            }
        }
    }
}
