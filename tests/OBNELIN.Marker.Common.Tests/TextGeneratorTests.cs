/*
 * Exercises CustomTextGenerator, IncrementalNumber and FileTextGenerator by calling GetNextValue
 * in sequences and comparing each returned string. Each test builds its own generator, so every
 * counter starts fresh. The second argument true marks the first read, and later calls pass false
 * to advance. A Guid passed as the third argument is a simulation, and its calls leave the real
 * counter where it was.
 */
using System;
using System.IO;
using OBNELIN.Marker.Common.TextGenerator;
using Xunit;

namespace OBNELIN.Marker.Common.Tests
{
    // A marked text is read with preUpdate before marking; the call after marking (no peek, no
    // preUpdate) advances the counter and gives the next text.
    public class TextGeneratorTests
    {
        [Fact]
        public void CustomTextFillsCounterVariablesAndEscapedPercent()
        {
            var generator = new CustomTextGenerator
            {
                Text = @"SN%O-%(lot)\%", Start = 7, MinDigits = 3,
                UserRuleGenerator = name => name == "lot" ? "A1" : null
            };

            // %O is the counter padded to MinDigits, so 7 becomes 007. %(lot) is filled by
            // UserRuleGenerator, and \% stays a literal percent sign.
            Assert.Equal("SN007-A1%", generator.GetNextValue(false, true, null));
            // The advancing call adds one to the counter, giving 008.
            Assert.Equal("SN008-A1%", generator.GetNextValue(false, false, null));
        }

        [Fact]
        public void CustomTextKeepsPlainTextAfterAPercentSign()
        {
            var generator = new CustomTextGenerator { Text = "%O% done", Start = 7, MinDigits = 1 };

            // A % with no known code after it stays as text, so "% done" follows the counter 7
            // unchanged.
            Assert.Equal("7% done", generator.GetNextValue(false, true, null));
        }

        [Fact]
        public void SimulationDoesNotAdvanceTheRealCounter()
        {
            var generator = new IncrementalNumber();
            // Without a preceding read, the first advancing call of a default IncrementalNumber
            // returns 2.
            Assert.Equal("2", generator.GetNextValue(false, false, null));

            var simulation = Guid.NewGuid();
            // Two advancing calls under one simulation id; the next real call still gives 3.
            generator.GetNextValue(false, false, simulation);
            generator.GetNextValue(false, false, simulation);

            Assert.Equal("3", generator.GetNextValue(false, false, null));
        }

        [Fact]
        public void IncrementalNumberRepeatsEachValueBatchTimes()
        {
            var generator = new IncrementalNumber { Start = 1, Increment = 5, Batch = 2, MinDigits = 2 };

            // Batch = 2 returns each value twice before Increment is added: 01, 01, then 1 + 5 = 6
            // padded to 06, twice.
            Assert.Equal("01", generator.GetNextValue(false, true, null));
            Assert.Equal("01", generator.GetNextValue(false, false, null));
            Assert.Equal("06", generator.GetNextValue(false, false, null));
            Assert.Equal("06", generator.GetNextValue(false, false, null));
        }

        [Fact]
        public void FileTextGivesLinesInOrderAndWrapsOnlyWhenAsked()
        {
            var path = Path.GetTempFileName();
            File.WriteAllLines(path, new[] { "first", "second" });
            try
            {
                var wrapping = new FileTextGenerator { Path = path, WrapAround = true };
                // Lines come in file order, and with WrapAround the third call starts over at the
                // first line.
                Assert.Equal("first", wrapping.GetNextValue(false, true, null));
                Assert.Equal("second", wrapping.GetNextValue(false, false, null));
                Assert.Equal("first", wrapping.GetNextValue(false, false, null));

                // Without WrapAround and with CacheFile off, the second advancing call on the
                // two-line file already returns an empty string.
                var ending = new FileTextGenerator { Path = path, CacheFile = false };
                ending.GetNextValue(false, false, null);
                Assert.Equal(string.Empty, ending.GetNextValue(false, false, null));
            }
            finally
            {
                // Runs even when an assertion fails, so the temporary file never outlives the
                // test.
                File.Delete(path);
            }
        }
    }
}
