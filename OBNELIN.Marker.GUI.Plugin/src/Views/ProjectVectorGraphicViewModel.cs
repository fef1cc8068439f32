/*
 * A dialog view model that creates a solid plug-in, lets the user import and place the solid, and
 * previews a vector graphic projected onto the solid's facets. The constructor finds the first
 * solid plug-in type in the plug-in map, has the job element manager create it, and shows that
 * plug-in's "projection" settings view. Changes to scale, rotation or offset recompute the
 * bounding box and, with AutoUpdate on, rerun the preview. Metafile property events restart a 100
 * ms one-shot timer, so a burst of events rebuilds the preview once. The element to project
 * arrives as a dialog parameter, and the placement and settings go back to the caller as result
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using GlmSharp;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Events;
using Prism.Services.Dialogs;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement.GUI;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Solid;
using OBNELIN.Shared;
using OBNELIN.Shared.GUI;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    public partial class ProjectVectorGraphicViewModel : BaseDialogAwareViewModel
    {
        #region Fields

        private double _defaultZ;
        private BaseMarkableSolid _solid;
        private PluginSettingsView _pluginView;
        private bool _isEmpty = true;
        private int _tabIndex;
        private double _solidScale = 1;
        private BindablePoint _solidOffset = new BindablePoint() ;
        private BindablePoint _solidRotation = new BindablePoint() ;
        private BaseMarkableVectorGraphic _vg;
        private object _solidView;
        private double _maxLength = 1000.0;
        private bool _autoUpdate;
        private bool _useTop = true;
        private readonly MarkerAPI _markerAPI;

        #endregion

        /// <summary>
        /// Combines uniform scale, rotation and offset into one matrix; with SolidScale 2, the
        /// scale vector is (2, 2, 2).
        /// </summary>
        public dmat4 Transformation => Utils.GetTransformation(new dvec3( SolidScale ),SolidRotation.ToDvec3(),SolidOffset.ToDvec3());
        public double DefaultZ
        {
            get => _defaultZ;
            set => SetProperty( ref _defaultZ, value );
        }
  
        public double MaxLength
        {
            get => _maxLength;
            set => SetProperty( ref _maxLength, value );
        }

        public bool UseTop
        {
            get => _useTop;
            set => SetProperty( ref _useTop, value );
        }

        public bool AutoUpdate
        {
            get => _autoUpdate;
            set {
                // A preview is requested only when the stored value was true and the new value
                // differs from it.
                bool changed = _autoUpdate && value != _autoUpdate;
                SetProperty( ref _autoUpdate, value );
                if( changed )
                    UpdateProjectionPreview();
            }
        }

        public JobElementHolder JobElementHolder { get; set; }
        public BaseMarkableSolid Solid
        {
            get => _solid;
            set => _solid = value;
        }

        public ICommand ImportCommand { get; }
        public ICommand PreviewCommand { get; }
        public ICommand SetCameraCommand { get; }
        public ICommand ResetCommand { get; }

        public Action Render { get; set; }
        public Action<CameraView> SetCamera { get; set; }
      

        /// <summary>
        /// Reads through to the solid's facet list each time, so it follows whatever the solid
        /// currently holds.
        /// </summary>
        public IList<Facet> Facets => Solid.Facets;

        public bool IsEmpty
        {
            get => _isEmpty;
            set => SetProperty( ref _isEmpty, value );
        }

        public int TabIndex
        {
            get => _tabIndex;
            set => SetProperty( ref _tabIndex, value );
        }

        public double SolidScale
        {
            get => _solidScale;
            set {
                // The comparison runs before SetProperty stores the new value; afterwards it would
                // always be equal.
                bool changed = _autoUpdate && value != _solidScale;
                SetProperty( ref _solidScale, value );
                if( changed )
                    UpdateProjectionPreview( );
                // The bounding box is recomputed on every assignment, whether or not AutoUpdate is
                // on.
                UpdateBoundingBox();
            }
        }

        public BindablePoint SolidRotation
        {
            get => _solidRotation;
            set => SetProperty( ref _solidRotation, value );
        }

        public BindablePoint SolidOffset
        {
            get => _solidOffset;
            set => SetProperty( ref _solidOffset, value );
        }

        public object SolidView
        {
            get => _solidView;
            set => SetProperty( ref _solidView, value );
        }

        public BaseMarkableVectorGraphic VectorPreview
        {
            get => _vg;
            set => _vg = value;
        }
        public JobDefinition JobDefinition { get; }
        private BindablePoint _min;
        private BindablePoint _max;
        private BindablePoint _center;
        private BindablePoint _size;
        private Timer _updateTimer;
        /// <summary>
        /// Debounces event bursts: stopping and starting the timer pushes its single Elapsed call
        /// another 100 ms into the future.
        /// </summary>
        private void OnMetafileCommandPropertiesChanged()
        {
            if( !_autoUpdate )
                return;
            _updateTimer.Stop( );
            _updateTimer.Start( );
        }

        public BindablePoint Min
        {
            get => _min;
            set => SetProperty( ref _min, value );
        }

        public BindablePoint Max
        {
            get => _max;
            set => SetProperty( ref _max, value );
        }

        public BindablePoint Center
        {
            get => _center;
            set => SetProperty( ref _center, value );
        }

        public BindablePoint Size
        {
            get => _size;
            set => SetProperty( ref _size, value );
        }

        public ProjectVectorGraphicViewModel(IDictionary<Type, IDictionary<Type, Metadata>> pluginMap , MarkerAPI markerAPI, JobDefinitionService jobDefinitionService,IEventAggregator eventAggregator)
        {
       
            // A local function builds the plug-in through the job element manager, so it arrives
            // with its configuration and logger.
            _solid = CreatePlugin<BaseMarkableSolid>( GetPluginType<BaseMarkableSolid>( ), markerAPI );
            _pluginView = _solid.ShowUI( "projection" );
            SolidView = ( _pluginView.CustomSettingsView as JobElementSettingsHolderView )?.SettingsView;
            _solidOffset.PointChanged += OnPointChanged;
            _solidRotation.PointChanged += OnPointChanged;
            ImportCommand = new DelegateCommand( Import );
            PreviewCommand = new DelegateCommand( () => UpdateProjectionPreview( ) );
            // A null parameter falls back to the enum's default value, CameraView.Top.
            SetCameraCommand = new DelegateCommand<CameraView?>( x => SetCamera?.Invoke( x.GetValueOrDefault( ) ) );
            ResetCommand = new DelegateCommand<BindablePoint>( ResetTrafo );
            _markerAPI = markerAPI;
            JobDefinition = jobDefinitionService.ActiveJobDefinition;
            eventAggregator.GetEvent<MetafileCommandPropertiesChangedEvent>( ).Subscribe( OnMetafileCommandPropertiesChanged );
            _updateTimer = new Timer()
            {
                Interval = 100, 
                AutoReset = false,
            };
            // Elapsed is raised off the UI thread, so the preview is built here but Render is sent
            // to the dispatcher.
            _updateTimer.Elapsed += (a,b) => UpdateProjectionPreview(true);
            
            // The job element manager creates the plug-in, so it comes with its configuration and logger.
            T CreatePlugin<T>(Type pluginType, MarkerAPI api) where T : BaseJobElement => (T)api.JobElementManager.Create(pluginType);

            Type GetPluginType<T>()
            {
                // Searches every inner dictionary in turn and returns the first key type that T
                // can be assigned from.
                foreach( var dict in pluginMap.Values )
                {
                    var solidType = dict.FirstOrDefault( x => typeof(T).IsAssignableFrom( x.Key ) ).Key;
                    if( solidType != null )
                        return solidType;
                }

                // Reached when no plug-in implements T.
                return null;
            }
        }

        /// <summary>
        /// The reset command passes the point to zero, or null to reset the scale to 1 instead.
        /// </summary>
        private void ResetTrafo(BindablePoint point)
        {
            if( point == null )
                SolidScale = 1;
            else
                point.CopyFrom( 0,0,0 );
        }

        /// <summary>
        /// Handles changes to the offset and rotation point objects that the constructor subscribed
        /// to.
        /// </summary>
        private void OnPointChanged()
        {
            UpdateBoundingBox();
            if( _autoUpdate )
                UpdateProjectionPreview();
        }

        private void Import()
        {
            // Hands control to the plug-in's import UI before the preview is unlocked and
            // refreshed.
            _solid.ShowUICallback( _pluginView );

            IsEmpty = false;
            // Moves the dialog to its second tab once a solid is loaded.
            TabIndex = 1;
            UpdateProjectionPreview();
            UpdateBoundingBox();
        }

        private void UpdateBoundingBox()
        {
            // Measures the solid after the current transformation, so scale, rotation and offset
            // all change the box.
            var box = Solid.GetBoundingBox( Transformation );
            if( box == null )
                throw new Exception( "No .stl file loaded, projection will be flat." );
            Min= box.MinMinMin.ToBindablePoint();
            Max= box.MaxMaxMax.ToBindablePoint();
            Size = box.Size.ToBindablePoint();
            Center=box.Center.ToBindablePoint();
        }

        /// <summary>
        /// Does nothing until the view has assigned Render. JobElementHolder must already be set
        /// from the dialog parameters.
        /// </summary>
        internal void UpdateProjectionPreview(bool callDispatcher=false )
        {
            if( Render == null )
                return;
            // Serialises timer-thread and UI-thread runs, which both replace _vg and project into
            // it.
            lock( Render )
            {
                // Works on a clone, so projecting never alters the job element the caller passed
                // in.
                var holder = _markerAPI.JobElementManager.Clone( JobElementHolder );
                _vg = holder.JobElement as BaseMarkableVectorGraphic;
                // Persistent vector graphics skip the rebuild from their model matrix; all others
                // are regenerated before projection.
                if( !( _vg is BaseMarkablePersistentVectorGraphic ) )
                    _vg.Rebuild( _vg.MarkableConfiguration.ModelMatrix );
                // The source element's model matrix places the graphic, and Transformation places
                // the solid. DefaultZ, MaxLength and UseTop come from the dialog fields.
                _vg.VectorGraphicEngine.ProjectOnSurface( _solid.Facets, JobElementHolder.MarkableConfiguration.ModelMatrix, Transformation, DefaultZ, MaxLength, _vg.MarkerProfile.MarkingMode, UseTop, 500, 100 );
              
                if( callDispatcher )
                    Application.Current.Dispatcher.BeginInvoke( Render );
                else
                    Render?.Invoke( );
            }
        }

        /// <summary>
        /// Without a "JobElementHolder" parameter the property keeps its previous value.
        /// </summary>
        public override void DoOnDialogOpened( IDialogParameters parameters )
        {
            if( parameters.TryGetValue( "JobElementHolder", out JobElementHolder parameterVal ) )
               JobElementHolder = parameterVal;
        }

        /// <summary>
        /// The caller reads these keys to apply the same projection that the preview showed.
        /// </summary>
        protected override void AppendResultParameters( IDialogParameters dialogParameters )
        {
           
            dialogParameters.Add( "Transformation", Transformation );
            dialogParameters.Add( "DefaultZ", DefaultZ );
            dialogParameters.Add( "Facets", Facets );
            dialogParameters.Add( "MaxLength", MaxLength );
            dialogParameters.Add( "UseTop", UseTop );
        }
    }
}

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    /// <summary>The directions the 3D preview's camera can be set to look from.</summary>
    public enum CameraView
    {
        /// <summary>
        /// Top is the value used when the camera command receives null.
        /// </summary>
        Top,
        Bottom,
        Left,
        Right,
        Back,
        Front
    }
}
