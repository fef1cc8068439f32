/*
 * User control whose settings for one execution sequence are all dependency properties that the
 * XAML binds to. It keeps no state beyond them and has no code besides the constructor. ShowPen
 * and SupportOutline default to true, the other switches to false, and PenItems to null.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace OBNELIN.Marker.VectorGraphicElement.GUI
{
    /// <summary>
    /// Edits one execution sequence: its passes and its outline and filling pens.
    /// </summary>
    public partial class SharedExecutionSequenceView : UserControl
    {
        /// <summary>
        /// The true default keeps the pen selector visible unless a binding or setter turns it off.
        /// </summary>
        public static readonly DependencyProperty ShowPenProperty = DependencyProperty.Register(nameof(ShowPen), typeof(bool), typeof(SharedExecutionSequenceView), new PropertyMetadata(true));
        /// <summary>
        /// No metadata is given, so the bool default is false and the filling parts stay off until
        /// bound.
        /// </summary>
        public static readonly DependencyProperty HasFillingProperty = DependencyProperty.Register(nameof(HasFilling), typeof(bool), typeof(SharedExecutionSequenceView));
        /// <summary>
        /// Defaults to true like ShowPen, so outline settings show unless the host sets this false.
        /// </summary>
        public static readonly DependencyProperty SupportOutlineProperty = DependencyProperty.Register(nameof(SupportOutline), typeof(bool), typeof(SharedExecutionSequenceView), new PropertyMetadata(true));
        public static readonly DependencyProperty PenNumberUntouchedProperty = DependencyProperty.Register(nameof(PenNumberUntouched), typeof(bool), typeof(SharedExecutionSequenceView));
        public static readonly DependencyProperty SupportIterationLevelProperty = DependencyProperty.Register(nameof(SupportIterationLevel), typeof(bool), typeof(SharedExecutionSequenceView));
        /// <summary>
        /// Typed as IEnumerable, so any collection can feed the pen list, and it stays null until
        /// bound.
        /// </summary>
        public static readonly DependencyProperty PenItemsProperty = DependencyProperty.Register(nameof(PenItems), typeof(IEnumerable), typeof(SharedExecutionSequenceView));

        /// <summary>
        /// XAML and bindings reach these values through GetValue and SetValue, not through the
        /// wrappers, so checks added here would not run for them.
        /// </summary>
        public bool ShowPen { get => (bool)GetValue(ShowPenProperty); set => SetValue(ShowPenProperty, value); }
        public bool HasFilling { get => (bool)GetValue(HasFillingProperty); set => SetValue(HasFillingProperty, value); }
        public bool SupportOutline { get => (bool)GetValue(SupportOutlineProperty); set => SetValue(SupportOutlineProperty, value); }
        public bool PenNumberUntouched { get => (bool)GetValue(PenNumberUntouchedProperty); set => SetValue(PenNumberUntouchedProperty, value); }
        public bool SupportIterationLevel { get => (bool)GetValue(SupportIterationLevelProperty); set => SetValue(SupportIterationLevelProperty, value); }
        public IEnumerable PenItems { get => (IEnumerable)GetValue(PenItemsProperty); set => SetValue(PenItemsProperty, value); }

        public SharedExecutionSequenceView()
        {
            // Builds the XAML tree that the dependency properties above are bound into.
            InitializeComponent();
        }
    }
}
