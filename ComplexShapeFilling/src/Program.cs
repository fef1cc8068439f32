using System;
using System.Collections.Generic;
using System.Diagnostics;
using CommonCode;
using GlmSharp;
using OBNELIN.Marker;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.InternalPlugin.JobExecutors;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using OBNELIN.MarkerPlugin.Devices.ScanHead;
using OBNELIN.MarkerPlugin.JobElements;

namespace ComplexShapeFilling;

/*
   This sample shows how to use the Marker API to create a job with different shapes filled with different filling strategies.
   It connects to the SP-ICE-3 card whose IP address is either passed as the only argument to the program
   or entered at the console.
*/
internal class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Console.WriteLine("\n\nComplexShapeFilling\n-------------------\n\n");
        // This flag is true whenever the program does not get exactly one argument. In that case
        // the IP address is read from the console, the preview image is rendered and opened, and
        // the program waits for a key before exiting. With exactly one argument, that argument is
        // taken as the card's IP address and the run is non-interactive.
        var promptForShutdown = args.Length != 1;
        string cardIpAddress;
        if (!promptForShutdown)
        {
            cardIpAddress = args[0];
        }
        else
        {
            Console.WriteLine("Enter SP-ICE-3 IP address");
            cardIpAddress = Console.ReadLine();
        }
           
        
        using var markerApi = new MarkerAPI();
            
        BaseScanController scanController;
        GenericScanHead scanhead;
        BaseLaserController laser;
        try
        {
            // This call fills all three out parameters. The scan controller is later added to the
            // job, and its LaserController is armed before the run.
            Helper.CreateScannerScanheadAndLaser(markerApi,cardIpAddress, "", out scanController, out scanhead, out laser);
        }
        catch
        {
            // Any failure while connecting, whatever its type, is reported as this single
            // exception naming the IP address. Main then ends without running the job.
            throw new ApplicationException("Unable to connect to SP-ICE-3 card with IP address " + cardIpAddress);
        }
        
        //the working field size.
        //dvec3 in GlmSharp functions just like a the struct that it is declared to be. You will for example get a copy, if you just assign a dvec3 to a new variable.
        var fieldSize = new dvec3(100000);// unit is micron -> the typical scanfield of 100mm x 100mm

        var jobManager = markerApi.JobManager;
        var job = jobManager.CreateNewJob("Mark jobElements");
        //since our job shall use the scanner controller settings, we could just directly assign the configuration of the scancontroller to the job.
        job.ScanControllers.Add(scanController);
                
        //create a markable vector graphic object. For details see the ImportVectorGraphic Sample on how to load a shape to the job 
        var shapefile = "Resources\\VectorGraphics\\path_segments_closed.svg";
        // All four shapes are imported from the same file and centered on the origin. Each one is
        // then moved into its own quadrant of the field.
        var shape1 = CreateVectorGraphic("shape1", shapefile, fieldSize);
        // With a field of 100000 µm, the offsets are ±25000 µm, so the shapes sit at the quadrant
        // centers (-25000, 25000), (25000, 25000), (-25000, -25000) and (25000, -25000). Each
        // shape is scaled to 25000 µm, so it stays within its 50000 µm quadrant.
        shape1.MoveTo(new dvec3(-fieldSize.x / 4.0, fieldSize.y / 4.0, 0));

        var shape2 = CreateVectorGraphic("shape2", shapefile, fieldSize);
        shape2.MoveTo(new dvec3(fieldSize.x / 4.0, fieldSize.y / 4.0, 0));

        var shape3 = CreateVectorGraphic("shape3", shapefile, fieldSize);
        shape3.MoveTo(new dvec3(-fieldSize.x / 4.0, -fieldSize.y / 4.0, 0));

        var shape4 = CreateVectorGraphic("shape4", shapefile, fieldSize);
        shape4.MoveTo(new dvec3(fieldSize.x / 4.0, -fieldSize.y / 4.0, 0));

        // Elements are added in this order. The fillings below are attached to the shape objects
        // themselves, so they still apply after the shapes have been added to the job.
        job.AddJobElement(shape1);
        job.AddJobElement(shape2);
        job.AddJobElement(shape3);
        job.AddJobElement(shape4);
                
        // Angles are given in radians: 45° * π/180 ≈ 0.785. Pitch and padding are in µm.
        HatchFillingProfile hatchFilling = new HatchFillingProfile()
                                           {
                                               //define the line pitch in µm, that is the distance between the single filling lines
                                               Pitch = 1000,
                                               //define the angle of the hatches, for example 45 degreees
                                               Angle = 45.0 * (Math.PI/180),
                                               //define, if the filling lines are drawn in one direction (false) or in both directions (true)
                                               Bidirectional = true,
                                               //the padding defines the space between the filling and the elements outer borders (see also page 85 in the OBNELIN SP-ICE-3 User Manual)
                                               Padding = 1000,
                                           };
        // Each shape gets exactly one filling profile here. GenerateFillings also assigns that
        // shape's filling pen.
        GenerateFillings(shape1, new List<BaseFillingProfile>{ hatchFilling });
                
        //the inset filling forces the outer path of the vectorgraphic to be continuous to have filled borders. If you want to fill
        //only parts of the shape, for example all the polymorphs which touches the shape borders on one axis, you might consider to
        //shift the shape's center after the import to move out the sections that should be filled and let the inset filling draw 
        //the new borders. 
        InsetFillingProfile insetFilling = new InsetFillingProfile()
                                           {
                                               //define the filling pitch in µm, that is the distance between the single insets.
                                               Pitch = 500,
                                               //the property defines the distance between the elements outer borders and the first (outermost) inset (see also page 90 in the OBNELIN SP-ICE-3 User Manual)
                                               Padding = 1000,
                                               //define the join type in conner regions. Using miter keeps the edges sharp.
                                               JoinType = Clipper2Lib.JoinType.Miter,
                                           };
        // With padding 1000 and pitch 500, the insets lie 1000, 1500, 2000 … µm inside the outer
        // border.
        GenerateFillings(shape2, new List<BaseFillingProfile>{ insetFilling });
                
        //the spiral filling between the borders of the vectorgraphic. 
        SpiralFillingProfile spiralFilling = new SpiralFillingProfile()
                                             {
                                                 //define the filling pitch in µm, that is the distance between the individual spiral loops.
                                                 Pitch = 500,
                                                 //define the length between the beginnings of the individual spiral loops.
                                                 ChordLenght = 10000,
                                                 //define the angle where the spiral starts, for example 90 degrees
                                                 Angle = 90.0 * (Math.PI/180),
                                                 //orientation of the spiral, positive (CCW) or negative (CW) direction.
                                                 Orientation = OBNELIN.Marker.VectorGraphicElement.Filling.Orientation.CounterClockwise,  
                                                 //defines whether the structure starts from the borders to the center (true) or from the center to the borders (false). (see also p. 93)    
                                                 Inbound = true,
                                             };            
        // 90° * π/180 ≈ 1.571 rad is the spiral's start angle.
        GenerateFillings(shape3, new List<BaseFillingProfile>{ spiralFilling });

        //the pattern filling as repeatingly filled pattern.
        //First load the pattern from a *.pat file. This pattern file is a modified AutoCAD HATCH pattern file, which must
        //have only simple line strokes in the filed number 5000 and onwards (refer to the description of the HatchPattern class for further details)
        HatchPattern pattern = new HatchPattern();
        // The path is relative, so the pattern file must be found from the working directory, like
        // the SVG file.
        pattern.LoadPatternFromFile("Resources\\Patterns\\HTREED1S.pat");

        //now use the pattern in the filling settings and define the properties with which that pattern should be filled into a the polygon shape
        //as you can see there is no property for the pitch, because the pitch definition comes already within the pattern. But you can scale and rotate
        //the pattern, as you with please.            
        PatternFillingProfile patternFilling = new PatternFillingProfile()
                                               { 
                                                   //the angle of the pattern must be in rad
                                                   Angle = 0,
                                                   //the padding defines the space between the filling and the elements outer borders (see also page 85 in the OBNELIN SP-ICE-3 User Manual)
                                                   Padding = 500,
                                                   //the width of the pattern in µm. It can be zero here, because later a reference to the pattern is assigned, which will define this width as well.                            
                                                   PatternWidth = 4000,
                                                   //the height of the pattern in µm. It can be zero here, because later a reference to the pattern is assigned, which will define this height as well.
                                                   PatternHeight = 4000,
                                                   //Set the loaded pattern as though pattern is to be used.
                                                   HatchPattern = pattern
                                               };
        // The pattern is scaled to a 4000 x 4000 µm tile with no rotation, and is kept 500 µm away
        // from the border.
        GenerateFillings(shape4, new List<BaseFillingProfile>{ patternFilling });

        //To check the geometry, we will render to an image. This is by no means required to run the job. Simply
        //don't render the job to mark it. This can be a time-saving option when the job is large.
        Process processToShowImage = null;
        // The render is done only in interactive mode, so a run with an argument does not open an
        // image viewer.
        if (promptForShutdown)
        {
            var targetImagePath = "job.png";
            // The workspace is set to the field size only for the render, so the bitmap covers the
            // whole 100 x 100 mm field.
            job.Workspace = fieldSize;
            
            markerApi.JobManager.RenderAsBitmap(job, targetImagePath, 1000);
            // This opens the PNG with the system's associated application. The Process object is
            // disposed in the finally block.
            processToShowImage = Process.Start(new ProcessStartInfo(targetImagePath) { UseShellExecute = true });
        }
        
        //assume the laser has been armed. Usually this would be triggered by a physical switch to arm the laser
        //is best practice. For testing purpose, here we'll be using an API call to accomplish this.
        scanController.LaserController.ArmLaser(true);
                
        try
        { 
            //measure the job's duration.
            var stopwatch = new Stopwatch();
            //we intentionally marked the job on host. This gives the opportunity to evaluate the job's duration and check the sanctions on host to identify how good the markings are.
            //To increase marking performance of patterns in an MarkerPlugin you might consider to extend the BaseMarkableJobElement's BaseJobExecutor functions. 
            Console.WriteLine($"Running {nameof(OnHostJobExecutor)} ...");
            // Restart zeroes the stopwatch and starts it immediately before the run, so only
            // RunSync is timed and setup and rendering are excluded.
            stopwatch.Restart();
            // RunSync returns once the job has finished executing on the host executor. Because of
            // that, the elapsed time covers the whole marking.
            jobManager.RunSync(job, typeof (OnHostJobExecutor));
            stopwatch.Stop();
            // The duration is reported in whole milliseconds.
            Console.WriteLine($"{nameof(OnHostJobExecutor)} took {stopwatch.ElapsedMilliseconds} ms");

            // In non-interactive mode the program exits right after the run, without waiting for a
            // key.
            if (promptForShutdown)
            {
                Console.WriteLine("Press any key to continue");
                Console.ReadKey ();
            }  
        }
        finally
        {
            // processToShowImage is null when no preview was started, so the null-conditional call
            // avoids disposing nothing.
            processToShowImage?.Dispose();
        }
    }

    /// <summary>
    /// Configures chosen filling profiles for a given shape and adds a pen for use as the filling pen. While more than 1 filling can be used per shape, all fillings use the same pen.
    /// </summary>
    /// <param name="shapeToFill"></param>
    /// <param name="fillingProfiles"></param>
    private static void GenerateFillings(MarkableVectorGraphic shapeToFill, IList<BaseFillingProfile> fillingProfiles)
    {
        //for each shape we can add multiple filling profiles. Just create and configre the filling profile and then add it as FillingProfile through the IFillingManager.
        foreach (var fillingProfile in fillingProfiles)
            shapeToFill.VectorGraphicEngine.FillingManager.AddFilling(fillingProfile);
                
        //first we configure the filling pen number. The filling pen number is the pen to be used for the fillings. To get/set the pen which should be used to mark the fillings, use shape.VectorGraphicEngine.PenSet and ensure that shape.FillingPenNumber belongs to a valid pen
        shapeToFill.FillingPenNumber = 2;
        //you can then create a filling pen 
        var fillingPen = new MarkerPen()
                         {
                             //marking color of the pen, also used in the render bitmap
                             Color = System.Windows.Media.Colors.Red,
                             //speed for jumping to marking start, if laser is turned off. Unit: mm/s. Keep in mind to reduce this to makre sure your galvo can follow the defined speed.
                             JumpSpeed = 10,
                             //speed if laser is on. unit: mm/s. Keep in mind to reduce this to makre sure your galvo can follow the defined speed.
                             MarkSpeed = 0.1,
                             //name of the pen, will be displayed as PenName in the BitmapRenderer.
                             Name = "Filling"
                         };
        //and add the pen to the VectorGraphicEngine's PenSet
        shapeToFill.VectorGraphicEngine.PenSet.AddPen(2, fillingPen);
    }

    /// <summary>
    /// Creates a vector graphic and scales it so that it is smaller than the work area and centers it on the origin.
    /// The shape's pen is set to red as yellow cannot be filled
    /// This function is not essential for the sample. Simply using MakableVectorGraphics instead would be fine
    /// </summary>
    /// <param name="shortLabel"></param>
    /// <param name="shapefile"></param>
    /// <param name="fieldSize"></param>
    /// <returns></returns>
    private static MarkableVectorGraphic CreateVectorGraphic(string shortLabel, string shapefile, dvec3 fieldSize)
    {
        // Each call builds a new, independent element. The four shapes therefore keep separate
        // positions, fillings and pen sets.
        var shape = new MarkableVectorGraphic()
                    {
                        //set the shortLabel for better view in HMI
                        PluginMetadata = {ShortLabel = shortLabel}
                    };
        //we create a job with a single shape. For this example we import a vector graphic,
        shape.ImportVectorGraphic(new OBNELIN.Marker.VectorGraphicElement.ImportSettings()
                                  {
                                      // the file we want to import to be markable
                                      FilePath = shapefile,
                                      //center it on the origin
                                      Center = true,
                                      //scale its size so it's smaller than the scanfield
                                      ScaleSize = 0.25 * fieldSize.x,
                                  }
                                 );
        //specifiy the markings should be yellow, with a speed of 100mm/s, a (physical) laser power of 1%
        shape.MarkableConfiguration.MarkerProfile.DefaultPen.LaserPower = 1;
        // Contour pen speeds are in mm/s, the same units as the filling pen.
        shape.MarkableConfiguration.MarkerProfile.DefaultPen.MarkSpeed = 0.1;//mm/s
        shape.MarkableConfiguration.MarkerProfile.DefaultPen.JumpSpeed = 5;//mm/s
        // The contour pen stays yellow while the filling pen is red, so outline and filling can be
        // told apart in the preview.
        shape.MarkableConfiguration.MarkerProfile.DefaultPen.Color = System.Windows.Media.Colors.Yellow;
       
        //mark only the shape itself. For shape filling, MarkingMode should be either ContoursAndHatches or only Hatches otherwise the job will not run.
        shape.MarkerProfile.MarkingMode = MarkingMode.Hatches;
        return shape;
    }
}
