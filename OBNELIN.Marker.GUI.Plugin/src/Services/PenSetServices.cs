using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.GUI.Plugin.Events;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using Prism.Events;

namespace OBNELIN.Marker.GUI.Plugin.Services
{
    /// <summary>
    /// The system pen sets (the pen sets of the application configuration of a level): builds
    /// their view models and stores every change in that configuration.
    /// </summary>
    public class SystemPenSetService
    {
        private readonly MarkerAPI _markerAPI;
        private readonly Func<PenSetViewModel> _penSetViewModelFactory;

        /// <summary>The view models of every level generated so far.</summary>
        public ObservableCollection<PenSetViewModel> PenSetViewModels { get; } = new ObservableCollection<PenSetViewModel>();

        public SystemPenSetService(MarkerAPI markerAPI, Func<PenSetViewModel> penSetViewModelFactory)
        {
            _markerAPI = markerAPI;
            _penSetViewModelFactory = penSetViewModelFactory;
        }

        public void GenerateViewModels(PenSetsConfiguration penSetsConfiguration, ConfigurationLevel configurationLevel, IList<PenSetViewModel> penSetViewModels)
        {
            foreach (var old in PenSetViewModels.Where(x => x.ConfigurationLevel == configurationLevel).ToList())
                PenSetViewModels.Remove(old);
            for (var i = 0; i < penSetsConfiguration.PenSets.Count; i++)
            {
                var penSetViewModel = CreateViewModel(penSetsConfiguration.PenSets[i], configurationLevel);
                penSetViewModel.IsActive = penSetsConfiguration.ActivePenSetIndex == ToActiveIndex(configurationLevel, i);
                penSetViewModels.Add(penSetViewModel);
            }
        }

        public PenSetViewModel AddPenSet(PenSetsConfiguration penSetsConfiguration, ConfigurationLevel configurationLevel, string name, IList<PenSetViewModel> penSetViewModels)
        {
            var penSet = new PenSet { Name = name };
            penSetsConfiguration.AddPenSet(penSet);
            var penSetViewModel = CreateViewModel(penSet, configurationLevel);
            penSetViewModels.Add(penSetViewModel);
            Save(configurationLevel);
            return penSetViewModel;
        }

        /// <summary>Empties the pen set: its default pen and every pen lose their values.</summary>
        public void ReinitializePenSet(PenSetViewModel penSetViewModel)
        {
            penSetViewModel.PenSet.Clear();
            penSetViewModel.PenSet.CopyToDefaultPen(new MarkerPen());
            penSetViewModel.Initialize(penSetViewModel.PenSet);
            Save(penSetViewModel.ConfigurationLevel);
        }

        /// <summary>Rebuilds the view model from its pen set and stores the set.</summary>
        public void UpdatePenSetViewModel(PenSetViewModel penSetViewModel)
        {
            penSetViewModel.Initialize(penSetViewModel.PenSet);
            Save(penSetViewModel.ConfigurationLevel);
        }

        public void OnPenSetViewModelDeleting(PenSetsConfiguration penSetsConfiguration, PenSetViewModel penSetViewModel, IList<PenSetViewModel> penSetViewModels)
        {
            var index = penSetViewModels.IndexOf(penSetViewModel);
            var remaining = penSetsConfiguration.PenSets.Where(x => x != penSetViewModel.PenSet).ToList();
            penSetsConfiguration.ClearPenSet();
            foreach (var penSet in remaining) penSetsConfiguration.AddPenSet(penSet);
            penSetViewModels.Remove(penSetViewModel);
            PenSetViewModels.Remove(penSetViewModel);
            // The active index follows its pen set; deleting the active one makes the default pen set active.
            var activeIndex = FromActiveIndex(penSetViewModel.ConfigurationLevel, penSetsConfiguration.ActivePenSetIndex);
            if (activeIndex == index) penSetsConfiguration.ActivePenSetIndex = 0;
            else if (activeIndex > index) penSetsConfiguration.ActivePenSetIndex = ToActiveIndex(penSetViewModel.ConfigurationLevel, activeIndex - 1);
            Save(penSetViewModel.ConfigurationLevel);
        }

        /// <summary>Makes the pen set the active one; null (a pen set not in the list) makes the default pen set active.</summary>
        public void OnPenSetViewModelAsActiveRequesting(PenSetViewModel penSetViewModel, IList<PenSetViewModel> penSetViewModels)
        {
            var configurationLevel = penSetViewModel?.ConfigurationLevel ?? penSetViewModels.FirstOrDefault()?.ConfigurationLevel ?? ConfigurationLevel.User;
            var penSetsConfiguration = _markerAPI.ConfigurationManager.LoadApplicationConfiguration(configurationLevel).PenSetsConfiguration;
            foreach (var viewModel in penSetViewModels) viewModel.IsActive = viewModel == penSetViewModel;
            penSetsConfiguration.ActivePenSetIndex = penSetViewModel == null ? 0 : ToActiveIndex(configurationLevel, penSetViewModels.IndexOf(penSetViewModel));
            Save(configurationLevel);
        }

        private PenSetViewModel CreateViewModel(PenSet penSet, ConfigurationLevel configurationLevel)
        {
            var penSetViewModel = _penSetViewModelFactory();
            penSetViewModel.ConfigurationLevel = configurationLevel;
            penSetViewModel.Initialize(penSet);
            PenSetViewModels.Add(penSetViewModel);
            return penSetViewModel;
        }

        // The active index is signed (see JobDefinition): -n-1 is the n-th system pen set, 0 the
        // default pen set, n+1 the n-th pen set of the user level.
        private static int ToActiveIndex(ConfigurationLevel configurationLevel, int index) =>
            configurationLevel == ConfigurationLevel.System ? -index - 1 : index + 1;

        private static int FromActiveIndex(ConfigurationLevel configurationLevel, int activeIndex) =>
            configurationLevel == ConfigurationLevel.System ? -activeIndex - 1 : activeIndex - 1;

        private void Save(ConfigurationLevel configurationLevel)
        {
            var configurationManager = _markerAPI.ConfigurationManager;
            configurationManager.SaveApplicationConfiguration(configurationManager.LoadApplicationConfiguration(configurationLevel), configurationLevel);
        }
    }

    /// <summary>
    /// The pen set the pen views show and edit (the job's or the selected element's).
    /// </summary>
    public class SharedPenSetService
    {
        private readonly IEventAggregator _eventAggregator;
        private PenSet _activePenSet;

        public PenSetViewModel ActivePenSetViewModel { get; }

        public PenSet ActivePenSet
        {
            get => _activePenSet;
            set
            {
                _activePenSet = value;
                ActivePenSetViewModel.Initialize(value);
                _eventAggregator.GetEvent<PenSetSwitching>().Publish((ActivePenSetViewModel, false, false));
            }
        }

        public SharedPenSetService(IEventAggregator eventAggregator, Func<PenSetViewModel> penSetViewModelFactory)
        {
            _eventAggregator = eventAggregator;
            ActivePenSetViewModel = penSetViewModelFactory();
        }
    }

    /// <summary>
    /// Works out which pen an element's pen number resolves to: the job's pen set at the top, then
    /// the pen sets of the element's holders down to the element.
    /// </summary>
    public class PenResolutionService
    {
        /// <summary>The job's pen set over its stored pen set; with inheritFromDefault every pen also takes the default pen's values it lacks.</summary>
        public PenSet GetTopPenSet(JobDefinition jobDefinition, bool inheritFromDefault = true)
        {
            var penSet = new PenSet().CopyFrom(jobDefinition?.PenSet, false).MergeFrom(jobDefinition?.StoredPenSet);
            return inheritFromDefault ? penSet.InheritFromDefault() : penSet;
        }

        /// <summary>The nearest holder above the given one whose pen set holds a value; null if none does.</summary>
        public JobElementHolder FindParentWithNonDefaultPen(JobElementHolder jobElementHolder)
        {
            for (var holder = jobElementHolder?.Parent; holder != null; holder = holder.Parent)
                if (!holder.MarkableConfiguration.MarkerProfile.PenSet.IsAllPensDefault())
                    return holder;
            return null;
        }

        /// <summary>
        /// For each pen number in force at the holder: the nearest holder that defines it (null for
        /// the job's pen set), whether a level above defines it too, and that level's own pen.
        /// </summary>
        public IDictionary<int, (JobElementHolder processed, bool overlapping, MarkerPen originalPen)> GeneratePenNumberResolutionMap(JobDefinition jobDefinition, JobElementHolder jobElementHolder)
        {
            var map = new Dictionary<int, (JobElementHolder processed, bool overlapping, MarkerPen originalPen)>();
            for (var holder = jobElementHolder; holder != null; holder = holder.Parent)
            {
                foreach (var penSet in new[] { (holder.JobElement as ITransformable)?.MarkableConfiguration.MarkerProfile.PenSet, holder.MarkableConfiguration.MarkerProfile.PenSet })
                    AddPens(map, penSet, holder);
            }
            AddPens(map, jobDefinition?.PenSet, null);
            return map;
        }

        private static void AddPens(IDictionary<int, (JobElementHolder processed, bool overlapping, MarkerPen originalPen)> map, PenSet penSet, JobElementHolder holder)
        {
            if (penSet == null) return;
            foreach (var pen in penSet.PenMap)
            {
                if (map.TryGetValue(pen.Key, out var entry))
                    map[pen.Key] = (entry.processed, entry.processed != holder || holder == null, entry.originalPen);
                else
                    map[pen.Key] = (holder, false, pen.Value);
            }
        }
    }
}
