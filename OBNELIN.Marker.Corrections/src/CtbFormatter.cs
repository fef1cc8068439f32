/*
 * Reads and writes a binary correction table made of 65 × 65 unsigned 16-bit values for each axis
 * block, and maps it onto the shared _Correction grid. Load accepts two or three blocks, swaps the
 * first two blocks between grid axes 1 and 0, removes a 32768 offset and scales by 16. DoSave
 * applies the inverse and writes two or four blocks. Both go through ToObnelin, which turns a file
 * row and column into a grid position. Importing is refused.
 */
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.Utils;
using System;
using System.IO;

namespace OBNELIN.Marker.Corrections
{
    internal class CtbFormatter : CorrectionFormatter
    {
        public CtbFormatter(FieldCorrection fc) : base(fc)
        {
            SupportedTypes = new[] { CorrectionType.Ctb };
        }

        public override void Import(string filename)
        {
            throw new NotSupportedException("The CTB file formatter does not support importing files.");
        }

        private readonly int _itemsPerAxis = 65;
        /// <summary>
        /// Turns a file position into a grid position: the file column becomes the grid row, and
        /// the file row is mirrored into the grid column. With 65 items, file row 0, column 10
        /// lands on grid row 10, column 64. The 65 is fixed here, while the loops that call this
        /// take their bounds from the grid's Rows and Columns.
        /// </summary>
        private void ToObnelin(out int rlRow, out int rlColumn, int slRow, int slColumn)
        {
            rlRow = slColumn;
            rlColumn = _itemsPerAxis - 1 - slRow;
        }

        public override void Load(string filename)
        {
            using (BinaryReader sr = new BinaryReader(File.OpenRead(filename)))
            {
                try
                {
                    var axes = 3;
                    // Three blocks of 65 × 65 two-byte values make 25350 bytes; a longer file only
                    // has its first 25350 bytes read, so a four-block file saved by DoSave loads
                    // three blocks.
                    var length = axes * _itemsPerAxis * _itemsPerAxis * 2;
                    var fileBytes = new byte[length];
                    var read = sr.Read(fileBytes, 0, fileBytes.Length);

                    // A short read is accepted only if it is exactly two blocks (16900 bytes); the
                    // decrement inside the condition then leaves axes at 2. After a full read the
                    // right side is never evaluated, so axes stays 3.
                    if (length != read && (read != (axes -= 1) * _itemsPerAxis * _itemsPerAxis * 2))
                        throw new IOException("Not enough data in the correction file");

                    _Correction.Create(_itemsPerAxis, _itemsPerAxis, 1, 1, axes);
                    _Correction.FieldSizeX = 100000;
                    _Correction.FieldSizeY = 100000;

                    var bytePosition = 0;
                    var zeroOffset = 1 << 15;

                    // File block 0 fills grid axis 1 and block 1 fills axis 0; any later block
                    // keeps its own index.
                    for (int a = 0; a < axes; a++)
                    {
                        int @axis;
                        if (a == 0) // X
                            @axis = 1;
                        else if (a == 1) // Y
                            @axis = 0;
                        else // Z
                            @axis = a;

                        for (int r = 0; r < _Correction.Rows; r++)
                        {
                            for (int c = 0; c < _Correction.Columns; c++)
                            {
                                int rlRow, rlColumn;
                                ToObnelin(out rlRow, out rlColumn, r, c);
                                // Raw values are read in the platform's byte order and centred on
                                // 32768, and axis 0 is negated. For example, raw 32770 gives −32
                                // on axis 0 and +32 on axes 1 and 2 after the ×16.
                                double item = BitConverter.ToUInt16(fileBytes, bytePosition);
                                if (axis == 0)
                                {
                                    item = zeroOffset - item;
                                }
                                else if (axis == 1)
                                {
                                    item -= zeroOffset;
                                }
                                else
                                {
                                    item -= zeroOffset;
                                }

                                _Correction[@axis, rlRow, rlColumn] = item * 16;
                                bytePosition += 2;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Every failure, including the short-data IOException above, is wrapped here
                    // with the file name, and the original exception is kept as the inner
                    // exception.
                    throw new IOException($"Error reading correction file: {filename}\nThe following error occurred:\n", e);
                }
            }
        }

        protected override void DoSave(string filename)
        {
            VerifyGridDimensions(_itemsPerAxis, _itemsPerAxis, 1); // not the cleanest way, but all information in the .ctb file is included here...
            // FileMode.Create truncates an existing file here, before any value is converted, so a
            // conversion failure below leaves the file empty.
            using (BinaryWriter sw = new BinaryWriter(File.Open(filename, FileMode.Create)))
            {
                try
                {
                    // A two-axis grid gives two blocks and anything larger gives four; with three
                    // axes the fourth block repeats axis 2, because Math.Min caps the index at
                    // Axes − 1.
                    var blockCount = _Correction.Axes > 2 ? 4 : 2;
                    var fileBytes = new byte[blockCount * _Correction.Columns * _Correction.Rows * 2];
                    var bytePosition = 0;
                    var zeroOffset = 1 << 15;

                    for (int y = 0; y < blockCount; y++)
                    {
                        int @axis;
                        if (y == 0) // X
                            @axis = 1;
                        else if (y == 1) // Y
                            @axis = 0;
                        else // Z
                            @axis = Math.Min(y, _Correction.Axes - 1); // last row is the fake fourth axis (not supported by Obnelin markers)

                        for (int r = 0; r < _Correction.Rows; r++)
                        {
                            for (int c = 0; c < _Correction.Columns; c++)
                            {
                                int rlRow, rlColumn;
                                ToObnelin(out rlRow, out rlColumn, r, c);
                                // Inverse of Load: divide by 16, then re-centre on 32768, negated
                                // for axis 0, so grid value 32 on axis 1 is stored as 32770.
                                // Convert.ToUInt16 rounds to the nearest integer and throws
                                // OverflowException outside 0–65535, which the catch wraps.
                                var error = _Correction[@axis, rlRow, rlColumn] / 16;
                                if (axis == 0) // X
                                {
                                    error = zeroOffset - error;
                                }
                                else if (axis == 1) // Y
                                {
                                    error = (error + zeroOffset);
                                }
                                else // Z
                                {
                                    error = (error + zeroOffset);
                                }
                                

                                Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(error)), 0, fileBytes, bytePosition, 2);
                                bytePosition += 2;
                            }

                        }
                    }

                    // The buffer is written in one call, only after every value has converted.
                    sw.Write(fileBytes, 0, fileBytes.Length);
                }
                catch (Exception e)
                {
                    throw new IOException($"Error writing correction file: {filename}\nThe following error occurred:\n", e);
                }
            }
        }
    }
}
