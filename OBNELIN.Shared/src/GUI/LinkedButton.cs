using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace OBNELIN.Shared.GUI
{
    /// <summary>
    /// Button whose content is rebuilt from Icon, Header and Text each time one of them changes;
    /// any Content set directly is replaced on the next change.
    /// </summary>
    public class LinkedButton : Button
    {
        #region Dependency Properties

        /// <summary>
        /// Every change to Icon, Header or Text calls UpdateContent, so the whole content tree is
        /// rebuilt, not patched.
        /// </summary>
        public static DependencyProperty IconProperty =
            DependencyProperty.Register(
                "Icon",
                typeof(Control),
                typeof(LinkedButton),
                new FrameworkPropertyMetadata(null, (s, e) => ((LinkedButton)s).UpdateContent()));

        public static DependencyProperty HeaderProperty =
            DependencyProperty.Register(
                "Header",
                typeof(string),
                typeof(LinkedButton),
                new FrameworkPropertyMetadata(null, (s, e) => ((LinkedButton)s).UpdateContent()));


        public static DependencyProperty TextProperty =
            DependencyProperty.Register(
                "Text",
                typeof(string),
                typeof(LinkedButton),
                new FrameworkPropertyMetadata(null, (s, e) => ((LinkedButton)s).UpdateContent()));

        #endregion

        #region Constructor

        public LinkedButton()
        {
            // Styling
            BorderThickness = new Thickness(1);

            // Forcing the buttons to keep good LinkStyle
            HorizontalContentAlignment = HorizontalAlignment.Left;
            Padding = new Thickness(10);
        }
        #endregion

        #region CLR propertiy

        public Control Icon
        {
            get => (Control)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        /// <summary>
        /// Bold heading of the button
        /// </summary>
        public string Header
        {
            get => (string)GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }

        /// <summary>
        /// Text of the buttons
        /// </summary>
        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        #endregion

        #region Method

        /// <summary>
        /// Only rebuilds when the value actually differs, so setting the same value twice costs
        /// nothing.
        /// </summary>
        protected void SetProperty<T>(ref T storage, T value)
        {
            // If we try to assign the value that is equal to the one previously stored in the field,
            // we do nothing. Otherwise, we assign the value again.
            if (EqualityComparer<T>.Default.Equals(storage, value))
                return;

            storage = value;

            // When one of our property has changed, we update content.
            UpdateContent();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Builds a new horizontal panel: optional icon, then a vertical panel with the bold header
        /// above the normal text.
        /// </summary>
        private void UpdateContent()
        {
            var mainStackPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left
            };

            // A null Icon just leaves the icon slot out; the text still shows.
            if (Icon != null)
            {
                // To prevent weird exceptions when we move the button
                if(Icon.Parent != null)
                    ((StackPanel)Icon.Parent).Children.Remove(Icon);

                // We add our icon
                mainStackPanel.Children.Add(Icon);
            }

            var textStackPanel = new StackPanel { Orientation = Orientation.Vertical };

            mainStackPanel.Children.Add(textStackPanel);

            // We add our text

            // Header
            textStackPanel.Children.Add(new TextBlock
            {
                FontWeight = FontWeights.Bold,
                Text = Header
            });

            // Text
            textStackPanel.Children.Add(new TextBlock
            {
                FontWeight = FontWeights.Normal,
                Text = Text
            });

            // Styling
            textStackPanel.Margin = new Thickness(20, 0, 0, 0);

            // Replacing Content drops the old panel tree.
            Content = mainStackPanel;
        }
        #endregion
    }
}
