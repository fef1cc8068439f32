/*
 * Keeps an element's marker profile and its 3D transform. The model matrix is the source of truth,
 * and scale and rotation are decomposed from it lazily and cached. Setting ModelMatrix drops the
 * caches when the matrix changes, except that the identity matrix fills them with unit scale and
 * zero rotation. SetTransformation and the private setters instead build the matrix from
 * components and keep the caches. FlippedAxes supplies the signs applied to the decomposed scale,
 * and the JsonIgnore members hold per-render layout and execution-tracking state that is left out
 * of serialization.
 */
using System.Collections.Generic;
using System.Linq;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using Newtonsoft.Json;
using GlmSharp;

namespace OBNELIN.Marker.JobElement
{
	public class MarkableConfiguration
	{

        private GenericMarkerProfile _markerProfile;
        public GenericMarkerProfile MarkerProfile
		{
			get { return _markerProfile; }
			internal set { _markerProfile = value; }
		}

        /// <summary>
        /// Null means the value must be decomposed again from _modelMatrix on the next read.
        /// </summary>
        private dvec3? _scale;
        private dvec3? _rotation;

        private dmat4 _modelMatrix;
        public dmat4 ModelMatrix
        {
            get => _modelMatrix;
            set
            {
                // Identity needs no decomposition, so the caches are filled directly with unit
                // scale and zero rotation.
                if (value == dmat4.Identity)
                {
                    _scale = dvec3.Ones;
                    _rotation = dvec3.Zero;
                    RotationScaleSet = true;
                }
                else if (value != _modelMatrix)
                {
                    // Assigning the same matrix again keeps the caches, but any other matrix makes
                    // them stale.
                    _scale = null;
                    _rotation = null;
                    RotationScaleSet = false;
                }

                _modelMatrix = value;
            }
        }

        public dvec3 Scale
        {
            get
            {
                if (_scale == null)
                {
                    // The decomposed scale is multiplied by -1 on each flipped axis and by 1
                    // elsewhere. A result of (2, 3, 1) with only x flipped becomes (-2, 3, 1).
                    var scale = Utils.GetScaleAbs3D(ModelMatrix) * (dvec3)new ivec3(FlippedAxes.Select(x => x ? -1 : 1));
                    _scale = scale;
                }

                return _scale.Value;
            }
            private set
            {
                _scale = value;
                // Reading Rotation here may first decompose it from the old matrix, so the new
                // matrix keeps the previous rotation and offset.
                _modelMatrix = Utils.GetTransformation(value, Rotation, Offset);
            }
        }

        public dvec3 Rotation
        {
            get
            {
                if (_rotation == null)
                {
                    // Only the rotation output is kept; the scale is derived separately in the
                    // Scale getter.
                    Utils.GetScaleAbsRotation3D(ModelMatrix, FlippedAxes, out _, out var rotation);
                    _rotation = rotation;
                }

                return _rotation.Value;
            }
            private set
            {
                _rotation = value;
                _modelMatrix = Utils.GetTransformation(Scale, value, Offset);
            }
        }

        public dvec3 Offset
        {
            get => ModelMatrix.Column3.xyz;
            // This goes through the ModelMatrix setter. Moving the offset of a non-identity matrix
            // therefore clears the cached scale and rotation, and a result equal to identity
            // resets them to their defaults.
            set => ModelMatrix = new dmat4(ModelMatrix.Column0, ModelMatrix.Column1, ModelMatrix.Column2,
                new dvec4(value, 1));
        }

        /// <summary>
        /// This is false while scale and rotation have to be decomposed from a directly assigned
        /// matrix. It becomes true after identity or SetTransformation.
        /// </summary>
        public bool RotationScaleSet { get; private set; } = true;

        public bvec3 FlippedAxes { get; set; }

        internal dmat4 FlippedMatrix { get; set; }

        public dvec3 TransformationCenter { get; set; }

        public bool IsDirty { get; set; }

        public MarkableConfiguration()
        {
            // The profile must exist before CopyFrom runs, because CopyFrom copies into it rather
            // than replacing it.
            InjectDependencies();
            ModelMatrix = dmat4.Identity;
            FlippedMatrix = dmat4.Identity;
            // Identity has zero translation, so the center starts at the origin.
            TransformationCenter = Offset;
        }

        public MarkableConfiguration(MarkableConfiguration source) : this()
        {
            CopyFrom(source);
        }

        /// <summary>The area a workspace lays the element out in, and the gap kept inside it.</summary>
        [JsonIgnore]
        public Cuboid Boundaries { get; set; }

        [JsonIgnore]
        public double Gap { get; set; }

        /// <summary>Blank marks of text elements are rendered as spaces.</summary>
        [JsonIgnore]
        public bool BlankMarkAsSpace { get; set; }

        /// <summary>The execution IDs of the elements met in a render pass, and of those processed in it.</summary>
        [JsonIgnore]
        public HashSet<string> ExecutionId { get; } = new HashSet<string>();

        [JsonIgnore]
        public HashSet<string> ProccessedExecutionId { get; } = new HashSet<string>();

        private void InjectDependencies()
        {
            MarkerProfile = InstanceResolver.Create<GenericMarkerProfile>();
        }

        public MarkableConfiguration CopyFrom(MarkableConfiguration source)
		{
			// Marker Profile
			this.MarkerProfile.CopyFrom(source.MarkerProfile);
            // The fields are assigned directly so that the ModelMatrix setter cannot discard the
            // source's cached scale and rotation.
            _modelMatrix = source._modelMatrix;
            _scale = source._scale;
            _rotation = source._rotation;
            RotationScaleSet = source.RotationScaleSet;
            FlippedAxes = source.FlippedAxes;
            TransformationCenter = source.TransformationCenter;
            IsDirty = source.IsDirty;
            return this;
		}

        public void SetTransformation(dvec3 scale, dvec3 rotation, dvec3 offset)
        {
            _modelMatrix = Utils.GetTransformation(scale, rotation, offset);
            _scale = scale;
            _rotation = rotation;
            // A negative scale component marks its axis as flipped, so the Scale getter later
            // reproduces the same signs.
            FlippedAxes = new bvec3(scale.Select(x => x < 0));

            RotationScaleSet = true;
        }


        public override string ToString() => ModelMatrix.ToString();
    }
}
