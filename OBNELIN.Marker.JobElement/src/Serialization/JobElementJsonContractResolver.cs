/*
 * Customizes Json.NET contract resolution for job elements, vector graphics, profiles and plugins
 * so only their persistable state is written and read back. The constructor first obtains a
 * PropertyNameResolver and then uses it to build a per-type table of member names to drop in both
 * directions. CreateProperties adjusts writability or adds non-public type discriminator
 * properties for one matching family of types. CreateProperty applies per-member rules that keep
 * holder objects, child collections and pen numbers from being deserialized. ResolveContract makes
 * job elements reference-tracked so shared instances are emitted once and referred to afterwards.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Common.Serialization;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using OBNELIN.Marker.Common.TextGenerator;
using CustomTextGenerator = OBNELIN.Marker.Common.TextGenerator.CustomTextGenerator;

namespace OBNELIN.Marker.JobElement.Serialization
{
    /// <summary>
    /// Contract resolver used by the job element serializer; all customization happens in the three
    /// DefaultContractResolver overrides, driven partly by the ignore table built at construction.
    /// </summary>
    internal class JobElementJsonContractResolver : DefaultContractResolver
    {
        /// <summary>
        /// Turns member-access lambdas into property name strings; set only through
        /// InjectDependencies, and must be non-null before IgnoredPropertyMap is built.
        /// </summary>
        protected PropertyNameResolver PropertyNameResolver { get; private set; }

        /// <summary>
        /// Maps a base type to the names of its properties that are neither serialized nor
        /// deserialized; CreateProperty matches a key when the key type is assignable from the
        /// member's declaring type, so a key also covers members declared in derived types.
        /// </summary>
        protected internal IDictionary<Type, HashSet<string>> IgnoredPropertyMap { get; }

        /// <summary>
        /// Builds the ignore table once per resolver instance; entries are keyed by base classes, a
        /// generic closed over two argument types and one interface.
        /// </summary>
        public JobElementJsonContractResolver()
        {
            // Must run before the table initializer below, because every entry calls
            // PropertyNameResolver and would fail with a null reference otherwise.
            InjectDependencies();

            // Each lambda only names the members to drop, by reference to the member, so renaming
            // a member keeps the table in step. VectorGraphicLayer has an empty set, so it matches
            // in CreateProperty but never causes a property to be ignored.
            IgnoredPropertyMap =
                new Dictionary<Type, HashSet<string>>
                {
                    {
                        typeof(MarkableConfiguration), new HashSet<string>()
                        {
                            PropertyNameResolver.GetPropertyNames<MarkableConfiguration>(
                        f => new object[]{ f.Offset, f.IsDirty })
                        }
                    },
                    {
                        typeof(GenericMarkerProfile), new HashSet<string>()
                        {
                            PropertyNameResolver.GetPropertyNames<GenericMarkerProfile>(
                        f => new object[]{f.DefaultPen} )
                        }
                    },
                    {
                        typeof(Metadata), new HashSet<string>()
                        {
                            PropertyNameResolver.GetPropertyNames<Metadata>(
                        f => new object[]{f.Icon} )
                        }
                    },
                    {
                        typeof(BaseJobElement), new HashSet<string>()
                        {
                            PropertyNameResolver.GetPropertyNames<BaseJobElement>(
                                f=> new object[]{f.IsDirty, f.ShowConditionControllerUIDelegate, f.VariableScopeName })
                        }
                    },
                    {
                        typeof(BaseLoopFlow), new HashSet<string>()
                        {
                            PropertyNameResolver.GetPropertyNames<BaseLoopFlow>( f=>
                                new object[]{f.CurrentIteration})
                        }
                    },
                    {
                        typeof(JobElementHolder), new HashSet<string>()
                        {
                            PropertyNameResolver.GetPropertyNames<JobElementHolder>(f=>
                            new object[]{f.Parent, f.BoundingBoxTransformMatrix, f.NonTransformedBoundingBox, f.TransformedBoundingBox, f.SplitContent, f.SourceJobElementHolder})
                        }
                    },
                    {
                        typeof(BasePortAutomation<Guid>), new HashSet<string>()
                        {
                            PropertyNameResolver.GetPropertyNames<BasePortAutomation<Guid>>(f=> new object[]{f.ShowControllerUIDelegate})
                        }
                    },
                    {
                        typeof(BasePortAutomation<(Guid controllerId, bool isNegated)>), new HashSet<string>()
                        {
                            PropertyNameResolver.GetPropertyNames<BasePortAutomation<(Guid controllerId, bool isNegated)>>(f=> new object[]{f.ShowControllerUIDelegate})
                        }
                    },
                    {
                        typeof(BaseVectorGraphicElement), new HashSet<string>()
                        {
                            PropertyNameResolver.GetPropertyNames<BaseVectorGraphicElement>(f=>
                            new object[]{f.SharedProfile, f.EndPoint, f.VectorGraphicRenderer })
                        }
                    },
                    {
                        typeof(VectorGraphicEngine), new HashSet<string>()
                        {
                            PropertyNameResolver.GetPropertyNames<VectorGraphicEngine>(f=>
                                new object[] {f.QueueMetafileCommandsUpdate, f.VectorGraphicOptimizer })
                        }
                    },
                    {
                        typeof(VectorGraphicLayer), new HashSet<string>()
                    },
                    {
                        typeof(VectorGraphicPath), new HashSet<string>()
                        {
                             PropertyNameResolver.GetPropertyNames<VectorGraphicPath>(f=> new object[]{f.IsClosed})
                        }
                    },
                    {
                        typeof(IFillingManager), new HashSet<string>()
                        {
                             PropertyNameResolver.GetPropertyNames<IFillingManager>(f=> new object[]{f.SequenceFillings})
                        }
                    },
                    {
                        typeof(BaseMarkableVectorGraphic), new HashSet<string>()
                        {
                            PropertyNameResolver.GetPropertyNames<BaseMarkableVectorGraphic>(f=>
                                new object[]{f.FillingProfiles, f.IsDynamic, f.IsUsingVariable})
                        }
                    },
                    {
                        typeof(BaseMultiCrossSectionVectorGraphic), new HashSet<string>()
                        {
                            PropertyNameResolver.GetPropertyNames<BaseMultiCrossSectionVectorGraphic>(f=> new object[]{f.MarkedSliceIndex})
                        }
                    },
                    {
                        typeof(BaseMarkableSolid), new HashSet<string>()
                        {
                            PropertyNameResolver.GetPropertyNames<BaseMarkableSolid>(f=> new object[]{f.SliceCount})
                        }
                    },
                    {
                        typeof(BaseMarkableBitmapGraphic), new HashSet<string>()
                        {
                            PropertyNameResolver.GetPropertyNames<BaseMarkableBitmapGraphic>(f=>
                            new object[]{f.Size, f.PixelSize, f.PointDistance})
                        }
                    },
                    {
                        typeof(BaseMetafileCommand), new HashSet<string>()
                        {
                            PropertyNameResolver.GetPropertyNames<BaseMetafileCommand>(f=>
                            new object[]{f.SegmentEndPointPair, f.Length, f.PointCount, f.Label } )
                        }
                    },
                    {
                        typeof(BaseAutomationJobElement), new HashSet<string>()
                        {
                            PropertyNameResolver.GetPropertyNames<BaseAutomationJobElement>(f=> new object[]{f.CancellationToken})
                        }
                    },
                    {
                        typeof(JobElementTemplate), new HashSet<string>()
                        {
                            PropertyNameResolver.GetPropertyNames<JobElementTemplate>(f=> new object[]{f.JobElementHolder})
                        }
                    },
                    {
                        typeof(BitmapHolder), new HashSet<string>()
                        {
                            PropertyNameResolver.GetPropertyNames<BitmapHolder>(f=> new object[]{f.Bitmap, f.Resolution, f.PixelSize, f.Size})
                        }
                    },
                    {
                        typeof(BaseIncrementalTextGenerator), new HashSet<string>()
                        {
                            PropertyNameResolver.GetPropertyNames<BaseIncrementalTextGenerator>(f=>
                            new object[]{f.ResetCounterDelegate})
                        }
                    },
                    {
                        typeof(CustomTextGenerator), new HashSet<string>()
                        {
                            PropertyNameResolver.GetPropertyNames<CustomTextGenerator>(f=>
                            new object[]{f.UserRuleGenerator})
                        }
                    },
                    {
                        typeof(BasePlugin), new HashSet<string>()
                        {
                            PropertyNameResolver.GetPropertyNames<BasePlugin>(f=>
                            new object[]{f.Logger})
                        }
                    },
                    {
                        typeof(BaseFillingProfile), new HashSet<string>()
                        {
                            PropertyNameResolver.GetPropertyNames<BaseFillingProfile>(f=>
                            new object[]{f.ScaleFactor})
                        }
                    },
                };
        }

        /// <summary>
        /// Resolves the name helper through the dependency factory instead of constructing it
        /// directly.
        /// </summary>
        private void InjectDependencies()
        {
            // InstanceResolver decides which concrete PropertyNameResolver is returned.
            PropertyNameResolver = InstanceResolver.Create<PropertyNameResolver>();
        }

        /// <summary>
        /// Starts from Json.NET's default list and then applies at most one branch of the else-if
        /// chain below, the first whose type is assignable from the requested type; a type matching
        /// two branches gets only the earlier one, so reordering the chain changes behavior.
        /// </summary>
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            // The base call invokes the CreateProperty override below for every member, so its
            // rules are already applied to these properties.
            IList<JsonProperty> properties = base.CreateProperties(type, memberSerialization);

            // Metadata's Type and SourceType are forced writable so Json.NET sets them during
            // deserialization.
            if (typeof(Metadata).IsAssignableFrom(type))
            {
                // No break here, because two different property names must both be found.
                foreach (JsonProperty p in properties)
                {
                    if (p.PropertyName != nameof(Metadata.Type) && p.PropertyName != nameof(Metadata.SourceType))
                    {
                        continue;
                    }
                    p.Writable = true;
                }
            }

            else if (typeof(BaseMarkableVectorGraphic).IsAssignableFrom(type))
            {
                foreach (JsonProperty p in properties)
                {
                    // Only VectorGraphicEngine is made writable; other members of markable vector
                    // graphics keep the writability Json.NET gave them.
                    if (p.PropertyName != nameof(BaseMarkableVectorGraphic.VectorGraphicEngine))
                    {
                        continue;
                    }
                    p.Writable = true;
                    // Property names are unique within the list, so the loop can stop at the first
                    // match.
                    break;
                }
            }

            else if (typeof(InternalVectorGraphicEngine).IsAssignableFrom(type))
            {
                foreach (JsonProperty p in properties)
                {
                    if (p.PropertyName != nameof(InternalVectorGraphicEngine.PenSet))
                    {
                        continue;
                    }

                    // The engine's PenSet becomes writable so the deserializer restores it.
                    p.Writable = true;
                    break;
                }
            }

            else if (typeof(MarkableConfiguration).IsAssignableFrom(type))
            {
                foreach (JsonProperty p in properties)
                {
                    if (p.PropertyName != nameof(MarkableConfiguration.MarkerProfile))
                    {
                        continue;
                    }

                    // MarkerProfile is made writable so a configuration gets its profile back from
                    // JSON.
                    p.Writable = true;
                    break;
                }
            }

            else if (typeof(GenericMarkerProfile).IsAssignableFrom(type))
            {
                foreach (JsonProperty p in properties)
                {
                    if (p.PropertyName != nameof(GenericMarkerProfile.PenSet))
                    {
                        continue;
                    }

                    // Same treatment for the PenSet of a generic marker profile.
                    p.Writable = true;
                    break;
                }
            }

            else if (typeof(PenSet).IsAssignableFrom(type))
            {
                foreach (JsonProperty p in properties)
                {
                    if (p.PropertyName != nameof(PenSet.ID))
                    {
                        continue;
                    }

                    // A pen set's ID is made writable so the stored identifier is restored on
                    // deserialization.
                    p.Writable = true;
                    break;
                }
            }

            else if (typeof(IOPortCondition).IsAssignableFrom(type))
            {
                foreach (JsonProperty p in properties)
                {
                    if (p.PropertyName != nameof(IOPortCondition.Controller))
                    {
                        continue;
                    }

                    // Unlike the other branches, this turns writing off: Controller is still
                    // emitted but is not assigned from JSON.
                    p.Writable = false;
                    break;
                }
            }

            else if (typeof(BaseMetafileCommand).IsAssignableFrom(type))
            {
               // CommandType is a non-public instance property, which the default resolver skips;
               // it is added explicitly as read-only so the JSON carries the command kind. This
               // requires the runtime type to expose such a property, since FirstOrDefault yields
               // null otherwise and that null is passed to CreateProperty.
               JsonProperty commandTypeProperty = CreateProperty(type.GetProperties(BindingFlags.Instance | BindingFlags.NonPublic).FirstOrDefault(x => x.Name == nameof(BaseMetafileCommand.CommandType)), memberSerialization);

                // Readable true means it is written out; Writable false means the value in JSON is
                // never assigned back.
                commandTypeProperty.Readable = true;
                commandTypeProperty.Writable = false;
                properties.Add(commandTypeProperty);
            }

            else if (typeof(BaseFillingProfile).IsAssignableFrom(type))
            {
                // Same pattern for filling profiles: the non-public FillingProfileType is emitted
                // but not read back.
                JsonProperty property = CreateProperty(type.GetProperties(BindingFlags.Instance | BindingFlags.NonPublic).FirstOrDefault(x => x.Name == nameof(BaseFillingProfile.FillingProfileType)), memberSerialization);

                property.Readable = true;
                property.Writable = false;
                properties.Add(property);
            }

            return properties;
        }

        /// <summary>
        /// Called both by the base class for each default member and directly from CreateProperties
        /// for the added discriminators, so those also pass through these rules. Rules are applied
        /// in order, and a later rule can overwrite ShouldSerialize or ShouldDeserialize set by an
        /// earlier one.
        /// </summary>
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            // The base call gives the default name, type and serialization settings before the
            // flags below are changed.
            JsonProperty property = base.CreateProperty(member, memberSerialization);
            // DeclaringType is nullable on MemberInfo, hence the guard that follows.
            Type? declareType = member.DeclaringType;

            // holder properties that should not be de-serialized

            if (typeof(VectorGraphicEngine).IsAssignableFrom(property.PropertyType) ||
                typeof(BaseJobElement).IsAssignableFrom(property.PropertyType))
            {
                // Keyed on the property's value type rather than its declaring type: any property
                // holding a VectorGraphicEngine or a BaseJobElement, including a subclass of
                // either, is written but never read back.
                property.ShouldDeserialize = _ => false;
            }

            if (declareType is null)
            {
                // Without a declaring type only the value-type rule above can apply; the
                // declaring-type rules and the ignore table are skipped.
                return property;
            }

            // Members declared on SKBitmap or a subclass are dropped entirely in both directions.
            if (typeof(SkiaSharp.SKBitmap).IsAssignableFrom(declareType))
            {
                property.ShouldSerialize = _ => false;
                property.ShouldDeserialize = _ => false;
            }

            // Children of a holder are written but not restored by Json.NET.
            if (typeof(JobElementHolder).IsAssignableFrom(declareType) && property.PropertyName == nameof(JobElementHolder.Children))
            {
                property.ShouldDeserialize = _ => false;
            }

            // Path commands follow the same write-only rule.
            if (typeof(VectorGraphicPath).IsAssignableFrom(declareType) && property.PropertyName == nameof(VectorGraphicPath.Commands))
            {
                property.ShouldDeserialize = _ => false;
            }

            if (typeof(VectorGraphicLayer).IsAssignableFrom(declareType) && property.PropertyName == nameof(VectorGraphicLayer.Paths))
            {
                property.ShouldDeserialize = _ => false;
            }

            // Engine layers are written but skipped on read, matching the paths and commands rules
            // above.
            if (typeof(VectorGraphicEngine).IsAssignableFrom(declareType) && property.PropertyName == nameof(VectorGraphicEngine.Layers))
            {
                property.ShouldDeserialize = _ => false;
            }

            // PenNumber is written but not read back, for vector graphic elements here and for
            // markable job elements below.
            if (typeof(BaseVectorGraphicElement).IsAssignableFrom(declareType) && property.PropertyName == nameof(BaseVectorGraphicElement.PenNumber))
            {
                property.ShouldDeserialize = _ => false;
            }

            if (typeof(BaseMarkableJobElement).IsAssignableFrom(declareType) && property.PropertyName == nameof(BaseMarkableJobElement.PenNumber))
            {
                property.ShouldDeserialize = _ => false;
            }

            // Filling paths of a vector graphic filling profile are also written but skipped on
            // read.
            if (typeof(VectorGraphicFillingProfile).IsAssignableFrom(declareType) && property.PropertyName == nameof(VectorGraphicFillingProfile.FillingPaths))
            {
                property.ShouldDeserialize = _ => false;
            }

            // Every key is checked, not just the first match. Example: a property named IsDirty
            // declared on a type derived from BaseJobElement matches the BaseJobElement key and is
            // dropped both ways.
            foreach (Type type in IgnoredPropertyMap.Keys)
            {
                // type.IsAssignableFrom(declareType) is true when the key is the declaring type or
                // one of its bases or interfaces.
                if (!type.IsAssignableFrom(declareType))
                {
                    continue;
                }

                if (IgnoredPropertyMap[type].Contains(property.PropertyName))
                {
                    // Both directions are switched off, overriding any write-only setting made
                    // earlier in this method.
                    property.ShouldSerialize = _ => false;
                    property.ShouldDeserialize = _ => false;
                }
            }

            return property;
        }

        /// <summary>
        /// Applies reference handling on top of the contract the base resolver produces.
        /// </summary>
        public override JsonContract ResolveContract(Type type)
        {
            // The base resolver keeps one contract per type, so the assignment below is repeated
            // for the same contract each time that type is resolved, with the same result.
            JsonContract contract = base.ResolveContract(type);

            // job elements are serialized as references
            contract.IsReference = typeof(BaseJobElement).IsAssignableFrom(type);

            // For every other type IsReference has just been set to false, so those types are
            // written inline even where they occur more than once.
            return contract;
        }
    }
}
