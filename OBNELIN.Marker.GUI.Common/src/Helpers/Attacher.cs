/*
 * Lets XAML assign a whole InputBindingCollection to any UIElement through an attached property,
 * which is useful because an element's own InputBindings property cannot be set from a style or
 * binding. Setting the attached value triggers a callback that replaces the element's input
 * bindings with the new collection. GetInputBindings and SetInputBindings are the static accessors
 * WPF requires for the attached property to be used in markup.
 */
#region Usings

using System.Collections;
using System.Windows;
using System.Windows.Input;

#endregion

namespace OBNELIN.Marker.GUI.Common.Helpers
{
    public class Attacher
    {
        /// <summary>
        /// Registered as attached, so the value lives on the target element rather than on an
        /// Attacher instance. WPF does not run the changed callback for the default value, only
        /// when a value is actually set.
        /// </summary>
        public static readonly DependencyProperty InputBindingsProperty = DependencyProperty.RegisterAttached( "InputBindings",
                                                                                                                typeof(InputBindingCollection),
                                                                                                                typeof(Attacher),
                                                                                                                new FrameworkPropertyMetadata( new InputBindingCollection(),
                                                                                                                                               ( sender, e ) =>
                                                                                                                                               {
                                                                                                                                                   // Dependency objects that are not UIElements have no
                                                                                                                                                   // InputBindings, so the value is stored but has no
                                                                                                                                                   // effect.
                                                                                                                                                   if ( (sender as UIElement) == null )
                                                                                                                                                       return;

                                                                                                                                                   var element = (UIElement)sender;

                                                                                                                                                   // Clearing first makes the attached collection
                                                                                                                                                   // replace, not add to, the element's existing
                                                                                                                                                   // bindings, including any declared elsewhere.
                                                                                                                                                   element.InputBindings.Clear();
                                                                                                                                                   element.InputBindings.AddRange( (ICollection)e.NewValue );
                                                                                                                                               } ) );

        /// <summary>
        /// WPF's attached-property naming pattern; XAML resolves "Attacher.InputBindings" through
        /// these two static methods.
        /// </summary>
        public static InputBindingCollection GetInputBindings( UIElement element ) => (InputBindingCollection)element.GetValue( InputBindingsProperty );

        public static void SetInputBindings( UIElement element, InputBindingCollection inputBindings ) => element.SetValue( InputBindingsProperty, inputBindings );
    }
}
