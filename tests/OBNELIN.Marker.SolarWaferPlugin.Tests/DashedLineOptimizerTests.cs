using System;
using System.Collections.Generic;
using System.Linq;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using Xunit;

namespace OBNELIN.Marker.SolarWaferPlugin.Tests
{
    public class DashedLineOptimizerTests
    {
        /// <summary>
        /// The layer and path classes the Marker API's composition root hands out, created
        /// directly (the container's reflection would load WPF types that Mono lacks).
        /// </summary>
        static DashedLineOptimizerTests()
        {
            var assembly = typeof(VectorGraphicLayer).Assembly;
            Type Internal(string name) => assembly.GetType("OBNELIN.Marker.VectorGraphicElement." + name, true);
            var factories = new Dictionary<Type, Func<object>>
            {
                [typeof(Func<VectorGraphicLayer>)] = () => new Func<VectorGraphicLayer>(() => (VectorGraphicLayer)Activator.CreateInstance(Internal("InternalVectorGraphicLayer"), true)),
                [typeof(Func<bool, VectorGraphicPath>)] = () => new Func<bool, VectorGraphicPath>(nonJump =>
                    (VectorGraphicPath)Activator.CreateInstance(Internal(nonJump ? "InternalNonJumpVectorGraphicPath" : "InternalVectorGraphicPath"), true)),
                [typeof(IFillingManager)] = () => Activator.CreateInstance(Internal("FillingManager"), true),
                [typeof(TextGenerator)] = () => null,
                [typeof(PenSet)] = () => null,
                [typeof(Func<Type, BaseMetafileCommand>)] = () => new Func<Type, BaseMetafileCommand>(type => (BaseMetafileCommand)Activator.CreateInstance(type, true)),
            };
            InstanceResolver.ResolverDelegate = type => factories.TryGetValue((Type)type, out var create) ? create()
                : typeof(Delegate).IsAssignableFrom((Type)type) ? null : Activator.CreateInstance((Type)type, true);
        }

        [Fact]
        public void EvenDashesOnALineBecomeOneLineWithADashedPen()
        {
            var layer = InstanceResolver.Create<Func<VectorGraphicLayer>>()();
            // Ten dashes of 2 with gaps of 1 on y = 5, each its own path, as a dashed import gives them.
            for (int i = 0; i < 10; i++)
            {
                layer.AddPath(new dvec3(3 * i, 5, 0)).LineTo(new dvec3(3 * i + 2, 5, 0));
            }
            var penSet = new PenSet();

            new DashedLineOptimizer(penSet, 3, false).SortXY(new List<VectorGraphicLayer> { layer });

            var line = layer.Paths.First();
            Assert.Equal(new dvec3(0, 5, 0), line.Location);
            Assert.Equal(new dvec3(29, 5, 0), line.EndPoint);
            Assert.Equal(2, line.PenNumber);
            Assert.True(penSet.PenMap[2].DashedLine);
            Assert.Equal(new List<double> { 2, 1 }, penSet.PenMap[2].DashedLinePattern);
        }
    }
}
