/*
 * Builds a grid of copies of an imported job so that one marking parameter steps along the columns
 * and another along the rows, then writes the grid into the active job. An import (LoadJob, or
 * DoLoadJob for the already active job) keeps the active job definition as the base, merges its
 * pen sets into _topPenSet and fills PensX and PensY with the pen numbers its vector graphics use.
 * Each axis is set to a pen property or a filling property (Pitch or Padding), with a start value
 * and a step. The IsPenX/IsPenY and SelectedPropertyX/Y setters and the pen selection handlers
 * check the two axes against each other and set IsValid and ValidationMessage. DoAction calls
 * ExportAsJob for action index 0 or 2; settings can be kept as templates under the
 * "ParameterFinders" configuration, and recent imports under "Gui".
 */
using GlmSharp;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.Job;
using JobElementExecutor = OBNELIN.Marker.Job.Executor.JobElementExecutor;
using OBNELIN.Marker.Job.Executor;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using MahApps.Metro.Controls.Dialogs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.InternalPlugin.JobElements;
using OBNELIN.Marker.InternalPlugin.JobExecutors;
using OBNELIN.Marker.Plugin;
using OBNELIN.Shared;
using Point = GlmSharp.dvec3;

namespace OBNELIN.Marker.GUI.Main.Views
{
    /// <summary>
    /// Dialog view model; most state is plain bindable properties, but several setters have side
    /// effects on the other axis, so the order in which properties are assigned matters.
    /// </summary>
    public class ParameterFinderViewModel : BaseDialogAwareViewModel
    {
        private readonly JobDefinitionService _jobDefinitionService;
        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogCoordinator _dialogCoordinator;
        private readonly MarkerAPI _markerAPI;
        /// <summary>
        /// Set by DoLoadJob to the job definition that was active at import, and cleared at the
        /// start of LoadJob; ExportAsJob throws while it is null. Each grid cell is a save-and-load
        /// copy of this definition.
        /// </summary>
        private JobDefinition _baseJobDefinition;
        private string _importPath;
        private string _exportJobName;

        private bool _shouldCenterJob;
        /// <summary>
        /// X is the number of columns and Y the number of rows; export truncates both to int and
        /// uses 1 for each when the value is null. Z is set to 1 and is not used by the grid.
        /// </summary>
        private dvec3? _size;
        /// <summary>
        /// X and Y are the distances between neighbouring cells in the job's coordinates; Z is not
        /// used. Export falls back to 50000 on both axes when null.
        /// </summary>
        private dvec3? _pitch;
        private bool _isPenX;
        private bool _isPenY;
        private bool _isValid;
        private string _validationMessage;
        /// <summary>
        /// True after an import that found at least one hatch, inset or drill filling profile.
        /// LoadTemplate forces both axes into pen mode while it is false.
        /// </summary>
        private bool _hasFillingWithPitch;


        public ObrotorDialogService DialogService { get; }

        private PropertyWrapper _selectedPropertyX;
        private PropertyWrapper _selectedPropertyY;
        /// <summary>
        /// Copy of the active job's pen set merged with its stored pen set, built by DoLoadJob. It
        /// supplies start values for pen properties and is copied into the exported job.
        /// </summary>
        private PenSet _topPenSet;

        /// <summary>
        /// The last property chosen per axis in each mode, so that switching an axis between pen
        /// and filling mode brings back the earlier choice instead of the first list entry.
        /// </summary>
        private PropertyWrapper _lastSelectedPenX;
        private PropertyWrapper _lastSelectedFillingX;
        private PropertyWrapper _lastSelectedPenY;
        private PropertyWrapper _lastSelectedFillingY;
        private double _startValueX;
        private double _deltaValueX;
        private double _startValueY;
        private double _deltaValueY;
        private bool _isLoadEnabled;

        public string ImportPath
        {
            get => _importPath;
            set => SetProperty(ref _importPath, value);
        }

        public string ExportJobName
        {
            get => _exportJobName;
            set => SetProperty(ref _exportJobName, value);
        }

        public bool ShouldCenterJob
        {
            get => _shouldCenterJob;
            set => SetProperty(ref _shouldCenterJob, value);
        }

        public dvec3? Size
        {
            get => _size;
            set => SetProperty(ref _size, value);
        }

        public dvec3? Pitch
        {
            get => _pitch;
            set => SetProperty(ref _pitch, value);
        }

        public bool HasFillingWithPitch
        {
            get => _hasFillingWithPitch;
            private set => SetProperty(ref _hasFillingWithPitch, value);
        }

        public bool IsValid
        {
            get => _isValid;
            set => SetProperty(ref _isValid, value);
        }

        public string ValidationMessage
        {
            get => _validationMessage;
            set => SetProperty(ref _validationMessage, value);
        }

        /// <summary>
        /// Switching modes swaps the axis property between the two lists, then rechecks validity:
        /// both axes in filling mode is invalid, and so is the same pen property on both axes, here
        /// regardless of which pens are ticked.
        /// </summary>
        public bool IsPenX
        {
            get => _isPenX;
            set
            {
                // Despite its name this holds whether the value changes, and it must be read
                // before SetProperty overwrites the field.
                var oldValue = _isPenX != value;
                SetProperty(ref _isPenX, value);
                // Reset before the checks below; the SelectedPropertyX setter run on a mode change
                // may set its own result, which the checks below can still override.
                IsValid = true;
                // Example: switching X from pen to filling with no earlier filling choice selects
                // FillingProperties[0], which is Pitch; switching back restores the remembered pen
                // property or LaserPower.
                if (oldValue)
                    SelectedPropertyX = !value ? _lastSelectedFillingX ?? FillingProperties[0] : _lastSelectedPenX ?? PenProperties[0];
                if (!value && !IsPenY)
                {
                    IsValid = false;
                    ValidationMessage = "The filling is used for both axes.\nPlease select a pen.";
                }
                else if (value && IsPenY && _selectedPropertyX != null && _selectedPropertyX == _selectedPropertyY)
                {
                    IsValid = false;
                    ValidationMessage = "The pen property is used for both axes.\nPlease select a different property.";
                }
            }
        }

        /// <summary>
        /// Mirror of IsPenX for the Y axis, with the same two checks written from the Y side.
        /// </summary>
        public bool IsPenY
        {
            get => _isPenY;
            set
            {
                var oldValue = _isPenY != value;
                SetProperty(ref _isPenY, value);
                IsValid = true;
                if (oldValue)
                    SelectedPropertyY = !value ? _lastSelectedFillingY ?? FillingProperties[0] : _lastSelectedPenY ?? PenProperties[0];
                if (!value && !IsPenX)
                {
                    IsValid = false;
                    ValidationMessage = "The filling is used for both axes.\nPlease select a pen.";
                }
                else if (value && IsPenX && _selectedPropertyY != null && _selectedPropertyY == _selectedPropertyX)
                {
                    IsValid = false;
                    ValidationMessage = "The pen property is used for both axes.\nPlease select a different property.";
                }
            }
        }

        /// <summary>
        /// In pen mode the choice is remembered and the start value is read from the first ticked
        /// pen in PensX, or from the first listed pen when none is ticked. In filling mode the
        /// start value is reset to 1000.0. The conflict check here also needs at least one pen
        /// ticked on both axes, via HasCommonPens.
        /// </summary>
        public PropertyWrapper SelectedPropertyX
        {
            get => _selectedPropertyX;
            set
            {
                SetProperty(ref _selectedPropertyX, value);
                IsValid = true;
                if (IsPenX)
                {
                    _lastSelectedPenX = value;
                    if(_topPenSet != null && PensX.Any())
                    {
                        var selected = PensX.FirstOrDefault(x => x.IsSelected);
                        // The pen is combined with the merged default pen through
                        // InheritValuesFrom before reading; the cast below needs the named
                        // property to yield a double, or it throws.
                        var pen = _topPenSet[(selected ?? PensX.First()).Value].InheritValuesFrom(_topPenSet.DefaultPen);
                        StartValueX = (double)pen.GetPropertyValue(value.PropertyName)!;
                    }
                }
                else
                {
                    _lastSelectedFillingX = value;
                    StartValueX = 1000.0;
                }
                // Unlike the IsPenX check, this only flags a conflict when the two axes share a
                // ticked pen number, so the same property on disjoint pens stays valid.
                if (IsPenY && value == SelectedPropertyY && HasCommonPens())
                {
                    IsValid = false;
                    ValidationMessage = "This pen property is already used for the other axis.\nPlease select a different property or a different pen.";
                }
            }
        }

        /// <summary>
        /// Mirror of SelectedPropertyX for the Y axis, reading the start value from PensY.
        /// </summary>
        public PropertyWrapper SelectedPropertyY
        {
            get => _selectedPropertyY;
            set
            {
                SetProperty(ref _selectedPropertyY, value);
                IsValid = true;
                if (IsPenY)
                {
                    _lastSelectedPenY = value;
                    if (_topPenSet != null && PensY.Any())
                    {
                        var selected = PensY.FirstOrDefault(x => x.IsSelected);
                        var pen = _topPenSet[(selected ?? PensY.First()).Value].InheritValuesFrom(_topPenSet.DefaultPen);
                        StartValueY = (double)pen.GetPropertyValue(value.PropertyName)!;
                    }
                }
                else
                {
                    _lastSelectedFillingY = value;
                    StartValueY = 1000.0;
                }
                if (IsPenX && value == SelectedPropertyX && HasCommonPens())
                {
                    IsValid = false;
                    ValidationMessage = "This pen property is already used for the other axis.\nPlease select a different property or a different pen.";
                }
            }
        }
        /// <summary>
        /// Value used for column 0; column i gets StartValueX + i * DeltaValueX. Example: start 20,
        /// delta 5 and three columns give 20, 25 and 30.
        /// </summary>
        public double StartValueX
        {
            get => _startValueX;
            set => SetProperty(ref _startValueX, value);
        }


        public double DeltaValueX
        {
            get => _deltaValueX;
            set => SetProperty(ref _deltaValueX, value);
        }

        /// <summary>
        /// Value used for row 0; row j gets StartValueY + j * DeltaValueY.
        /// </summary>
        public double StartValueY
        {
            get => _startValueY;
            set => SetProperty(ref _startValueY, value);
        }

        public double DeltaValueY
        {
            get => _deltaValueY;
            set => SetProperty(ref _deltaValueY, value);
        }

        public bool IsLoadEnabled
        {
            get => _isLoadEnabled;
            set => SetProperty(ref _isLoadEnabled, value);
        }

        /// <summary>
        /// Most recent first; LoadJob moves a reopened path to the front and keeps at most 10
        /// entries, and DoLoadJob writes the list to the "Gui" configuration.
        /// </summary>
        public ObservableCollection<string> LastUsedVectorGraphics { get; } = new();

        /// <summary>
        /// Mirror of the stored "ParameterFinders" list; RefreshTemplates reloads it from storage.
        /// </summary>
        public ObservableCollection<ParameterFinderSetting> Templates { get; } = new();

        /// <summary>
        /// PropertyName must match a pen property understood by GetPropertyValue and
        /// SetPropertyValue. Order matters: index 0 is the default for X and index 1 for Y.
        /// </summary>
        public ObservableCollection<PropertyWrapper> PenProperties { get; } = new();
        /// <summary>
        /// Only Pitch and Padding are handled by the filling branch of ExportAsJob; another name
        /// would set nothing.
        /// </summary>
        public ObservableCollection<PropertyWrapper> FillingProperties { get; } = new();

        public ObservableCollection<SelectableInteger> PensX { get; } = new();
        public ObservableCollection<SelectableInteger> PensY { get; } = new();

        public ICommand ImportRecentJobElementCommand { get; }
        public ICommand ImportJobElementCommand { get; }
        public ICommand LoadTemplateCommand { get; }
        public ICommand SaveTemplateCommand { get; }
        public ICommand DeleteTemplateCommand { get; }
        public ICommand RefreshTemplatesCommand { get; }

        /// <summary>
        /// A selectable parameter: the name used for reading and writing the value, the text shown,
        /// and a scale factor. The constructor sets Scale to 1 for entries that give none; ToString
        /// returns the name.
        /// </summary>
        public class PropertyWrapper : BindableBase
        {
            private string _propertyName;
            private string _propertyLabel;
            private double _scale;

            public string PropertyName
            {
                get => _propertyName;
                set => SetProperty(ref _propertyName, value);
            }

            public string PropertyLabel
            {
                get => _propertyLabel;
                set => SetProperty(ref _propertyLabel, value);
            }

            public double Scale
            {
                get => _scale;
                set => SetProperty(ref _scale, value);
            }

            public PropertyWrapper()
            {
                Scale = 1;
            }

            public override string ToString()
            {
                return PropertyName;
            }
        }

        /// <summary>
        /// A pen number with a tick box and a label of pen names. DoLoadJob hooks SelectionChanged
        /// to ValidatePensX or ValidatePensY.
        /// </summary>
        public class SelectableInteger : BindableBase
        {
            public event Action SelectionChanged;

            private bool _isSelected;
            private int _value;
            private string _label;

            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    // SelectionChanged is raised on every assignment, even when the value does not
                    // change, because the SetProperty result is ignored.
                    SetProperty(ref _isSelected, value);
                    OnSelectionChanged();
                }
            }

            public int Value
            {
                get => _value;
                set => SetProperty(ref _value, value);
            }

            public string Label
            {
                get => _label;
                set => SetProperty(ref _label, value);
            }

            private void OnSelectionChanged()
            {
                SelectionChanged?.Invoke();
            }
        }

        /// <summary>
        /// Builds both property lists, sets pen mode on both axes with LaserPower on X and
        /// LaserFrequency on Y, a 2 by 2 grid with pitch 50000 and centring on, then loads recent
        /// imports and templates from configuration.
        /// </summary>
        public ParameterFinderViewModel(JobDefinitionService jobDefinitionService, IEventAggregator eventAggregator, IDialogCoordinator dialogCoordinator, MarkerAPI markerAPI, ObrotorDialogService dialogService)
        {
            _jobDefinitionService = jobDefinitionService;
            _eventAggregator = eventAggregator;
            _dialogCoordinator = dialogCoordinator;
            _markerAPI = markerAPI;
            DialogService = dialogService;

            // A missing resource, or no running Application, gives an empty unit, and the label
            // then gets no suffix; otherwise the label becomes the resource text, a space and the
            // unit.
            var powerUnit = (string)Application.Current?.TryFindResource("PowerUnit") ?? string.Empty;
            var speedUnit = (string)Application.Current?.TryFindResource("SpeedUnit") ?? string.Empty;

            var strLaserPower = GUIResources.ParameterLaserPower ?? "";
            var strMarkSpeed = GUIResources.ParameterMarkSpeed ?? "";
            var strJumpSpeed = GUIResources.ParameterJumpSpeed ?? "";
            if (!string.IsNullOrWhiteSpace(powerUnit))
            {
                strLaserPower += " " + powerUnit;
            }

            if (!string.IsNullOrWhiteSpace(speedUnit))
            {
                strMarkSpeed += " " + speedUnit;
                strJumpSpeed += " " + speedUnit;
            }

            PenProperties.Clear();
            PenProperties.Add(new PropertyWrapper() { PropertyName = "LaserPower", PropertyLabel = strLaserPower, Scale = 100.0 });
            PenProperties.Add(new PropertyWrapper() { PropertyName = "LaserFrequency", PropertyLabel = GUIResources.ParameterLaserFrequencyKHz ?? "", Scale = 1000.0 });
            PenProperties.Add(new PropertyWrapper() { PropertyName = "LmWidth", PropertyLabel = GUIResources.ParameterLaserPulseWidthµs ?? "" });
            PenProperties.Add(new PropertyWrapper() { PropertyName = "MarkSpeed", PropertyLabel = strMarkSpeed });
            PenProperties.Add(new PropertyWrapper() { PropertyName = "JumpSpeed", PropertyLabel = strJumpSpeed });
            PenProperties.Add(new PropertyWrapper() { PropertyName = "MarkDelay", PropertyLabel = GUIResources.ParameterMarkDelay ?? "" });
            PenProperties.Add(new PropertyWrapper() { PropertyName = "JumpDelay", PropertyLabel = GUIResources.ParameterJumpDelay ?? "" });
            PenProperties.Add(new PropertyWrapper() { PropertyName = "PolyDelay", PropertyLabel = GUIResources.ParameterPolyDelay ?? "" });
            PenProperties.Add(new PropertyWrapper() { PropertyName = "LaserOnDelay", PropertyLabel = GUIResources.ParameterLaserOnDelay ?? "" });
            PenProperties.Add(new PropertyWrapper() { PropertyName = "LaserOffDelay", PropertyLabel = GUIResources.ParameterLaserOffDelay ?? "" });
            PenProperties.Add(new PropertyWrapper() { PropertyName = "SkyWritingExtensionTime", PropertyLabel = GUIResources.ParameterSkywritingExtensionTimeµs ?? "" });
            PenProperties.Add(new PropertyWrapper() { PropertyName = "SecondaryPower", PropertyLabel = GUIResources.ParameterLaserSecondaryPower ?? "", Scale = 100.0 });

            FillingProperties.Clear();
            FillingProperties.Add(new PropertyWrapper() { PropertyName = "Pitch", PropertyLabel = GUIResources.Pitchmm, Scale = 0.001 });
            FillingProperties.Add(new PropertyWrapper() { PropertyName = "Padding", PropertyLabel = GUIResources.Offsetmm, Scale = 0.001 });

            // Axes are set through backing fields, so the setters' validation and start value
            // lookup, which need PensX and PensY, do not run during construction.
            IsValid = true;
            _isPenX = true;
            _isPenY = true;
            _selectedPropertyX = PenProperties[0];
            _selectedPropertyY = PenProperties[1];

            ImportRecentJobElementCommand = new DelegateCommand<string>(ImportRecentJobElement);
            ImportJobElementCommand = new DelegateCommand(ImportJobElement);
            LoadTemplateCommand = new DelegateCommand<ParameterFinderSetting>(LoadTemplate);
            SaveTemplateCommand = new DelegateCommand(SaveTemplate);
            DeleteTemplateCommand = new DelegateCommand<ParameterFinderSetting>(DeleteTemplate);
            RefreshTemplatesCommand = new DelegateCommand(RefreshTemplates);

            Size = new dvec3(2, 2, 1);
            Pitch = new dvec3(50000, 50000, 0);
            ShouldCenterJob = true;

            // A missing "Gui" configuration falls back to a new GuiConfiguration.
            var configuration = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui") ?? new GuiConfiguration();
            LastUsedVectorGraphics.AddRange(configuration.LastUsedParameterFinderImports);

            RefreshTemplates();
        }

        /// <summary>
        /// Asks for confirmation; action index 0 is taken as yes. Templates are matched by name,
        /// and the first match is removed before the whole list is stored and reloaded.
        /// </summary>
        private void DeleteTemplate(ParameterFinderSetting template)
        {
            DialogService.ShowSimpleDialog("GeneralDialog", GUIResources.Confirmation, "Delete this template?", result =>
            {
                if (result.Parameters.TryGetValue("SelectedActionIndex", out int index) && index == 0)
                {
                    // With no match this is null; Remove then does nothing and the unchanged list
                    // is stored again.
                    var templateToRemove = Templates.FirstOrDefault(localTemplate => localTemplate.TemplateName == template.TemplateName);

                    Templates.Remove(templateToRemove);
                    _markerAPI.ConfigurationManager.SaveConfiguration(Templates.ToList(), "ParameterFinders");

                    RefreshTemplates();
                    IsLoadEnabled = Templates.Any();
                }
            }, ConfirmationType.YesNo);
        }

        /// <summary>
        /// A missing "ParameterFinders" entry is treated as an empty list, and loading is enabled
        /// only when at least one template exists.
        /// </summary>
        private void RefreshTemplates()
        {
            var templates = _markerAPI.ConfigurationManager.LoadConfiguration<IList<ParameterFinderSetting>>("ParameterFinders") ?? new List<ParameterFinderSetting>();

            Templates.Clear();

            if(templates.Any()) Templates.AddRange(templates);

            IsLoadEnabled = templates.Any();
        }

        /// <summary>
        /// Writes mode and property through backing fields first, so no setter runs on a half
        /// applied template, then raises change notifications and assigns each property to itself
        /// to run its setter logic with the final values.
        /// </summary>
        private void LoadTemplate(ParameterFinderSetting template)
        {
            this.ShouldCenterJob = template.ShouldCenterJob;
            // The stored Size is an integer pair; Z is set to 1 to match the constructor default.
            this.Size = new dvec3((dvec2)template.Size, 1);
            this.Pitch = new dvec3(template.Pitch, 0);

            // Without a pitch-bearing filling in the imported job, filling mode has nothing to act
            // on, so pen mode is set no matter what the template says.
            this._isPenX = template.IsPenX || !this.HasFillingWithPitch;
            this._isPenY = template.IsPenY || !this.HasFillingWithPitch;

            var properties = this.IsPenX ? this.PenProperties : this.FillingProperties;
            // A property name not found in the chosen list falls back to its first entry.
            this._selectedPropertyX = properties.FirstOrDefault(x => x.PropertyName == template.SelectedPropertyX) ?? properties[0];

            properties = this.IsPenY ? this.PenProperties : this.FillingProperties;
            // The Y fallback is index 1 in pen mode, LaserFrequency, so it differs from the X
            // fallback; in filling mode it is index 0.
            this._selectedPropertyY = properties.FirstOrDefault(x => x.PropertyName == template.SelectedPropertyY) ?? properties[this.IsPenY ? 1 : 0];

            this.StartValueX = template.StartValueX;
            this.StartValueY = template.StartValueY;
            this.DeltaValueX = template.DeltaValueX;
            this.DeltaValueY = template.DeltaValueY;

            this.RaisePropertyChanged(nameof(this.IsPenX));
            this.RaisePropertyChanged(nameof(this.IsPenY));
            this.RaisePropertyChanged(nameof(this.SelectedPropertyX));
            this.RaisePropertyChanged(nameof(this.SelectedPropertyY));
            // Self-assignment runs the setters, which rerun validation and update the remembered
            // choices for the final modes.
            this.IsPenX = this.IsPenX;
            this.IsPenY = this.IsPenY;
            this.SelectedPropertyX = this.SelectedPropertyX;
            this.SelectedPropertyY = this.SelectedPropertyY;
        }

        /// <summary>
        /// Asks for a name in a modal input; an empty or whitespace answer saves nothing. An
        /// existing name needs confirmation, where action index 0 means yes.
        /// </summary>
        private void SaveTemplate()
        {
            var templateName = _dialogCoordinator.ShowModalInputExternal(this, string.Empty, GUIResources.Templatename, new MetroDialogSettings { DefaultText = "" });

            if (!string.IsNullOrWhiteSpace(templateName))
            {
                if (Templates.Any(x => x.TemplateName == templateName))
                {
                    DialogService.ShowSimpleDialog("GeneralDialog", GUIResources.Confirmation, string.Format(GUIResources.Overridetemplateholder0, templateName), x =>
                    {
                        if (x.Parameters.TryGetValue("SelectedActionIndex", out int index) && index == 0)
                        {
                            SaveTemplateInner();
                        }
                    }, ConfirmationType.YesNo);
                }
                else
                    SaveTemplateInner();
            }

            void SaveTemplateInner()
            {
                // Size is stored truncated to integers, with 2 by 2 when null; Pitch keeps X and Y
                // only, with 50000 on both when null.
                var template = new ParameterFinderSetting()
                {
                    TemplateName = templateName,
                    ShouldCenterJob = this.ShouldCenterJob,
                    Size = this.Size is null ? new ivec2(2, 2) : new ivec2((int)this.Size.Value.x, (int)this.Size.Value.y),
                    Pitch = this.Pitch is null ? new dvec2(50000) : this.Pitch.Value.xy,
                    IsPenX = this.IsPenX,
                    IsPenY = this.IsPenY,
                    SelectedPropertyX = this.SelectedPropertyX.PropertyName,
                    SelectedPropertyY = this.SelectedPropertyY.PropertyName,
                    StartValueX = this.StartValueX,
                    StartValueY = this.StartValueY,
                    DeltaValueX = this.DeltaValueX,
                    DeltaValueY = this.DeltaValueY,
                };

                // Reloads from storage before appending, so the saved list is the stored one plus
                // this template. A same-named template already stored is replaced.
                RefreshTemplates();

                // ToList is needed because the collection is changed while the matches are
                // removed.
                foreach (var existing in Templates.Where(x => x.TemplateName == templateName).ToList())
                    Templates.Remove(existing);
                Templates.Add(template);
                _markerAPI.ConfigurationManager.SaveConfiguration(Templates.ToList(), "ParameterFinders");
                // Enabled directly because the list now holds at least the new template.
                IsLoadEnabled = true;
            }
        }

        /// <summary>
        /// Action indices 0 and 2 export the grid before the base action runs; other indices only
        /// run the base action. An invalid axis setup throws before anything is exported.
        /// </summary>
        protected override Task<bool> DoAction()
        {
            switch (SelectedActionIndex)
            {
                case 0:
                case 2:
                    if (!IsValid)
                        throw new ApplicationException("There are conflicting properties in both axes. Please fix this first before proceeding.");
                    ExportAsJob();
                    break;
            }

            return base.DoAction();
        }

        /// <summary>
        /// True when a pen number is ticked on both axes. Example: X has pens 1 and 3 ticked and Y
        /// has pen 3, so the result is true; nothing ticked on either side gives false.
        /// </summary>
        private bool HasCommonPens()
        {
            return new HashSet<int>(PensY.Where(x => x.IsSelected).Select(x => x.Value)).Intersect(PensX.Where(x => x.IsSelected).Select(x => x.Value)).Any();
        }

        /// <summary>
        /// SelectionChanged handler for PensX items. A shared ticked pen with the same pen property
        /// on both axes marks the setup invalid.
        /// </summary>
        private void ValidatePensX()
        {
            if (IsPenX && IsPenY && _selectedPropertyY != null && _selectedPropertyY == _selectedPropertyX && HasCommonPens())
            {
                IsValid = false;
                ValidationMessage = "The pen property is used for both axes.\nPlease select a different property or a different pen.";
            }
            else
            {
                // Self-assignment reruns the setter so the start value follows the tick state:
                // ticking pen 2 as the first ticked pen makes StartValueX that pen's value for the
                // selected property.
                SelectedPropertyX = SelectedPropertyX;
                IsValid = true;
            }
        }

        private void ValidatePensY()
        {
            if (IsPenX && IsPenY && _selectedPropertyY != null && _selectedPropertyY == _selectedPropertyX && HasCommonPens())
            {
                IsValid = false;
                ValidationMessage = "The pen property is used for both axes.\nPlease select a different property or a different pen.";
            }
            else
            {
                SelectedPropertyY = SelectedPropertyY;
                IsValid = true;
            }
        }

        /// <summary>
        /// An empty path means the job that is active now: it is used as is, without the reset and
        /// open event of LoadJob, and shown with an "(active)" suffix.
        /// </summary>
        private void ImportRecentJobElement(string recentFilePath)
        {
            if (string.IsNullOrWhiteSpace(recentFilePath))
            {
                var activeJobDefinition = _jobDefinitionService.ActiveJobDefinition;
                DoLoadJob($"{activeJobDefinition.Label} (active)");
            }
            else
                LoadJob(recentFilePath);
        }

        /// <summary>
        /// Opens a file dialog for .rg jobs starting at the last used job path; cancelling returns
        /// an empty selection and nothing is loaded.
        /// </summary>
        private void ImportJobElement()
        {
            var configuration = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui") ?? new GuiConfiguration();
            var lastJobPath = configuration.GetLastUsedJobPathIfExisting();
            var filePaths = DialogService.ShowOpenFileDialog(GUIResources.Savejobfile, string.Empty, ".rg", lastJobPath, "OBROTOR|*.rg", false, false);

            if (!filePaths.Any()) return;
            LoadJob(filePaths.First());
        }

        private void LoadJob(string filePath)
        {
            // Removing the path here and inserting it at the front later moves a reopened file to
            // the top instead of listing it twice.
            if (!string.IsNullOrWhiteSpace(filePath)) LastUsedVectorGraphics.Remove(filePath);

            _baseJobDefinition = null;
            ImportPath = string.Empty;
            HasFillingWithPitch = false;
            // Restores the remembered pen property of an axis in pen mode; an axis in filling mode
            // gets the default pen property, since both axes are put into pen mode next and
            // HasFillingWithPitch was just cleared.
            _selectedPropertyX = IsPenX && _lastSelectedPenX != null ? _lastSelectedPenX : PenProperties[0];
            _selectedPropertyY = IsPenY && _lastSelectedPenY != null ? _lastSelectedPenY : PenProperties[1];
            _isPenX = _isPenY = true;

            // DoLoadJob reads whatever job definition the service reports as active after this
            // event is published.
            _eventAggregator.GetEvent<OpenJobEvent>().Publish((filePath, true));

            if (!string.IsNullOrWhiteSpace(filePath))
            {
                LastUsedVectorGraphics.Insert(0, filePath);
                // With ten entries the insert makes eleven, and the entry at index 10, the oldest,
                // is dropped.
                if (LastUsedVectorGraphics.Count > 10)
                    LastUsedVectorGraphics.RemoveAt(10);
            }

            DoLoadJob(filePath);

            // Notifications for the mode fields set directly above, raised after DoLoadJob so the
            // view sees the final state.
            RaisePropertyChanged(nameof(IsPenX));
            RaisePropertyChanged(nameof(IsPenY));
        }

        /// <summary>
        /// Walks the active job's element tree: vector graphics contribute their contour and
        /// filling pen numbers, pen names and filling profiles; flow elements are searched
        /// recursively; any other element is skipped. It then rebuilds PensX and PensY and stores
        /// the recent imports.
        /// </summary>
        private void DoLoadJob(string filePath)
        {
            var activeJobDefinition = _jobDefinitionService.ActiveJobDefinition;
            var hasVectorGraphic = false;
            _baseJobDefinition = activeJobDefinition;
            var penNumbers = new HashSet<int>();
            // Built from a new PenSet, so later changes to _topPenSet leave the job's own pen sets
            // untouched.
            _topPenSet = new PenSet().CopyFrom(activeJobDefinition.PenSet).MergeFrom(activeJobDefinition.StoredPenSet);
            _topPenSet.DefaultPen.MustHaveValue = true;
            // Every pen number known to any pen set; narrowed later to those the graphics use.
            var pens = _topPenSet.PenMap.Keys.ToHashSet();

            var penNames = new Dictionary<int, ISet<string>>();

            void RecursiveSearch(IList<JobElementHolder> jobElementHolders)
            {
                foreach (var jobElementHolder in jobElementHolders)
                {
                    switch (jobElementHolder.JobElement)
                    {
                        case BaseMarkableVectorGraphic vectorGraphic:
                            hasVectorGraphic = true;

                            // Each execution sequence uses its outline pen number, or the engine's
                            // default pen number when none is set.
                            var executionOrder = vectorGraphic.ExecutionSequences.Select(x => x.OutlinePenNumber ?? vectorGraphic.VectorGraphicEngine.DefaultPenNumber).ToList();
                            var contourPenNumbers = vectorGraphic.VectorGraphicEngine.GetPenNumbers(executionOrder).Contour;
                            penNumbers.UnionWith(contourPenNumbers);

                            // For fillings the pen falls back from the filling pen to the outline
                            // pen and then to the default pen.
                            executionOrder = vectorGraphic.ExecutionSequences.Select(x => x.FillingPenNumber ?? x.OutlinePenNumber ?? vectorGraphic.VectorGraphicEngine.DefaultPenNumber).ToList();
                            var fillingPenNumbers = vectorGraphic.VectorGraphicEngine.GetFillingPenNumbers(executionOrder);
                            penNumbers.UnionWith(fillingPenNumbers);

                            pens.AddRange(jobElementHolder.MarkableConfiguration.MarkerProfile.PenSet.PenMap.Keys);
                            var penSet = jobElementHolder.ResolvePenSet(_topPenSet);

                            // Names are collected per pen number across all graphics, so pen 3
                            // named Outer in one element and Fill in another gets the label
                            // Outer,Fill; empty names are skipped.
                            var contourFillingNumbers = penSet.PenMap.Keys.Where(x => contourPenNumbers.Contains(x) || fillingPenNumbers.Contains(x));
                            foreach (var x in contourFillingNumbers)
                            {
                                if (!penNames.ContainsKey(x))
                                    penNames.Add(x, new HashSet<string>());

                                var y = penNames[x];
                                var name = penSet[x].Name;
                                if(!string.IsNullOrWhiteSpace(name)) y.Add(name);
                            }

                            // Kept true once any graphic has a hatch, inset or drill filling,
                            // since it is ORed over all graphics.
                            HasFillingWithPitch = HasFillingWithPitch || vectorGraphic.VectorGraphicEngine.GetAllFillingProfiles().Any(x => x is HatchFillingProfile or InsetFillingProfile or DrillFillingProfile);
                            break;

                        case BaseFlowJobElement:
                            RecursiveSearch(jobElementHolder.Children.ToList());
                            break;
                    }
                }
            }

            RecursiveSearch(activeJobDefinition.JobElements.ToList());

            // Thrown after the whole walk; ImportPath is then left as LoadJob cleared it and the
            // pen lists are not rebuilt.
            if (!hasVectorGraphic) throw new ApplicationException("No vector graphic is found in the job. Please use a job that has a vector graphic.");

            ImportPath = filePath;

            // Sorted so the pen lists show in ascending order. A pen is listed only if it is both
            // used by a graphic and present in a pen map: used pens {1, 4} with known pens {1, 2,
            // 3} list only pen 1.
            var penNumbers2 = pens.ToList();
            penNumbers2.Sort();

            // Handlers are removed before the items are dropped, so old items no longer trigger
            // validation.
            foreach (var selectableInteger in PensX)
                selectableInteger.SelectionChanged -= ValidatePensX;

            this.PensX.Clear();
            // Items are created unticked and before the handler is attached, so building the list
            // runs no validation.
            this.PensX.AddRange(penNumbers2.Where(x => penNumbers.Contains(x)).Select(x =>
                new SelectableInteger()
                {
                    Value = x,
                    IsSelected = false,
                    Label = penNames.ContainsKey(x) && penNames[x].Any() ? string.Join(",", penNames[x]) : string.Empty
                })); ;
            // A single pen is ticked for the user; the handler is not attached yet, so only the
            // setter call below reads its start value.
            if (this.PensX.Count == 1)
                this.PensX[0].IsSelected = true;

            SelectedPropertyX = SelectedPropertyX;

            foreach (var selectableInteger in PensX)
                selectableInteger.SelectionChanged += ValidatePensX;

            foreach (var selectableInteger in PensY)
                selectableInteger.SelectionChanged -= ValidatePensY;

            this.PensY.Clear();
            this.PensY.AddRange(penNumbers2.Where(x => penNumbers.Contains(x)).Select(x =>
                    new SelectableInteger()
                    {
                        Value = x,
                        IsSelected = false,
                        Label = penNames.ContainsKey(x) && penNames[x].Any() ? string.Join(",", penNames[x]) : string.Empty
                    })); ;
            if (this.PensY.Count == 1)
                this.PensY[0].IsSelected = true;

            SelectedPropertyY = SelectedPropertyY;

            foreach (var selectableInteger in PensY)
                selectableInteger.SelectionChanged += ValidatePensY;

            // save the configuration
            var configuration = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui") ?? new GuiConfiguration();
            // The stored list is replaced, not merged, so it matches LastUsedVectorGraphics
            // exactly.
            configuration.LastUsedParameterFinderImports.Clear();
            configuration.LastUsedParameterFinderImports.AddRange(LastUsedVectorGraphics);
            _markerAPI.ConfigurationManager.SaveConfiguration(configuration, "Gui");
        }

        /// <summary>
        /// A null value is used by ExportAsJob to clear a property on a pen inside a group.
        /// </summary>
        internal static void SetPropertyValue(MarkerPen markerPen, string propertyName, double? value)
        {
            markerPen.SetPropertyValue(propertyName, value);
        }

        /// <summary>
        /// Fills the target job with Size.x by Size.y cells. Each cell is a fresh copy of the base
        /// job with the cell's values set on the chosen pens or filling profiles, then moved to its
        /// grid position. The target's existing elements are cleared first.
        /// </summary>
        private void ExportAsJob()
        {
            // the base objects are not created yet
            if(_baseJobDefinition is null) throw new ApplicationException("Base objects is not loaded. Please import the base objects first.");

            // When ExportJobName is set, the job with that name is requested; isDifferentJob
            // becomes true only if afterwards the active job has no path and carries that label,
            // and that job is then filled instead of a newly created one.
            bool isDifferentJob = false;
            if (!string.IsNullOrWhiteSpace(ExportJobName))
            {
                _eventAggregator.GetEvent<ChangeActiveJobFromPathEvent>().Publish((string.Empty, $"{ExportJobName}.rg"));

                if (string.IsNullOrWhiteSpace(_jobDefinitionService.ActiveJobPath) && _jobDefinitionService.ActiveJobDefinition.Label == ExportJobName)
                    isDifferentJob = true;
            }

            // Otherwise a CreateJobEvent is published and the job then reported as active receives
            // the grid.
            if (!isDifferentJob)
                _eventAggregator.GetEvent<CreateJobEvent>().Publish(false);

            var activeJobDefinition = _jobDefinitionService.ActiveJobDefinition;

            // A new job is named after ExportJobName; with no name given, ExportJobName takes the
            // new job's label.
            if (!isDifferentJob)
            {
                if (!string.IsNullOrWhiteSpace(ExportJobName))
                    activeJobDefinition.Label = ExportJobName;
                else
                    ExportJobName = activeJobDefinition.Label;
            }

            var pensX = PensX.Where(x => x.IsSelected).Select(x => x.Value).ToHashSet();
            var pensY = PensY.Where(x => x.IsSelected).Select(x => x.Value).ToHashSet();
            // Pens ticked on either axis; each of them is named after its cell on every added
            // element.
            var pens = pensX.Union(pensY).ToHashSet();

            activeJobDefinition.ClearAllJobElements();
            // The merged pen set from import becomes the target's pen set, so the pens read for
            // start values match the exported ones.
            activeJobDefinition.PenSet.CopyFrom(_topPenSet);

            var size = new ivec2((int)(this.Size?.x ?? 1), (int)(this.Size?.y ?? 1));
            var pitch = this.Pitch is null ? new dvec2(50000) : this.Pitch.Value.xy;
            var offset = dvec2.Zero;

            // Centring runs the base job once with a quick executor limited to markable and flow
            // elements and with no events, on the target's scan controllers, which replace the
            // base job's own list.
            if (this.ShouldCenterJob)
            {
                var quickJobExecutorProfile = _markerAPI.JobManager.GenerateJobExecutorProfile(typeof(QuickJobExecutor));
                quickJobExecutorProfile.Filters.Clear();
                quickJobExecutorProfile.Filters.Add(typeof(BaseMarkableJobElement));
                quickJobExecutorProfile.Filters.Add(typeof(BaseFlowJobElement));
                quickJobExecutorProfile.ExecutorOptions = JobElementExecutor.ExecutorOptions.NoEvents;
                _baseJobDefinition.ScanControllers.Clear();
                _baseJobDefinition.ScanControllers.AddRange(activeJobDefinition.ScanControllers);
        
                _markerAPI.JobManager.RunSync(_baseJobDefinition, quickJobExecutorProfile);
                
                // The union of all element bounding boxes after the run; its centre becomes the
                // offset subtracted from every cell position. With no boxes the offset stays zero.
                Cuboid bbox = null;
                foreach (var jobElementHolder in _baseJobDefinition.JobElements)
                {
                    if (jobElementHolder.TransformedBoundingBox != null)
                        bbox = ReferenceEquals(bbox, null) ? jobElementHolder.TransformedBoundingBox : bbox.UnionWith(jobElementHolder.TransformedBoundingBox);
                }

                if (bbox is not null)
                {
                    offset = bbox.Center.xy;
                }
            }

            // Half the grid extent plus the offset. Example: 3 by 2 cells with pitch 50000 give
            // (2, 1) * 50000 * 0.5 = (50000, 25000), so with zero offset the cells land at x =
            // -50000, 0, 50000 and y = -25000, 25000.
            var startPoint = (dvec2)(size - 1) * pitch * 0.5 + offset;

            for (int j = 0; j < size.y; j++)
            {
                var yValue = StartValueY + j * DeltaValueY;
                for (int i = 0; i < size.x; i++)
                {
                    var xValue = StartValueX + i * DeltaValueX;

                    JobDefinition jobDefinition;
                    // Saving and loading through a memory stream gives each cell its own job
                    // definition, whose elements can be changed and moved without touching the
                    // base or other cells.
                    using (var memoryStream = new MemoryStream())
                    {
                        _markerAPI.JobManager.SaveJob(_baseJobDefinition, memoryStream);
                        var data = _markerAPI.JobManager.LoadJob(memoryStream);

                        jobDefinition = data.JobDefinition;
                    }

                    MarkableGroup markableGroup = null;
                    JobElementHolder markableGroupJob = null;
                    var elements = jobDefinition.JobElements;
                    // Several top-level elements are wrapped in a MarkableGroup that is moved as
                    // one; a single element is added and moved directly.
                    if (elements.Count > 1)
                    {
                        markableGroup = _markerAPI.JobElementManager.Create<MarkableGroup>();
                        markableGroupJob = activeJobDefinition.AddJobElement(markableGroup);

                        // The prefix of column and row, such as 2_0_ for column 2, row 0, tells
                        // the cells apart.
                        markableGroup.PluginMetadata.ShortLabel = $"{i}_{j}_{markableGroup.PluginMetadata.ShortLabel}";

                        foreach (var penNumber in pens)
                        {
                            var markerPen = markableGroupJob.MarkableConfiguration.MarkerProfile.PenSet[penNumber];
                            markerPen.Name = markableGroupJob.JobElement.PluginMetadata.ShortLabel;

                            // The group's pens carry the stepped values; the pens of its children
                            // are cleared further down.
                            if (IsPenX && pensX.Contains(penNumber))
                                SetPropertyValue(markerPen, SelectedPropertyX.PropertyName, xValue);

                            if (IsPenY && pensY.Contains(penNumber))
                                SetPropertyValue(markerPen, SelectedPropertyY.PropertyName, yValue);
                        }
                    }

                    // Applies filling values to every vector graphic in the copy, recursing into
                    // flow elements. It does nothing when both axes are in pen mode.
                    void RescursiveSet(IReadOnlyList<JobElementHolder> jobElementHolders)
                    {
                        foreach (var jobElementHolder in jobElementHolders)
                        {
                            if (!(IsPenX && IsPenY))
                            {
                                switch (jobElementHolder.JobElement)
                                {
                                    case BaseMarkableVectorGraphic vectorGraphic:
                                        // Sets Pitch or Padding on each hatch, inset and drill
                                        // filling profile of the graphic; other profile types are
                                        // left as they are.
                                        void Perform(string propertyName)
                                        {
                                            var fillingProfiles = vectorGraphic.VectorGraphicEngine.GetAllFillingProfiles().Where(x => x is HatchFillingProfile or InsetFillingProfile or DrillFillingProfile);
                                            foreach (var fillingProfile in fillingProfiles)
                                            {
                                                switch (propertyName)
                                                {

                                                    case "Pitch":
                                                        switch (fillingProfile)
                                                        {
                                                            case HatchFillingProfile hatchFillingProfile:
                                                                // With X in pen mode the filling axis is Y, so the
                                                                // row value is used; otherwise the column value.
                                                                hatchFillingProfile.Pitch = IsPenX ? yValue : xValue;
                                                                break;
                                                            case InsetFillingProfile insetFillingProfile:
                                                                insetFillingProfile.Pitch = IsPenX ? yValue : xValue;
                                                                break;
                                                            case DrillFillingProfile drillFillingProfile:
                                                                // Drill pitch is a pair, and both components get the
                                                                // same value.
                                                                drillFillingProfile.Pitch = IsPenX ? new dvec2(yValue) : new dvec2(xValue);
                                                                break;
                                                        }
                                                        break;

                                                    case "Padding":
                                                        fillingProfile.Padding = IsPenX ? yValue : xValue;
                                                        break;
                                                }
                                            }
                                        }

                                        switch (jobElementHolder.JobElement)
                                        {
                                            case BaseMarkableVectorGraphic:
                                                // Picks the property of the axis in filling mode;
                                                // when both axes are in filling mode, X is used.
                                                Perform(!IsPenX ? SelectedPropertyX.PropertyName : SelectedPropertyY.PropertyName);
                                                break;
                                        }
                                        break;

                                    case BaseFlowJobElement:
                                        RescursiveSet(jobElementHolder.Children);
                                        break;
                                }
                            }
                        }
                    }
                    RescursiveSet(elements);   

                    foreach (var jobElementHolder in elements)
                    {                        
                        JobElementHolder newElement;
                        if (markableGroupJob is not null)
                        {
                            // The holder for the element just added is taken as the group's last
                            // child.
                            markableGroup.AddJobElement(jobElementHolder.JobElement);
                            newElement = markableGroupJob.Children.Last();
                        }
                        else
                        {
                            newElement = activeJobDefinition.AddJobElement(jobElementHolder.JobElement);
                        }

                        // Copies the configuration of the loaded copy's holder, so the new holder
                        // starts with the same pens before the cell values are written.
                        newElement.CopyConfigurationFrom(jobElementHolder);
                        newElement.JobElement.PluginMetadata.ShortLabel = $"{i}_{j}_{newElement.JobElement.PluginMetadata.ShortLabel}";

                        foreach (var penNumber in pens)
                        {
                            var markerPen = newElement.MarkableConfiguration.MarkerProfile.PenSet[penNumber];
                            markerPen.Name = newElement.JobElement.PluginMetadata.ShortLabel;

                            // Inside a group, the stepped properties are cleared on the children
                            // and kept on the group's pens. On single elements, only the pens
                            // selected for the axis get the cell value.
                            if (IsPenX && (markableGroupJob is not null || pensX.Contains(penNumber)))
                                SetPropertyValue(markerPen, SelectedPropertyX.PropertyName, markableGroupJob is not null ? null : xValue);

                            // Mirror of the X step for the Y axis, using the row value.
                            if (IsPenY && (markableGroupJob is not null || pensY.Contains(penNumber)))
                                SetPropertyValue(markerPen, SelectedPropertyY.PropertyName, markableGroupJob is not null ? null : yValue);
                        }

                        if(markableGroupJob is null)
                        {
                            // set position
                            var pos = new Point(pitch * new dvec2(i, j) - startPoint);
                            // Moves a single element to its cell: pitch * (i, j) - startPoint.
                            newElement.Translate(pos);
                        }
                    }

                    if (markableGroupJob is not null)
                    {
                        // set position
                        var pos = new Point(pitch * new dvec2(i, j) - startPoint);
                        // Moves the whole group, so its children keep their positions relative to
                        // each other.
                        markableGroupJob.Translate(pos);
                    }
                }
            }

            // Tells the rest of the GUI that the active job changed and refreshes the workspace.
            _eventAggregator.GetEvent<JobChangedEvent>().Publish();
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }
    }
}
