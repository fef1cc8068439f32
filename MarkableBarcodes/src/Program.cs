/*
 * Builds one marking job holding six barcodes in a three-by-two grid and, unless arguments are
 * given, renders it to an image and opens that image. The top row holds QR codes and the bottom
 * row EAN-13 codes. From left to right, each row has a plain barcode, a barcode with the shared
 * hatch filling, and an inverted barcode with the same filling.
 */
using System;
using System.Windows.Media;
using GlmSharp;
using OBNELIN.Marker;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement.Barcode;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using OBNELIN.MarkerPlugin.JobElements;

namespace MarkableBarcodes
{
  class Program
  {
    [STAThread]
    static void Main(string[] args)
    {
      // Any argument counts, whatever its value. With one, the job is still built, but no image is
      // written or opened.
      var noOpen = args.Length > 0;
      Console.WriteLine("\n\nMarkableBarcodesSample\n----------------------\n\n");

      // Disposed when Main exits, including at the early return after the barcodes are added.
      using var marker = new MarkerAPI();

      var jobManager = marker.JobManager;

      var job = jobManager.CreateNewJob("Barcode job");

      // The plain and first filled QR barcodes both use this profile.
      var qrPayload = new QrCodeProfile
      {
        CellSize = 2000.0,
        Size = 90000.0,
        Data = "This is the payload",
        Version = QrCodeProfile.QRCodeVersion.Version2
      };

      var qrBarcode = new MarkableBarcode { BarcodeProfile = qrPayload };
      // Offsets step by 100000 against a Size of 90000. The QR row sits at y=+100000 and the EAN
      // row at y=0.
      qrBarcode.Translate(new dvec3(-100000.0, +100000.0, 0.0));
      job.AddJobElement(qrBarcode);

      var qrBarcodeWithFilling = new MarkableBarcode { BarcodeProfile = qrPayload };
      var fillProfile = new HatchFillingProfile
      {
        Pitch = 750.0,
        Angle = Math.PI / 4,
        Bidirectional = true
      };
      qrBarcodeWithFilling.Translate(new dvec3(0.0, +100000.0, 0.0));
      qrBarcodeWithFilling.VectorGraphicEngine.FillingManager.AddFilling(fillProfile);
      job.AddJobElement(qrBarcodeWithFilling);

      // Matches qrPayload except for Invert.
      var qrInvPayload = new QrCodeProfile
      {
        CellSize = 2000.0,
        Size = 90000,
        Data = "This is the payload",
        Version = QrCodeProfile.QRCodeVersion.Version2,
        Invert = true
      };

      var qrBarcodeWithFilling2 = new MarkableBarcode { BarcodeProfile = qrInvPayload };
      qrBarcodeWithFilling2.VectorGraphicEngine.FillingManager.AddFilling(fillProfile);
      qrBarcodeWithFilling2.Translate(new dvec3(+100000.0, +100000.0, 0.0));
      job.AddJobElement(qrBarcodeWithFilling2);

      // The data has thirteen digits to match the Ean13 subset, and ShowBarcodeText asks for them
      // to be shown.
      var eanPayload = new EanProfile
      {
        Type = BarcodeType.Ean,
        Size = 90000.0,
        Data = "0123456789123",
        ShowBarcodeText = true,
        Subset = EanProfile.EanType.Ean13,
      };

      var eanBarcode = new MarkableBarcode { BarcodeProfile = eanPayload };
      eanBarcode.Translate(new dvec3(-100000.0, 0.0, 0.0));
      job.AddJobElement(eanBarcode);

      var eanBarcodeWithFilling = new MarkableBarcode { BarcodeProfile = eanPayload };
      eanBarcodeWithFilling.VectorGraphicEngine.FillingManager.AddFilling(fillProfile);
      eanBarcode.Translate(new dvec3(0.0, 0.0, 0.0));
      job.AddJobElement(eanBarcodeWithFilling);

      var eanInvPayload = new EanProfile
      {
        Type = BarcodeType.Ean,
        Size = 90000.0,
        Data = "0123456789123",
        ShowBarcodeText = true,
        Subset = EanProfile.EanType.Ean13,
        Invert = true,
      };

      var eanBarcodeWithFilling2 = new MarkableBarcode { BarcodeProfile = eanInvPayload };
      eanBarcodeWithFilling2.VectorGraphicEngine.FillingManager.AddFilling(fillProfile);
      eanBarcodeWithFilling2.Translate(new dvec3(+100000.0, 0.0, 0.0));
      job.AddJobElement(eanBarcodeWithFilling2);

      if (noOpen)
        return;
      
      var tempFile = "job.png";

      // Writes job.png, relative to the working directory, on a white background.
      jobManager.RenderAsBitmap(job, tempFile, 1000, 1.0, Color.FromRgb(255, 255, 255));

      System.Diagnostics.Process.Start(tempFile);
    }
  }
}
