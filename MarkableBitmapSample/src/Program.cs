/*
 * Builds a bitmap marking job in memory through the MARKER API, which the using block disposes at
 * the end. A new job is created, a PNG is loaded by relative path as a bitmap resource, and the
 * returned resource ID is wrapped in a markable bitmap. Its marker profile is set before the
 * element is added to the job.
 */
using System;
using MarkableBitmap = OBNELIN.MarkerPlugin.JobElements.MarkableBitmap;
using Marker = OBNELIN.Marker;
namespace MarkableBitmapSample
{
  class Program
  {
    static void Main(string[] args)
    {
      Console.WriteLine("\n\nMarkableBitmapSample\n--------------------\n\n");

      // Entry point to the MARKER API
      using (var markerAPI = new Marker.MarkerAPI())
      {
        // Create an empty, in-memory job definition
        var jobDefinition = markerAPI.JobManager.CreateNewJob("Bitmap job");

        // Load the bitmap resource.
        var resourceID = jobDefinition.BitmapManager.LoadFromFile(@"..\..\..\..\SampleCustomization\Branding\WpfColors.png", false);

        // Create the markable bitmap graphic
        MarkableBitmap markableBitmap = new MarkableBitmap
        {
          ResourceID = resourceID,
        };
        markableBitmap.MarkerProfile.Bidirectional = false;
        markableBitmap.MarkerProfile.BitmapMode = OBNELIN.Marker.Profile.Model.BitmapMode.LaseOnBlack;
        // The single-argument GlmSharp vector constructor sets both components, so this is 96 by
        // 96.
        markableBitmap.MarkerProfile.Resolution = new GlmSharp.dvec2(96);
        markableBitmap.MarkerProfile.KeepSize = false;
        markableBitmap.MarkerProfile.ScanDirection = OBNELIN.Marker.Profile.Model.ScanDirection.Horizontal;
        markableBitmap.InvertPixel = false;
        // Together with MaxScale below, this gives a scale range from 0.1 to 1.
        markableBitmap.MarkerProfile.MinScale = 0.1;
        markableBitmap.MarkerProfile.MaxScale = 1;
        markableBitmap.MarkerProfile.TrimScanLine = false;
        markableBitmap.MarkerProfile.WhitePixelThreshold = 5;

        // Add the element to the job definition
        jobDefinition.AddJobElement(markableBitmap);
      }
    }
  }
}
