using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.VectorGraphicElement.Barcode;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Marker.VectorGraphicElement.Importer;
using slf4net;
using Xunit;

namespace OBNELIN.Marker.VectorGraphicElement.Tests
{
    public class VectorGraphicElementTests
    {
        /// <summary>
        /// What the Marker API's composition root hands out for this part, created directly: the
        /// container's reflection would load the WPF types in the engine's signatures, which Mono
        /// lacks. The text generator and the pen set need the (WPF) application configuration and
        /// are not on this path; factories it does not call are left out.
        /// </summary>
        static VectorGraphicElementTests()
        {
            var factories = new Dictionary<Type, Func<object>>
            {
                [typeof(VectorGraphicEngine)] = () => new InternalVectorGraphicEngine(),
                [typeof(IFillingManager)] = () => new FillingManager(),
                [typeof(TextGenerator)] = () => null,
                [typeof(PenSet)] = () => null,
                [typeof(JsonConverter[])] = () => new JsonConverter[0],
                [typeof(ILogger)] = () => LoggerFactory.GetLogger("VectorGraphicElement"),
                [typeof(Func<VectorGraphicLayer>)] = () => new Func<VectorGraphicLayer>(() => new InternalVectorGraphicLayer()),
                [typeof(Func<bool, VectorGraphicPath>)] = () => new Func<bool, VectorGraphicPath>(nonJump =>
                    nonJump ? new InternalNonJumpVectorGraphicPath() : new InternalVectorGraphicPath()),
            };
            InstanceResolver.ResolverDelegate = type => factories.TryGetValue((Type)type, out var create) ? create()
                : typeof(Delegate).IsAssignableFrom((Type)type) ? null : Activator.CreateInstance((Type)type, true);
        }

        private static VectorGraphicEngine Engine() => InstanceResolver.Create<VectorGraphicEngine>();

        // The filling and the barcode jobs themselves build polyline commands, whose settings
        // views are WPF controls that Mono cannot load: they are followed through the code
        // instead (see the README). The error path below stops before any command is built.

        [Fact]
        public void BarcodeThatCanNotBeEncodedIsReportedAsArgumentException()
        {
            var exception = Assert.Throws<ArgumentException>(() =>
                Engine().CreateBarcode(new EanProfile { Data = "not digits" }, out _, out _));
            Assert.StartsWith("Error creating barcode:", exception.Message);
        }

        // The solar-wafer designer writes its dash offsets under code 102, the 3D calibration
        // pattern its Z bias and bias delay under 11 and 12; the renderer reads them by name.
        [Fact]
        public void SetDataCodesAreTheNumbersTheElementsWrite()
        {
            Assert.Equal(SetDataMetafileCommandCode.SetDashPattern, (SetDataMetafileCommandCode)102);
            Assert.Equal(new[] { 11, 12 }, new[] { (int)SetDataMetafileCommandCode.SetActiveZBias, (int)SetDataMetafileCommandCode.SetBiasDelay });
        }

        // The importers' jobs: each imported shape gets a pen of a WPF colour (MarkerPen), so the
        // imports run where WPF does and are skipped under Mono; a refused file stops before.

        private static string WriteInput(string extension, string content)
        {
            var path = Path.Combine(Path.GetTempPath(), "VectorGraphicElementTests" + extension);
            File.WriteAllText(path, content);
            return path;
        }

        private static IList<VectorGraphicLayer> Import(string extension, string content, PenSet penSet)
            => new VectorGraphicImporter().Import(new ImportSettings { FilePath = WriteInput(extension, content) }, penSet, out _);

        [WpfFact]
        public void SvgWithRectangleAndCircleImportsTwoClosedPaths()
        {
            var paths = Import(".svg", "<svg xmlns='http://www.w3.org/2000/svg' width='100' height='100'>" +
                "<rect x='10' y='10' width='30' height='20' stroke='red' fill='none'/><circle cx='70' cy='70' r='20' fill='blue'/></svg>",
                new PenSet()).SelectMany(layer => layer.Paths).ToList();
            Assert.Equal(2, paths.Count);
            Assert.All(paths, path => Assert.True(path.IsClosed));
        }

        [WpfFact]
        public void HpglWithTwoPensImportsPolylinesOnBothPens()
        {
            var penSet = new PenSet();
            var paths = Import(".plt", "IN;SP1;PU0,0;PD400,0,400,400;SP2;PU800,0;PR;PD0,400,400,0;PU;SP0;", penSet)
                .SelectMany(layer => layer.Paths).ToList();
            Assert.Equal(new int?[] { 1, 2 }, paths.Select(path => path.PenNumber));
            Assert.Equal(2, penSet.PenMap.Count);
        }

        [WpfFact]
        public void DxfWithLineArcAndPolylineImportsAllThree()
        {
            var dxf = string.Join("\n", "0", "SECTION", "2", "ENTITIES",
                "0", "LINE", "8", "0", "10", "0", "20", "0", "11", "10", "21", "0",
                "0", "ARC", "8", "0", "10", "30", "20", "30", "40", "5", "50", "0", "51", "90",
                "0", "LWPOLYLINE", "8", "0", "90", "3", "70", "1", "10", "50", "20", "0", "42", "1", "10", "60", "20", "0", "10", "60", "20", "10",
                "0", "ENDSEC", "0", "EOF");
            var paths = Import(".dxf", dxf, new PenSet()).SelectMany(layer => layer.Paths).ToList();
            Assert.Equal(3, paths.Count);
        }

        [WpfFact]
        public void ExcellonDrillFileImportsOnePathAtEachHit()
        {
            var paths = new VectorGraphicImporter().ImportPointCloud(new ImportSettings { FilePath = WriteInput(".drl",
                "M48\nMETRIC,TZ\nT1C0.800\n%\nT1\nX1.5Y2.25\nX012000Y000500\nM30\n") }, new PenSet()).SelectMany(layer => layer.Paths).ToList();
            Assert.Equal(new[] { 1.5, 12 }, paths.Select(path => Math.Round(path.Location.x, 3)));
        }

        [Fact]
        public void MalformedDrawingIsRefusedWithTheImportersMessage()
        {
            var exception = Assert.Throws<ArgumentException>(() =>
                Import(".dxf", "0\nSECTION\n2\nENTITIES\n0\nLINE\n10\nnot a number\n0\nENDSEC\n0\nEOF\n", null));
            Assert.Equal("CadImporter.ImportFile cadImage => CurrentLayout == null", exception.Message);
        }
    }

    /// <summary>A fact that needs WPF (PresentationCore): skipped where it doesn't load, as under Mono.</summary>
    public sealed class WpfFactAttribute : FactAttribute
    {
        public WpfFactAttribute()
        {
            if (Type.GetType("System.Windows.Media.Color, PresentationCore, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35") == null)
                Skip = "WPF does not run under Mono";
        }
    }
}
