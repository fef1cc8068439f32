/*
 * Connects the main window's Telerik docking control to its MainViewModel. When the data context
 * is set, the view model receives delegates for saving, opening and resetting layouts, showing
 * panes, reading visibility and setting titles, and each entry in its Documents collection gets a
 * RadDocumentPane. Every layout load first restores the default layout captured in
 * InitializeLayoutConfiguration and then applies any saved layout on top of it. After that, job
 * panes are reattached, default panes missing from the loaded layout are floated, and panes with
 * unknown tags are recorded as custom UI panes. Panes are identified by their RadDocking
 * serialization tag, and visibility changes are pushed back through the view model's
 * UpdateControlsVisibility.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Renderer2D.Views;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Docking;

namespace OBNELIN.Marker.GUI.Main.Views
{
    public partial class MainView
    {
        /// <summary>
        /// Layout XML captured when InitializeLayoutConfiguration runs; LoadLayoutFromString
        /// restores it before every load, so it must be set before any layout is opened or reset.
        /// </summary>
        private string _defaultLayout;
        /// <summary>
        /// Typed copy of DataContext, set on every DataContext change; most methods dereference it
        /// without a null check.
        /// </summary>
        private MainViewModel _dataContext;

        /// <summary>
        /// Maps pane serialization tags to the help ids passed to OnHelpShowing; AddCustomUIs adds
        /// or overwrites entries for custom panes.
        /// </summary>
        private readonly Dictionary<string, string> _helpIdMap = new Dictionary<string, string>
        {
            { "Job", "nameddest_Chapter_Job-Panel" },
            { "VectorList", "nameddest_Chapter_Vector-List-Panel" },
            { "JobElements", "nameddest_Chapter_Objects-Panel" },
            { "Pens", "nameddest_Chapter_Pen-Panel_Process-Parameters-(Pens)" },
            { "TemplateManager", "nameddest_Chapter_Templates" },
            { "ProcessMonitor", "nameddest_Chapter_Process-Monitor_Job-Execution" },
            { "Notifications", "nameddest_Chapter_Notification-Panel" },
            { "Transformation", "nameddest_Chapter_Object-Transformation" },
            { "ProcessTransformation", "nameddest_Chapter_Process-Adjustment_Job-Execution" },
            { "Marking", "nameddest_Chapter_Running-a-Job_Job-Execution" },
        };

        /// <summary>
        /// Serialization tags of panes that are not in the default layout. Each layout load clears
        /// the list and rebuilds it from the loaded panes, and AddCustomUIs replaces it.
        /// </summary>
        private readonly List<string> _customUISerializationTags = new List<string>();

        public MainView()
        {
            // Subscribed before InitializeComponent, so a DataContext assigned while the XAML
            // loads is also handled.
            DataContextChanged += MainViewDataContextChanged;
            Loaded += (_, _) =>
            {
                // Null-conditional because Loaded can fire before any view model has been
                // assigned.
                _dataContext?.OnMainWindowLoaded();
            };

            InitializeComponent();

            // The one accent resource is applied to the normal, hover, pressed and focused accent
            // states of the Fluent palette, so all four look the same.
            Color accentColor = (Color)Application.Current.TryFindResource("Obrotor.Colors.Accent");
            global::Telerik.Windows.Controls.FluentPalette.Palette.AccentColor = accentColor;
            global::Telerik.Windows.Controls.FluentPalette.Palette.AccentMouseOverColor = accentColor;
            global::Telerik.Windows.Controls.FluentPalette.Palette.AccentPressedColor = accentColor;
            global::Telerik.Windows.Controls.FluentPalette.Palette.AccentFocusedColor = accentColor;
        }

        private void InitializeLayoutConfiguration()
        {
            // Captured before any saved file is applied; this snapshot is the base for every later
            // load and reset.
            _defaultLayout = SaveLayoutAsString();

            try
            {
                // A saved layout is applied only when the file exists. Any exception from reading
                // or applying it falls back to the default layout.
                if (File.Exists(_dataContext.LayoutFilePath)) OpenLayoutConfiguration();
            }
            catch
            {
                // A null layout type recreates custom panes as visible and skips the
                // process-control reopening.
                ResetToDefaultLayoutConfiguration(null);
            }

            UpdateControlsVisibility();
        }

        /// <summary>
        /// Maps tags to GUIResources property names; RestoreTitle wraps each name as "{name}" for
        /// UpdateControlTitle. JobElements maps to an empty string, so its title is left as loaded.
        /// </summary>
        private readonly Dictionary<string, string> _titleResourceNameMap
            = new Dictionary<string, string>
            {
                { "ProcessTransformation", nameof(GUIResources.ProcessadjustmentTitle) },
                { "ProcessMonitor", nameof(GUIResources.ProcessmonitorTitle) },
                { "Notifications", nameof(GUIResources.NotificationsTitle) },
                { "Transformation", nameof(GUIResources.ObjecttransformationTitle) },
                { "Marking", nameof(GUIResources.ExecutionTitle) },
                { "Job", nameof(GUIResources.JobTitle) },
                { "VectorList", nameof(GUIResources.Vectorlist) },
                { "JobElements", string.Empty },
                { "Pens", nameof(GUIResources.PensTitle) },
                { "TemplateManager", nameof(GUIResources.Templates2) }
            };

        /// <summary>
        /// Hands the view model the delegates it uses to drive the layout. The cast requires the
        /// DataContext to be a MainViewModel.
        /// </summary>
        private void MainViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            _dataContext = (MainViewModel)DataContext;
            _dataContext.InitializeLayoutConfigurationDelegate = InitializeLayoutConfiguration;
            _dataContext.SaveLayoutConfigurationDelegate = SaveLayoutConfiguration;
            _dataContext.OpenLayoutConfigurationDelegate = OpenLayoutConfiguration;
            _dataContext.ShowControlDelegate = ShowControl;
            _dataContext.GetControlsVisibilityDelegate = GetControlsVisibility;
            _dataContext.UpdateControlTitleDelegate = UpdateControlTitle;
            _dataContext.SetActivePaneDelegate = SetActivePane;
            _dataContext.ResetToDefaultLayoutConfigurationDelegate = ResetToDefaultLayoutConfiguration;
            _dataContext.AddCustomUIsDelegate = AddCustomUIs;
            // Both dialog services are given this view as their caller.
            _dataContext.DialogService.Caller = this;
            ((ObrotorDialogService)_dataContext.ConfigureDevicesDialogService).Caller = this;
            // Existing documents are added after subscribing, so documents already present also
            // get panes.
            _dataContext.Documents.CollectionChanged += OnDocumentsChanged;
            foreach (var document in _dataContext.Documents) AddJobPane(document);
        }

        /// <summary>
        /// Each job document of the view model has a document pane in the document host.
        /// </summary>
        private void OnDocumentsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // A removed document's pane is found by DataContext identity. Null OldItems or
            // NewItems, as on a Reset, are treated as empty.
            foreach (var document in e.OldItems?.OfType<MainWorkspaceViewModel>() ?? Enumerable.Empty<MainWorkspaceViewModel>())
                Docking.Panes.OfType<RadDocumentPane>().FirstOrDefault(x => x.DataContext == document)?.RemoveFromParent();
            foreach (var document in e.NewItems?.OfType<MainWorkspaceViewModel>() ?? Enumerable.Empty<MainWorkspaceViewModel>())
                AddJobPane(document);
        }

        /// <summary>
        /// Descends through Items[0] of nested split containers to the first leaf; if that leaf is
        /// not a pane group, the document gets no pane.
        /// </summary>
        private void AddJobPane(MainWorkspaceViewModel document)
        {
            // The job panes go into the first pane group of the document host, as after a layout load.
            object paneMembers = ((RadSplitContainer)Docking.DocumentHost).Items[0];
            while (paneMembers is RadSplitContainer container)
                paneMembers = container.Items[0];
            if (paneMembers is not RadPaneGroup paneGroup) return;

            // The view model is both DataContext and Content, so the header binding to
            // JobDefinitionLabel resolves against the document.
            var pane = new RadDocumentPane { DataContext = document, Content = document };
            pane.SetBinding(System.Windows.Controls.HeaderedContentControl.HeaderProperty, "JobDefinitionLabel");
            paneGroup.Items.Add(pane);
        }

        /// <summary>
        /// Panes whose tags are absent from the new list are removed first. Existing panes with a
        /// listed tag are then updated in place, and new ones are created in the Transformation
        /// pane's group.
        /// </summary>
        private void AddCustomUIs(IList<(string SerializationTag, string Title, object Content, string HelpId)> customUIs)
        {
            var tags = customUIs.Select(x => x.SerializationTag).ToList();
            foreach (var tag in _customUISerializationTags)
            {
                if (!tags.Contains(tag))
                {
                    var existingPane = GetRadPane(tag);
                    existingPane.RemoveFromParent();
                }
            }

            // New custom panes share the group of the Transformation pane.
            var pane = GetRadPane("Transformation");
            var paneGroup = pane.PaneGroup;

            // Cleared only after the removal loop, because that loop enumerates the old tags.
            _customUISerializationTags.Clear();

            foreach (var (tag, title, content, helpId) in customUIs)
            {
                var customPane = GetRadPane(tag);
                if (customPane is null)
                {
                    customPane = new RadPane { CanDockInDocumentHost = false };
                    RadDocking.SetSerializationTag(customPane, tag);
                    paneGroup.Items.Add(customPane);
                }

                customPane.Header = title;
                customPane.Title = title;
                customPane.Content = content;
                // The custom pane's help id overwrites any previous entry for the same tag, so the
                // help button follows the latest AddCustomUIs call.
                _helpIdMap[tag] = helpId;
                _customUISerializationTags.Add(tag);
            }

            UpdateControlsVisibility();
        }

        private void SaveLayoutConfiguration()
        {
            // FileMode.Create overwrites an existing layout file.
            using (var fileStream = new FileStream(_dataContext.LayoutFilePath, FileMode.Create))
                Docking.SaveLayout(fileStream);
        }

        private void OpenLayoutConfiguration()
        {
            // Routed through LoadLayoutFromString, so the file is applied over the default layout
            // and open job panes are kept.
            var xml = File.ReadAllText(_dataContext.LayoutFilePath);
            LoadLayoutFromString(xml);
        }

        /// <summary>
        /// Restores the default layout and recreates the custom panes, which the default layout
        /// lacks, with their previous title and content. They are visible when layoutType is null
        /// and hidden for any layout type.
        /// </summary>
        private void ResetToDefaultLayoutConfiguration(LayoutType? layoutType)
        {
            // Snapshot taken before LoadLayoutFromString clears the tag list and discards the
            // current panes.
            var customUIs = _customUISerializationTags
                .Select(x =>
                {
                    var pane = GetRadPane(x);
                    return (SerializationTag: x, Content: pane.Content, Title: pane.Header.ToString());
                })
                .ToList();

            // An empty string makes LoadLayoutFromString apply only the default layout.
            LoadLayoutFromString(string.Empty);

            // Re-registered because the load just cleared the list and found no custom tags in the
            // default layout.
            _customUISerializationTags.AddRange(customUIs.Select(x => x.SerializationTag));

            var pane = GetRadPane("Transformation");
            var paneGroup = pane.PaneGroup;

            foreach (var (tag, content, title) in customUIs)
            {
                var customPane = new RadPane { CanDockInDocumentHost = false };
                RadDocking.SetSerializationTag(customPane, tag);
                customPane.Header = title;
                customPane.Title = title;
                customPane.Content = content;
                customPane.IsHidden = layoutType != null;
                paneGroup.Items.Add(customPane);
            }

            // For ProcessControl, Notifications, TemplateManager and ProcessTransformation end up
            // visible in addition to the default layout.
            if (layoutType == LayoutType.ProcessControl)
            {
                var panesToBeReopend = new List<string> { "Notifications", "TemplateManager", "ProcessTransformation" };
                // Visibility before the reopen loop. ShowControl toggles IsHidden, so only panes
                // that are hidden now are toggled, which shows them in this layout.
                var controlsVisibility = GetControlsVisibility() ?? new Dictionary<string, bool>();
                foreach (var serializationTag in panesToBeReopend)
                    if (!controlsVisibility[serializationTag])
                        ShowControl(serializationTag);
            }

            UpdateControlsVisibility();
        }

        /// <summary>
        /// SaveLayout leaves the stream positioned at its end, so it is rewound before reading the
        /// XML back.
        /// </summary>
        private string SaveLayoutAsString()
        {
            var stream = new MemoryStream();
            Docking.SaveLayout(stream);

            stream.Seek(0, SeekOrigin.Begin);
            var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// An empty or whitespace xml applies only the default layout. Otherwise xml is applied
        /// over the default, VectorList panes are dropped, custom tags are recorded, default panes
        /// missing from xml are floated, and job panes are reattached.
        /// </summary>
        private void LoadLayoutFromString(string xml)
        {
            _customUISerializationTags.Clear();

            // Job panes are detached before loading and reattached to the document host
            // afterwards, so open jobs survive any layout.
            var jobPanes = Docking.Panes.OfType<RadDocumentPane>().ToList();
            // Saved here and reassigned once the panes are rebuilt, so the same job stays active.
            var mainWorkspaceViewModel = (MainWorkspaceViewModel)_dataContext.ActiveContent;

            foreach (var jobPane in jobPanes) jobPane.RemoveFromParent();

            using (Stream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(_defaultLayout)))
            {
                stream.Seek(0, SeekOrigin.Begin);
                Docking.LoadLayout(stream);
            }

            // Used below to tell default panes from custom ones and to find default panes the
            // loaded xml does not contain.
            var defaultPanes = Docking.Panes.ToList();

            if (!string.IsNullOrWhiteSpace(xml))
                using (Stream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml)))
                {
                    stream.Seek(0, SeekOrigin.Begin);
                    Docking.LoadLayout(stream);
                }

            // Panes with these tags are removed after every load, whether they come from the
            // default or the saved layout.
            var ignorePanes = new List<string> { "VectorList" };
            var loadedPanes = Docking.Panes.ToList();

            foreach (var loadedPane in loadedPanes)
            {
                var tag = (string)loadedPane.GetValue(RadDocking.SerializationTagProperty);
                if (ignorePanes.Any(x => x == tag))
                {
                    loadedPane.RemoveFromParent();
                    continue;
                }

                // A tag found in none of the default panes marks a custom pane. For example, a
                // saved layout containing a tag that the default layout lacks adds that tag here.
                if (defaultPanes.All(x => (string)x.GetValue(RadDocking.SerializationTagProperty) != tag))
                    _customUISerializationTags.Add(tag);
            }

            // Compared by tag, not instance. If a saved layout lacks the "Pens" tag, the Pens pane
            // from the default load is collected here.
            var addedPanes = Docking.Panes.ToList();
            var newPanes = new List<RadPane>();
            foreach (var defaultPane in defaultPanes)
                if (addedPanes.All(x =>
                    (string)x.GetValue(RadDocking.SerializationTagProperty) != (string)defaultPane.GetValue(RadDocking.SerializationTagProperty)))
                    newPanes.Add(defaultPane);

            if (newPanes.Any())
            {
                var newPaneGroup = new RadPaneGroup();
                foreach (var pane in newPanes) newPaneGroup.Items.Add(pane);

                // Default panes absent from the loaded layout are placed in a floating window
                // instead of being lost.
                var newPaneContainer = new RadSplitContainer { InitialPosition = DockState.FloatingDockable };
                newPaneContainer.Items.Add(newPaneGroup);
                Docking.Items.Add(newPaneContainer);
            }

            // Nest the job panes back into the first pane group of the document host
            object paneMembers = ((RadSplitContainer)Docking.DocumentHost).Items[0];
            while (paneMembers is RadSplitContainer container)
                paneMembers = container.Items[0];

            if (paneMembers is RadPaneGroup paneGroup)
            {
                // The document pane group shows a tab dropdown and scrolls horizontally when its
                // tabs overflow.
                paneGroup.DropDownDisplayMode = TabControlDropDownDisplayMode.Visible;
                paneGroup.SetValue(System.Windows.Controls.ScrollViewer.HorizontalScrollBarVisibilityProperty, System.Windows.Controls.ScrollBarVisibility.Auto);

                foreach (var viewModel in jobPanes)
                {
                    paneGroup.Items.Add(viewModel);
                    viewModel.SetBinding(System.Windows.Controls.HeaderedContentControl.HeaderProperty, "JobDefinitionLabel");
                }
            }

            // Reassigning the remembered job and activating its pane keeps the selection across
            // the reload.
            _dataContext.ActiveContent = mainWorkspaceViewModel;
            SetActivePane();

            // Every pane is made dockable after a load, whatever the layout file stored.
            foreach (var radPane in Docking.Panes) radPane.IsDockable = true;
            RestoreTitle();
        }

        /// <summary>
        /// Sets each tool pane's title from GUIResources. Tags absent from the map or mapped to an
        /// empty string keep their current title.
        /// </summary>
        private void RestoreTitle()
        {
            foreach (var radPane in Docking.Panes)
            {
                if (radPane is RadDocumentPane) continue;
                var serializationTag = RadDocking.GetSerializationTag(radPane);
                if (_titleResourceNameMap.TryGetValue(serializationTag, out var titleResourceName))
                    if (!string.IsNullOrWhiteSpace(titleResourceName))
                        UpdateControlTitle(
                            serializationTag,
                            "{" + titleResourceName + "}");

            }
        }

        /// <summary>
        /// Toggles rather than sets, so a second call restores the previous state. An unknown tag
        /// changes nothing, but visibility is still pushed.
        /// </summary>
        private void ShowControl(string contentId)
        {
            var radPane = GetRadPane(contentId);
            if (radPane is not null)
                radPane.IsHidden = !radPane.IsHidden;

            UpdateControlsVisibility();
        }

        private void UpdateControlsVisibility()
        {
            _dataContext.UpdateControlsVisibility(GetControlsVisibility());
        }

        /// <summary>
        /// The nine known tags start as false, so a tag with no pane reports hidden. Each
        /// non-document pane then writes its own entry, which also adds custom tags.
        /// </summary>
        private Dictionary<string, bool> GetControlsVisibility()
        {
            var result = new Dictionary<string, bool>
            {
                { "ProcessTransformation", false },
                { "ProcessMonitor", false },
                { "Notifications", false },
                { "Transformation", false },
                { "Marking", false },
                { "Job", false },
                { "JobElements", false },
                { "Pens", false },
                { "TemplateManager", false }
            };

            foreach (var radPane in Docking.Panes)
            {
                if (radPane is RadDocumentPane) continue;
                var serializationTag = RadDocking.GetSerializationTag(radPane);
                result[serializationTag] = !radPane.IsHidden;
            }

            return result;
        }

        /// <summary>
        /// Each "{Name}" in titleResourceName is replaced by the GUIResources string of that name,
        /// and text outside braces is kept. The lazy match turns "{JobTitle} - {PensTitle}" into
        /// two separate lookups.
        /// </summary>
        private void UpdateControlTitle(string contentId, string titleResourceName)
        {
            var resourceManager = new System.Resources.ResourceManager("OBNELIN.Marker.GUI.Common.Properties.GUIResources", typeof(GUIResources).Assembly);
            var title = System.Text.RegularExpressions.Regex.Replace(titleResourceName, "{(.+?)}", m => resourceManager.GetString(m.Groups[1].Value));

            var radPane = GetRadPane(contentId);
            if (radPane != null)
            {
                radPane.Header = title;
                radPane.Title = title;
            }
        }

        /// <summary>
        /// Returns the first pane whose serialization tag equals contentId, or null.
        /// </summary>
        private RadPane GetRadPane(string contentId)
        {
            var radPane = Docking.Panes
                .FirstOrDefault(x => (string)x.GetValue(RadDocking.SerializationTagProperty) == contentId);

            return radPane;
        }

        /// <summary>
        /// Activates the pane whose DataContext is the active job, or clears ActivePane when none
        /// matches.
        /// </summary>
        private void SetActivePane()
        {
            var activeContent = (MainWorkspaceViewModel)_dataContext.ActiveContent;
            Docking.ActivePane = Docking.Panes.FirstOrDefault(x => x.DataContext == activeContent);
        }

        /// <summary>
        /// Only document panes change the active job; activating a tool pane leaves ActiveContent
        /// unchanged.
        /// </summary>
        private void OnActivePaneChanged(object sender, ActivePangeChangedEventArgs e)
        {
            if (e.NewPane is RadDocumentPane radPane)
            {
                var activeContent = radPane.DataContext;
                _dataContext.ActiveContent = activeContent;
                _dataContext.ChangeJobCommand.Execute(false);
            }
        }

        /// <summary>
        /// Applies only when a split container is dragged. The decision uses its first pane and the
        /// target group's first pane.
        /// </summary>
        private void OnPreviewShowCompass(object sender, PreviewShowCompassEventArgs e)
        {
            if (e.DraggedElement is RadSplitContainer)
            {
                var panes = ((RadSplitContainer)e.DraggedElement).EnumeratePanes().ToList();
                var pane = panes.FirstOrDefault();

                var targetPane = e.TargetGroup?.EnumeratePanes().FirstOrDefault();
                if (pane is RadDocumentPane)
                {
                    // Preventive binding so the header isn't empty while docking
                    // (tabStrip gets selected as new target group without notification before loosing focus)
                    pane.SetBinding(System.Windows.Controls.HeaderedContentControl.HeaderProperty, "JobDefinitionLabel");

                    // Don't allow document panes to dock to another pane group (than the main pane group of the docking)
                    if (targetPane != null && (targetPane is not RadDocumentPane))
                        e.Canceled = true;
                }
                else if (targetPane is RadDocumentPane)
                {
                    // Don't allow other panes to dock to a document pane group
                    e.Canceled = true;
                }
            }
        }

        /// <summary>
        /// Closing a document pane is blocked and forwarded as a job close; tool panes close
        /// normally and trigger one visibility refresh.
        /// </summary>
        private void OnPreviewClose(object sender, StateChangeEventArgs e)
        {
            var updateVisibility = false;

            foreach (var radPane in e.Panes)
                if (radPane is RadDocumentPane)
                {
                    e.Handled = true; // Block the Docking functionality of closing a DocumentPane...
                    _dataContext.OnJobClosing((((MainWorkspaceViewModel)radPane.DataContext).JobDefinition, true), true); // ...and delegate it to the application logic
                }
                else
                {
                    updateVisibility = true; // A tool window pane is closing, so the controls visibility must be updated
                }

            if (updateVisibility) UpdateControlsVisibility();
        }

        /// <summary>
        /// The active pane's tag selects the help id; a tag without a map entry throws
        /// ArgumentException.
        /// </summary>
        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            var serializationTag = RadDocking.GetSerializationTag(Docking.ActivePane);

            if (!_helpIdMap.TryGetValue(serializationTag, out var helpId))
                throw new ArgumentException("Unknown panel: " + serializationTag);

            _dataContext.OnHelpShowing(helpId);
        }
    }
}
