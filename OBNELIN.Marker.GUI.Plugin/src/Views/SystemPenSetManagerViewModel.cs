/*
 * Keeps an observable list of pen set view models for one configuration level in step with a
 * PenSetsConfiguration, and hands the actual changes to SystemPenSetService. LoadConfiguration
 * must run first: it stores the configuration and level, rebuilds the list, picks a selection and
 * sets the next pen set number. After that, aggregator events drive adds, deletes, resets, updates
 * and activation. Handlers act only on items in this list, or on adds for the loaded level.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using Prism.Events;
using Prism.Mvvm;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Events;
using OBNELIN.Marker.GUI.Plugin.Services;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    public class SystemPenSetManagerViewModel : BindableBase
    {
        private readonly SystemPenSetService _systemPenSetService;
        /// <summary>
        /// Next number for new pen set names, per level. It stays -1 until LoadConfiguration scans
        /// that level's names, and only the loaded level is ever rescanned.
        /// </summary>
        private readonly Dictionary<ConfigurationLevel, int> _penSetCounterMap;

        private PenSetsConfiguration _penSetsConfiguration;
        private ConfigurationLevel _configurationLevel;
        private PenSetViewModel _selectedPenSetViewModel;

        public PenSetViewModel SelectedPenSetViewModel
        {
            get => _selectedPenSetViewModel;
            set => SetProperty(ref _selectedPenSetViewModel, value);
        }
        public ObservableCollection<PenSetViewModel> PenSetViewModels { get; }

        public SystemPenSetManagerViewModel
            (IEventAggregator eventAggregator,
            SystemPenSetService systemPenSetService)
        {
            _systemPenSetService = systemPenSetService;
            _penSetCounterMap = new Dictionary<ConfigurationLevel, int>
            {
                { ConfigurationLevel.User, -1 },
                { ConfigurationLevel.Enterprise, -1 }
            };
            PenSetViewModels = new ObservableCollection<PenSetViewModel>();

            eventAggregator.GetEvent<AddPenSetEvent>().Subscribe(OnPenSetAdding);
            eventAggregator.GetEvent<PenSetViewModelDeleting>().Subscribe(OnPenSetViewModelDeleting);
            eventAggregator.GetEvent<PenSetViewModelAsActiveRequesting>().Subscribe(OnPenSetViewModelAsActiveRequesting);
            // Unpinning a pen and changing a default pen property both lead to the same view model
            // update.
            eventAggregator.GetEvent<PenUnPinned>().Subscribe(UpdatePenSetViewModel);
            eventAggregator.GetEvent<DefaultPenPropertyChanged>().Subscribe(UpdatePenSetViewModel);
            eventAggregator.GetEvent<PenSetViewModelReinitializing>().Subscribe(OnPenSetViewModelResetting);
        }

        public void LoadConfiguration(PenSetsConfiguration penSetsConfiguration, ConfigurationLevel configurationLevel)
        {
            _penSetsConfiguration = penSetsConfiguration;
            _configurationLevel = configurationLevel;

            PenSetViewModels.Clear();
            _systemPenSetService.GenerateViewModels(_penSetsConfiguration, _configurationLevel, PenSetViewModels);
            SelectPenSetViewModel();

            HashSet<int> counters = new HashSet<int>();
            // Matches names like "User Pen Set 12" without regard to case. For example, the names
            // "User Pen Set 2", "user pen set 7" and "User Pen Set A" give the counters {2, 7}, so
            // the next name uses 8; with no match the next name uses 1.
            string pattern = $@"^\s*{_configurationLevel}\s+Pen\s+Set\s+(\d+)$";
            foreach (var penSet in _penSetsConfiguration.PenSets)
            {
                var match = Regex.Match(penSet.Name, pattern, RegexOptions.IgnoreCase);
                if (match.Success)
                    counters.Add(int.Parse(match.Groups[1].Value));
            }
            _penSetCounterMap[_configurationLevel] = (counters.Any() ? counters.Max() : 0) + 1;
        }

        private void SelectPenSetViewModel()
        {
            // Prefers the active pen set, otherwise the first one; with an empty list the previous
            // selection is left unchanged.
            var penSetViewModel = PenSetViewModels.FirstOrDefault(x => x.IsActive);
            if (penSetViewModel != null)
                SelectedPenSetViewModel = penSetViewModel;
            else if (PenSetViewModels.Count > 0)
                SelectedPenSetViewModel = PenSetViewModels.First();
        }

        private void OnPenSetAdding(ConfigurationLevel configurationLevel)
        {
            if (configurationLevel != _configurationLevel)
                return;
            // Post-increment: the name takes the current counter and the counter then advances, so
            // consecutive adds are numbered 8, 9, 10.
            var penSetViewModel = _systemPenSetService.AddPenSet(_penSetsConfiguration, _configurationLevel, $"{_configurationLevel} Pen Set {_penSetCounterMap[_configurationLevel]++}", PenSetViewModels);
            SelectedPenSetViewModel = penSetViewModel;
        }

        private void OnPenSetViewModelResetting(PenSetViewModel penSetViewModel)
        {
            // Events are shared through the aggregator, so items not in this list are ignored.
            if (!PenSetViewModels.Contains(penSetViewModel))
                return;

            _systemPenSetService.ReinitializePenSet(penSetViewModel);
        }

        private void UpdatePenSetViewModel(PenSetViewModel penSetViewModel)
        {
            if (!PenSetViewModels.Contains(penSetViewModel))
                return;

            _systemPenSetService.UpdatePenSetViewModel(penSetViewModel);
        }

        private void OnPenSetViewModelDeleting(PenSetViewModel penSetViewModel)
        {
            if (!PenSetViewModels.Contains(penSetViewModel))
                return;

            _systemPenSetService.OnPenSetViewModelDeleting(_penSetsConfiguration, penSetViewModel, PenSetViewModels);
            // Reselects after the delete, since the removed item may have been the selected one.
            SelectPenSetViewModel();
        }

        private void OnPenSetViewModelAsActiveRequesting(PenSetViewModel penSetViewModel)
        {
            // Unlike the other handlers, this one always calls the service, passing null when the
            // item is not in this list.
            var index = PenSetViewModels.IndexOf(penSetViewModel);
            _systemPenSetService.OnPenSetViewModelAsActiveRequesting(index < 0 ? null : penSetViewModel, PenSetViewModels);
        }
    }
}
