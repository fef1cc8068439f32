/*
 * Writes OpenCV images to disk as debug output, creating the target folder when needed.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Emgu.CV;
using Emgu.CV.CvEnum;

namespace OBNELIN.ScanfieldManager
{
    public static class DebugImageCreator
    {
        public static void Save(string path, Mat mat, bool addTimeStamp = true)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            // With a timestamp, the name gets a space and 14 digits of local time before the
            // extension, e.g. "a.png" becomes "a " plus those digits plus ".png". Without one, an
            // existing file is deleted first.
            if (addTimeStamp)
            {
                string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
                string filename = Path.GetFileNameWithoutExtension(path) + " " + timestamp + Path.GetExtension(path);
                path = Path.Combine(directory, filename);
            }
            else
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            CvInvoke.Imwrite(path, mat);
        }

        /// <summary>
        /// The first index of image is x, so GetLength(0) is the width. Pixels are packed row by
        /// row into a single-channel 8-bit Mat, scaled by 255 and truncated, e.g. 0.5 gives 127.
        /// </summary>
        public static void Save(string path, float[,] image, bool addTimeStamp = true)
        {
            int width = image.GetLength(0);
            int height = image.GetLength(1);
            byte[] data = Enumerable.Range(0, height).SelectMany(y => Enumerable.Range(0, width).Select(x => (byte)(255f * image[x, y]))).ToArray();
            using(Mat mat = new Mat(height, width, DepthType.Cv8U, 1))
            {
                Marshal.Copy(data, 0, mat.DataPointer, width * height);
                Save(path, mat, addTimeStamp);
            }
        }
    }
}
