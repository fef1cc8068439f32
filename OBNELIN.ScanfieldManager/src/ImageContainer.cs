using System;
using System.Drawing;
using System.Linq.Expressions;

namespace OBNELIN.ScanfieldManager;

/// <summary>
/// Image container holds a bitmap together with its metadata and the device calibration it belongs to.
/// It can be loaded from and saved to PNG files.
/// </summary>
public class ImageContainer : IDisposable

{
    /// <summary>
    /// Gets or sets the bitmap stored in this container.
    /// </summary>
    public Bitmap Bitmap { get; internal set; }

    /// <summary>
    /// Gets or sets the metadata associated with the bitmap.
    /// </summary>
    public ImageMetadata Metadata { get; internal set; }
    
    /// <summary>
    /// Gets or sets the device calibration parameters.
    /// </summary>
    public DeviceCalibration DeviceCalibration { get; internal set; }
    
    /// <summary>
    /// False means the caller keeps ownership, so disposal only drops the reference and never frees
    /// the bitmap.
    /// </summary>
    private readonly bool _ownsBitmap;
    private bool _disposed = false;

    /// <summary>
    /// Initializes a new instance of the <see cref="ImageContainer"/> class.
    /// </summary>
    /// <param name="bitmap">The bitmap to be stored in the container.</param>
    /// <param name="deviceCalibration">The device calibration associated with the bitmap.</param>
    /// <param name="metadata">The metadata associated with the bitmap.</param>
    /// <param name="ownsBitmap">Whether the container disposes the bitmap when it is disposed.</param>
    public ImageContainer(Bitmap bitmap, DeviceCalibration deviceCalibration, ImageMetadata metadata, bool ownsBitmap = true)
    {
        Bitmap = bitmap;
        DeviceCalibration = deviceCalibration;
        Metadata = metadata;
        _ownsBitmap = ownsBitmap;
    }
    
    /// <summary>
    /// Initializes a new instance of the <see cref="ImageContainer"/> class.
    /// </summary>
    /// <param name="bitmap">The bitmap to be stored in the container.</param>
    /// <param name="ownsBitmap">Whether the container disposes the bitmap when it is disposed.</param>
    public ImageContainer(Bitmap bitmap, bool ownsBitmap = true)
    {
        // The bitmap must not be null here, because its resolution seeds the metadata DPI.
        DeviceCalibration deviceCalibration = DeviceCalibration.None;
        ImageMetadata metadata = new ImageMetadata()
        {
            DpiX = bitmap.HorizontalResolution,
            DpiY = bitmap.VerticalResolution,
            Author = "Unknown",
            Source = "Unknown",
            Comment = ""
        };
        Bitmap = bitmap;
        DeviceCalibration = deviceCalibration;
        Metadata = metadata;
        _ownsBitmap = ownsBitmap;
    }

    /// <summary>
    /// Runs only if Dispose was never called; Metadata is then left untouched.
    /// </summary>
    ~ImageContainer()
    {
        Dispose(false);
    }
    
    /// <summary>
    /// Disposes the resources used by the <see cref="ImageContainer"/> class.
    /// The image data is either freed or yielded to the caller for memory management.
    /// </summary>
    /// <param name="disposing">A value indicating whether the method is being called from the Dispose method.</param>
    protected virtual void Dispose(bool disposing)
    {
        // Makes repeated Dispose calls do nothing.
        if (_disposed) return;
        if (disposing)
        {
            Metadata = null;
        }
        // A caller-owned bitmap stays usable after this container is disposed.
        if (_ownsBitmap)
        {
            Bitmap?.Dispose();
        }
        // Cleared in every case, so ToString afterwards reports W=-1 H=-1.
        Bitmap = null;
        _disposed = true;
    }
    
    /// <summary>
    /// Releases all resources used by this <see cref="ImageContainer"/>.
    /// Both the Metadata and the Bitmap are released.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        // Everything is already released, so the finalizer need not run.
        GC.SuppressFinalize(this);
    }
    
    public static ImageContainer FromFile(string filename, DeviceCalibration deviceCalibration)
    {
        return PngSerializer.Deserialize(filename, deviceCalibration);
    }
    
    public static ImageContainer FromFile(string filename)
    {
        // Files loaded this way carry no device calibration.
        return FromFile(filename, DeviceCalibration.None);
    }

    // Write the current bitmap to a .png file
    public void Save(string filename)
    {
        PngSerializer.Serialize(filename, this);
    }

    public override string ToString()
    {
        // The values -1 and Undefined stand for an absent bitmap, such as after disposal.
        return $"Mat: W={Bitmap?.Width ?? -1} H={Bitmap?.Height ?? -1} Type={Bitmap?.PixelFormat ?? System.Drawing.Imaging.PixelFormat.Undefined}, Metadata={Metadata}";
    }
}
