/*
 * Resolves a metafile command of a given concrete type from the Unity container, after checking
 * that the type derives from BaseMetafileCommand.
 */
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using System;
using Unity;

namespace OBNELIN.Marker.Builder
{
    /// <summary>
    /// Creates a concrete  <see cref="BaseMetafileCommand"/>
    /// </summary>
    internal class MetafileCommandFactory
    {
       private readonly IUnityContainer _container;

       public MetafileCommandFactory(IUnityContainer container)
       {
          _container = container;
       }

       public BaseMetafileCommand Create(Type metafileCommandType)
       {
          if (!typeof(BaseMetafileCommand).IsAssignableFrom(metafileCommandType))
             throw new ApplicationException($"Cannot create metafile command of type {metafileCommandType}. Make sure you give the correct concrete type.");

          // The "as" cast would give null rather than throw if the resolved object were not a
          // BaseMetafileCommand, but the check above already requires the requested type to derive
          // from it.
          var metafileCommand = _container.Resolve(metafileCommandType) as BaseMetafileCommand;

          return metafileCommand;
       }
    }
 }
