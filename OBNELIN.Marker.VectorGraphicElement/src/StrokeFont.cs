/*
 * Loads a stroke font from a binary file into one vector layer per character, turning each glyph's
 * relative pen moves into paths and polylines. ImportWmf reads a little-endian header and walks a
 * table of 8-byte entries, one per character, to locate each glyph's bytes. It then decodes their
 * jump and mark records and scales every glyph uniformly so that 'M' spans LineHeight units.
 * Layers come from a factory resolved in the constructor, and Chars is rebuilt on each import.
 */
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace OBNELIN.Marker.VectorGraphicElement
{
    public class StrokeFont
    {
        public double LineHeight => 1000;

        public IDictionary<char, VectorGraphicLayer> Chars
        {
            get;
        }

        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Resolved once in the constructor; each imported character gets a fresh layer from it.
        /// </summary>
        private Func<VectorGraphicLayer> _layerFactory;

        /// <summary>
        /// Zero until an import finds an 'M' glyph; an import without one leaves it unchanged.
        /// </summary>
        public double WeldmarkScaleFactor
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StrokeFont"/> class.
        /// </summary>

        public StrokeFont()
        {
            Chars = new Dictionary<char, VectorGraphicLayer>();
            InjectDependencies();
        }

        private void InjectDependencies()
        {
            _layerFactory = InstanceResolver.Create<Func<VectorGraphicLayer>>();
        }

        /// <summary>
        /// Imports the font characters from the WMF file.
        /// </summary>
        /// <param name="fontPath">Path to the font.</param>
        /// <param name="name">Name of the font.</param>
        /// <param name="fileEnding">file Ending of the font</param>
        public void ImportWmf(string name, string fontPath, string fileEnding)
        {
            // Plain concatenation: fontPath must end with its own separator and fileEnding must
            // carry its dot, as in "fonts\" + "Name" + ".wmf".
            string fontDefintionFilePath = fontPath + name + fileEnding;

            if (!File.Exists(fontDefintionFilePath))
                throw new FileNotFoundException("File to import not found:\n" + fontDefintionFilePath);

            // Cleared only after the existence check, so a missing file leaves the previously
            // loaded characters in place.
            Chars.Clear();

            byte[] content = File.ReadAllBytes(fontDefintionFilePath);

            // Header fields are 16-bit little-endian: the character count at offset 4, the table
            // format at 6, the table position at 8 and the character height at 12. Any format
            // other than the two known ones throws.
            StrokeFontTableFormat tableFormat = (StrokeFontTableFormat)((content[6 + 1] << 8) + content[6]);
            short numChars = (short)((content[4 + 1] << 8) + content[4]);
            short headerTableSize = (short)((content[8 + 1] << 8) + content[8]);

            short peekOffset;
            short bumpOffset;

            // The two formats swap which half of each 8-byte entry holds the glyph length and
            // which holds its start.
            switch (tableFormat)
            {
                case StrokeFontTableFormat.Legacy:
                    peekOffset = 4;
                    bumpOffset = 0;
                    break;
                case StrokeFontTableFormat.Extended:
                    peekOffset = 0;
                    bumpOffset = 4;
                    break;
                default:
                    throw new Exception("Unknown font format.");
            }

            // Positions are one-based from here on: a value read at p uses bytes p-1 (low) and p
            // (high). After this increment, the reads land on the header's original offsets.
            headerTableSize++;

            short charHeight = (short)((content[12 + 1] << 8) + content[12]);
            short currentEntryPos = (short)((content[headerTableSize + peekOffset] << 8) +
                                            content[headerTableSize + peekOffset - 1]);

            // This is floating-point division: a charHeight of 300 gives 3.33, and a charHeight of
            // zero gives infinity.
            double resolutionFactor = 1000.0 / charHeight;

            // Glyph data begins right after the table of numChars 8-byte entries. lastPos keeps
            // this first start for the skip test below.
            short startPos = (short)(headerTableSize + (numChars * 8));
            short lastPos = startPos;

            bool charOverflow = false;

            for (int i = 0; i <= numChars - 1; i++)
            {
                VectorGraphicLayer layer = _layerFactory();

                short nextEntryPos = (short)((content[headerTableSize + (i * 8) + peekOffset] << 8) +
                                             content[headerTableSize + (i * 8) + peekOffset - 1]);

                // An entry after the first is skipped, with no layer added, when its start is
                // still the one computed after the table and its length value equals entry 0's.
                if ((i > 0) & (startPos == lastPos) && nextEntryPos == currentEntryPos)
                {
                    if (!charOverflow)
                    {
                        charOverflow = true;
                    }
                }
                else
                {
                    Encoding decoder = Encoding.GetEncoding(437);
                    char c = decoder.GetChars(new[] { (byte)i })[0];

                    int xmax = 0;
                    double xcurr = 0;
                    double ycurr = 0;

                    // Each record is five bytes: an opcode, then x and y deltas. Zero opcode bytes
                    // are skipped, and any opcode other than the two relative ones ends the glyph.
                    for (short j = startPos; j < startPos + nextEntryPos - 1; j++)
                    {
                        if (!(j < content.Length))
                            throw new Exception("File structure not valid.");
                        WinlaseOpcodes opCode = (WinlaseOpcodes)content[j - 1];

                        while (opCode == WinlaseOpcodes.JumpAbsolute)
                            opCode = (WinlaseOpcodes)content[j++];

                        if (opCode is not WinlaseOpcodes.JumpRelative and not WinlaseOpcodes.MarkRelative)
                        {
                            break;
                        }

                        byte numL = content[j++];
                        byte numH = content[j++];
                        // Values above 32767 are negative in two's complement: bytes FE FF give
                        // 65534, which moves xcurr back by 2.
                        int num = numL + (256 * numH);
                        if (num <= 32767)
                            xcurr += num;
                        else if (num > 32767)
                            xcurr -= 65536 - num;
                        // Deltas accumulate in file units, and the scaled result is truncated
                        // toward zero: xcurr 7 with a factor of 3.33 gives 23.
                        double rx = (int)(xcurr * resolutionFactor);

                        numL = content[j++];
                        numH = content[j++];
                        num = numL + (256 * numH);
                        if (num <= 32767)
                            ycurr += num;
                        else if (num > 32767)
                            ycurr -= 65536 - num;
                        double ry = (int)(ycurr * resolutionFactor);

                        if (opCode == WinlaseOpcodes.JumpRelative)
                        {
                            // A last path with no commands is removed before the new one starts at
                            // the jump target.
                            if (layer.Paths.Any())
                                if (!layer.Paths.Last().Commands.Any())
                                    layer.RemovePath(layer.Paths.Count - 1, true);
                            layer.AddPath(new(rx, ry, 0), false, false);
                        }

                        if (opCode == WinlaseOpcodes.MarkRelative)
                        {
                            // Consecutive marks extend the same polyline instead of adding one
                            // command per point.
                            if (layer.Paths.Any() && layer.Paths.Last().Commands.Any() && layer.Paths.Last().Commands.Last() is PolyLineMetafileCommand polyLine)
                                polyLine.Points.Add(new(rx, ry, 0));
                            else
                                layer.Paths.Last().PolyLineTo(new List<GlmSharp.dvec3> { new(rx, ry, 0) });
                        }

                        if (rx > xmax)
                            xmax = (int)rx;
                    }

                    // Glyphs that produced no path are not added.
                    if (layer.Paths.Any())
                        Chars.Add(c, layer);
                }

                // The next glyph's start is read from entry i+1 and incremented to match the
                // one-based reads.
                startPos = (short)((content[headerTableSize + (i + 1) * 8 + bumpOffset] << 8) +
                                   content[headerTableSize + (i + 1) * 8 + bumpOffset - 1]);

                startPos++;
            }

            if (Chars.TryGetValue('M', out VectorGraphicLayer weldmarkM))
            {
                double height1 = double.MaxValue;
                double height2 = double.MinValue;

                foreach (VectorGraphicPath path in weldmarkM.Paths)
                {
                    double y = path.Location.y;

                    height1 = Math.Min(height1, y);
                    height2 = Math.Max(height2, y);

                    foreach (BaseMetafileCommand cmd in path.Commands)
                    {
                        if (cmd is PolyLineMetafileCommand line)
                        {
                            foreach (var point in line.Points)
                            {
                                height1 = Math.Min(height1, point.y);
                                height2 = Math.Max(height2, point.y);
                            }
                        }
                    }
                }

                // Example: if the 'M' glyph spans y from 0 to 500, the scale is 2 on all three
                // axes. Every glyph is doubled, and with charHeight 300, WeldmarkScaleFactor
                // becomes about 6.67.
                GlmSharp.dvec3 scale = new(LineHeight / (height2 - height1));
                WeldmarkScaleFactor = resolutionFactor * scale.y;

                foreach (VectorGraphicLayer layer in Chars.Values)
                {
                    GlmSharp.dmat4 mat = GlmSharp.dmat4.Scale(scale);
                    layer.Transform(mat);
                }
            }
        }

        private enum WinlaseOpcodes
        {
            JumpAbsolute = 0,
            JumpRelative = 2,
            MarkRelative = 4
        }
        private enum StrokeFontTableFormat
        {
            Legacy = 195,
            Extended = 451
        }
    }
}
