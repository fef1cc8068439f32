// Stand-in for the CADImport CAD library (not served): its file readers, written from what the
// importers read. HPGL: pen select and colour, pen up/down, absolute and relative plotting (one
// polyline per pen-down run, in mm at 40 plotter units per mm). ASCII DXF: layers, LINE, POINT,
// CIRCLE, ARC, LWPOLYLINE and POLYLINE/VERTEX with bulges, 3DFACE, blocks and their INSERTs (at
// the insertion point less the block's base point). Excellon: the drill hits as
// points (in mm). A file that can't be parsed is refused (the reader returns false).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace CADImport
{
    internal static class CADReaders
    {
        private const double PlotterUnitsPerMm = 40;

        /// <summary>The default HP-GL/2 palette: 0 white, 1 black, 2 red, 3 green, 4 yellow, 5 blue, 6 magenta, 7 cyan.</summary>
        private static readonly Color[] PenPalette =
        {
            Color.FromArgb(255, 255, 255), Color.FromArgb(0, 0, 0), Color.FromArgb(255, 0, 0), Color.FromArgb(0, 255, 0),
            Color.FromArgb(255, 255, 0), Color.FromArgb(0, 0, 255), Color.FromArgb(255, 0, 255), Color.FromArgb(0, 255, 255)
        };

        internal static bool ReadHpgl(string text, CADImage image)
        {
            var layout = image.Layouts[0];
            var penColors = new Dictionary<int, Color>();
            double x = 0, y = 0;
            bool penDown = false, relative = false, polygonMode = false, plotted = false;
            var pen = 1;
            CADPolyLine run = null;

            void EndRun()
            {
                // A pen-down run that never moved is a dot.
                if (run != null && run.Count == 1)
                {
                    layout.Entities.Remove(run);
                    layout.AddEntity(new CADPoint { Point = ((CADVertex)run.Entities[0]).Point, Color = run.Color });
                }
                run = null;
            }

            void PlotTo(double px, double py)
            {
                if (penDown && !polygonMode && pen > 0)
                {
                    if (run == null)
                    {
                        run = new CADPolyLine { Color = penColors.TryGetValue(pen, out var c) ? c : PenPalette[(pen - 1) % 7 + 1] };
                        run.AddEntity(new CADVertex { Point = new DPoint(x / PlotterUnitsPerMm, y / PlotterUnitsPerMm, 0) });
                        layout.AddEntity(run);
                    }
                    if (px != x || py != y)
                        run.AddEntity(new CADVertex { Point = new DPoint(px / PlotterUnitsPerMm, py / PlotterUnitsPerMm, 0) });
                }
                x = px;
                y = py;
            }

            var i = 0;
            while (i < text.Length)
            {
                var c = text[i];
                if (c == '\x1b')
                {
                    // Device control sequences of plotter files: ESC%…A/B, ESC.( ESC.) ESC.Y ESC.Z, ESC.x…:, ESC x
                    i++;
                    if (i < text.Length && text[i] == '%')
                    {
                        while (i < text.Length && !char.IsLetter(text[i]))
                            i++;
                    }
                    else if (i < text.Length && text[i] == '.' && ++i < text.Length && "()YZ".IndexOf(text[i]) < 0)
                    {
                        while (i < text.Length && text[i] != ':')
                            i++;
                    }
                    i++;
                    continue;
                }
                if (!char.IsLetter(c))
                {
                    if (!char.IsWhiteSpace(c) && c != ';' && c != ',')
                        return false;
                    i++;
                    continue;
                }
                if (i + 1 >= text.Length || !char.IsLetter(text[i + 1]))
                    return false;
                var mnemonic = text.Substring(i, 2).ToUpperInvariant();
                i += 2;
                var end = i;
                if (mnemonic == "LB")
                {
                    // A label runs to the end-of-text character.
                    end = text.IndexOf('\x03', i);
                    i = end < 0 ? text.Length : end + 1;
                    continue;
                }
                while (end < text.Length && !char.IsLetter(text[end]) && text[end] != ';' && text[end] != '\x1b')
                    end = text[end] == '"' && text.IndexOf('"', end + 1) is var quote && quote > 0 ? quote + 1 : end + 1;
                var parameters = new List<double>();
                // Commands outside this list, such as SC, IP and RO, are read past and ignored
                // here, so coordinates always count as plotter units at 40 per mm, unlike HP-GL/2,
                // where SC turns them into user units.
                if ("IN SP PC PM PU PD PA PR".Contains(mnemonic))
                    foreach (var item in text.Substring(i, end - i).Split(new[] { ',', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (!double.TryParse(item, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                            return false;
                        parameters.Add(value);
                    }
                i = end;

                switch (mnemonic)
                {
                    case "IN":
                        EndRun();
                        x = y = 0;
                        penDown = relative = polygonMode = false;
                        break;
                    case "SP":
                        EndRun();
                        pen = parameters.Count > 0 ? (int)parameters[0] : 0;
                        break;
                    case "PC":
                        if (parameters.Count >= 4)
                            penColors[(int)parameters[0]] = Color.FromArgb((int)parameters[1], (int)parameters[2], (int)parameters[3]);
                        break;
                    case "PM":
                        EndRun();
                        // Points given between PM0 and PM2 are never plotted, and FP, EP and FT
                        // are not read, so filled polygons give no entity here, the hatches
                        // CADToHPGL writes among them, unlike HP-GL/2, where FP fills the stored
                        // polygon.
                        polygonMode = parameters.Count == 0 || parameters[0] != 2;
                        break;
                    case "PU":
                    case "PD":
                    case "PA":
                    case "PR":
                        if (mnemonic == "PU" || mnemonic == "PD")
                        {
                            if (mnemonic == "PU")
                                EndRun();
                            penDown = mnemonic == "PD";
                        }
                        else
                            relative = mnemonic == "PR";
                        plotted = true;
                        if (penDown && parameters.Count == 0)
                            PlotTo(x, y);
                        for (var p = 0; p + 1 < parameters.Count; p += 2)
                            PlotTo(relative ? x + parameters[p] : parameters[p], relative ? y + parameters[p + 1] : parameters[p + 1]);
                        break;
                }
            }
            EndRun();
            return plotted;
        }

        /// <summary>
        /// Excellon: the header (M48 up to %) gives the unit (INCH/M72 or METRIC/M71) and the zero
        /// form of coordinates without a decimal point (LZ: leading zeros kept, so the digits are
        /// read from the left; TZ or none: from the right), in the format 2.4 for inch, 3.3 for mm.
        /// Each body line with X or Y is a hit; a missing axis keeps its last value, G91 makes
        /// coordinates incremental.
        /// </summary>
        internal static bool ReadExcellon(string text, CADImage image)
        {
            bool inch = true, leadingZeros = false, header = true, incremental = false;
            double x = 0, y = 0;
            foreach (var rawLine in text.Split('\n'))
            {
                var line = rawLine.Trim().ToUpperInvariant();
                if (line.StartsWith(";") || line.Length == 0)
                    continue;
                if (header)
                {
                    if (line.StartsWith("METRIC") || line == "M71")
                        inch = false;
                    else if (line.StartsWith("INCH") || line == "M72")
                        inch = true;
                    leadingZeros |= line.Contains(",LZ");
                    header = line != "%" && line != "M95";
                    continue;
                }
                incremental = line.StartsWith("G91") || !line.StartsWith("G90") && incremental;
                if (line.StartsWith("M71") || line.StartsWith("M72"))
                    inch = line.StartsWith("M72");
                var match = System.Text.RegularExpressions.Regex.Match(line, @"^(?:G0?5)?(?:X([^XYG]*))?(?:Y([^XYG]*))?");
                if (!match.Groups[1].Success && !match.Groups[2].Success)
                    continue;
                double Coordinate(string value, double last)
                {
                    if (value.Length == 0)
                        return last;
                    int integers = inch ? 2 : 3, decimals = inch ? 4 : 3;
                    var sign = value.StartsWith("-") ? -1 : 1;
                    var digits = value.TrimStart('+', '-');
                    double number;
                    if (digits.Contains("."))
                        number = ParseNumber(digits);
                    else if (digits.Length == 0 || !digits.All(char.IsDigit))
                        throw new FormatException("not a coordinate: " + value);
                    else
                        number = double.Parse(leadingZeros ? digits.PadRight(integers + decimals, '0') : digits, CultureInfo.InvariantCulture) / Math.Pow(10, decimals);
                    var millimetres = sign * number * (inch ? 25.4 : 1);
                    return incremental ? last + millimetres : millimetres;
                }
                try
                {
                    x = Coordinate(match.Groups[1].Value, x);
                    y = Coordinate(match.Groups[2].Value, y);
                }
                catch (FormatException)
                {
                    return false;
                }
                image.Layouts[0].AddEntity(new CADPoint { Point = new DPoint(x, y, 0), Color = Color.FromArgb(0, 0, 0) });
            }
            return image.Layouts[0].Count > 0;
        }

        /// <summary>One group of a DXF file: its code and its value.</summary>
        private struct Group
        {
            public int Code;
            public string Value;
        }

        /// <summary>The groups of one DXF record, from its "0" group to the next.</summary>
        private class Record
        {
            public string Type;
            public List<Group> Groups = new List<Group>();

            public string Text(int code, string fallback = null) => Groups.Where(g => g.Code == code).Select(g => g.Value).DefaultIfEmpty(fallback).First();

            public double Number(int code, double fallback = 0) => Text(code) is string value ? ParseNumber(value) : fallback;

            public DPoint Point(int code) => new DPoint(Number(code), Number(code + 10), Number(code + 20));
        }

        private static double ParseNumber(string value)
            => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number
                : throw new FormatException("not a number: " + value);

        internal static bool ReadDxf(string text, CADImage image)
        {
            var lines = text.Split('\n').Select(line => line.TrimEnd('\r')).ToArray();
            var records = new List<Record>();
            try
            {
                for (var i = 0; i + 1 < lines.Length; i += 2)
                {
                    if (!int.TryParse(lines[i].Trim(), out var code))
                        return false;
                    var value = lines[i + 1].Trim();
                    if (code == 0)
                        records.Add(new Record { Type = value });
                    else if (records.Count == 0)
                        return false;
                    else
                    {
                        // Coordinates, sizes, angles, flags and colours must be numbers.
                        if (code >= 10 && code < 100 || code >= 140 && code < 148 || code >= 210 && code < 240 || code == 420)
                            ParseNumber(value);
                        records.Last().Groups.Add(new Group { Code = code, Value = value });
                    }
                }
                if (!records.Any(r => r.Type == "SECTION"))
                    return false;
                ReadDxfRecords(records, image);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static void ReadDxfRecords(List<Record> records, CADImage image)
        {
            string section = null;
            CADPolyLine polyline = null;
            var polylineNormal = new DPoint(0, 0, 1);
            double? polylineElevation = null;
            CADLayout paperSpace = null;
            var blocks = new Dictionary<string, CADBlock>();
            CADBlock block = null;
            CADBlock BlockByName(string name)
            {
                if (!blocks.TryGetValue(name, out var named))
                    blocks[name] = named = new CADBlock();
                return named;
            }
            foreach (var record in records)
            {
                if (record.Type == "SECTION")
                {
                    section = record.Text(2);
                    continue;
                }
                if (section == "TABLES" && record.Type == "LAYER")
                {
                    var layer = image.Converter.LayerByName(record.Text(2, "0"));
                    var colorNumber = (int)record.Number(62, 7);
                    layer.Color = record.Text(420) != null ? Color.FromArgb(255, Color.FromArgb((int)record.Number(420))) : AciColor(Math.Abs(colorNumber));
                    layer.Visible = colorNumber >= 0 && ((int)record.Number(70) & 1) == 0;
                    continue;
                }
                if (section == "BLOCKS" && (record.Type == "BLOCK" || record.Type == "ENDBLK"))
                {
                    // A block's Point is its base point.
                    block = record.Type == "BLOCK" ? BlockByName(record.Text(2, "")) : null;
                    if (block != null)
                        block.Point = record.Point(10);
                    continue;
                }
                if (section != "ENTITIES" && block == null)
                    continue;

                CADEntity entity = null;
                var extrusion = new DPoint(record.Number(210, 0), record.Number(220, 0), record.Number(230, 1));
                // Only the types below become entities; ELLIPSE, SPLINE, HATCH, TEXT, MTEXT,
                // DIMENSION and the rest are skipped in this stub, unlike the library, which draws
                // them.
                switch (record.Type)
                {
                    case "LINE":
                        entity = new CADLine { Point = record.Point(10), Point1 = record.Point(11) };
                        break;
                    case "POINT":
                        entity = new CADPoint { Point = record.Point(10) };
                        break;
                    case "CIRCLE":
                    case "ARC":
                        var circle = record.Type == "ARC" ? new CADArc { StartParam = record.Number(50), EndParam = record.Number(51) } : new CADCircle();
                        circle.Radius = record.Number(40);
                        var ocsPoints = circle is CADArc arc ? CADGeometry.ArcPoints(record.Point(10), circle.Radius, arc.StartParam, arc.EndParam)
                            : CADGeometry.ArcPoints(record.Point(10), circle.Radius, 0, 360);
                        circle.PolyPoints.AddRange(ocsPoints.Select(p => ToWorld(p, extrusion)));
                        circle.Point = ToWorld(record.Point(10), extrusion);
                        if (circle is CADArc startArc)
                            startArc.StartPoint = circle.PolyPoints[0];
                        entity = circle;
                        break;
                    case "LWPOLYLINE":
                        var lwPolyline = new CADLWPolyLine { Closed = ((int)record.Number(70) & 1) != 0 };
                        var elevation = record.Number(38);
                        foreach (var group in record.Groups)
                        {
                            if (group.Code == 10)
                                lwPolyline.AddEntity(new CADVertex { Point = new DPoint(ParseNumber(group.Value), 0, elevation) });
                            else if (group.Code == 20 && lwPolyline.Count > 0)
                                lwPolyline.Entities.Last().Point.Y = ParseNumber(group.Value);
                            else if (group.Code == 42 && lwPolyline.Count > 0)
                                ((CADVertex)lwPolyline.Entities.Last()).Bulge = ParseNumber(group.Value);
                        }
                        ToWorld(lwPolyline, extrusion);
                        entity = lwPolyline;
                        break;
                    case "POLYLINE":
                        var flags = (int)record.Number(70);
                        // Meshes and polyface meshes are no outlines: their vertices are skipped.
                        polyline = (flags & (16 | 64)) != 0 ? null : new CADPolyLine { Closed = (flags & 1) != 0 };
                        // A 3D polyline's vertices are world points; a 2D one lies at its elevation in its plane.
                        var is3D = (flags & 8) != 0;
                        polylineNormal = is3D ? new DPoint(0, 0, 1) : extrusion;
                        polylineElevation = is3D ? (double?)null : record.Number(30);
                        entity = polyline;
                        break;
                    case "VERTEX":
                        // Spline frame points are no vertices of the outline.
                        if (polyline != null && ((int)record.Number(70) & 16) == 0)
                        {
                            var point = record.Point(10);
                            point.Z = polylineElevation ?? point.Z;
                            polyline.AddEntity(new CADVertex { Point = point, Bulge = record.Number(42) });
                        }
                        continue;
                    case "SEQEND":
                        if (polyline != null)
                            ToWorld(polyline, polylineNormal);
                        polyline = null;
                        continue;
                    case "INSERT":
                        var inserted = BlockByName(record.Text(2, ""));
                        // The insert's scale factors (41 to 43) and rotation (50) are not read
                        // here, so the block is only moved, unlike the library, which also scales
                        // and rotates it.
                        entity = new CADInsert { Block = inserted, Point = record.Point(10) - inserted.Point };
                        break;
                    case "3DFACE":
                        entity = new CAD3dFace { Point = record.Point(10), Point1 = record.Point(11), Point2 = record.Point(12), Point3 = record.Point(13) };
                        break;
                }
                if (entity == null)
                    continue;

                // A layer missing from the table has the default colour 7.
                entity.Layer = image.Converter.LayerByName(record.Text(8, "0"));
                if (entity.Layer.Color.IsEmpty)
                    entity.Layer.Color = AciColor(7);
                entity.Visibility = entity.Layer.Visible;
                entity.Visible = (int)record.Number(60) != 1;
                entity.Extrusion = extrusion;
                // White stands for the layer's colour (BYLAYER, BYBLOCK or none given).
                var aci = (int)record.Number(62, 256);
                entity.Color = record.Text(420) != null ? Color.FromArgb(255, Color.FromArgb((int)record.Number(420)))
                    : aci == 0 || aci == 256 ? Color.FromArgb(255, 255, 255) : AciColor(Math.Abs(aci));

                if (block != null)
                {
                    block.Entities.Add(entity);
                    continue;
                }
                var layout = image.Layouts[0];
                if ((int)record.Number(67) == 1)
                {
                    if (paperSpace == null)
                        image.Layouts.Add(paperSpace = new CADLayout { Name = "Paper" });
                    layout = paperSpace;
                }
                layout.AddEntity(entity);
            }
        }

        /// <summary>
        /// An entity's object coordinates to world coordinates by the arbitrary axis rule of its
        /// extrusion (normal) vector; the default normal (0, 0, 1) changes nothing.
        /// </summary>
        private static DPoint ToWorld(DPoint point, DPoint normal)
        {
            if (normal.X == 0 && normal.Y == 0 && normal.Z == 1)
                return point;
            var n = normal * (1 / normal.Length);
            var ax = Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? Cross(new DPoint(0, 1, 0), n) : Cross(new DPoint(0, 0, 1), n);
            ax = ax * (1 / ax.Length);
            var ay = Cross(n, ax);
            return ax * point.X + ay * point.Y + n * point.Z;
        }

        /// <summary>A polyline's vertices to world coordinates; a mirrored plane turns its bulges round.</summary>
        private static void ToWorld(CADPolyLine polyline, DPoint normal)
        {
            foreach (CADVertex vertex in polyline.Entities)
            {
                vertex.Point = ToWorld(vertex.Point, normal);
                if (normal.Z < 0)
                    vertex.Bulge = -vertex.Bulge;
            }
        }

        private static DPoint Cross(DPoint a, DPoint b) => new DPoint(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        /// <summary>
        /// The AutoCAD colour index: 1–9 named colours, 10–249 by hue (15° a step of ten, the
        /// last digit darker and paler), 250–255 greys.
        /// </summary>
        internal static Color AciColor(int index)
        {
            switch (index)
            {
                case 1: return Color.FromArgb(255, 0, 0);
                case 2: return Color.FromArgb(255, 255, 0);
                case 3: return Color.FromArgb(0, 255, 0);
                case 4: return Color.FromArgb(0, 255, 255);
                case 5: return Color.FromArgb(0, 0, 255);
                case 6: return Color.FromArgb(255, 0, 255);
                case 8: return Color.FromArgb(128, 128, 128);
                case 9: return Color.FromArgb(192, 192, 192);
            }
            if (index >= 250 && index <= 255)
            {
                var grey = Math.Min(255, 51 + (index - 250) * 41);
                return Color.FromArgb(grey, grey, grey);
            }
            if (index < 10 || index > 255)
                return Color.FromArgb(255, 255, 255);
            var hue = (index / 10 - 1) * 15.0;
            var value = new[] { 1.0, 0.65, 0.5, 0.3, 0.15 }[index % 10 / 2];
            var saturation = index % 2 == 0 ? 1.0 : 0.5;
            double Channel(double n)
            {
                var k = (n + hue / 60) % 6;
                return value * (1 - saturation * Math.Max(0, Math.Min(Math.Min(k, 4 - k), 1)));
            }
            return Color.FromArgb((int)Math.Round(255 * Channel(5)), (int)Math.Round(255 * Channel(3)), (int)Math.Round(255 * Channel(1)));
        }
    }
}
