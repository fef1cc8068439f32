/*
 * User control that exposes the marking mode and the mark switch as nullable dependency properties
 * bound two-way by default. Its constructor fills the MarkingModes combo box from the MarkingMode
 * enum. InitializeComponent must run first because it creates that combo box.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Profile.Model;

namespace OBNELIN.Marker.VectorGraphicElement.GUI
{
    /// <summary>
    /// Edits whether and how an element is marked; null stands for differing values of several
    /// edited elements. _Mask and _Unmask carry the settings view's mask.
    /// </summary>
    public partial class OutlineTaskView : UserControl
    {
        /// <summary>
        /// BindsTwoWayByDefault lets a plain binding write the user's choice back without
        /// Mode=TwoWay, and the null default starts it as the differing state.
        /// </summary>
        public static readonly DependencyProperty MarkingModeProperty = DependencyProperty.Register(nameof(MarkingMode), typeof(MarkingMode?), typeof(OutlineTaskView), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty ShouldMarkProperty = DependencyProperty.Register(nameof(ShouldMark), typeof(bool?), typeof(OutlineTaskView), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        /// <summary>
        /// Registered without metadata, so the mask defaults to null and bindings to it are one-way
        /// unless set otherwise.
        /// </summary>
        public static readonly DependencyProperty _MaskProperty = DependencyProperty.Register(nameof(_Mask), typeof(PropertyMask), typeof(OutlineTaskView));
        public static readonly DependencyProperty _UnmaskProperty = DependencyProperty.Register(nameof(_Unmask), typeof(object), typeof(OutlineTaskView));

        /// <summary>
        /// WPF bindings call GetValue and SetValue directly, so logic put into these wrappers would
        /// be skipped.
        /// </summary>
        public MarkingMode? MarkingMode { get => (MarkingMode?)GetValue(MarkingModeProperty); set => SetValue(MarkingModeProperty, value); }
        public bool? ShouldMark { get => (bool?)GetValue(ShouldMarkProperty); set => SetValue(ShouldMarkProperty, value); }
        public PropertyMask _Mask { get => (PropertyMask)GetValue(_MaskProperty); set => SetValue(_MaskProperty, value); }
        public object _Unmask { get => GetValue(_UnmaskProperty); set => SetValue(_UnmaskProperty, value); }

        public OutlineTaskView()
        {
            InitializeComponent();
            // Enum.GetValues lists one entry per named constant, so two names sharing a value
            // would show twice; Distinct keeps each value once.
            MarkingModes.ItemsSource = Enum.GetValues(typeof(MarkingMode)).Cast<MarkingMode>().Distinct();
        }
    }
}
