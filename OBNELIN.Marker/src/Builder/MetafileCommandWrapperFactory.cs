/*
 * Wraps a metafile command in the wrapper type mapped to its runtime type: the wrapper is resolved
 * from the Unity container, given the command and, except for hardware trigger wrappers, given a
 * delegate that turns 3D points into SkiaSharp points. The lookup table is built once per factory
 * and used by every call.
 */
using GlmSharp;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommandWrapper;
using SkiaSharp;
using System;
using System.Collections.Generic;
using Unity;

namespace OBNELIN.Marker.Builder
{
   /// <summary>
   /// Creates wrapper over the given instance of <see cref="BaseMetafileCommand"/>
   /// </summary>
   internal class MetafileCommandWrapperFactory
   {
      private readonly IUnityContainer _container;
      private readonly Dictionary<Type, Type> _typeMap;

      public MetafileCommandWrapperFactory(IUnityContainer container)
      {
         _container = container;
         // Keys are exact command types, and both the poly-line and micro-vector commands map to
         // the same poly-line wrapper.
         _typeMap = new Dictionary<Type, Type>
         {
            {typeof(PolyLineMetafileCommand), typeof(PolyLineMetafileCommandWrapper) },
            {typeof(MicroVectorMetafileCommand), typeof(PolyLineMetafileCommandWrapper) },
            {typeof(ArcToMetafileCommand), typeof(ArcToMetafileCommandWrapper) },
            {typeof(EllipseToMetafileCommand), typeof(EllipseToMetafileCommandWrapper) },
            {typeof(QuadraticCurveToMetafileCommand), typeof(QuadraticCurveToMetafileCommandWrapper)},
            {typeof(CubicCurveToMetafileCommand), typeof(CubicCurveToMetafileCommandWrapper)},
            {typeof(LaserOnMetafileCommand), typeof(LaserOnMetafileCommandWrapper)},
            {typeof(SetDataMetafileCommand), typeof(SetDataMetafileCommandWrapper)},
            {typeof(HardwareTriggerMetafileCommand), typeof(HardwareTriggerToMetafileCommandWrapper)}
         };

      }

      public BaseMetafileCommandWrapper Create(BaseMetafileCommand metafileCommand, Func<dvec3, SKPoint> transformPointDelegate)
      {
         // The lookup uses GetType(), so a subclass of a mapped command, or any command missing
         // from the table, throws KeyNotFoundException rather than matching a base entry.
         var metafileCommandWrapperType = _typeMap[metafileCommand.GetType()];
         var metafileCommandWrapper = (BaseMetafileCommandWrapper)_container.Resolve(metafileCommandWrapperType);

         metafileCommandWrapper.MetafileCommand = metafileCommand;

         // Hardware trigger wrappers return before the delegate is assigned, so their
         // TransformPointDelegate is left unset.
         if (metafileCommandWrapper is HardwareTriggerToMetafileCommandWrapper)
            return metafileCommandWrapper;

         metafileCommandWrapper.TransformPointDelegate = transformPointDelegate;

         return metafileCommandWrapper;
      }
   }
}
