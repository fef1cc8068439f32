using System;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace OBNELIN.SPICE3.Utils
{
    public class DbgTablePainter
    {
        public unsafe delegate void Fill<T>(T* data) where T:unmanaged;

        
        /// <summary>
        /// The file is created or overwritten at exactly size bytes, and fill must stay within
        /// them. The pointer is valid only during the callback.
        /// </summary>
        public static unsafe void WriteNewFile(string filename, long size, Fill<byte> fill)
        {
            using( MemoryMappedFile file = MemoryMappedFile.CreateFromFile(filename, System.IO.FileMode.Create, null, size) ) 
            {
                using( MemoryMappedViewAccessor accessor = file.CreateViewAccessor() )
                {
                    try {
                        byte* data = null;
                        accessor.SafeMemoryMappedViewHandle.AcquirePointer(ref data);
                        fill(data);
                    }
                    finally {
                        accessor.SafeMemoryMappedViewHandle.ReleasePointer();
                    }
                }
            }
        }

        public struct Pixel
        {
            public byte B;
            public byte G;
            public byte R;
            public byte A;
        };

        /// <summary>
        /// A height written as positive gives a bottom-up bitmap, so pixel row 0 is the bottom line
        /// of the image. No row padding is needed at 4 bytes per pixel.
        /// </summary>
        public static unsafe void Write32BitBMP(string filename, int imageWidth, int imageHeight, Fill<Pixel> fill)
        {
            // Checked, so a pixel count too large for long throws before the file is created.
            long pixelSize = checked((long)imageWidth * (long)imageHeight * 4);

            WriteNewFile(filename, 54+pixelSize, (byte* data) => {
                //BITMAPFILEHEADER
                Marshal.WriteInt16((IntPtr)data, 0, 0x4d42); //2 (0)  Type 'BM'
                Marshal.WriteInt32((IntPtr)data, 2, (int)(54+pixelSize)); //4 (2)  Size
                Marshal.WriteInt32((IntPtr)data, 6, 0x0000); //4 (6)  Reserved1, Reserved2
                Marshal.WriteInt32((IntPtr)data, 10, 54); //4 (10) OffBits

                //DIBHEADER BITMAPINFOHEADER
                Marshal.WriteInt32((IntPtr)data,14, 40); //4 (14) Size
                Marshal.WriteInt32((IntPtr)data, 18, imageWidth); //4 (18) Width in pixels
                Marshal.WriteInt32((IntPtr)data, 22, imageHeight); //4 (22)  Height in pixels
                Marshal.WriteInt16((IntPtr)data, 26, 1); //2 (26)  Planes
                Marshal.WriteInt16((IntPtr)data, 28, 32); //2 (28)  BitCount
                Marshal.WriteInt32((IntPtr)data, 34, (int)pixelSize); //4 (34)  SizeImage (Raw Bitmap data)
                Marshal.WriteInt32((IntPtr)data, 38, 2835); //4 (38)  XPelsPerMeter (Force image at 72DPI, if pasted into a different app.)
                Marshal.WriteInt32((IntPtr)data, 42, 2835); //4 (42)  YPelsPerMeter

                // Also zeroes Compression (offset 30) through ClrImportant? No: offset 30 is left
                // as the freshly created file's content; 46..53 clears both colour counts.
                Marshal.WriteInt64((IntPtr)data, 46, 0 ); //8 (46) ClrUsed, ClrImportant
                

                fill((Pixel*)(data+54));
            } );
        }

        // This function paintes a grid of scans, where the scan-points are arranged in a 3D fashion
        // The individual chunks of data can be expected to be present (the missing data just has a "hole" in the final image.
        // One chunk of data is added as a XY scan, then one row (already containing X Y  pixels (each).
        // And a block is one colume, already containing X Y, and Z rows.
        public static unsafe void Visualize4DRange(Point4DInt counts, string filename, Func<Point4DInt, Point3D> getColor)
        {
            // Example: X=10, Z=3 gives 3*11-1 = 32 columns, the last chunk having no gap after it.
            int imageWidth = counts.Z * (counts.X + 1) - 1; // There is a one pixel gap inbetween chunks
            int imageHeight = counts.M * (counts.Y + 1) - 1;
            Write32BitBMP(filename, imageWidth, imageHeight, (Pixel* pixels) => {
                // Rows run in parallel; getColor must be safe to call from several threads at
                // once.
                Parallel.For(0, counts.Y, y => {
                    for( int Beam = 0; Beam < counts.M; ++Beam ) {
                        for(int slice=0; slice<counts.Z; ++slice) {
                            int x_pix0 = slice*(counts.X+1);
                            int y_pix = Beam*(counts.Y+1) + y;

                            Pixel* line = pixels + y_pix*imageWidth + x_pix0;
                            for( int x=0; x<counts.X; ++x ) {
                                var scanIndex = new Point4DInt(x, y, slice, Beam);
                                Point3D col = getColor(scanIndex);

                                Pixel* pixel = line + x;
                                // Channels in 0..1 map to 0..255, rounded and clamped, so values
                                // outside that range saturate.
                                pixel->R = (byte)Math.Max(0, Math.Min(255, col.X * 255 + 0.5));
                                pixel->G = (byte)Math.Max(0, Math.Min(255, col.Y * 255 + 0.5));
                                pixel->B = (byte)Math.Max(0, Math.Min(255, col.Z * 255 + 0.5));
                                pixel->A = 255;
                            }
                        }
                    }
                } );
            } );
        }
    }
}
