using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using Prism.Mvvm;

namespace OBNELIN.Marker.GUI.Plugin.Controls.Fillings
{
    /// <summary>One filling profile shown in the filling view.</summary>
    public class FillingProfileViewModel : BindableBase
    {
        private bool _showAdvancedProperties;

        public BaseFillingProfile Profile { get; set; }
        public bool ShowAdvancedProperties { get => _showAdvancedProperties; set => SetProperty(ref _showAdvancedProperties, value); }
        /// <summary>Pushes what the profile's editor holds into the profile before the fillings are applied.</summary>
        public Action ApplyProfileRequested { get; set; } = () => { };
    }

    /// <summary>
    /// The fillings of a layer, path or element being edited: the caller adds copies of the
    /// element's profiles and reads <see cref="Fillings"/> back when the dialog is applied.
    /// </summary>
    public partial class FillingView : UserControl
    {
        public ObservableCollection<FillingProfileViewModel> Fillings { get; } = new ObservableCollection<FillingProfileViewModel>();
        public IList<FillingProfileViewModel> Profiles => Fillings;
        public ITemplateManager TemplateManager { get; set; }
        public int DefaultPenNumber { get; set; }
        public IDictionary<int, (JobElementHolder, bool, MarkerPen)> PenNumberResolutionMap { get; set; }
        public bool CanEditPen { get; set; }
        public bool ShowCellFilling { get; set; }
        public Action<BaseFillingProfile> EditPenDelegate { get; set; }
        public Action<BaseFillingProfile> PenNumberChangedDelegate { get; set; }

        /// <summary>Raised with whether any filling is left after one is added or removed.</summary>
        public event Action<bool> HasFillingsChanged;

        public FillingView()
        {
            InitializeComponent();
        }

        public FillingProfileViewModel AddFilling(BaseFillingProfile profile)
        {
            var fillingProfileViewModel = new FillingProfileViewModel { Profile = profile };
            Fillings.Add(fillingProfileViewModel);
            HasFillingsChanged?.Invoke(true);
            return fillingProfileViewModel;
        }

        public void RemoveFilling(FillingProfileViewModel fillingProfileViewModel)
        {
            if (Fillings.Remove(fillingProfileViewModel))
                HasFillingsChanged?.Invoke(Fillings.Count > 0);
        }

        private void OnRemoveFilling(object sender, RoutedEventArgs e) =>
            RemoveFilling((sender as FrameworkElement)?.DataContext as FillingProfileViewModel);
    }
}
