/*
 * Declares the routed commands the main window uses and attaches keyboard shortcuts to some of
 * them. The fields are created when the class is first used, and the static constructor then adds
 * gestures to the commands that have them. Commands without a gesture can be run only through the
 * menus or buttons bound to them. Gestures stay on the command instances, so any handler that
 * binds one of these commands gets its shortcut too.
 */
using System.Windows.Input;

namespace MultiPointEditor.Common;

internal static class MainWindowCommands
{
    /// <summary>
    /// C# runs the static field initializers before this body, so every command below already
    /// exists when its gesture is added here.
    /// </summary>
    static MainWindowCommands()
    {
        // This toggle responds only to Ctrl+Alt+Shift+R, a chord shared by no other command here.
        ToggleInternalMode.InputGestures.Add(new KeyGesture(Key.R, ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Shift));

        OpenFC.InputGestures.Add(new KeyGesture(Key.O, ModifierKeys.Control));
        ImportFC.InputGestures.Add(new KeyGesture(Key.I, ModifierKeys.Control));
        GenerateFC.InputGestures.Add(new KeyGesture(Key.G, ModifierKeys.Control));
        SaveFC.InputGestures.Add(new KeyGesture(Key.S, ModifierKeys.Control));
        // Ctrl+S and Ctrl+Shift+S differ only by Shift, and WPF matches the full set of modifiers,
        // so each one reaches only its own command.
        SaveAsFC.InputGestures.Add(new KeyGesture(Key.S, ModifierKeys.Control | ModifierKeys.Shift));
        // Alt+F4 runs Exit, while plain F4 below runs ApplyScale; only the modifier tells them
        // apart.
        Exit.InputGestures.Add(new KeyGesture(Key.F4, ModifierKeys.Alt));

        ChangeField.InputGestures.Add(new KeyGesture(Key.F3));
        NewMeasureTable.InputGestures.Add(new KeyGesture(Key.N, ModifierKeys.Control));
        ApplyScale.InputGestures.Add(new KeyGesture(Key.F4));
        ChangeDimension.InputGestures.Add(new KeyGesture(Key.F5));
        ChangeHeader.InputGestures.Add(new KeyGesture(Key.F6));
    }

    /// <summary>
    /// Each command is a separate instance, and bindings tell them apart by reference, not by field
    /// name.
    /// </summary>
    public static RoutedCommand ToggleInternalMode = new();
    public static RoutedCommand OpenFC = new();
    /// <summary>
    /// Several commands, such as OpenRecentFC, GeneratePC and GenerateFsFC, get no gesture in the
    /// static constructor.
    /// </summary>
    public static RoutedCommand OpenRecentFC = new();
    public static RoutedCommand ImportFC = new();
    public static RoutedCommand GenerateFC = new();
    public static RoutedCommand GeneratePC = new();
    public static RoutedCommand GenerateFsFC = new();
    public static RoutedCommand SaveFC = new();
    public static RoutedCommand SaveAsFC = new();
    public static RoutedCommand Exit = new();

    public static RoutedCommand ChangeField = new();
    public static RoutedCommand ChangeDimension = new();
    public static RoutedCommand ChangeHeader = new();
    /// <summary>
    /// EditSettings and ConvertTo2D have no shortcut and can be reached only through the controls
    /// bound to them.
    /// </summary>
    public static RoutedCommand EditSettings = new();
    public static RoutedCommand ConvertTo2D = new();

    public static RoutedCommand NewMeasureTable = new();
    public static RoutedCommand ImportMeasureList = new();
    public static RoutedCommand LoadMeasureTable = new();
    public static RoutedCommand SaveMeasureTable = new();
    public static RoutedCommand ApplyOffset = new();
    public static RoutedCommand ApplyRotation = new();
    public static RoutedCommand ApplyScale = new();
    public static RoutedCommand ApplyTrapezoid = new();
    public static RoutedCommand Analyze = new();
    public static RoutedCommand CopyAsTable = new();
    public static RoutedCommand CopyAsList = new();
    public static RoutedCommand SetCompareTable = new();
    public static RoutedCommand CompareTables = new();
    public static RoutedCommand Documentation = new();
    public static RoutedCommand Log = new();
    public static RoutedCommand About = new();
}
