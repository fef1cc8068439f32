/*
 * Turns a string into a vector-graphic layer of glyph outlines. TrueType text is drawn through WPF
 * FormattedText geometry, while stroke-font text is built from glyph paths that a factory loads
 * and StrokeFonts caches per family name. Both routes support horizontal, stacked, and concave or
 * convex circular orientations, as well as character spacing, line alignment and attachment
 * points. For circular text with a FixedAngle, the spanned angle is measured first, and the text
 * is then generated once more with FixedAngle cleared and the x scale multiplied by FixedAngle
 * over that angle. For stroke fonts, SfTextBlock and SfTextLineAndDims measure every line before
 * CreateStrokeFontCommandList places and lays out the glyphs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using GlmSharp;
using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using FontStyle = OBNELIN.Marker.VectorGraphicElement.FontStyle;
using PathFigure = System.Windows.Media.PathFigure;
using slf4net;

namespace OBNELIN.Marker.VectorGraphicElement;

/// <summary>
/// Each generate call produces a fresh layer from _layerFactory. The only shared state between
/// calls is the stroke-font cache and the font directory resolved in the constructor.
/// </summary>
internal class TextGenerator
{
    /// <summary>
    /// Each call returns a new empty layer, so every generated text and every temporary layer owns
    /// its own paths.
    /// </summary>
    private readonly Func<InternalVectorGraphicLayer> _layerFactory;
    private readonly ILogger _logger;
    private readonly VectorGraphicRenderer _vectorGraphicRenderer;
    /// <summary>
    /// Separator inserted between every character when SeparateCharacters is set, and measured to
    /// derive the separator width that spacing later subtracts.
    /// </summary>
    private const string _charSeperator = "\u202F";
    /// <summary>
    /// Tolerance below which the stacked realignment shift is skipped.
    /// </summary>
    private const double _delta = .000001;
    /// <summary>
    /// Called with the family name, the font directory and the file ending, and returns the loaded
    /// stroke font.
    /// </summary>
    private readonly Func<string, string, string, StrokeFont> _strokeFontFactory;
    /// <summary>
    /// Resolved once in the constructor and used for both listing and loading stroke fonts.
    /// </summary>
    private readonly string _fontPath;
    private readonly string _fileEnding;

    /// <summary>
    /// Keyed by family name. Entries are created lazily and kept for the life of the generator.
    /// </summary>
    private Dictionary<string, StrokeFont> StrokeFonts { get; } = new Dictionary<string, StrokeFont>();

    /// <summary>
    /// Resolves the font directory up front, so a missing directory only produces a warning here
    /// and an empty font list later.
    /// </summary>
    public TextGenerator(IConfigurationManager configurationManager, Func<InternalVectorGraphicLayer> layerFactory,

        Func<string, string, string, StrokeFont> strokeFontFactory, ILogger logger, VectorGraphicRenderer vectorGraphicRenderer)
    {
        _layerFactory = layerFactory;
        _strokeFontFactory = strokeFontFactory;
        _logger = logger;
        _vectorGraphicRenderer = vectorGraphicRenderer;
        string defaultFontPath = AppContext.BaseDirectory;
        // A null ApplicationDataDirectory becomes an empty string, which turns this into a path
        // relative to the working directory.
        string datafontPath = Path.Combine(configurationManager.LoadApplicationConfiguration().ApplicationDataDirectory ?? string.Empty, "Resources\\Fonts\\");
        // The application data folder wins when it exists. Otherwise the folder under the binary
        // directory is used, even if that one does not exist either.
        _fontPath = Directory.Exists(datafontPath) ? datafontPath : defaultFontPath + "\\Resources\\Fonts\\";
        // Only logs. Loading a font from a missing folder is left to the stroke-font factory.
        if (!Directory.Exists(_fontPath)) _logger.Warn("Font directory not found. Please make sure it exits either in the application data directory or the binary directory. The expected folder is Resources\\Fonts.");
        _fileEnding = ".wmf";
    }

    /// <summary>
    /// Dispatches on the font type and defaults the transformation center to the origin. Unknown
    /// types throw ArgumentException.
    /// </summary>
    public VectorGraphicLayer GenerateText(string text, FontInformation fontInformation, dvec3 offset, double rotation, dvec2 scale, dvec3? transformationCenter = null, dvec2? fixedSize = null)
    {
        // A fixed size is honoured only for horizontal text, so stacked and circular layouts
        // always use their natural size.
        if (fontInformation.Orientation != Orientation.Horizontal) fixedSize = null;
        return fontInformation.Type switch
        {
            FontType.TrueType => DoGenerateText(text, fontInformation, offset, transformationCenter ?? dvec3.Zero, rotation, scale, fixedSize),
            FontType.Stroke => DoGenerateStrokeText(text, fontInformation, offset, rotation, transformationCenter ?? dvec3.Zero, scale, fixedSize),
            _ => throw new ArgumentException($"Unknown font type: {fontInformation.Type}."),
        };
    }

    /// <summary>
    /// Builds the whole text as one WPF geometry, sorts its figures by line and direction, and
    /// computes per-figure spacing and alignment data. Each figure is then transformed for the
    /// orientation and added as a layer path. Whitespace-only text yields an empty layer.
    /// </summary>
    private VectorGraphicLayer DoGenerateText(string text, FontInformation fontInformation, dvec3 offset, dvec3 transformationCenter, double rotation, dvec2 scale, dvec2? fixedSize)
    {
        var vectorGraphicLayer = _layerFactory();
        // Null, empty or whitespace-only text returns the layer untouched.
        if (string.IsNullOrWhiteSpace(text))
        {


            return vectorGraphicLayer;
        }

        // Style and weight map onto WPF values. Any unmapped value falls back to Normal.
        var winFontStyle = fontInformation.Style switch
        {
            FontStyle.Italic => System.Windows.FontStyles.Italic,
            FontStyle.Oblique => System.Windows.FontStyles.Oblique,
            _ => System.Windows.FontStyles.Normal,
        };

        var winFontWeight = fontInformation.Weight switch
        {
            FontWeight.Black => System.Windows.FontWeights.Black,
            FontWeight.Bold => System.Windows.FontWeights.Bold,
            FontWeight.DemiBold => System.Windows.FontWeights.DemiBold,
            FontWeight.ExtraBlack => System.Windows.FontWeights.ExtraBlack,
            FontWeight.ExtraBold => System.Windows.FontWeights.ExtraBold,
            FontWeight.ExtraLight => System.Windows.FontWeights.ExtraLight,
            FontWeight.Heavy => System.Windows.FontWeights.Heavy,
            FontWeight.Light => System.Windows.FontWeights.Light,
            FontWeight.Medium => System.Windows.FontWeights.Medium,
            FontWeight.Regular => System.Windows.FontWeights.Regular,
            FontWeight.SemiBold => System.Windows.FontWeights.SemiBold,
            FontWeight.Thin => System.Windows.FontWeights.Thin,
            FontWeight.UltraBlack => System.Windows.FontWeights.UltraBlack,
            FontWeight.UltraBold => System.Windows.FontWeights.UltraBold,
            FontWeight.UltraLight => System.Windows.FontWeights.UltraLight,
            _ => System.Windows.FontWeights.Normal,
        };

        // The comma-separated family list lets WPF fall back to Arial when the requested family
        // lacks glyphs.
        var fontFamily = new System.Windows.Media.FontFamily(fontInformation.FamilyName + ", Arial");
        var typeFace = new Typeface(fontFamily, winFontStyle, winFontWeight, FontStretches.Normal);
        // A "W" at size 10 calibrates the scale. For example, if the W is 7 units tall and
        // FontHeight is 5, metricScale is 5/7 ≈ 0.714, and every later size-10 geometry is
        // multiplied by it.
        var formattedText = new FormattedText("W", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeFace, 10, Brushes.Black, 1);
        var glyphGeometry = formattedText.BuildGeometry(new(0, 0));
        double metricScale = fontInformation.FontHeight / glyphGeometry.Bounds.Height;

        // The width of "aa" is the reference for measuring how much the separator adds between two
        // characters.
        formattedText = new FormattedText("aa", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeFace, 10, Brushes.Black, 1);
        glyphGeometry = formattedText.BuildGeometry(new(0, 0));

        var normalWidth = glyphGeometry.Bounds.Width;

        // The separator width is the width of "a", separator, "a" minus the width of "aa". It is
        // forced to 0 when characters are not separated, so the spacing formula below ignores it.
        formattedText = new FormattedText("a" + _charSeperator + "a", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeFace, 10, Brushes.Black, 1);
        glyphGeometry = formattedText.BuildGeometry(new(0, 0));
        double seperatorWidth = fontInformation.SeparateCharacters ? glyphGeometry.Bounds.Width - normalWidth : 0;

        // Puts the separator between every character, e.g. "ab" becomes "a", separator, "b". It
        // then restores "\r\n" pairs that the join split apart.
        if (fontInformation.SeparateCharacters) text = string.Join(_charSeperator, text.ToArray()).Replace("\r" + _charSeperator + "\n", "\r\n");

        // All text is laid out at size 10. metricScale brings it to FontHeight later.
        var formattedFullText = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeFace, 10, Brushes.Black, 1) { TextAlignment = (System.Windows.TextAlignment)fontInformation.Alignment };
        var textDecorations = new TextDecorationCollection();
        // Decorations apply only to horizontal text, because stacked and circular text move
        // figures individually.
        if (fontInformation.Orientation == Orientation.Horizontal)
        {


            if (fontInformation.Decorations.Underline) textDecorations.Add(System.Windows.TextDecorations.Underline);
            if (fontInformation.Decorations.Overline) textDecorations.Add(System.Windows.TextDecorations.OverLine);
            if (fontInformation.Decorations.Strikethrough) textDecorations.Add(System.Windows.TextDecorations.Strikethrough);
            if (fontInformation.Decorations.Baseline) textDecorations.Add(System.Windows.TextDecorations.Baseline);
        }

        formattedFullText.SetTextDecorations(textDecorations);
        var attachmentPoint = (int)fontInformation.AttachmentPoint;
        // The geometry is built at the origin, so the bounds below give the anchor offsets
        // directly.
        var textGeometry = formattedFullText.BuildGeometry(new(0, 0));
        var textBounds = textGeometry.Bounds;
        // The line count is the number of '\n' plus one. Line height is the formatted height
        // divided evenly across the lines.
        int numLines = text.Count(c => c == '\n') + 1;
        var lineHeight = formattedFullText.Height / numLines;
        var rotationOffset = 0.0;
        double dx;
        // Attachment values 1, 4, 7 and 10 anchor the left edge, and for circular text they shift
        // the start angle by +π/2. For example, with bounds X = 1 and width 40, dx is -1 here, -21
        // for the centred group and -41 for the rest.
        if (attachmentPoint is 1 or 4 or 7 or 10)
        {


            dx = -textBounds.X;
            rotationOffset = Math.PI / 2;
        }
        else
        {
            // Values 2, 5, 8 and 11 anchor the horizontal center. All remaining values anchor the
            // right edge and rotate by -π/2.
            if (attachmentPoint is 2 or 5 or 8 or 11) dx = -textBounds.X - textBounds.Width / 2;
            else
            {
                dx = -textBounds.X - textBounds.Width;
                rotationOffset = -Math.PI / 2;
            }
        }

        double dy;
        // Values 1–3 anchor the top and 4–6 the vertical middle. Values 10–12 anchor the first
        // line's baseline, and everything else anchors the bottom.
        if (attachmentPoint is 1 or 2 or 3) dy = -textBounds.Y;
        else
        {
            if (attachmentPoint is 4 or 5 or 6) dy = -textBounds.Y - textBounds.Height / 2;
            else
            {
                // Baseline is measured from the top of the layout box, so the first line's
                // baseline lands on y = 0.
                if (attachmentPoint is 10 or 11 or 12)
                {
                    dy = -formattedFullText.Baseline;
                }
                else dy = -textBounds.Y - textBounds.Height;
            }
        }

        // The order matters: the text is moved to its anchor, then scaled, then rotated about that
        // anchor, and finally moved to the offset's x and y.
        var transformGroup = new TransformGroup();
        transformGroup.Children.Add(new TranslateTransform(dx, dy));
        // The y scale is negated to flip WPF's downward y axis. The x scale also includes the
        // font's XScale factor.
        transformGroup.Children.Add(new ScaleTransform(scale.x * fontInformation.XScale * metricScale, -scale.y * metricScale));
        // RotateTransform takes degrees, so rotation is in degrees on this route.
        transformGroup.Children.Add(new RotateTransform(rotation));
        transformGroup.Children.Add(new TranslateTransform(offset.x, offset.y));
        textGeometry.Transform = transformGroup;

        // Every figure of this outlined geometry becomes one layer path. The ordering, center map
        // and builders below all index into these figures.
        var path = textGeometry.GetOutlinedPathGeometry();

        var convertPointScale = dvec3.Ones;

        // A component whose absolute value is below minTextSize counts as unset. Example: bounds
        // 20×5 (aspect 0.25) and a fixed size of (0, 10) give width 40 and scale (2, 2).
        if (fixedSize != null)
        {
            var minTextSize = double.Parse(CommonStrings.minTextSize);
            var currentAspect = path.Bounds.Height / path.Bounds.Width;
            // An unset width is derived from the requested height, keeping the aspect ratio. An
            // unset height keeps the current height, so its scale is 1.
            bool ignoreWidth = Math.Abs(fixedSize.Value.x) < minTextSize;
            bool ignoreHeigth = Math.Abs(fixedSize.Value.y) < minTextSize;
            double width = ignoreWidth ? fixedSize.Value.y / currentAspect : fixedSize.Value.x;
            double height = ignoreHeigth ? path.Bounds.Height : fixedSize.Value.y;
            convertPointScale = new dvec3(width / path.Bounds.Width, height / path.Bounds.Height, 1);
        }

        var letterHeight = path.Bounds.Height / numLines;

        #region calc path trafos for orientations

        var pathTrafo = dmat4.Identity;
        var newLineIndexes = new List<int>();

        // For multiline text, each line is laid out alone to count its figures. Cumulative counts
        // become line boundaries, e.g. lines with 3 and 4 figures give [3, 7].
        if (numLines > 1)
        //collect info for the return orientation
        {
            var textLines = text.Split([
                '\n'
            ]);
            var lineCount = 0;
            foreach (var line in textLines)
            {
                var lineFormattedText = new FormattedText(line, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeFace, 10, Brushes.Black, 1) { TextAlignment = (System.Windows.TextAlignment)fontInformation.Alignment };
                var lineGeometry = lineFormattedText.BuildGeometry(new(0, 0));
                var p = lineGeometry.GetOutlinedPathGeometry();
                // This only matches the full text's figures if both layouts produce the same
                // number of figures per line.
                lineCount += p.Figures.Count;
                newLineIndexes.Add(lineCount);
            }
        }

        // Maps a figure to its line number through its index in the unsorted figure list.
        int GetLine(PathFigure i) => GetLineChars(path.Figures.IndexOf(i));
        // The sort key within a line is the start X, negated for lines processed right to left, so
        // those lines are ordered from right to left.
        double GetLineDirection(PathFigure i) => GetLineDirectionCoefficient(GetLineChars(path.Figures.IndexOf(i))) * (i.StartPoint.X);

        var horzCenterMap = new Dictionary<PathFigure, (double lower, double higher, double center, double spacingOffset, int lineIndex)>();

        // Sorting by line first keeps each line's figures in the same index range, so GetLineChars
        // also works on positions in this sorted list.
        var paths = path.Figures.OrderBy(GetLine).ThenBy(GetLineDirection).ToList();

        var isCircleText = fontInformation.Orientation == Orientation.Concave || fontInformation.Orientation == Orientation.Convex;
        var radiusSign = 1;
        var lineEdge = 0.0;
        var lineCharacters = new int[numLines];
        var spacingOffset = 0.0;
        var xPrev = double.MinValue;
        var prevLine = -1;

        var lineAdvance = false;
        // Tracking data is collected for everything except plain horizontal text with spacing 1
        // and no separation. That includes every stacked and circular layout.
        if (!(fontInformation.Orientation == Orientation.Horizontal && fontInformation.CharacterSpacing == 1) || fontInformation.SeparateCharacters) //Collect tracking offset information

        {
            // Convex text sits outside the circle (+1). Concave text, and stacked text, use -1.
            radiusSign = fontInformation.Orientation == Orientation.Convex ? 1 : -1;
            lineEdge = formattedFullText.Baseline;
            // For concave text, FontHeight / metricScale is the font height in size-10 units.
            // Subtracting it measures from above the letters instead of from the baseline.
            if (fontInformation.Orientation == Orientation.Concave) lineEdge -= fontInformation.FontHeight / metricScale;

            for (var i = 0; i < paths.Count; i++)
            {
                var currentPath = paths[i];
                var p_wpf = new PathGeometry();
                p_wpf.Figures.Add(currentPath);
                // The position in the sorted list gives the line index, which works because of the
                // line-first sort.
                var lineIndex = GetLineChars(i);
                if (lineIndex != prevLine)
                {
                    spacingOffset = 0;
                    lineAdvance = false;
                }

                prevLine = lineIndex;

                // Figures whose horizontal extents nest are treated as one character, such as the
                // inner contour of an "o". Only the outermost figure counts as a new character.
                var horCenter = (p_wpf.Bounds.Left + p_wpf.Bounds.Right) / 2;
                var isCenter = true;
                // Only earlier figures of the same line are compared. ToList allows the dictionary
                // to be written inside the loop.
                foreach (var keyValuePair in horzCenterMap.Where(item => item.Value.lineIndex == lineIndex).ToList())
                {
                    // A figure lying inside an earlier one takes that figure's center, so the
                    // parts of one glyph share a position.
                    if (keyValuePair.Value.lower <= p_wpf.Bounds.Left && keyValuePair.Value.higher >= p_wpf.Bounds.Right)
                    {
                        horCenter = keyValuePair.Value.center;
                        isCenter = false;
                    }

                    // A figure enclosing earlier ones hands them its own center but leaves their
                    // spacing offset unchanged.
                    if (keyValuePair.Value.lower >= p_wpf.Bounds.Left && keyValuePair.Value.higher <= p_wpf.Bounds.Right)
                    {
                        horzCenterMap[keyValuePair.Key] = (keyValuePair.Value.lower, keyValuePair.Value.higher, horCenter, keyValuePair.Value.spacingOffset, lineIndex); //Move center for all overlapping
                        isCenter = false;
                    }
                }

                // Spacing accumulates from the second character of a line: (center distance) ×
                // (CharacterSpacing − 1) minus the scaled separator width. For example, centers 10
                // and 16 at spacing 1.5 add 3.
                if (isCenter)
                {
                    lineCharacters[lineIndex]++;
                    // Subtracting the separator width removes the gap that the inserted separators
                    // added, so separated characters shift back by that amount for each step.
                    if (lineAdvance) spacingOffset += (horCenter - xPrev) * (fontInformation.CharacterSpacing - 1) - seperatorWidth * metricScale;
                    xPrev = horCenter;
                    lineAdvance = true;
                }

                // Every figure is recorded, including nested ones, so the builders can look up any
                // figure.
                horzCenterMap[currentPath] = (p_wpf.Bounds.Left, p_wpf.Bounds.Right, horCenter, spacingOffset, lineIndex);
            }
        }

        // Resets the counters shared by the local builder functions, which read and write them as
        // the loop runs.
        var characterIndex = 0;
        var lastLine = -1;
        var lastCenter = double.MinValue;
        xPrev = double.MinValue;
        var boxOffset = 0.0;
        var lineAllignementOffset = new double[numLines];
        // The map is empty for plain horizontal text, leaving every offset at 0.
        if (horzCenterMap.Any()) // Calc Alignement offsets on both axis for concave/convex and stacked
        {
            // Block extents include the spacing offsets, so tracking widens the block before
            // alignment.
            double textLim1 = horzCenterMap.Values.Min(x => x.lower + x.spacingOffset);
            double textLim2 = horzCenterMap.Values.Max(x => x.higher + x.spacingOffset);
            double width = textLim2 - textLim1;
            // boxOffset is the block's left edge, center or right edge. Circular text measures arc
            // positions from it.
            boxOffset = fontInformation.Alignment switch
            {
                TextAlignment.Center => textLim1 + width / 2,
                TextAlignment.Left => textLim1,
                TextAlignment.Right => textLim2,
                _ => throw new ArgumentException($"Unknown alignment: {fontInformation.Alignment}"),
            };

            for (var i = 0; i < numLines; i++)
            {
                // Per-line offsets let each line be aligned against the widest line. A line index
                // that owns no figure keeps a zero offset.
                if (!horzCenterMap.Values.Any(x => x.lineIndex == i)) continue;
                double localTextLim1 = horzCenterMap.Values.Where(x => x.lineIndex == i).Min(x => x.lower + x.spacingOffset);
                double localTextLim2 = horzCenterMap.Values.Where(x => x.lineIndex == i).Max(x => x.higher + x.spacingOffset);
                lineAllignementOffset[i] = fontInformation.Alignment switch
                {
                    TextAlignment.Left => localTextLim1 - textLim1,
                    TextAlignment.Center => (localTextLim2 + localTextLim1 - width) / 2 - textLim1,
                    TextAlignment.Right => localTextLim2 - textLim2,
                    _ => throw new ArgumentException($"Unknown alignment: {fontInformation.Alignment}"),
                };
            }
        }

        // These track the angular span of circular text, which the FixedAngle rerun needs.
        var minAngle = double.MaxValue;
        var maxAngle = double.MinValue;
        // Figures are processed in sorted order, which the stacked builder relies on to count
        // characters per line.
        for (var i = 0; i < paths.Count; i++)
        {
            //Code for Figure transformations
            switch (fontInformation.Orientation)
            {
                case Orientation.Horizontal:
                    BuildHorizontal(i);
                    break;
                case Orientation.Stacked:
                    BuildStacked(i);
                    break;
                case Orientation.Convex or Orientation.Concave:
                    BuildCircle(i);
                    break;
                default: throw new ArgumentException($"Unknown orientation: {fontInformation.Orientation}");
            }

            //Assign transformation and align with desired center & orientation
            AddPath(paths[i], vectorGraphicLayer, transformationCenter, pathTrafo, convertPointScale);
        }

        #endregion

        //Vertical/Horizontal Alignment

        if (fontInformation.Orientation == Orientation.Stacked || (fontInformation.Orientation == Orientation.Horizontal && (fontInformation.CharacterSpacing != 1 || fontInformation.SeparateCharacters))) ApplyAttachementPoint(vectorGraphicLayer, fontInformation.AttachmentPoint);

        // The layer's z is set from offset.z here. The x and y offsets were already applied
        // through the WPF transform.
        vectorGraphicLayer.Transform(new dmat4(dvec4.UnitX, dvec4.UnitY, dvec4.UnitZ, new(0, 0, offset.z, 1)));

        // Without tracking, the geometry is already laid out, so no extra transform is needed.
        void BuildHorizontal(int index)
        {
            if (fontInformation.CharacterSpacing == 1 && !fontInformation.SeparateCharacters)
            {
                pathTrafo = dmat4.Identity;
                return;
            }

            // Each figure shifts by its accumulated spacing and by the negated alignment offset of
            // its line.
            var (_, _, _, spaceOffset, line) = horzCenterMap[paths[index]];
            pathTrafo = dmat4.Translate(spaceOffset + -lineAllignementOffset[line], 0, 0);
        }

        // Places each character in its own cell down a column, with one column per line. Figures
        // sharing a center share a cell.
        void BuildStacked(int index)
        {
            var currentPath = paths[index];
            var (pl, pr, pc, _, line) = horzCenterMap[currentPath];
            // The index restarts at 0 on a new line and advances only when the center changes.
            // Nested figures of the same glyph keep the index.
            if (line != lastLine) characterIndex = 0; //new line
            else if (pc != lastCenter) characterIndex++; //new character

            lastLine = line;
            lastCenter = pc;

            var currentLine = GetLineChars(index);
            // Alignment is counted in character cells. For example, with a longest line of 5
            // characters and this line at 3, Right shifts by 2 cells and Center by 1.
            var lineAlignement = fontInformation.Alignment switch
            {
                TextAlignment.Left => 0,
                TextAlignment.Right => lineCharacters.Max() - lineCharacters[currentLine],
                TextAlignment.Center => (lineCharacters.Max() - lineCharacters[currentLine]) / 2.0,
                _ => throw new ArgumentException($"Unknown alignment: {fontInformation.Alignment}"),
            };
            // The distance of this line's column from the baseline edge grows by one line height
            // per line index.
            var offSet = (lineEdge + dy + currentLine * lineHeight) * radiusSign * scale.y * metricScale;

            // For lines processed right to left, the cell order is mirrored, so the last character
            // takes cell 0.
            var dir = GetLineDirectionCoefficient(currentLine) == 1 ? characterIndex : lineCharacters[currentLine] - characterIndex - 1;

            // In x, this moves the column to its place and removes the figure's own center. In y,
            // it steps down one scaled line height per cell, multiplied by CharacterSpacing.
            var delta = new dvec3(-offSet - pc, (-dir - lineAlignement) * lineHeight * scale.y * fontInformation.CharacterSpacing * metricScale - offSet, 0);
            pathTrafo = dmat4.Translate(delta);
        }

        // Bends a figure onto a circle of the configured radius by mapping its horizontal position
        // to an angle.
        void BuildCircle(int index)
        {
            var block = horzCenterMap[paths[index]];
            var left = block.lower;
            var right = block.higher;
            var horzCenter = block.center;
            var offset = block.spacingOffset;
            var lineIndex = block.lineIndex;

            // Each further line moves inward or outward by one line height, depending on
            // radiusSign.
            double radius = fontInformation.Radius / convertPointScale.y - (lineEdge + dy + lineIndex * lineHeight) * radiusSign * scale.y * metricScale;
            var circumference = 2 * Math.PI * radius;
            // Arc length becomes an angle: −2π × position / circumference, plus the anchor's
            // rotation offset, then signed. For example, a quarter of a 314.16-unit circumference
            // gives −π/2 before the offset.
            double positionOnCircle(double position) => (-2 * Math.PI * (position - boxOffset + offset - lineAllignementOffset[lineIndex]) / circumference + rotationOffset) * radiusSign;
            var angle = positionOnCircle(horzCenter);
            var angleL = positionOnCircle(left);
            var angleR = positionOnCircle(right);

            // The two sides swap between convex and concave because radiusSign reverses the
            // direction of the angles.
            minAngle = Math.Min(fontInformation.Orientation == Orientation.Convex ? angleR : angleL, minAngle);
            maxAngle = Math.Max(fontInformation.Orientation == Orientation.Convex ? angleL : angleR, maxAngle);

            // Moves the glyph center to x = 0 at the signed radius, then rotates it to its angle
            // about the origin.
            pathTrafo = dmat4.RotateZ(angle) * dmat4.Translate(-horzCenter, radiusSign * fontInformation.Radius / convertPointScale.y, 0);
        }

        int GetLineChars(int line)
        {
            var prevLinesFigs = 0;
            foreach (var _ in newLineIndexes.Where(x => line >= x)) prevLinesFigs++;
            return prevLinesFigs;
        }

        // Lines are processed left to right (1) for LeftToRight, and for even lines of
        // Bidirectional text. All other lines give −1.
        int GetLineDirectionCoefficient(int line) => (fontInformation.ProcessingDirection == Direction.LeftToRight || (fontInformation.ProcessingDirection == Direction.Bidirectional && line % 2 == 0)) ? 1 : -1;


        // The first pass only measured the span. The result is discarded and the text is
        // regenerated with FixedAngle cleared, which stops further recursion.
        if (isCircleText && fontInformation.FixedAngle is not null)
        {
            vectorGraphicLayer.Dispose();
            // The copy keeps the caller's FontInformation unchanged.
            var newFontInfo = new FontInformation().CopyFrom(fontInformation);
            newFontInfo.FixedAngle = null;
            var newAngle = maxAngle - minAngle;
            // Only x is scaled. For example, a span of 1.0 with FixedAngle 0.5 halves the width,
            // so the arc halves as well.
            var newScale = scale * new dvec2((double)fontInformation.FixedAngle / newAngle, 1);
            return DoGenerateText(text, newFontInfo, offset, transformationCenter, rotation, newScale, fixedSize);
        }

        return vectorGraphicLayer;
    }

    /// <summary>
    /// Moves the finished layer so the chosen anchor of its bounding box sits at the origin.
    /// </summary>
    private void ApplyAttachementPoint(VectorGraphicLayer layer, AttachmentPoint attachmentPoint)
    {
        var layerBounds = _vectorGraphicRenderer.GetBoundingBox(dmat4.Identity, layer.Paths);

        // Values with remainder 0 (mod 3) anchor the right edge, remainder 2 the center and
        // remainder 1 the left edge. For example, 5 gives the center.
        var offSetX = (int)attachmentPoint % 3 == 0 ? -layerBounds.MaxMaxMax.x : (int)attachmentPoint % 3 == 2 ? -layerBounds.Center.x : -layerBounds.Origin.x;
        // Rows 0–2, counted as (value − 1) / 3, anchor the top, middle or bottom. Values from 10
        // upwards leave y unchanged, e.g. 10 gives row 3 and offset 0.
        var offSetY = (((int)attachmentPoint - 1) / 3) switch
        {
            0 => -layerBounds.MaxMaxMax.y,
            1 => -layerBounds.Center.y,
            2 => -layerBounds.Origin.y,
            _ => 0,
        };

        var offsetTrafo = dmat4.Translate(offSetX, offSetY, 0);

        layer.Transform(offsetTrafo);
    }

    /// <summary>
    /// Copies one WPF figure into the layer as a contour. Each point is shifted by the
    /// transformation center, scaled per axis, flattened to z = 0, and transformed by the
    /// orientation matrix.
    /// </summary>
    private VectorGraphicPath AddPath(PathFigure figure, VectorGraphicLayer layer, dvec3 transformationCenter, dmat4 orientationTrafo, dvec3 convertPointScale)
    {
        // Only x and y of the scaled point are kept. The z computed from the transformation center
        // is dropped.
        dvec3 convertPoint(Point point)
        {
            var convPoint = new dvec3(point.X - transformationCenter.x, point.Y - transformationCenter.y, -transformationCenter.z) * convertPointScale;
            // The orientation transform runs after the scaling, so circle and stacked offsets are
            // not rescaled by convertPointScale.
            return Utils.TransformPoint(new dvec3(convPoint.x, convPoint.y, 0), orientationTrafo);
        }

        var contour = layer.AddPath(convertPoint(figure.StartPoint), false);
        var lines = figure.Segments;
        // Polyline, line, poly-Bezier and Bezier segments are supported. Any other segment type
        // throws.
        foreach (PathSegment segment in lines)
        {
            switch (segment)
            {
                case PolyLineSegment poly:
                    var points = new List<dvec3>();
                    foreach (Point p in poly.Points) points.Add(convertPoint(p));
                    contour.PolyLineTo(points);
                    break;
                case LineSegment line:
                    contour.LineTo(convertPoint(line.Point));
                    break;
                case PolyBezierSegment bcpl:
                {
                    // Poly-Bezier points come in groups of three: two control points and an end
                    // point.
                    for (var i = 0; i < bcpl.Points.Count; i += 3)
                    {
                        // An incomplete trailing group throws. For example, with 5 points the
                        // second group fails.
                        if (i + 2 >= bcpl.Points.Count) throw new ArgumentException("The bezier curve doesn't contain enough control points.");
                        contour.CubicCurveTo(convertPoint(bcpl.Points[i]), convertPoint(bcpl.Points[i + 1]),
                            convertPoint(bcpl.Points[i + 2]));
                    }

                    break;
                }
                case BezierSegment bcth:
                    contour.CubicCurveTo(convertPoint(bcth.Point1), convertPoint(bcth.Point2),
                        convertPoint(bcth.Point3));
                    break;
                // Arc and quadratic segments reach this branch and throw.
                default:
                    throw new ArgumentException("Unknown line type");
            }
        }

        return contour;
    }

    /// <summary>
    /// Lists stroke fonts as file names without extension. A missing directory gives an empty list.
    /// </summary>
    public IList<string> GetStrokeFontList()
    {
        if (!Directory.Exists(_fontPath))
        {
            _logger.Debug($"Could not find stroke fonts. Expected directory ({_fontPath}) does not exist.");
            return new List<string>();
        }

        // Only files with the .wmf ending in the top level of the font directory are matched.
        var files = Directory.GetFiles(_fontPath, "*" + _fileEnding);
        var fonts = files.Select(item => Path.GetFileNameWithoutExtension(item)).ToList();

        return fonts;
    }

    /// <summary>
    /// Loads a font on first request and returns the cached instance afterwards. This path does not
    /// take the lock.
    /// </summary>
    public StrokeFont GetStrokeFont(string name)
    {
        // Factory failures propagate, and nothing is cached for that name.
        if (!StrokeFonts.ContainsKey(name)) StrokeFonts.Add(name, _strokeFontFactory(name, _fontPath, _fileEnding));
        return StrokeFonts[name];
    }

    /// <summary>
    /// Lays out stroke-font text line by line, scaling it to FontHeight or to the fixed size, and
    /// reruns once for a FixedAngle on circular text.
    /// </summary>
    private VectorGraphicLayer DoGenerateStrokeText(string text, FontInformation fontInformation, dvec3 startingPoint, double rotation, dvec3 centerPoint, dvec2 scale, dvec2? fixedSize)
    {
        // Any rotation of magnitude 1e-8 or more throws NotImplementedException, so this route
        // only supports unrotated text.
        if (Math.Abs(rotation) >= Math.Pow(10, -8)) throw new NotImplementedException(nameof(rotation));

        // The lock covers only the insertion. The read that follows happens outside it.
        lock (StrokeFonts)
        {
            if (!StrokeFonts.ContainsKey(fontInformation.FamilyName)) StrokeFonts.Add(fontInformation.FamilyName, _strokeFontFactory(fontInformation.FamilyName, _fontPath, _fileEnding));
        }

        var font = StrokeFonts[fontInformation.FamilyName];
        // Splits on CRLF, LF and the literal two-character "\n" sequence. Empty lines are kept, so
        // line indexes match the input.
        var lines = text.Split(["\r\n", "\n", "\\n"], StringSplitOptions.None);

        //Calculate Leading
        const double defaultLineFeed = 1.5;
        // Line pitch is 1.5 × the font line height. The extra 0.5 × is the gap SfTextBlock uses
        // between lines.
        var totalLineHeight = defaultLineFeed * font.LineHeight;
        var lineGap = totalLineHeight - font.LineHeight;

        // Prepare output variables
        var textBlock = new SfTextBlock(lines, font, fontInformation, lineGap);
        // A fixed size stretches the measured block to the target on each axis. Otherwise a
        // uniform scale makes a "W" exactly FontHeight tall.
        var fontScale = fixedSize != null ? new dvec3(fixedSize.Value.x / textBlock.Width, fixedSize.Value.y / textBlock.Height, 1) : CalcFontScale(font, fontInformation.FontHeight);
        var finalscale = new dvec3(fontScale.x * scale.x, fontScale.y * scale.y, 1);
        var returnList = CreateStrokeFontCommandList(font, textBlock, totalLineHeight, finalscale, startingPoint,
            centerPoint, fontInformation, out var usedAngle);
        // Same rerun as the TrueType route. The measured angle scales x, and FixedAngle is cleared
        // so only one rerun happens.
        if (fontInformation.Orientation is Orientation.Concave or Orientation.Convex && fontInformation.FixedAngle != null)
        {
            returnList.Dispose();
            var newFontInfo = new FontInformation().CopyFrom(fontInformation);
            newFontInfo.FixedAngle = null;
            // usedAngle comes from the first pass. Only the x component of the scale changes.
            var newScale = scale * new dvec2((double)fontInformation.FixedAngle / usedAngle, 1);
            return DoGenerateStrokeText(text, newFontInfo, startingPoint, rotation, centerPoint, newScale, fixedSize);
        }
        return returnList;
    }

    /// <summary>
    /// Example: a "W" 20 font units tall with a size of 5 gives a uniform scale of 0.25.
    /// </summary>
    private dvec3 CalcFontScale(StrokeFont f, double size)
    {
        var textLine = new SfTextLineAndDims("W", f);
        var fontScale = size / textLine.Height;
        return new(fontScale, fontScale, 1);
    }

    /// <summary>
    /// The first round places each line's glyphs into a temporary layer at pen positions and moves
    /// them into the result. The second round bends the paths onto a circle, aligns stacked
    /// columns, or re-anchors tracked horizontal text.
    /// </summary>
    private VectorGraphicLayer CreateStrokeFontCommandList(StrokeFont strokeFont, SfTextBlock textBlock,
        double totalLineHeight, dvec3 scale, dvec3 startingPoint, dvec3 centerPoint, FontInformation fontInformation, out double usedAngle)
    {
        // Each line overwrites this with its own alignment offset before its glyphs are placed.
        var textAlignmentOffset = dvec3.Zero;
        var startPositions = new List<dvec3>();
        var textLines = textBlock.GetTextLines();

        var layerTemp = _layerFactory();
        var vectorGraphicLayer = _layerFactory();

        // Circular and stacked layouts need each glyph's extents, so they are recorded per path.
        var isCircleText = (fontInformation.Orientation is Orientation.Concave or Orientation.Convex);

        var hasCharSpacing = fontInformation.CharacterSpacing != 1;

        var horzCenterMap = new Dictionary<VectorGraphicPath, (double, double, double, int)>(); //Path, left, center, right, line index

        var needsSpacing = isCircleText || fontInformation.Orientation == Orientation.Stacked;
        var maxAngle = double.MinValue;
        var minAngle = double.MaxValue;

        //Runde 1 Generate and transform Paths & Info
        for (var i = 0; i < textLines.Count; i++)
        {
            var lineSeperatorAdvance = -1.0;
            var startPosition = dvec3.Zero;
            // Stacked lines advance along +x as columns. Other lines advance downward by the line
            // pitch.
            var lineOffset = fontInformation.Orientation == Orientation.Stacked ? new dvec3(i * totalLineHeight, 0, 0) : new dvec3(0, -i * totalLineHeight, 0);

            textAlignmentOffset = textLines[i].TextAlignmentOffset;
            var lineText = textLines[i].Text;
            for (var j = 0; j < lineText.Length; j++)
            {
                var c = lineText[j];
                // Characters the font lacks are skipped and do not move the pen.
                var success = strokeFont.Chars.TryGetValue(c, out var letter);
                if (!success)
                {
                    continue;
                }

                var cuboidCenter = dvec3.Zero;
                var cuboidOrigin = dvec3.Zero;
                var cuboidMaxMinMin = dvec3.Zero;
                // Bounding boxes are computed only when needed, and empty paths are excluded so
                // separators do not widen them.
                if (needsSpacing || hasCharSpacing)
                {
                    var cubiod = _vectorGraphicRenderer.GetBoundingBox(dmat4.Identity, letter.Paths.Where(x => x.Commands.Any()));
                    cuboidCenter = cubiod.Center;
                    cuboidOrigin = cubiod.Origin;
                    cuboidMaxMinMin = cubiod.MaxMinMin;
                }

                // Get for character spacing
                if (hasCharSpacing && fontInformation.Orientation != Orientation.Stacked)
                {
                    if (lineSeperatorAdvance > 0)
                    {
                        var additionalCharSpacing = (cuboidCenter.x + lineSeperatorAdvance) * (fontInformation.CharacterSpacing - 1);
                        startPosition += new dvec3(additionalCharSpacing, 0, 0);
                    }

                    // This stores the distance from this glyph's center to its end point. The
                    // initial −1 stops the first glyph from being shifted.
                    lineSeperatorAdvance = -cuboidCenter.x + letter.EndPoint.x;
                }


                double glyphCenter = 0, glyphLeft = 0, glyphRight = 0;
                // Extents are taken in output coordinates, after the pen, alignment and scale are
                // applied.
                if (needsSpacing)
                {
                    glyphCenter = PositionOnPath(cuboidCenter).x;
                    glyphLeft = PositionOnPath(cuboidOrigin).x;
                    glyphRight = PositionOnPath(cuboidMaxMinMin).x;
                }

                foreach (var path in letter.Paths)
                {
                    if (path.IsEmpty()) continue; //skip empty paths (seperators)

                    // Each path starts at its transformed location. Its polyline points go through
                    // the same transform.
                    var pathTransformed = layerTemp.AddPath(PositionOnPath(path.Location), false);
                    foreach (var glyphCommand in path.Commands.ToList())
                    {
                        switch (glyphCommand)
                        {
                            case PolyLineMetafileCommand polyLine:

                                pathTransformed.PolyLineTo(polyLine.Points.Select(PositionOnPath));
                                break;
                            // Stroke-font glyphs may contain only polyline commands. Anything else
                            // throws.
                            default:
                                throw new ArgumentException(
                                    $"Unsupported command type for stroke font: {glyphCommand.GetType()}.");
                        }
                    }

                    // All paths of one glyph share the same left, center, right and line values.
                    if (needsSpacing) horzCenterMap.Add(pathTransformed, (glyphLeft, glyphCenter, glyphRight, i));
                }

                // Stacked text moves down one line pitch × CharacterSpacing per character. Other
                // text moves by the glyph's end point.
                startPosition += fontInformation.Orientation == Orientation.Stacked
                    ? new dvec3(0, -totalLineHeight * fontInformation.CharacterSpacing, 0)
                    : letter.EndPoint;
                continue;

                // The glyph point is offset by the pen, the block attachment offset, the line
                // offset and the line alignment. It is then scaled component-wise and shifted by
                // startingPoint − centerPoint.
                dvec3 PositionOnPath(dvec3 point) =>
                    ((point + startPosition + textBlock.BlockAlgnmntOffset + lineOffset + textAlignmentOffset) * scale) +
                    (startingPoint - centerPoint);
            }

            // Applies ReverseOrder to the temporary layer for lines processed right to left: every
            // line, or the odd lines when Bidirectional.
            if (fontInformation.ProcessingDirection == Direction.RightToLeft || (fontInformation.ProcessingDirection == Direction.Bidirectional && i % 2 == 1)) layerTemp.ReverseOrder(1, true);


            // Moves the paths across in order, which empties the temporary layer so the next line
            // can reuse it.
            while (layerTemp.Paths.Any())
            {
                var removedPath = layerTemp.Paths[0];
                layerTemp.RemovePath(0, false);
                vectorGraphicLayer.AppendPath(removedPath);

            }
        }

        // The temporary layer is disposed only after all lines have been moved out of it.
        layerTemp.Dispose();


        // Arc positions are measured from the aligned edge or center of the whole layer, so the
        // alignment point lands at the anchor angle.
        if (isCircleText)
        {
            var bounds = vectorGraphicLayer.GetBoundingBox();

            // Center alignment uses the bounds center, Left the minimum x and anything else the
            // maximum x.
            var alignementOffset = fontInformation.Alignment == TextAlignment.Center ? bounds.CenterX : fontInformation.Alignment == TextAlignment.Left ? bounds.Origin.x : bounds.MaxMaxMax.x;
            // Left anchors start at +π/2, center anchors at 0 and all others at −π/2, matching the
            // TrueType route.
            var rotationOffset = fontInformation.AttachmentPoint is AttachmentPoint.TopLeft or AttachmentPoint.MiddleLeft or AttachmentPoint.BottomLeft or AttachmentPoint.BottomLeftFirstLine ? 2 * Math.PI * 0.25 : fontInformation.AttachmentPoint is AttachmentPoint.TopCenter or AttachmentPoint.MiddleCenter or AttachmentPoint.BottomCenter or AttachmentPoint.BottomCenterFirstLine ? 0.0 : 2 * Math.PI * -0.25;
            var radiusSign = fontInformation.Orientation == Orientation.Convex ? 1 : -1;
            // For concave text, adding the line height measures from above the letters instead of
            // from the baseline.
            var lineAdvance = textBlock.BlockAlgnmntOffset.y;
            if (fontInformation.Orientation == Orientation.Concave) lineAdvance += strokeFont.LineHeight;

            foreach (var path in vectorGraphicLayer.Paths.ToList())
            {
                var (pathL, center, pathR, lineIndex) = horzCenterMap[path];
                startPositions.Add(new(0, -lineIndex * totalLineHeight, 0));
                // Each line index moves the radius by one line pitch, signed by radiusSign and
                // scaled by scale.y. BaselineShift puts the baseline on the circle.
                double radius = fontInformation.Radius + (startPositions.Last().y + lineAdvance - textBlock.BaselineShift) * radiusSign * scale.y;
                var circumference = 2 * Math.PI * radius;

                //transform calculations
                double positionByCircularText(double position) => ((-2 * Math.PI * (position - alignementOffset) / circumference) + rotationOffset) * radiusSign;

                // Example: with a radius of 50 (circumference ≈ 314.16), a center 78.54 past the
                // alignment point maps to −π/2 before the rotation offset.
                var angleC = positionByCircularText(center);
                var angleR = positionByCircularText(pathR);
                var angleL = positionByCircularText(pathL);
                // The extreme angles of each glyph's edges widen the span used for FixedAngle.
                minAngle = Math.Min(fontInformation.Orientation == Orientation.Convex ? angleR : angleL, minAngle);
                maxAngle = Math.Max(fontInformation.Orientation == Orientation.Convex ? angleL : angleR, maxAngle);

                // The glyph center moves to x = 0 at the signed radius and is then rotated to its
                // angle.
                var glyphTrafo = dmat4.RotateZ(angleC) * dmat4.Translate(-center, radiusSign * fontInformation.Radius, 0);
                path.Transform(glyphTrafo);
            }
        }
        else if (fontInformation.Orientation == Orientation.Stacked)
        {
            // For each line, posLength is the largest glyph center in that column. A line without
            // glyphs gets 0 through DefaultIfEmpty.
            var posLength = new double[textLines.Count];
            // Lines are columns here, so x centers come from the second tuple item.
            for (var i = 0; i < textLines.Count; i++) posLength[i] = horzCenterMap.Where(x => x.Value.Item4 == i).Select(x => x.Value.Item2).DefaultIfEmpty().Max();

            foreach (var path in vectorGraphicLayer.Paths)
            {
                var (_, pc, _, line) = horzCenterMap[path];
                // Shifts every glyph so its center meets the column's largest center, e.g. centers
                // 4 and 6 move the first glyph by 2.
                var diff = posLength[line] - pc;
                // Shifts smaller than _delta are skipped.
                if (Math.Abs(diff) > _delta)
                {
                    var glyphTrafo = dmat4.Translate(diff, 0, 0);
                    path.Transform(glyphTrafo);
                }
            }

            // After the glyphs move, the whole layer is re-anchored on its new bounding box.
            ApplyAttachementPoint(vectorGraphicLayer, fontInformation.AttachmentPoint);
        }
        else if (fontInformation.CharacterSpacing != 1)
        {
            // Tracking changes the horizontal extent, so the anchor is recomputed from the actual
            // bounds.
            ApplyAttachementPoint(vectorGraphicLayer, fontInformation.AttachmentPoint);
        }

        // Only meaningful for circular text. Otherwise both values are still their initial
        // sentinels.
        usedAngle = maxAngle - minAngle;
        return vectorGraphicLayer;
    }

    /// <summary>
    /// Measures one line in font units. Each glyph is offset by the accumulated advance of earlier
    /// glyphs, and extra spacing widens the right edge.
    /// </summary>
    private sealed class SfTextLineAndDims
    {
        private readonly StrokeFont _font;
        private dvec3 _textAlignmentOffset;
        public string Text { get; }
        public double Xmin { get; private set; }
        public double Xmax { get; private set; }
        public double Ymin { get; private set; }
        public double Ymax { get; private set; }


        public dvec3 TextAlignmentOffset => _textAlignmentOffset;
        public double Width { get; private set; }
        public double Height => Ymax - Ymin;


        public SfTextLineAndDims(string txt, StrokeFont strokeFont, double characterSpacing = 1)
        {
            _font = strokeFont;
            Text = txt;
            // A line with no known glyph keeps these sentinels as its extremes.
            Ymin = Xmin = double.MaxValue;
            Ymax = Xmax = double.MinValue;
            CalcMinMaxValuesOfLine(characterSpacing);
        }


        /// <summary>
        /// Must be called after every line is measured, because it needs the block's widest line
        /// and its largest character count.
        /// </summary>
        public void CalcTextAlignmentOffset(FontInformation fontInformation, double blockWidth, int maxChars,
            double spaceBetweenLines)
        {
            // Stacked lines are columns, so alignment moves them in y by the difference in
            // character cells.
            if (fontInformation.Orientation == Orientation.Stacked)
            {
                // The longest column needs no offset.
                if (Text.Length == maxChars) return;

                // Both heights are cell stacks with gaps. Example: 5 and 3 characters, line height
                // 10 and gap 5 give 70 and 40, so Center gives −15 at spacing 1.
                var blockHeight = maxChars * _font.LineHeight + (maxChars - 1) * spaceBetweenLines;
                var height = Text.Length * _font.LineHeight + (Text.Length - 1) * spaceBetweenLines;

                double posL() => 0;
                double posC() => (height - blockHeight) * fontInformation.CharacterSpacing / 2;
                double posR() => (height - blockHeight) * fontInformation.CharacterSpacing;
                _textAlignmentOffset.y = fontInformation.Alignment switch
                {
                    TextAlignment.Left => posL(),
                    TextAlignment.Center => posC(),
                    TextAlignment.Right => posR(),
                    _ => throw new NotImplementedException(),
                };
            }
            else
            {
                double xL() => 0;
                double xC() => (blockWidth - Width) / 2;
                double xR() => blockWidth - Width;
                _textAlignmentOffset.x = fontInformation.Alignment switch
                {
                    TextAlignment.Left => xL(),
                    TextAlignment.Center => xC(),
                    TextAlignment.Right => xR(),
                    _ => throw new NotImplementedException(),
                };
            }
        }

        /// <summary>
        /// Accumulates the extremes of path start points and polyline points. Each glyph is shifted
        /// by the sum of earlier separator locations.
        /// </summary>
        private void CalcMinMaxValuesOfLine(double characterSpacing)
        {
            var textAlignmentOffset = new dvec3(0, 0, 0);
            var leftMostPoint = double.MaxValue;
            var rightMostPoint = double.MinValue;
            var lastCenter = 0.0;
            var spacingOffset = 0.0;
            foreach (var c in Text)
            {
                var success = _font.Chars.TryGetValue(c, out var letter);
                if (!success)
                {
                    continue;
                }

                var l = double.MaxValue;
                var r = double.MinValue;
                // A glyph's last path with no commands acts as its separator. Its location is the
                // glyph's advance.
                var lineSeperator = letter.Paths.Last();
                foreach (var path in letter.Paths)
                {
                    // The advance is added before the commands loop, which is empty for the
                    // separator anyway. Later glyphs are measured shifted by it.
                    if (path == lineSeperator && !path.Commands.Any())
                    {
                        textAlignmentOffset += lineSeperator.Location;
                        // With spacing other than 1, (CharacterSpacing − 1) × a center-to-center
                        // estimate is added. The estimate uses this glyph's half width, the
                        // previous advance and the previous glyph's half width. The first glyph is
                        // skipped because rightMostPoint is still unset.
                        if (characterSpacing != 1 && rightMostPoint != double.MinValue && l != double.MaxValue)
                        {
                            var charCenter = (r - l) / 2 + lastCenter;
                            var lineCenter = (rightMostPoint - leftMostPoint) / 2;
                            spacingOffset += (charCenter - lineCenter) * (characterSpacing - 1);
                        }
                        // The previous glyph's advance is kept for the next center estimate.
                        lastCenter = lineSeperator.Location.x;
                    }
                    else
                    {
                        // l and r track this glyph's own extents without the accumulated offset.
                        // They are used by the spacing estimate.
                        Xmin = Math.Min(Xmin, path.Location.x + textAlignmentOffset.x);
                        Xmax = Math.Max(Xmax, path.Location.x + textAlignmentOffset.x);
                        Ymin = Math.Min(Ymin, path.Location.y + textAlignmentOffset.y);
                        Ymax = Math.Max(Ymax, path.Location.y + textAlignmentOffset.y);

                        l = Math.Min(l, path.Location.x);
                        r = Math.Max(r, path.Location.x);
                    }

                    // Only polyline commands contribute points. Other command types are ignored by
                    // the measurement.
                    foreach (var command in path.Commands)
                    {
                        switch (command)
                        {
                            case PolyLineMetafileCommand polyLine:
                                foreach (var p in polyLine.Points)
                                {
                                    Xmin = Math.Min(Xmin, p.x + textAlignmentOffset.x);
                                    Xmax = Math.Max(Xmax, p.x + textAlignmentOffset.x);
                                    Ymin = Math.Min(Ymin, p.y + textAlignmentOffset.y);
                                    Ymax = Math.Max(Ymax, p.y + textAlignmentOffset.y);

                                    l = Math.Min(l, p.x);
                                    r = Math.Max(r, p.x);
                                }

                                break;
                        }
                    }
                }

                // This glyph becomes the previous glyph for the next spacing step.
                rightMostPoint = r;
                leftMostPoint = l;
            }

            // Extra spacing only moves the right edge, so Width grows while Xmin stays.
            Xmax += spacingOffset;
            Width = Xmax - Xmin;
        }
    }

    /// <summary>
    /// Measures all lines together. The widest line and largest character count drive each line's
    /// alignment, and the block's size and attachment offset are used by the layout.
    /// </summary>
    private sealed class SfTextBlock
    {
        private readonly List<SfTextLineAndDims> _tlads;
        private readonly StrokeFont _strokeFont;
        private readonly FontInformation _fontInformation;
        private readonly double _capsSize;
        private double _xMin, _xMax, _maxLineWidth;
        public dvec3 BlockAlgnmntOffset { get; private set; }
        public double BaselineShift { get; private set; }
        public double Width { get; private set; }
        public double Height { get; private set; }

        public SfTextBlock(string[] lines, StrokeFont strokeFont, FontInformation fontInformation, double spaceBetweenLines)
        {
            _strokeFont = strokeFont;
            _fontInformation = fontInformation;
            // The font line height is used as the nominal cap height per line.
            _capsSize = strokeFont.LineHeight;

            // BaselineShift is the negated lowest y of an "M", used to put the baseline on the
            // anchor.
            var tlad = new SfTextLineAndDims("M", _strokeFont);
            BaselineShift = -tlad.Ymin;

            _tlads = [];
            // Each line is measured with the character spacing, so Width includes the tracking.
            foreach (var line in lines) _tlads.Add(new SfTextLineAndDims(line, strokeFont, fontInformation.CharacterSpacing));

            CalcMinMaxValuesOfBlock(spaceBetweenLines);
            BlockAlgnmntOffset = CalcAttachmentPointAlignment();
        }

        public List<SfTextLineAndDims> GetTextLines() => _tlads;

        /// <summary>
        /// The first pass finds the widest line and the longest character count. Only then can each
        /// line's alignment be computed in the second pass.
        /// </summary>
        private void CalcMinMaxValuesOfBlock(double spaceBetweenLines)
        {
            _xMin = double.MaxValue;
            _xMax = double.MinValue;
            Width = _maxLineWidth = 0;
            SfTextLineAndDims tlad;
            var maxChars = 0;
            // Character counts use Text.Length, so characters missing from the font still count.
            for (var i = 0; i < _tlads.Count; i++)
            {
                tlad = _tlads[i];
                if (tlad.Width > _maxLineWidth) _maxLineWidth = tlad.Width;
                if (tlad.Text.Length > maxChars) maxChars = tlad.Text.Length;
            }

            // Block extents are taken after each line is shifted by its alignment offset.
            for (var i = 0; i < _tlads.Count; i++)
            {
                tlad = _tlads[i];
                tlad.CalcTextAlignmentOffset(_fontInformation, _maxLineWidth, maxChars, spaceBetweenLines);
                _xMin = Math.Min(tlad.Xmin + tlad.TextAlignmentOffset.x, _xMin);
                _xMax = Math.Max(tlad.Xmax + tlad.TextAlignmentOffset.x, _xMax);
            }

            // Width spans the aligned lines, not just the widest line's own extents.
            Width = _xMax - _xMin;
            //Height Calc: 1. Add Baselineshift to All  -> sum(lineheight[all lines] + lineSpace[all lines if lines > 1])
            Height = _tlads.Count * _capsSize + (_tlads.Count - 1) * spaceBetweenLines;
            // The first line's actual top and the last line's descent correct the nominal height.
            // Example: 2 lines, cap height 10 and gap 5 give 25; a first-line Ymax of 12 makes 27;
            // a last-line Ymin of −3 makes 30.
            var firstBoundary = _tlads[0].Ymax;
            if (firstBoundary < _capsSize) Height -= _capsSize - firstBoundary;
            if (firstBoundary > _capsSize) Height += firstBoundary - _capsSize;
            var lastBoundary = _tlads[^1].Ymin;
            if (lastBoundary < 0) Height -= lastBoundary;
        }

        /// <summary>
        /// Computes the offset that puts the chosen block anchor at the origin. Values without a
        /// case leave the offset at zero.
        /// </summary>
        private dvec3 CalcAttachmentPointAlignment()
        {
            var refTrad = _tlads[0];
            var yMax = refTrad.Ymax;
            //Calc_Link x,y offsests
            var blockAlgnmntOffset = dvec3.Zero;
            // The y offset places the first line's top at 0 for Top. Middle and Bottom add half or
            // all of the block height.
            double top() => -yMax;
            double middle() => (Height / 2) - yMax;
            double bottom() => Height - yMax;
            // Because Width = _xMax − _xMin, left() equals −_xMin, center() puts the block center
            // at 0 and right() puts the right edge at 0.
            double left() => Width - _xMax;
            double center() => (Width / 2) - _xMax;
            double right() => -_xMax;

            // The nine box anchors combine one y helper with one x helper.
            switch (_fontInformation.AttachmentPoint)
            {
                case AttachmentPoint.TopLeft:
                    blockAlgnmntOffset.y = top();
                    blockAlgnmntOffset.x = left();
                    break;
                case AttachmentPoint.TopCenter:
                    blockAlgnmntOffset.y = top();
                    blockAlgnmntOffset.x = center();
                    break;
                case AttachmentPoint.TopRight:
                    blockAlgnmntOffset.y = top();
                    blockAlgnmntOffset.x = right();
                    break;
                case AttachmentPoint.MiddleLeft:
                    blockAlgnmntOffset.y = middle();
                    blockAlgnmntOffset.x = left();
                    break;
                case AttachmentPoint.MiddleCenter:
                    blockAlgnmntOffset.y = middle();
                    blockAlgnmntOffset.x = center();
                    break;
                case AttachmentPoint.MiddleRight:
                    blockAlgnmntOffset.y = middle();
                    blockAlgnmntOffset.x = right();
                    break;
                case AttachmentPoint.BottomLeft:
                    blockAlgnmntOffset.y = bottom();
                    blockAlgnmntOffset.x = left();
                    break;
                case AttachmentPoint.BottomCenter:
                    blockAlgnmntOffset.y = bottom();
                    blockAlgnmntOffset.x = center();
                    break;
                case AttachmentPoint.BottomRight:
                    blockAlgnmntOffset.y = bottom();
                    blockAlgnmntOffset.x = right();
                    break;
                // The FirstLine anchors put the first line's baseline at y = 0 through
                // BaselineShift. Here, the first line's left edge is placed at x = 0 for whatever
                // alignment it has within the block.
                case AttachmentPoint.BottomLeftFirstLine:
                    double bottomLeftFirstLine() => _fontInformation.Alignment switch
                    {
                        TextAlignment.Left => left(),
                        TextAlignment.Center => left() - (Width - refTrad.Width) / 2,
                        TextAlignment.Right => left() - (Width - refTrad.Width),
                        _ => left(),
                    };

                    blockAlgnmntOffset.x = bottomLeftFirstLine();
                    blockAlgnmntOffset.y = BaselineShift;
                    break;
                // Puts the first line's center at x = 0. For centered alignment that is also the
                // block center.
                case AttachmentPoint.BottomCenterFirstLine:
                    double bottomCenterFirstLine() => _fontInformation.Alignment switch
                    {
                        TextAlignment.Left => left() - refTrad.Width / 2,
                        TextAlignment.Center => left() - Width / 2,
                        TextAlignment.Right => left() - (Width - refTrad.Width / 2),
                        _ => left() - refTrad.Width / 2,
                    };

                    blockAlgnmntOffset.x = bottomCenterFirstLine();
                    blockAlgnmntOffset.y = BaselineShift;
                    break;
                // Puts the first line's right edge at x = 0, taking into account how the alignment
                // placed it within the block width.
                case AttachmentPoint.BottomRightFirstLine:
                    double bottomRightFirstLine() => _fontInformation.Alignment switch
                    {
                        TextAlignment.Left => left() - refTrad.Width,
                        TextAlignment.Center => left() - (Width + refTrad.Width) / 2,
                        TextAlignment.Right => left() - Width,
                        _ => left() - refTrad.Width,
                    };

                    blockAlgnmntOffset.x = bottomRightFirstLine();
                    blockAlgnmntOffset.y = BaselineShift;
                    break;
            }

            return blockAlgnmntOffset;
        }
    }

}
