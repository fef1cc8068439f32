/*
 * A WPF user control that exposes one string dependency property, TranslateText, so callers can
 * set or bind a value onto the view.
 */
using System.Windows;
using System.Windows.Controls;

namespace SamplePlugins.JobElements
{
    /// <summary>
    /// Interaction logic for ShifterSettingView.xaml
    /// </summary>
    public partial class ShifterSettingView : UserControl
    {
        /// <summary>
        /// Registered without metadata, so the default is null and no change callback runs.
        /// </summary>
        public static readonly DependencyProperty TranslateTextProperty =
            DependencyProperty.Register(
            "TranslateText",
            typeof(string),
            typeof(ShifterSettingView));

        public string TranslateText
        {
            // WPF bindings call GetValue and SetValue directly, so logic added to this wrapper
            // won't run for bound values.
            get { return (string)GetValue(TranslateTextProperty); }
            set { SetValue(TranslateTextProperty, value); }
        }
        public ShifterSettingView()
        {
            // Loads the companion XAML markup.
            InitializeComponent();
        }
    }
}
