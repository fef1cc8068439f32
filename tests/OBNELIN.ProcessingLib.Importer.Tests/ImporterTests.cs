/*
 * Tests the binary file importer by wrapping a datablock in nested type-length segments, writing
 * it after a run of zero bytes to a temporary file, and comparing the CommandList that
 * BinFileReader fills with an expected list of jumps and marks. A second test checks that
 * coordinates with no datablock type are refused, and a third that the licence validator rejects a
 * signature.
 */
using System;
using System.IO;
using System.Linq;
using OBNELIN.ProcessingLib.Importer.Materialise;
using OBNELIN.SPICE3.ClientLib;
using Xunit;

namespace OBNELIN.ProcessingLib.Importer.Tests
{
    public class ImporterTests
    {
        // Builds a segment: type, length, body.
        private static byte[] Segment(int type, params byte[][] body)
        {
            var data = body.SelectMany(b => b).ToArray();
            // Type and length are each four bytes in the machine's byte order, so Segment(2120,
            // {1}) is 9 bytes: 4 + 4 + 1.
            return BitConverter.GetBytes(type).Concat(BitConverter.GetBytes(data.Length)).Concat(data).ToArray();
        }

        private static byte[] Floats(params float[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();
        private static byte[] Ints(params int[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();

        private static CommandList ReadFile(byte[] datablock, long prefix = 0)
        {
            var file = Path.GetTempFileName();
            try
            {
                // Root > Layers > Layer > Datablock, after `prefix` bytes of other data.
                var content = new byte[prefix].Concat(Segment(1, Segment(2, Segment(21, Segment(212, datablock))))).ToArray();
                File.WriteAllBytes(file, content);
                var list = new CommandList();
                using (var reader = new BinFileReader())
                {
                    reader.Open(file);
                    // Read is handed the same prefix length the content was written with, so it is
                    // tested on a start offset other than 0.
                    reader.Read(list, prefix);
                }
                return list;
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void ReadsVectorsAndChainsIntoJumpsAndMarks()
        {
            // There are two datablocks. The first, type 1, holds three vectors of four floats
            // each. The second, type 3, holds a point count of 3, three x/y pairs and a trailing
            // 0. The three-byte 2122 segment between them adds no command.
            var list = ReadFile(Segment(2120, new byte[] { 1 })
                .Concat(Segment(2124, Floats(0.5f, 0.25f, 0.75f, 0.25f, 0.75f, 0.25f, 0.75f, 0.5f, 0f, 0f, 0.125f, 0f)))
                .Concat(Segment(2122, new byte[] { 9, 9, 9 }))
                .Concat(Segment(2120, new byte[] { 3 }))
                .Concat(Segment(2124, Ints(3).Concat(Floats(0.25f, 0f, 0.5f, 0f, 0.5f, 0.5f)).Concat(Ints(0)).ToArray()))
                .ToArray(), prefix: 16);

            var expected = new CommandList();
            // vectors in metres -> mm: joined vectors are marked without a new jump
            expected.AppendJumpAbs(500, 250); expected.AppendMarkAbs(750, 250); expected.AppendMarkAbs(750, 500);
            // Each coordinate is multiplied by 1000, so 0.5 becomes 500 and 0.125 becomes 125. The
            // second vector starts at (0.75, 0.25), where the first ended, so it adds only a mark.
            expected.AppendJumpAbs(0, 0); expected.AppendMarkAbs(125, 0);
            // a chain of three points: one jump, two marks
            expected.AppendJumpAbs(250, 0); expected.AppendMarkAbs(500, 0); expected.AppendMarkAbs(500, 500);
            Assert.Equal(expected.ToArray(), list.ToArray());
        }

        [Fact]
        public void CoordinatesWithoutADatablockTypeAreRefused()
        {
            // A coordinate segment with no 2120 segment before it makes Read throw
            // FormatException.
            Assert.Throws<FormatException>(() => ReadFile(Segment(2124, Floats(0f, 0f, 1f, 1f))));
        }

        [Fact]
        public void LicenseCheckRefusesAnUnsignedInput()
        {
            // No key ships with the importer, so no signature passes the check.
            Assert.ThrowsAny<Exception>(() => new LicenseValidator().VerifyData("licence", Convert.ToBase64String(new byte[64])));
        }
    }
}
