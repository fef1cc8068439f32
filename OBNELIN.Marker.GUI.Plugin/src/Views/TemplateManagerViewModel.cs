/*
 * Backs the template manager. It lists job element templates gathered from the job element
 * directory and filling templates from the ITemplateManager, and turns user commands into template
 * manager calls. Setting TemplateManager rebuilds both lists. Job element templates are also
 * rebuilt whenever the directory service raises its Callback, and fillings whenever a
 * FillingTemplateAddedEvent arrives. Deletes ask for confirmation through the dialog service,
 * renames prompt for a new name, and creating or applying a template publishes aggregator events.
 * Each row view model carries callbacks back into this class, and these are detached before a list
 * is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using MahApps.Metro.Controls.Dialogs;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Permission;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Events;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.JobElement;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    public partial class TemplateManagerViewModel : BindableBase
    {
        /// <summary>
        /// Row for one job element template. Setting Name forwards the rename only when both the
        /// old and new names are non-blank, so the first assignment in an object initializer
        /// renames nothing. Every set of IsDefault raises DefaultChanged, which is still null when
        /// an initializer sets IsDefault before DefaultChanged.
        /// </summary>
        public class JobElementTemplateViewModel
        {
            private bool? _isDefault;
            private string _name;

            public string Type { get; set; }
            public string Name { get => _name; set { if (!string.IsNullOrWhiteSpace(value) && !string.IsNullOrWhiteSpace(_name)) Rename?.Invoke(_name, Metadata, value); _name = value; } }
            public bool? IsDefault { get => _isDefault; set { _isDefault = value; DefaultChanged?.Invoke(this); } }
            public Metadata Metadata { get; set; }

            public Action<JobElementTemplateViewModel> DefaultChanged { get; set; }
            public Action<string, Metadata, string> Rename { get; set; }
        }

        /// <summary>
        /// Filling template row; as with the job element row, setting Name reaches Rename only once
        /// a non-blank name is already set.
        /// </summary>
        public class FillingTemplateViewModel
        {
            private string _name;

            public string Name { get => _name; set { if (!string.IsNullOrWhiteSpace(value) && !string.IsNullOrWhiteSpace(_name)) Rename?.Invoke(_name, value); _name = value; } }

            public Action<string, string> Rename { get; set; }
        }

        private readonly IDialogCoordinator _dialogCoordinator;
        private readonly IEventAggregator _eventAggregator;
        private readonly JobElementDirectoryService _jobElementDirectoryService;
        private ITemplateManager _templateManager;
        private readonly ObrotorPermissionManager _permissionManager;
        private bool _hasUserDeleteTemplatesPermission;

        public Guid ID { get; } = Guid.NewGuid();
        public ITemplateManager TemplateManager
        {
            get => _templateManager;
            // Both lists are rebuilt on every assignment, so _jobElementDirectoryService must
            // already be set when the constructor assigns this.
            set
            {
                _templateManager = value;
                OnRefreshFillings();
                OnJobElementDirectoryRefresh();
            }
        }

        public bool HasUserDeleteTemplatesPermission
        {
            get => _hasUserDeleteTemplatesPermission;
            set => SetProperty(ref _hasUserDeleteTemplatesPermission, value);
        }

        public ObrotorDialogService DialogService { get; }

        public ObservableCollection<ConfirmationAction> Actions { get; } = new ObservableCollection<ConfirmationAction>();

        /// <summary>
        /// Replaced as a whole rather than changed in place, so changes reach the view through an
        /// explicit RaisePropertyChanged.
        /// </summary>
        public IReadOnlyCollection<JobElementTemplateViewModel> JobElementTemplates { get; private set; } = Array.Empty<JobElementTemplateViewModel>();
        public ObservableCollection<FillingTemplateViewModel> FillingTemplates { get; } = new ObservableCollection<FillingTemplateViewModel>();

        public ICommand DeleteJobElementTemplateCommand { get; }
        public ICommand CreateJobElementCommand { get; }
        public ICommand RenameJobElementTemplateCommand { get; }
        public ICommand DeleteFillingTemplateCommand { get; }
        public ICommand RenameFillingTemplateCommand { get; }
        public ICommand ApplyFillingCommand { get; }
        public ICommand AddFillingCommand { get; }

        public string Title { get => _title; set => SetProperty(ref _title, value); }
        public object Content { get; set; }
        private string _title = "Templates";

        public TemplateManagerViewModel(JobElementDirectoryService jobElementDirectoryService, IDialogCoordinator dialogCoordinator, IEventAggregator eventAggregator, MarkerAPI markerAPI, ObrotorDialogService dialogService, ObrotorPermissionManager permissionManager)
        {
            DialogService = dialogService;
            _dialogCoordinator = dialogCoordinator;
            _eventAggregator = eventAggregator;
            _jobElementDirectoryService = jobElementDirectoryService;
            // Each directory service callback rebuilds the job element template list.
            jobElementDirectoryService.Callback += OnJobElementDirectoryRefresh;

            TemplateManager = markerAPI.TemplateManager;

            DeleteJobElementTemplateCommand = new DelegateCommand<JobElementTemplateViewModel>(OnDeleteJobElementTemplate);
            RenameJobElementTemplateCommand = new DelegateCommand<JobElementTemplateViewModel>(OnRenameJobElementTemplate);
            CreateJobElementCommand = new DelegateCommand<JobElementTemplateViewModel>(OnCreateJobElement);

            DeleteFillingTemplateCommand = new DelegateCommand<FillingTemplateViewModel>(OnDeleteFillingTemplate);
            RenameFillingTemplateCommand = new DelegateCommand<FillingTemplateViewModel>(OnRenameFillingTemplate);

            // Apply and Add publish the same event with the template name and differ only in the
            // boolean flag.
            ApplyFillingCommand = new DelegateCommand<FillingTemplateViewModel>(x => eventAggregator.GetEvent<ApplyFillingTemplateEvent>().Publish((x.Name, true)));
            AddFillingCommand = new DelegateCommand<FillingTemplateViewModel>(x => eventAggregator.GetEvent<ApplyFillingTemplateEvent>().Publish((x.Name, false)));

            _eventAggregator.GetEvent<FillingTemplateAddedEvent>().Subscribe(OnRefreshFillings);
            _permissionManager = permissionManager;
            eventAggregator.GetEvent<UserPermissionsChangedEvent>().Subscribe(OnUserPermissionsChanged);
            // Read once here, then read again on each UserPermissionsChangedEvent.
            HasUserDeleteTemplatesPermission = permissionManager.IsCurrentUserAllowed("pmDeleteTemplates");
        }

        private void OnCreateJobElement(JobElementTemplateViewModel jobElementTemplateViewModel)
        {
            // Resolves the stored type name against already loaded assemblies, matching only by
            // simple assembly name. Because throwOnError is false, a name that cannot be resolved
            // yields null instead of an exception.
            Type jobElementType = Type.GetType(jobElementTemplateViewModel.Metadata.Type, name => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(z => z.GetName().Name == name.Name), null, false);
            var jobElement = _templateManager.CreateFromTemplate(jobElementTemplateViewModel.Name, jobElementType);
            // The new element is published as a root element, with null as the second tuple item.
            _eventAggregator.GetEvent<AddRootJobElementEvent>().Publish((jobElement, null));
        }

        private void OnUserPermissionsChanged()
        {
            HasUserDeleteTemplatesPermission = _permissionManager.IsCurrentUserAllowed("pmDeleteTemplates");
        }

        private void OnRenameJobElementTemplate(JobElementTemplateViewModel template)
        {
            // A blank or null result leaves the template untouched.
            string val = _dialogCoordinator.ShowModalInputExternal(this, string.Empty, GUIResources.Templatename, new MetroDialogSettings { DefaultText = template.Name });
            if (string.IsNullOrWhiteSpace(val))
                return;

            // Calls the template manager directly rather than through the row's Rename callback;
            // the displayed list changes only when the directory service's Callback rebuilds it.
            TemplateManager.RenameJobElementTemplate(template.Name, template.Metadata, val);
            _jobElementDirectoryService.Refresh();
        }

        private void OnDeleteFillingTemplate(FillingTemplateViewModel template)
        {
            DialogService.ShowSimpleDialog(
                "GeneralDialog",
                GUIResources.Confirmation,
                string.Format(GUIResources.Deletetemplateholder0, template.Name),
                x =>
                {
                    // Goes ahead only when the dialog reports index 0, the first action of the
                    // YesNo choice; a missing index counts as a refusal.
                    if (!x.Parameters.TryGetValue("SelectedActionIndex", out int choice) || choice != 0)
                        return;
                    TemplateManager.DeleteFillingTemplate(template.Name);
                    // The filling list is updated in place, whereas job element deletes depend on
                    // a directory refresh.
                    FillingTemplates.Remove(template);
                },
                ConfirmationType.YesNo);
        }

        private void OnRenameFillingTemplate(FillingTemplateViewModel template)
        {
            string val = _dialogCoordinator.ShowModalInputExternal(this, string.Empty, GUIResources.Templatename, new MetroDialogSettings { DefaultText = template.Name });
            if (string.IsNullOrWhiteSpace(val))
                return;

            TemplateManager.RenameFillingTemplate(template.Name, val);
            // The row is replaced instead of having its Name set, because setting Name would call
            // Rename and rename the template a second time. Replacing it also raises a collection
            // change the view can react to, since the row has no property notifications.
            int index = FillingTemplates.IndexOf(template);
            if (index >= 0)
                FillingTemplates[index] = new FillingTemplateViewModel { Name = val, Rename = template.Rename };
        }

        private void OnDeleteJobElementTemplate(JobElementTemplateViewModel jobElementTemplateViewModel)
        {
            DialogService.ShowSimpleDialog(
                "GeneralDialog",
                GUIResources.Confirmation,
                string.Format(GUIResources.Deletetemplateholder0, jobElementTemplateViewModel.Name),
                x =>
                {
                    if (!x.Parameters.TryGetValue("SelectedActionIndex", out int choice) || choice != 0)
                        return;
                    TemplateManager.DeleteJobElementTemplate(jobElementTemplateViewModel.Name, jobElementTemplateViewModel.Metadata);
                    // Job element rows are not removed here; the list follows the directory
                    // refresh.
                    _jobElementDirectoryService.Refresh();
                },
                ConfirmationType.YesNo);
        }

        private void OnRefreshFillings()
        {
            // Detaching Rename first means any old row still held elsewhere no longer reaches the
            // template manager.
            foreach (FillingTemplateViewModel template in FillingTemplates)
                template.Rename = null;
            FillingTemplates.Clear();
            // A null TemplateManager yields an empty list rather than an exception.
            foreach (var name in TemplateManager?.GetFillingTemplateNames() ?? new List<string>())
                FillingTemplates.Add(new FillingTemplateViewModel { Name = name, Rename = (oldName, newName) => TemplateManager.RenameFillingTemplate(oldName, newName) });
        }

        private void OnJobElementDirectoryRefresh()
        {
            foreach (JobElementTemplateViewModel template in JobElementTemplates)
            {
                template.DefaultChanged = null;
                template.Rename = null;
            }

            // Flattens directory entries into metadata items, asks the template manager for each
            // item's templates as (default flag, name) pairs, and builds one row per pair. For
            // example, two metadata items with 3 and 0 templates give 3 rows.
            var templates =
                _jobElementDirectoryService.JobElements
                    .SelectMany(je => je.Item2)
                    .SelectMany(m => TemplateManager.GetJobElementTemplateNames(m.Item1)
                        .Select(t => new { Metadata = m.Item1, Template = t }))
                    .Select(nj => new JobElementTemplateViewModel
                    {
                        Name = nj.Template.Item2,
                        IsDefault = nj.Template.Item1,
                        Type = nj.Metadata.Type,
                        Metadata = nj.Metadata,
                        DefaultChanged = OnJobElementTemplateDefaultChanged,
                        Rename = (oldName, metadata, newName) => TemplateManager.RenameJobElementTemplate(oldName, metadata, newName)
                    })
                    .ToList();

            JobElementTemplates = templates;
            RaisePropertyChanged(nameof(JobElementTemplates));
        }

        private void OnJobElementTemplateDefaultChanged(JobElementTemplateViewModel jobElementTemplateViewModel)
        {
            // A null IsDefault is stored as false. The directory service is then refreshed, as it
            // is after renames and deletes.
            bool @default = jobElementTemplateViewModel.IsDefault ?? false;
            TemplateManager.UpdateJobElementTemplateDefault(jobElementTemplateViewModel.Name, jobElementTemplateViewModel.Metadata, @default);
            _jobElementDirectoryService.Refresh();
        }
    }
}
