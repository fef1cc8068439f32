/*
 * Serialize encodes the bitmap to PNG bytes in memory. It copies all but the closing 12 bytes,
 * writes one iTXt chunk per text through WriteChunk, and then writes those 12 bytes. Deserialize
 * walks the chunks after the signature and hands each iTXt chunk's data to ReadText, which fills
 * the fresh metadata. The bitmap is then decoded from the whole byte array. Both sides name the
 * keywords with nameof and parse numbers in invariant culture, so the writer and the reader agree.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Text;

namespace OBNELIN.ScanfieldManager
{
    /// <summary>
    /// Stores an ImageContainer as a PNG file: the bitmap as the image, the metadata as iTXt text
    /// chunks (one keyword each, numbers in invariant culture, temperatures separated by ';').
    /// The device calibration is not stored; the reader is handed the one to attach.
    /// </summary>
    internal static class PngSerializer
    {
        /// <summary>
        /// Every PNG starts with this 8-byte signature, which the chunk walk skips.
        /// </summary>
        private const int SignatureLength = 8;
        private const string TextChunk = "iTXt";

        public static void Serialize(string filename, ImageContainer container)
        {
            // Null metadata is written with the values of a new ImageMetadata.
            ImageMetadata metadata = container.Metadata ?? new ImageMetadata();
            // "R" with invariant culture gives text that double.Parse turns back into the same
            // value. Temperatures 20.5 and 21 become "20.5;21", and an empty list becomes empty
            // text.
            var texts = new List<KeyValuePair<string, string>>
            {
                new(nameof(ImageMetadata.DpiX), metadata.DpiX.ToString("R", CultureInfo.InvariantCulture)),
                new(nameof(ImageMetadata.DpiY), metadata.DpiY.ToString("R", CultureInfo.InvariantCulture)),
                new(nameof(ImageMetadata.PositionX), metadata.PositionX.ToString("R", CultureInfo.InvariantCulture)),
                new(nameof(ImageMetadata.PositionY), metadata.PositionY.ToString("R", CultureInfo.InvariantCulture)),
                new(nameof(ImageMetadata.Temperatures), string.Join(";", metadata.Temperatures.Select(t => t.ToString("R", CultureInfo.InvariantCulture)))),
            };
            // Null texts get no chunk, so the reader leaves those properties as a new
            // ImageMetadata has them.
            if (metadata.Author != null) texts.Add(new(nameof(ImageMetadata.Author), metadata.Author));
            if (metadata.Source != null) texts.Add(new(nameof(ImageMetadata.Source), metadata.Source));
            if (metadata.Comment != null) texts.Add(new(nameof(ImageMetadata.Comment), metadata.Comment));

            byte[] png;
            using (var memory = new MemoryStream())
            {
                container.Bitmap.Save(memory, ImageFormat.Png);
                png = memory.ToArray();
            }
            // The text chunks go right before the closing IEND chunk (the last 12 bytes).
            using (var file = new FileStream(filename, FileMode.Create, FileAccess.Write))
            {
                // IEND carries no data, so it is 4 length, 4 type and 4 CRC bytes.
                file.Write(png, 0, png.Length - 12);
                foreach (var text in texts)
                {
                    // keyword \0, no compression (0, 0), empty language tag \0, empty translated keyword \0, UTF-8 text
                    byte[] data = Encoding.ASCII.GetBytes(text.Key).Concat(new byte[] { 0, 0, 0, 0, 0 }).Concat(Encoding.UTF8.GetBytes(text.Value)).ToArray();
                    WriteChunk(file, TextChunk, data);
                }
                // IEND stays the last chunk, after all the text chunks.
                file.Write(png, png.Length - 12, 12);
            }
        }

        public static ImageContainer Deserialize(string filename, DeviceCalibration deviceCalibration)
        {
            byte[] png = File.ReadAllBytes(filename);
            var metadata = new ImageMetadata();
            // Each chunk needs at least 12 bytes (length, type, CRC), so the walk stops when fewer
            // remain.
            for (int offset = SignatureLength; offset + 12 <= png.Length;)
            {
                // The big-endian length counts only the data, so the data starts at offset + 8 and
                // the next chunk at offset + 12 + length. For example, IHDR with length 13 at
                // offset 8 puts the next chunk at 33.
                int length = BinaryPrimitives.ReadInt32BigEndian(new ReadOnlySpan<byte>(png, offset, 4));
                string type = Encoding.ASCII.GetString(png, offset + 4, 4);
                // Only iTXt chunks are read; image data and all other chunks are skipped.
                if (type == TextChunk)
                    ReadText(metadata, png, offset + 8, length);
                offset += 12 + length;
            }
            // GDI+ keeps reading from the stream for the bitmap's lifetime, so it stays open.
            var bitmap = new Bitmap(new MemoryStream(png));
            // The calibration is attached exactly as the caller passed it.
            return new ImageContainer(bitmap, deviceCalibration, metadata);
        }

        /// <summary>
        /// start is where the chunk data begins, and length is the data length.
        /// </summary>
        private static void ReadText(ImageMetadata metadata, byte[] png, int start, int length)
        {
            int end = start + length;
            // The keyword ends at the first zero byte of the data.
            int keywordEnd = Array.IndexOf(png, (byte)0, start, length);
            string keyword = Encoding.ASCII.GetString(png, start, keywordEnd - start);
            // Skip the compression flag and method, then the language tag and translated keyword.
            int index = Array.IndexOf(png, (byte)0, keywordEnd + 3, end - keywordEnd - 3);
            // For "DpiX" at start s: keywordEnd is s+4, the language-tag zero is found at s+7, the
            // translated-keyword zero at s+8, so the value "96" starts at s+9.
            index = Array.IndexOf(png, (byte)0, index + 1, end - index - 1) + 1;
            string value = Encoding.UTF8.GetString(png, index, end - index);
            // The value is parsed only for the numeric keywords, so text keys never reach
            // double.Parse.
            double Number() => double.Parse(value, CultureInfo.InvariantCulture);
            // Unknown keywords are ignored, so other iTXt chunks pass through without effect.
            switch (keyword)
            {
                case nameof(ImageMetadata.DpiX): metadata.DpiX = Number(); break;
                case nameof(ImageMetadata.DpiY): metadata.DpiY = Number(); break;
                case nameof(ImageMetadata.PositionX): metadata.PositionX = Number(); break;
                case nameof(ImageMetadata.PositionY): metadata.PositionY = Number(); break;
                case nameof(ImageMetadata.Author): metadata.Author = value; break;
                case nameof(ImageMetadata.Source): metadata.Source = value; break;
                case nameof(ImageMetadata.Comment): metadata.Comment = value; break;
                case nameof(ImageMetadata.Temperatures):
                    // RemoveEmptyEntries turns empty text into no values, and the values are
                    // appended to the metadata's list.
                    metadata.Temperatures.AddRange(value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(t => double.Parse(t, CultureInfo.InvariantCulture)));
                    break;
            }
        }

        /// <summary>
        /// PNG chunk layout: a 4-byte big-endian data length, the type, the data, then the CRC-32
        /// of type and data only, also big-endian.
        /// </summary>
        private static void WriteChunk(Stream stream, string type, byte[] data)
        {
            byte[] typeAndData = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            byte[] number = new byte[4];
            // The length excludes the type bytes even though they are written in the same buffer
            // as the data.
            BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
            stream.Write(number, 0, 4);
            stream.Write(typeAndData, 0, typeAndData.Length);
            BinaryPrimitives.WriteUInt32BigEndian(number, Crc32.HashToUInt32(typeAndData));
            stream.Write(number, 0, 4);
        }
    }
}
