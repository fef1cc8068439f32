using System;

using GlmSharp;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using OBNELIN.Marker.Common.TextGenerator;
using OBNELIN.Marker.DependencyFactory;

namespace OBNELIN.Marker.VectorGraphicElement
{
    /// <summary>
    /// Vector graphic text layer
    /// </summary>
    public abstract class VectorGraphicTextLayer : VectorGraphicLayer
    {
        #region Private Fields

        private string _text;
        private TextGenerator _textEngine;

        private BaseTextGenerator _textGenerator;

        private bool _isDynamic;

        #endregion Private Fields

        #region Public Events

        /// <summary>
        /// Raised when the IsDynamic is changed.
        /// </summary>
        public event Action<bool> DynamicChanged;

        #endregion Public Events

        #region Public Properties

        /// <summary>
        /// Gets or sets the IsDynamic indicator
        /// </summary>
        public bool IsDynamic
        {
            get => _isDynamic;
            protected set
            {
                _isDynamic = value;
                InvokeDynamicChanged(value);
            }
        }

        /// <summary>
        /// Gets or sets the text
        /// </summary>
        public string Text
        {
            get => _text;
            set
            {
                // While a generator is attached, assignments are ignored, so the text always comes
                // from the generator and cannot be overwritten by hand.
                if (_textGenerator == null)
                {
                    _text = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the text generator
        /// </summary>
        public BaseTextGenerator Source
        {
            get => _textGenerator;
            set
            {
                if (value is BaseIncrementalTextGenerator incrementalValue)
                {
                    // A counter reset re-reads the next value in peek mode with a fresh simulation
                    // id, so the shown text follows the reset without advancing the generator.
                    incrementalValue.ResetCounterDelegate = () => UpdateDynamicContent(true, false, Guid.NewGuid());
                }

                _textGenerator = value;
                // Setting the source to null turns the layer back to static text; the event fires
                // on every assignment, even when the value is unchanged.
                IsDynamic = value != null;
                var ID = Guid.NewGuid();
                // Both calls peek with the same id, first as pre-update and then as normal, so the
                // text is refreshed twice without consuming a value.
                UpdateDynamicContent(true, true, ID);
                UpdateDynamicContent(true, false, ID);
            }
        }

        #endregion

        #region SharedMarkerParameter
        /// <summary>
        /// Gets or sets Width and Height of text in um
        /// </summary>
        public dvec2 FixedSize { get; set; }

        /// <summary>
        /// Gets or sets the IsSizeFixed property
        /// </summary>
        public bool IsSizeFixed { get; set; }

        /// <summary>
        /// Gets or sets the offset of the text in um
        /// </summary>
        public dvec3 Offset { get; set; }

        /// <summary>
        /// Gets or sets the rotation angle in radian
        /// </summary>
        public double Rotation { get; set; }

        /// <summary>
        /// Gets or sets the text font
        /// </summary>
        public FontInformation FontInformation { get; set; } = new FontInformation();


        /// <summary>
        /// Gets or sets the scaling factors
        /// </summary>
        public dvec2 Scale { get; set; } = dvec2.Ones;
        #endregion

        #region Initialization

        /// <summary>
        /// Initializes a new instance of the <see cref="VectorGraphicTextLayer"/> class.
        /// </summary>
        protected VectorGraphicTextLayer() => InjectDependencies();

        private void InjectDependencies() => _textEngine = InstanceResolver.Create<TextGenerator>();

        #endregion

        #region Public Methods

        /// <summary>
        /// Builds the content
        /// </summary>
        public void BuildContent()
        {
            InternalPaths.Clear();
            // An empty or null text leaves the layer with no paths, because the clear above has
            // already run.
            if (string.IsNullOrEmpty(Text))
            {
                return;
            }

            // A null size asks the text engine to lay out at its natural size; only a fixed size
            // is passed through.
            dvec2? fixedSize = IsSizeFixed ? FixedSize : (dvec2?)null;
            // Rotation is kept in radians but the text engine takes degrees, e.g. pi/2 becomes 90.
            var textPath = _textEngine.GenerateText(Text, FontInformation, Offset, Rotation * 180 / Math.PI, Scale, null, fixedSize);
            foreach (var path in textPath.Paths)
            {
                // Each glyph path is appended at the current end, so the order of the generated
                // paths is preserved.
                base.InsertPath(Paths.Count, path);
            }
        }

        /// <summary>
        /// Updates dynamic content
        /// </summary>
        /// <param name="peek">The peek indicator. It tells the text generator 
        /// wether the updated text is used without incremement the internal state (true)
        /// or if the text is used and the state is incremented (false). 
        /// </param>
        public void UpdateDynamicContent(bool peek, bool preUpdate, Guid? simulationID)
        {
            // Nothing to do
            if (_textGenerator is null)
            {
                return;
            }

            // With peek true the generator returns its next value without advancing its state;
            // with false the value is consumed.
            _text = _textGenerator.GetNextValue(peek, preUpdate, simulationID);
        }

        /// <summary>
        /// Adds a path
        /// </summary>
        public override VectorGraphicPath AddPath(dvec3 location, bool isNonJump = false, bool onlyNewLocation = false) => base.AddPath(location, isNonJump, onlyNewLocation);

        /// <summary>
        /// Appends the path
        /// </summary>
        public override VectorGraphicPath AppendPath(VectorGraphicPath path) => base.AppendPath(path);

        /// <summary>
        /// Inserts a path at a specific index
        /// </summary>
        public override VectorGraphicPath InsertPath(int index, dvec3 location, bool isNonJump = false) => base.InsertPath(index, location, isNonJump);

        /// <summary>
        /// Inserts the path
        /// </summary>
        public override VectorGraphicPath InsertPath(int index, VectorGraphicPath path) => base.InsertPath(index, path);

        /// <summary>
        /// Copys the source into this instance
        /// </summary>
        protected override void DoCopyFrom(BaseVectorGraphicElement source) => WrapProcess(() =>
                                                                                          {
                                                                                              var vectorGraphicTextLayerSource = (VectorGraphicTextLayer)source;
                                                                                              Label = vectorGraphicTextLayerSource.Label;
                                                                                              // Text is copied through the setter, so it is
                                                                                              // dropped when this layer already has a generator
                                                                                              // attached.
                                                                                              Text = vectorGraphicTextLayerSource.Text;
                                                                                              FontInformation.CopyFrom(vectorGraphicTextLayerSource.FontInformation);
                                                                                              FixedSize = vectorGraphicTextLayerSource.FixedSize;
                                                                                              IsSizeFixed = vectorGraphicTextLayerSource.IsSizeFixed;
                                                                                              Offset = vectorGraphicTextLayerSource.Offset;
                                                                                              Rotation = vectorGraphicTextLayerSource.Rotation;
                                                                                              Scale = vectorGraphicTextLayerSource.Scale;

                                                                                              // Copying the profile can change the shared suspend
                                                                                              // flag, so it is saved here and restored afterwards.
                                                                                              var sharedSuspended = SharedProfile.SuspendVectorGraphicElementChanged;
                                                                                              VectorGraphicElementMarkerProfile.CopyFrom(vectorGraphicTextLayerSource.VectorGraphicElementMarkerProfile);
                                                                                              SharedProfile.SuspendVectorGraphicElementChanged = sharedSuspended;

                                                                                              // A single contour change is raised after all fields
                                                                                              // are copied, instead of one per property.
                                                                                              OnVectorGraphicElementChanged(CommandListType.Contour);
                                                                                          });

        #endregion

        #region Private Methods

        /// <summary>
        /// Invokes the DynamicChanged event.
        /// </summary>
        private void InvokeDynamicChanged(bool value)
        {
            DynamicChanged?.Invoke(value);
        }

        #endregion
    }
}
