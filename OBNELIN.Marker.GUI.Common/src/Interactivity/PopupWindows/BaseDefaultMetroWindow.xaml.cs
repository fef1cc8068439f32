/*
 * Metro window that hosts Prism dialogs. The constructor takes brushes from the application's
 * MahApps accent resources, limits the window size and adds a hidden help button to the right
 * title-bar commands. ShowHelp and HelpAction let the dialog service turn that button on and
 * choose what it does. A style change reapplies the theme named by ThemeName, and closing clears
 * the commands and help action before reactivating the owner. The explicit IDialogWindow members
 * forward to the matching Window members, and Result carries the value the service hands to its
 * callback.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ControlzEx.Theming;
using MahApps.Metro.Controls;
using Prism.Commands;
using Prism.Services.Dialogs;

namespace OBNELIN.Marker.GUI.Common.Interactivity.PopupWindows
{
    public class BaseDefaultMetroWindow : MetroWindow, IDialogWindow
    {
        /// <summary>
        /// Identifies the ThemeName dependency property
        /// </summary>
        public static DependencyProperty ThemeNameProperty = DependencyProperty.Register(
            "ThemeName", typeof(string), typeof(BaseDefaultMetroWindow));

        /// <summary>
        /// Gets and sets the name of the theme applied to the window
        /// </summary>
        public string ThemeName
        {
            get { return (string)GetValue(ThemeNameProperty); }
            set { SetValue(ThemeNameProperty, value); }
        }

        private bool _showHelp = false;
        public bool ShowHelp
        {
            get => _showHelp;
            set
            {
                _showHelp = value;
                // After OnClosed the button is null, so the setter then only records the flag.
                if (_helpButton != null)
                    _helpButton.Visibility =
                        value ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Invoked by the help button when clicked; if it is null, a click does nothing.
        /// </summary>
        public Action HelpAction { get; set; }
        private Button _helpButton;

        public BaseDefaultMetroWindow()
        {
            TitleCharacterCasing = CharacterCasing.Normal;
            var brush = Application.Current.FindResource("MahApps.Brushes.Accent2") as SolidColorBrush;
            WindowTitleBrush = brush;
            BorderBrush = Application.Current.FindResource("MahApps.Brushes.AccentBase") as SolidColorBrush;
            Background = Application.Current.FindResource("MahApps.Brushes.Accent6") as SolidColorBrush;
            // Capped just below the full virtual screen height, e.g. 1080 pixels gives a MaxHeight
            // of 1058.4.
            MaxHeight = SystemParameters.VirtualScreenHeight * 0.98;
            MinWidth = 250;
            WindowTransitionsEnabled = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var commands = new WindowCommands() { ShowLastSeparator = false };
            _helpButton = new Button()
            {
                Content = new TextBlock()
                {
                    Text = "?",
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 15
                },
                Visibility = Visibility.Collapsed,
                Command = new DelegateCommand(
                    () => { HelpAction?.Invoke(); })
            };
            commands.Items.Add(_helpButton);
            RightWindowCommands = commands;
        }

        /// <summary>
        /// Called whenever the Style property changes for this object.
        /// </summary>
        /// <param name="oldStyle">Style object that specifies the original style that was applied to this object.</param>
        /// <param name="newStyle">Style object that specifies the new style for this object.</param>
        protected override void OnStyleChanged(Style oldStyle, Style newStyle)
        {
            base.OnStyleChanged(oldStyle, newStyle);

            // Reapplies the theme whenever a new style is set, such as the window style taken from
            // the dialog content.
            UpdateWindowAccent();
        }



        protected override void OnClosed(EventArgs e)
        {
            // Clear actions of help button
            RightWindowCommands?.Items.Clear();
            // Drops the title-bar commands and the help delegate so the closed window no longer
            // references them.
            LeftWindowCommands = null;
            RightWindowCommands = null;
            HelpAction = null;
            if (_helpButton != null)
                _helpButton.Command = null;
            _helpButton = null;

            // Returns focus to the owner, if there is one, before the base close logic runs.
            this.Owner?.Activate();

            base.OnClosed(e);
        }



        private void UpdateWindowAccent()
        {
            // update the window theme
            ThemeManager.Current.ChangeTheme(this, this.ThemeName, false);
        }


        /// <summary>
        /// Set by the dialog service's Closing handler from the view model, or to an empty result
        /// on close, then passed to the callback.
        /// </summary>
        public IDialogResult Result { get; set; }

        /// <summary>
        /// Dims the owner, every other window whose root owner is that owner, and the owner's own
        /// owner to the given opacity.
        /// </summary>
        protected void SetLightBox(double opacity)
        {
            if (Owner != null)
            {
                Owner.Opacity = opacity;
                // Compares against the root window, so windows owned indirectly through child
                // windows are dimmed as well.
                foreach (var w in Application.Current.Windows.OfType<Window>().Where(x => GetRootWindow(x) == Owner && x != this))
                {
                    w.Opacity = opacity;
                }

                if (Owner.Owner != null)                
                    Owner.Owner.Opacity = opacity;                
            }
        }


        void IDialogWindow.Close()
        {
            Close();
        }

        /// <summary>
        /// These explicit IDialogWindow members forward to the inherited Window members of the same
        /// name.
        /// </summary>
        Window IDialogWindow.Owner { get => Owner; set => Owner = value; }

        void IDialogWindow.Show()
        {
            Show();
        }

        bool? IDialogWindow.ShowDialog()
        {
            return ShowDialog();
        }

        object IDialogWindow.DataContext { get => DataContext; set => DataContext = value; }

        event RoutedEventHandler IDialogWindow.Loaded
        {
            add
            {
                Loaded += value;
            }

            remove
            {
                Loaded -= value;
            }
        }

        event EventHandler IDialogWindow.Closed
        {
            add
            {
                Closed += value;
            }

            remove
            {
                Closed -= value;
            }
        }

        event System.ComponentModel.CancelEventHandler IDialogWindow.Closing
        {
            add
            {
                Closing += value;
            }

            remove
            {
                Closing -= value;
            }
        }

        Style IDialogWindow.Style { get => Style; set => Style = value; }

        internal static Window GetRootWindow(Window window)
        {
            // Follows the Owner chain recursively and returns the topmost window; for a chain of
            // dialog, then owner, then main window, it returns the main window.
            return window.Owner == null ? window : GetRootWindow(window.Owner);
        }
    }
}
