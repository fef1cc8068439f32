/*
 * Shows Prism-style dialogs in MahApps metro windows and wraps the native save and open file
 * pickers. Every dialog request goes through ShowDialogInternal, which picks or creates a window,
 * fills it through ConfigureDialogWindowContent and ConfigureDialogWindowProperties, and wires
 * close handling once per new window. It then shows the window modally or not. _windowMap keys
 * windows by dialog name together with the callback to run when that window closes, so a loaded
 * non-modal window can be reused when IsSingleWindow is set. _opacityMap holds the opacities
 * replaced while a modal dialog dims its owner, and the Closed handler restores and clears them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.WindowsAPICodePack.Dialogs;
using MahApps.Metro.Controls;
using Prism.Commands;
using Prism.Common;
using Prism.Events;
using Prism.Ioc;
using Prism.Services.Dialogs;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.GUI.Common.Interactivity.PopupWindows;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Shared;

namespace OBNELIN.Marker.GUI.Common.Interactivity;

public class ObrotorDialogService : IDialogService
{
  private const string GeneralDialog = "GeneralDialog";
  /// <summary>
  /// For each dialog name, the latest window and the callback to invoke when it closes; after a
  /// close, single-window mode keeps the window with a null callback, otherwise the entry is
  /// removed.
  /// </summary>
  private readonly Dictionary<string, (BaseDefaultMetroWindow Window, Action<IDialogResult> Callback)> _windowMap;
  private readonly IEventAggregator _eventAggregator;
  private readonly MarkerAPI _markerAPI;
  /// <summary>
  /// Original opacity of each window dimmed by SetOpacity, restored and emptied when a dialog
  /// closes.
  /// </summary>
  private readonly Dictionary<Window, double> _opacityMap;

  public ObrotorDialogService(IContainerExtension containerExtension, IEventAggregator eventAggregator, MarkerAPI markerAPI)
  {
    this.ContainerExtension = containerExtension;
    this._eventAggregator = eventAggregator;
    this._markerAPI = markerAPI;
    this._windowMap = new Dictionary<string, (BaseDefaultMetroWindow, Action<IDialogResult>)>();
    this._opacityMap = new Dictionary<Window, double>();
    // Single-window mode is on by default, so repeated non-modal Show calls for one name reuse a
    // window that is still loaded.
    this.IsSingleWindow = true;
  }

  protected IContainerExtension ContainerExtension { get; }

  public Control? Caller { get; set; }

  public bool IsSingleWindow { get; set; }

  public void Show(
    string name,
    IDialogParameters parameters,
    Action<IDialogResult> callback)
  {
    this.Show(name, parameters, callback, null);
  }

  public virtual void Show(
    string name,
    IDialogParameters parameters,
    Action<IDialogResult> callback,
    string windowName)
  {
    // Non-modal: returns at once, and the callback runs later when the window closes.
    this.ShowDialogInternal(name, parameters, callback, false);
  }

  public void ShowDialog(
    string name,
    IDialogParameters parameters,
    Action<IDialogResult> callback)
  {
    this.ShowDialog(name, parameters, callback, null);
  }

  public virtual void ShowDialog(
    string name,
    IDialogParameters parameters,
    Action<IDialogResult> callback,
    string windowName)
  {
    // Modal: does not return until the window has closed and its Closed handler has run the
    // callback.
    this.ShowDialogInternal(name, parameters, callback, true);
  }

  public void ShowConfirmationDialog(string title, string message, Action confirmedAction)
  {
    this.ShowSimpleDialog("GeneralDialog", title, message, dialogResult =>
    {
      int result;
      // Only index 0 runs confirmedAction; any other selected index ends the dialog with no
      // further effect.
      dialogResult.Parameters.TryGetValue<int>("SelectedActionIndex", out result);
      if (result != 0)
        return;
      confirmedAction();
    }, ConfirmationType.YesNo);
  }

  public bool ShowConfirmationDialog(string title, string message)
  {
    // The dialog is modal, so the Closed handler sets this result before ShowDialog returns, and
    // reading Task.Result afterwards finds it already completed.
    TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
    this.ShowSimpleDialog("GeneralDialog", title, message, dialogResult =>
    {
      int result;
      dialogResult.Parameters.TryGetValue<int>("SelectedActionIndex", out result);
      tcs.SetResult(result == 0);
    }, ConfirmationType.YesNo);
    return tcs.Task.Result;
  }

  public virtual void ShowSimpleDialog(
    string name,
    string title,
    string message,
    Action<IDialogResult> callback,
    ConfirmationType confirmationType = ConfirmationType.YesNo)
  {
    // Title, message and confirmation type reach the view model through these keys; supplying
    // Content also makes ConfigureDialogWindowContent skip resolving a view by name.
    DialogParameters parameters = new DialogParameters();
    parameters.Add("InternalTitle", title);
    parameters.Add("Content", message);
    parameters.Add("ConfirmationType", confirmationType);
    this.ShowDialogInternal(name, parameters, callback, true);
  }

  public virtual void ShowMessage(string title, string message)
  {
    // Ok-only dialog with no callback, so closing it triggers only the window cleanup.
    this.ShowSimpleDialog("GeneralDialog", title, message, null, ConfirmationType.Ok);
  }

  public virtual string ShowSaveFileDialog(
    string title,
    string defaultFileName,
    string defaultExtension,
    string initialDirectory,
    string filter)
  {
    // Each call resolves its own dialog wrapper from the container; a null default extension is
    // replaced with the literal "dummy", and a cancelled dialog returns an empty string.
    ObrotorSaveFileDialog fileDialog = this.ContainerExtension.Resolve<ObrotorSaveFileDialog>();
    ((CommonFileDialog) fileDialog.Dialog).Title = title;
    ((CommonFileDialog) fileDialog.Dialog).DefaultFileName = defaultFileName;
    ((CommonFileDialog) fileDialog.Dialog).DefaultExtension = defaultExtension ?? "dummy";
    ((CommonFileDialog) fileDialog.Dialog).InitialDirectory = initialDirectory;
    ((BaseObrotorFileDialog) fileDialog).Filter = filter;
    return ((BaseObrotorFileDialog) fileDialog).ShowDialog() ? ((BaseObrotorFileDialog) fileDialog).FileName : string.Empty;
  }

  public virtual IList<string> ShowOpenFileDialog(
    string title,
    string defaultFileName,
    string defaultExtension,
    string initialDirectory,
    string filter,
    bool isMultiSelect = false,
    bool isFolderPicker = false)
  {
    // Same setup as ShowSaveFileDialog plus the multi-select and folder-picker flags; a cancelled
    // dialog yields an empty list, not null.
    ObrotorOpenFileDialog fileDialog = this.ContainerExtension.Resolve<ObrotorOpenFileDialog>();
    ((CommonFileDialog) fileDialog.Dialog).Title = title;
    ((CommonFileDialog) fileDialog.Dialog).DefaultFileName = defaultFileName;
    ((CommonFileDialog) fileDialog.Dialog).DefaultExtension = defaultExtension;
    ((CommonFileDialog) fileDialog.Dialog).InitialDirectory = initialDirectory;
    fileDialog.Dialog.Multiselect = isMultiSelect;
    fileDialog.Dialog.IsFolderPicker = isFolderPicker;
    ((BaseObrotorFileDialog) fileDialog).Filter = filter;
    return ((BaseObrotorFileDialog) fileDialog).ShowDialog() ? fileDialog.Dialog.FileNames.ToList<string>() : new List<string>();
  }

  protected virtual BaseDefaultMetroWindow ResolveDialogWindow()
  {
    return this.ContainerExtension.Resolve<DefaultMetroWindow>();
  }

  private void ShowDialogInternal(
    string name,
    IDialogParameters parameters,
    Action<IDialogResult> callback,
    bool isModal)
  {
    // Precedence makes this (!IsSingleWindow | isModal) || no entry || entry window not loaded.
    // Example: with IsSingleWindow true, a second non-modal Show("X") while the first "X" window
    // is loaded gives false and reuses it; a modal call always creates a new window.
    bool isNewWindow = !this.IsSingleWindow | isModal || !this._windowMap.ContainsKey(name) || this._windowMap[name].Window?.IsLoaded != true;
    BaseDefaultMetroWindow window = !isNewWindow ? this._windowMap[name].Window : this.CreateDialogWindow();
    // The callback is replaced even on reuse, so the window's close reports to the most recent
    // caller.
    this._windowMap[name] = (window, callback);
    this.ConfigureDialogWindowContent(name, window, parameters, isModal);
    // Handlers are attached only to new windows; a reused window already carries them, and
    // attaching again would run the close cleanup twice.
    if (isNewWindow)
      this.ConfigureDialogWindowEvents(name);
    if (isModal)
    {
      double result;
      // Dimming applies only to modal dialogs that pass BackgroundDim; the Closed handler restores
      // the saved values.
      if (parameters.TryGetValue<double>("BackgroundDim", out result))
        this.SetOpacity((IDialogWindow) window, result);
      DialogResizeMode resized;
      // Resizable allows resizing and NonResizable forbids it. Stretched also hides the title bar
      // and close button and centres the window on its owner. Any other value, or a missing key,
      // leaves the window's defaults.
      if (parameters.TryGetValue<DialogResizeMode>("ResizeMode", out resized))
      {
        if (resized == DialogResizeMode.Resizable)
        {
          window.ResizeMode = ResizeMode.CanResize;
        }
        else
        {
          if (resized != DialogResizeMode.NonResizable)
          {
            if (resized == DialogResizeMode.Stretched)
            {
              window.ShowTitleBar = false;
              window.ShowCloseButton = false;
              window.ResizeMode = ResizeMode.NoResize;
              window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
          }
          else
            window.ResizeMode = ResizeMode.NoResize;
        }
      }
      window.ShowDialog();
    }
    else
      window.Show();
  }

  [DllImport("user32.dll")]
  private static extern nint GetForegroundWindow();

  /// <summary>
  /// Saves and then dims the owner and every other window it owns, leaving the dialog itself at
  /// full opacity; without an owner nothing happens.
  /// </summary>
  private void SetOpacity(IDialogWindow dialogWindow, double opacity)
  {
    Window owner = dialogWindow.Owner;
    if (owner == null)
      return;
    this._opacityMap[owner] = owner.Opacity;
    owner.Opacity = opacity;
    foreach (Window window in Application.Current.Windows.OfType<Window>().Where<Window>(x => x.Owner == owner && x != dialogWindow))
    {
      this._opacityMap[window] = window.Opacity;
      window.Opacity = opacity;
    }
  }

  private BaseDefaultMetroWindow CreateDialogWindow()
  {
    BaseDefaultMetroWindow baseDefaultMetroWindow = this.ResolveDialogWindow();
    // Without Caller, choosing the owner is left to the fallbacks in
    // ConfigureDialogWindowProperties.
    if (this.Caller == null)
      return baseDefaultMetroWindow;
    Window dialogOwner = Window.GetWindow(this.Caller);
    // If assigning the owner throws, the exception is swallowed and the window stays unowned, so
    // those same fallbacks apply.
    try
    {
      baseDefaultMetroWindow.Owner = dialogOwner;
    }
    catch (Exception ex)
    {
    }
    return baseDefaultMetroWindow;
  }

  private void ConfigureDialogWindowEvents(string name)
  {
    var dialogWindow = _windowMap[name].Window;
    var initialCallback = _windowMap[name].Callback;
    // The handlers are declared before assignment so each lambda can refer to its own variable and
    // unsubscribe itself.
    RoutedEventHandler loadedHandler = null;
    CancelEventHandler closingHandler = null;
    EventHandler closedHandler = null;
    loadedHandler = (o, e) => dialogWindow.Loaded -= loadedHandler;
    closingHandler = (o, e) =>
    {
      // A view model that refuses CanCloseDialog cancels the close; a result is still built from
      // it when none exists, and a later successful close keeps that result.
      if (!(dialogWindow.DataContext as IDialogAware).CanCloseDialog())
        e.Cancel = true;
      dialogWindow.Result ??= ((BaseDialogAwareViewModel) dialogWindow.DataContext).CreateDialogResult();
    };
    closedHandler = (o, e) =>
    {
      // Restores every opacity saved by SetOpacity, including values saved while other dialogs
      // were open.
      foreach (var savedOpacity in _opacityMap)
      {
        var window = savedOpacity.Key;
        var opacity = savedOpacity.Value;
        window.Opacity = opacity;
      }
      _opacityMap.Clear();
      dialogWindow.Closed -= closedHandler;
      dialogWindow.Closing -= closingHandler;
      // Drops the view model's close registration before OnDialogClosed, so it can no longer close
      // this window.
      this.SubscribeRequestClose(dialogWindow, true);
      (dialogWindow.DataContext as IDialogAware).OnDialogClosed();
      // Ensures the callback never receives a null result.
      dialogWindow.Result ??= new DialogResult();
      // The callback is read at close time, so it is the one stored by the latest Show call for
      // this name while the entry still belongs to this window.
      Action<IDialogResult> callback = _windowMap.TryGetValue(name, out var entry) && entry.Window == dialogWindow ? entry.Callback : initialCallback;
      callback?.Invoke(dialogWindow.Result);

      dialogWindow.DataContext = null;
      dialogWindow.Content = null;
      BindingOperations.ClearBinding((DependencyObject) dialogWindow, MetroWindow.IsCloseButtonEnabledProperty);
      // Only an entry still pointing at this window is changed; if a newer window has taken the
      // name, its entry and callback stay intact.
      if (this._windowMap.TryGetValue(name, out var current) && current.Window == dialogWindow)
      {
        if (this.IsSingleWindow)
          this._windowMap[name] = (dialogWindow, null);
        else
          this._windowMap.Remove(name);
      }
      if (dialogWindow.Owner != null)
      {
        // Removes the StateChanged handler that ConfigureDialogWindowProperties stored in Tag.
        dialogWindow.Owner.StateChanged -= dialogWindow.Tag as EventHandler;
        dialogWindow.Tag = null;
      }
      try
      {
        // If releasing the owner throws, the error is logged as a warning and cleanup continues.
        dialogWindow.Owner = null;
      }
      catch (Exception ex)
      {
        string message = ex.GetAllMessages();
        string traces = ex.GetAllStackTraces();
        this._markerAPI.Logger.Warn($"Error closing dialog.\n{message}\nStack trace:\n{traces}");
      }

      // Forces a full collection, runs pending finalizers, then collects again so objects released
      // by those finalizers are reclaimed too.
      System.GC.Collect();
      System.GC.WaitForPendingFinalizers();
      System.GC.Collect();
    };
    dialogWindow.Loaded += loadedHandler;
    dialogWindow.Closing += closingHandler;
    dialogWindow.Closed += closedHandler;
  }

  private void ConfigureDialogWindowContent(
    string dialogName,
    BaseDefaultMetroWindow window,
    IDialogParameters parameters,
    bool isModal)
  {
    // The view model is resolved by the dialog name plus "ViewModel", e.g. "GeneralDialog"
    // resolves "GeneralDialogViewModel"; anything not derived from BaseDialogAwareViewModel
    // throws.
    object resolvedViewModel = this.ContainerExtension.Resolve<object>(dialogName + "ViewModel");
    if (!(resolvedViewModel is BaseDialogAwareViewModel viewModel))
      throw new NullReferenceException("A dialog's ViewModel must implement the BaseDialogAwareViewModel interface");
    FrameworkElement dialogContent;
    // Content supplied by the caller, such as the message string from ShowSimpleDialog, is kept as
    // is; help is enabled only when that object is an IHelpView.
    if (parameters.ContainsKey("Content"))
    {
      object result;
      parameters.TryGetValue<object>("Content", out result);
      if (result is IHelpView helpView)
        ConfigureHelp(helpView.GetHelpID);
    }
    else
    {
      object dialogView = this.ContainerExtension.Resolve<object>(dialogName);
      if (!(dialogView is FrameworkElement frameworkElement))
        throw new NullReferenceException("A dialog's content must be a FrameworkElement");
      // The view resolved under the dialog name is added to the caller's parameters as Content, so
      // the view model receives it in OnDialogOpened.
      parameters.Add("Content", frameworkElement);
      if (dialogView is IHelpView helpView)
        ConfigureHelp(helpView.GetHelpID);
    }
    // Every dialog window hosts a ConfirmationView; the specific view or message reaches it only
    // through the parameters passed to the view model.
    dialogContent = this.ContainerExtension.Resolve<ConfirmationView>();
    this.ConfigureDialogWindowProperties(window, dialogContent, viewModel);
    MvvmHelpers.ViewAndViewModelAction<IDialogAware>(viewModel, d => d.OnDialogOpened(parameters));
    // Only a modal Stretched dialog that has an owner gets its content widened to the owner's
    // current width.
    if (!isModal || !parameters.TryGetValue<DialogResizeMode>("ResizeMode", out DialogResizeMode resizeMode) || resizeMode != DialogResizeMode.Stretched || window.Owner == null)
      return;
    dialogContent.Width = window.Owner.ActualWidth;
    return;

    // Shows the window's help button and makes it publish ShowHelpEvent with the help ID read at
    // click time.
    void ConfigureHelp(Func<string> helpDelegate)
    {
      window.ShowHelp = true;
      window.HelpAction = (() => this._eventAggregator.GetEvent<ShowHelpEvent>().Publish(helpDelegate()));
    }
  }

  private void ConfigureDialogWindowProperties(
    BaseDefaultMetroWindow window,
    FrameworkElement dialogContent,
    BaseDialogAwareViewModel viewModel)
  {
    // A window style attached to the content replaces the window's style, which also reapplies the
    // theme through OnStyleChanged.
    Style windowStyle = Dialog.GetWindowStyle((DependencyObject) dialogContent);
    if (windowStyle != null)
      ((FrameworkElement) window).Style = windowStyle;
    window.Content = dialogContent;
    // A reused window still holds the previous view model; its close registration is dropped and
    // it is told the dialog closed before the new view model takes over.
    if (((FrameworkElement) window).DataContext != null)
    {
      this.SubscribeRequestClose((IDialogWindow) window, true);
      (((FrameworkElement) window).DataContext as BaseDialogAwareViewModel)?.OnDialogClosed();
    }
    ((FrameworkElement) window).DataContext = viewModel;
    if (((FrameworkElement) window).DataContext is BaseDialogAwareViewModel)
      BindingOperations.SetBinding((DependencyObject) window, MetroWindow.IsCloseButtonEnabledProperty, new Binding("IsCloseEnabled"));
    this.SubscribeRequestClose((IDialogWindow) window, false);
    // Owner fallback: keep an owner already set, else take the active application window, else set
    // the native owner to the foreground window handle.
    if (window.Owner == null)
    {
      window.Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault<Window>(w => w.IsActive);
    }
    if (window.Owner == null)
    {
      WindowInteropHelper windowInteropHelper = new WindowInteropHelper((Window) window);
      // This sets only the native owner, so Window.Owner stays null and the StateChanged hookup
      // below is skipped.
      windowInteropHelper.Owner = GetForegroundWindow();
    }
    if (window.Owner == null)
      return;
    // The handler is kept in Tag so the Closed handler can unsubscribe the same delegate.
    EventHandler eventHandler = this.OnOwnerOnStateChanged(window);
    window.Owner.StateChanged += eventHandler;
    ((FrameworkElement) window).Tag = eventHandler;
  }

  private EventHandler OnOwnerOnStateChanged(BaseDefaultMetroWindow window)
  {
    return (_, _) =>
    {
      // Hides the windows owned by the dialog while the dialog's owner is minimized, and shows
      // them again otherwise.
      foreach (Window ownedWindow in window.OwnedWindows.OfType<Window>())
        ownedWindow.Visibility = window.Owner.WindowState == WindowState.Minimized ? Visibility.Hidden : Visibility.Visible;
    };
  }

  private void SubscribeRequestClose(IDialogWindow window, bool isUnsubscribe)
  {
    // Does nothing for data contexts that are not BaseDialogAwareViewModel; otherwise it registers
    // the window so the view model can close it, or removes that registration.
    if (!(window.DataContext is BaseDialogAwareViewModel dataContext))
      return;
    if (isUnsubscribe)
      dataContext.UnregisterClose();
    else
      dataContext.RegisterClose(window);
  }
}
