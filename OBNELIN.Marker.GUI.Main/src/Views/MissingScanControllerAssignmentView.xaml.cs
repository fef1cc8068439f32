/*
 * Collects, from seven list boxes, the combo-box choice made for each listed name and stores the
 * pairs in the view model's Assignments dictionary. When the data context changes, the view keeps
 * the new view model and hands it ExtractData as a delegate, so the view model can start the read.
 * ExtractData clears the dictionary, then walks each list box's item containers. For each one it
 * finds the ContentPresenter by searching the visual tree and looks up the template's named
 * TextBlock and ComboBox.
 */
using OBNELIN.Marker.Job;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Telerik.Windows.Controls;
using GuiBase = OBNELIN.Marker.GUI.Common;

namespace OBNELIN.Marker.GUI.Main.Views
{
    /// <summary>
    /// Interaktionslogik für MissingScanControllerAssignmentView.xaml
    /// </summary>
    public partial class MissingScanControllerAssignmentView : System.Windows.Controls.UserControl
    {
        private MissingScanControllerAssignmentViewModel _viewModel;

        public MissingScanControllerAssignmentView()
        {
            // Subscribing before InitializeComponent means a DataContext assigned while the markup
            // loads also reaches the handler.
            this.DataContextChanged += OnDataContextChanged;
            InitializeComponent();
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A data context of any other type makes this cast throw; a null context gives a null
            // view model.
            _viewModel = (MissingScanControllerAssignmentViewModel)e.NewValue;

            if (_viewModel is not null)
                _viewModel.ExtractDataDelegate = ExtractData;
        }


        public void ExtractData()
        {
            var viewModel = (MissingScanControllerAssignmentViewModel)this.DataContext;
            var assignments = viewModel.Assignments;
            // Clearing first means names whose selection was removed drop out; a name shown in two
            // lists keeps the value from the later list, because the indexer overwrites.
            assignments.Clear();
            // Iterate through the ListBoxItems
            ExtractDataFromListBox(missingLsCsListBox, assignments);
            ExtractDataFromListBox(missingScCsListBox, assignments);
            ExtractDataFromListBox(missingIoCsListBox, assignments);
            ExtractDataFromListBox(missingSrCsListBox, assignments);
            ExtractDataFromListBox(missingCamerasListBox, assignments);
            ExtractDataFromListBox(missingIlluminationControllersListBox, assignments);
            ExtractDataFromListBox(missingPortMappingsListBox, assignments);
        }

        private void ExtractDataFromListBox(System.Windows.Controls.ListBox lb, Dictionary<string, string> assignments)
        {
            for (int i = 0; i < lb.Items.Count; i++)
            {
                var item = (ListBoxItem)lb.ItemContainerGenerator.ContainerFromIndex(i);

                // Use the visual tree to find the DataTemplate within the item
                var contentPresenter = FindVisualChild<ContentPresenter>(item);


                var dataTemplate = contentPresenter.ContentTemplate;
                var textBlock = (TextBlock)dataTemplate.FindName("textBlock", contentPresenter);
                var comboBox = (System.Windows.Controls.ComboBox)dataTemplate.FindName("comboBox", contentPresenter);

                // Only string selections are stored; an item with nothing selected adds no entry.
                if (comboBox.SelectedItem is string selectedValue)
                {
                    assignments[textBlock.Text] = selectedValue;
                }
            }
        } 
        

        /// <summary>
        /// Depth-first search that returns the first match in child order, or null when the subtree
        /// has none.
        /// </summary>
        private childItem FindVisualChild<childItem>(DependencyObject obj) where childItem : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child is childItem item)
                {
                    return item;
                }
                else
                {
                    childItem childOfChild = FindVisualChild<childItem>(child);
                    if (childOfChild != null)
                        return childOfChild;
                }
            }
            return null;
        }



    }
}
