using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Clipper2Lib;
using GlmSharp;
using Newtonsoft.Json;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.VectorGraphicElement.Barcode;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using OBNELIN.Marker.VectorGraphicElement.Importer;
using OBNELIN.Marker.VectorGraphicElement.Solid;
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

        [Fact]
        public void JoiningLayersOfWhichNoneIsMarkedMovesAllPathsIntoTheFirstLayer()
        {
            var engine = Engine();
            for (var i = 0; i < 2; i++)
            {
                var layer = engine.AddLayer();
                layer.VectorGraphicElementMarkerProfile.ShouldMark = false;
                layer.AddPath(new dvec3(i, 0, 0));
            }

            engine.JoinLayers(false);

            Assert.Equal(2, engine.Layers.Single().Paths.Count);
        }

        // The importers' jobs: each imported shape gets a pen of a WPF colour (MarkerPen), so the
        // imports can't run under Mono; a refused file stops before.

        private static string WriteInput(string extension, string content)
        {
            var path = Path.Combine(Path.GetTempPath(), "VectorGraphicElementTests" + extension);
            File.WriteAllText(path, content);
            return path;
        }

        private static IList<VectorGraphicLayer> Import(string extension, string content, PenSet penSet)
            => new VectorGraphicImporter().Import(new ImportSettings { FilePath = WriteInput(extension, content) }, penSet, out _);

        [Fact]
        public void MalformedDrawingIsRefusedWithTheImportersMessage()
        {
            var exception = Assert.Throws<ArgumentException>(() =>
                Import(".dxf", "0\nSECTION\n2\nENTITIES\n0\nLINE\n10\nnot a number\n0\nENDSEC\n0\nEOF\n", null));
            Assert.Equal("CadImporter.ImportFile cadImage => CurrentLayout == null", exception.Message);
        }

        [Fact]
        public void SolidImportKeepsWholeQuadFacesAndPutsAFlippedModelOnItsReference()
        {
            // One 3D face, a 10 x 10 square standing from z = 0 to z = 5, flipped in z and aligned by its bottom.
            var facets = new List<Facet>();
            new CadSurfaceImporter().Import(new SolidImportSettings
            {
                FilePath = WriteInput(".dxf", "0\nSECTION\n2\nENTITIES\n0\n3DFACE\n8\n0\n10\n0\n20\n0\n30\n0\n11\n10\n21\n0\n31\n0\n"
                    + "12\n10\n22\n10\n32\n5\n13\n0\n23\n10\n33\n5\n0\nENDSEC\n0\nEOF\n"),
                FlipZ = true,
                ZAlignment = ZRefereceMode.Bottom,
                ZReference = 2,
            }, facets);

            Assert.Equal(2, facets.Count);
            var z = facets.SelectMany(f => new[] { f.Point0.z, f.Point1.z, f.Point2.z }).ToList();
            Assert.Equal(2, z.Min(), 6);
            Assert.Equal(7, z.Max(), 6);
        }

        [Fact]
        public void PatternOfHorizontalLinesIsLaidOverTheShapeAndFinishes()
        {
            var pattern = new HatchPattern(WriteInput(".pat", "*LINE, Parallel horizontal lines\n0, 0,0, 0,.125, .25,-.125\n"));

            var paths = Task.Run(() => pattern.ToDisplacedPaths(new Rect64(0, 0, 10000000, 10000000), new dvec2(1000000, 1000000)));

            Assert.True(paths.Wait(TimeSpan.FromSeconds(30)), "the pattern was not laid in time");
            Assert.NotEmpty(paths.Result);
        }
    }
}
