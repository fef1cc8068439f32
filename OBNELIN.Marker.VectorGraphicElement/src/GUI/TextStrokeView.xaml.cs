/*
 * A WPF settings panel for a text marking element that is also its own binding source: it exposes
 * the text source, font, size, counter and transform settings as change-notifying properties and
 * keeps the dependent visibility and enabled flags in step with them. Font selection goes through
 * a single live FontInformation instance that the combo box, the font type switch and
 * GetFontInformation all read and write. Property setters that touch the font combo box do nothing
 * until UpdateFonts has built the stroke and TrueType item lists and cleared the update-disabled
 * flag, so UpdateFonts must run after construction and after VariableManager, VariableScopeName
 * and the last-used font lists are set. The two converters at the end map an enum-typed binding
 * onto radio-button checked states.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Prism.Commands;
using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.Common.TextGenerator;
using OBNELIN.Marker.Common.VariableManager;
using OBNELIN.Shared;
using OBNELIN.Shared.GUI;

namespace OBNELIN.Marker.VectorGraphicElement.GUI
{
    public partial class TextSettingView : BaseBindableView, IHelpView
    {
        private string _text;
        private string _filePath;
        private string _dateFormat;
        private string _selectedDateFormat;
        private bool _isSizeFixed;
        private IncrementalTextResetType _resetType;
        private BindablePoint _fixedSize;
        private long _increment;
        private long _start;
        private long _batch;
        private TextGeneratorType _sourceType;
        private bool _suspendUpdateDateSelection;
        private int _digits;
        /// <summary>
        /// Counter position shown in the view; zeroed when a new source file is picked or the
        /// counter is reset.
        /// </summary>
        private long _currentIteration;
        private bool _cache;
        private bool _wrapAround;
        private ComboBoxItem _selectedFontComboBoxItem;
        private List<ComboBoxItem> _strokeFonts;
        private List<ComboBoxItem> _trueTypeFonts;

        private string _resultingText;
        private bool _isTrueType;
        private bool _underlineEnabled;
        private string _logPath;

        private VectorGraphicEngine _vectorGraphicEngine;

        public ICommand ResetLogCommand { get; }

        /// <summary>
        /// DataContext is set to the view before InitializeComponent so the XAML bindings resolve
        /// against these properties; the glyph callback is wired afterwards because GlyphPicker
        /// exists only once InitializeComponent has run.
        /// </summary>
        public TextSettingView(IVariableManager variableManager)
        {
            VariableManager = variableManager;
            ResetLogCommand = new DelegateCommand(() => LogPath = null);
            DataContext = this;
            InitializeComponent();

            GlyphPicker.GlyphSelected = OnGlyphSelected;
        }

        public string Text
        {
            [SuppressMessage("ReSharper", "UnusedMember.Global")]
            get => _text;
            set => SetProperty(ref _text, value);
        }

        public string ResultingText
        {
            get => _resultingText;
            // ResultingTextVis depends on _resultingText, so it is raised here by hand.
            set
            {
                SetProperty(ref _resultingText, value);
                RaisePropertyChanged(nameof(ResultingTextVis));
            }
        }

        public string FilePath
        {
            get => _filePath;
            set => SetProperty(ref _filePath, value);
        }

        public string LogPath
        {
            get => _logPath;
            set => SetProperty(ref _logPath, value);
        }


        public string DateFormat
        {
            get => _dateFormat;
            // Keeps the preset combo box in step with the format: a value matching one of the
            // DateStrings values selects that preset, any other value blanks the selection. The
            // suspend flag stops CmbDateStrings_SelectionChanged from writing the selection back
            // into DateFormat while this runs.
            set
            {
                SetProperty(ref _dateFormat, value);
                _suspendUpdateDateSelection = true;
                if (DateStrings.ContainsValue(DateFormat)) { SelectedDateFormat = DateFormat; }
                else { SelectedDateFormat = ""; }

                _suspendUpdateDateSelection = false;
            }
        }

        public string SelectedDateFormat
        {
            get => _selectedDateFormat;
            set => SetProperty(ref _selectedDateFormat, value);
        }

        public FontInformation FontInformation
        {
            get => _fontInformation;
            // Taking a new FontInformation also loads its optional fixed angle into the two
            // bindable fields; a null angle clears IsFixedAngle and leaves Math.PI as the editable
            // value. GetFontInformation writes them back.
            set
            {
                SetProperty(ref _fontInformation, value);
                UpdateUnderlineEnabled();

                IsFixedAngle = _fontInformation.FixedAngle.HasValue;
                FixedAngle = _fontInformation.FixedAngle ?? Math.PI;
            }
        }

        public bool IsFixedAngle
        {
            get => _isFixedAngle;
            set => SetProperty(ref _isFixedAngle, value );
        }
        public double FixedAngle
        {
            get => _fixedAngle;
            set => SetProperty(ref _fixedAngle, value);
        }

        public ComboBoxItem SelectedFontComboBoxItem
        {
            // Computed from FontInformation.FamilyName, not from the backing field, so the combo
            // box follows the model. A family name missing from the current list falls back to the
            // default family of the current font type; while updates are disabled it returns null.
            get
            {
                if (FontInformation == null || _isUpdateDiabled)
                {
                    return null;
                }

                var item = GetComboBoxItemFromString(CmbFamily, FontInformation.FamilyName);

                if (item == null)
                {
                    if (FontInformation.Type == FontType.TrueType)
                    {
                        item = GetComboBoxItemFromString(CmbFamily, _defaultTrueTypeFontName);
                    }
                    else
                    {
                        item = GetComboBoxItemFromString(CmbFamily, _defaultStrokeFontName);
                    }
                }

                return item;
            }
            // Writes the chosen family into FontInformation. A null selection keeps the current
            // font type and falls back to that type's default family instead of leaving the name
            // unchanged.
            set
            {
                if(_selectedFontComboBoxItem==value || _isUpdateDiabled) return;

                SetProperty(ref _selectedFontComboBoxItem, value);
                if (_selectedFontComboBoxItem == null)
                {
                    // Do not change the font type (truetype) even if it is not part of the combo box.
                    if (FontInformation.Type == FontType.TrueType)
                    {
                        FontInformation.FamilyName = _defaultTrueTypeFontName;
                    }
                    else
                    {
                        FontInformation.FamilyName = _defaultStrokeFontName;
                    }
                }
                else
                {
                    FontInformation.FamilyName = (string)_selectedFontComboBoxItem.Content;
                }
            }
        }

        public bool IsSizeFixed
        {
            get => _isSizeFixed;
            set
            {
                SetProperty(ref _isSizeFixed, value);
                RaisePropertyChanged(nameof(FontHeightEnabled));
            }
        }

        /// <summary>
        /// Enabled when the radius applies or the size is not fixed; with a fixed size and no
        /// radius it is enabled only while the fixed height is below _minSize. Example:
        /// RadiusEnabled false, IsSizeFixed true, FixedSize.Y = 0 gives enabled only if 0 &lt;
        /// _minSize.
        /// </summary>
        public bool FontHeightEnabled => !(!RadiusEnabled && IsSizeFixed) ||
                                          IsSizeFixed && FixedSize != null && Math.Abs(FixedSize.Y) < _minSize;

        public bool RadiusEnabled =>
            FontInformation?.Orientation == Orientation.Concave ||
            FontInformation?.Orientation == Orientation.Convex;

        public IncrementalTextResetType ResetType
        {
            [SuppressMessage("ReSharper", "UnusedMember.Global")]
            get => _resetType;
            set => SetProperty(ref _resetType, value);
        }

        public bool Cache
        {
            [SuppressMessage("ReSharper", "UnusedMember.Global")]
            get => _cache;
            set => SetProperty(ref _cache, value);
        }
        public bool WrapAround
        {
            [SuppressMessage("ReSharper", "UnusedMember.Global")]
            get => _wrapAround;
            set => SetProperty(ref _wrapAround, value);
        }

        public BindablePoint FixedSize
        {
            [SuppressMessage("ReSharper", "UnusedMember.Global")]
            get => _fixedSize;
            // The handler moves from the old point to the new one so only the current FixedSize
            // raises FontHeightEnabled changes when its coordinates are edited.
            set
            {
                if (_fixedSize != null)
                {
                    _fixedSize.PointChanged -= OnFixedSizeChanged;
                }

                SetProperty(ref _fixedSize, value);
                _fixedSize.PointChanged += OnFixedSizeChanged;
                RaisePropertyChanged(nameof(FontHeightEnabled));
            }
        }

        public long Increment
        {
            [SuppressMessage("ReSharper", "UnusedMember.Global")]
            get => _increment;
            set => SetProperty(ref _increment, value);
        }

        public long Start
        {
            [SuppressMessage("ReSharper", "UnusedMember.Global")]
            get => _start;
            set => SetProperty(ref _start, value);
        }

        public long Batch
        {
            [SuppressMessage("ReSharper", "UnusedMember.Global")]
            get => _batch;
            set => SetProperty(ref _batch, value);
        }

        public int Digits
        {
            [SuppressMessage("ReSharper", "UnusedMember.Global")]
            get => _digits;
            set => SetProperty(ref _digits, value);
        }

        public long CurrentIteration
        {
            [SuppressMessage("ReSharper", "UnusedMember.Global")]
            get => _currentIteration;
            set => SetProperty(ref _currentIteration, value);
        }

        /// <summary>
        /// Set when a new source file is chosen; nothing in this view clears it.
        /// </summary>
        public bool ResetCounterRequired { get; private set; }

        [SuppressMessage("ReSharper", "UnusedMember.Global")]
        public FontType FontType
        {
            get => FontInformation?.Type ?? FontType.TrueType;
            // Swaps the combo box to the list for the new type first, because every later lookup
            // searches CmbFamily.Items. The current family is then reselected, or the type's
            // default when it is not in that list (IndexOf returns -1), and the result is pushed
            // through SelectedFontComboBoxItem so FontInformation.FamilyName matches what is
            // shown.
            set
            {
                if (_isUpdateDiabled)
                {
                    return;
                }

                FontInformation.Type = value;

                ComboBoxItem defaultFont;
                if (FontInformation.Type == FontType.TrueType)
                {
                    CmbFamily.ItemsSource = _trueTypeFonts;
                    defaultFont = GetComboBoxItemFromString(CmbFamily, _defaultTrueTypeFontName);
                    IsTrueType = true;
                }
                else
                {
                    CmbFamily.ItemsSource = _strokeFonts;
                    defaultFont = GetComboBoxItemFromString(CmbFamily, _defaultStrokeFontName);
                    IsTrueType = false;
                }

                ComboBoxItem item = GetComboBoxItemFromString(CmbFamily, FontInformation.FamilyName);

                int selectedIndex = CmbFamily.Items.IndexOf(item);
                if (selectedIndex == -1)
                {
                    selectedIndex = CmbFamily.Items.IndexOf(defaultFont);
                    item = defaultFont;
                }

                CmbFamily.SelectedIndex = selectedIndex;
                SelectedFontComboBoxItem = item;

                // The setter stores into FontInformation rather than a backing field, so the
                // change notification is raised explicitly.
                RaisePropertyChanged(nameof(FontType));
            }
        }

        public bool IsTrueType
        {
            get => _isTrueType;
            // Underline is offered only for TrueType fonts laid out horizontally; the same rule is
            // in UpdateUnderlineEnabled.
            set
            {
                SetProperty(ref _isTrueType, value);
                UnderlineEnabled = IsTrueType && FontInformation.Orientation == Orientation.Horizontal;
            }
        }

        public bool UnderlineEnabled
        {
            get => _underlineEnabled;
            set => SetProperty(ref _underlineEnabled, value);
        }

        public List<string> LastUsedTrueTypeFonts { get; set; } = new List<string>();
        public List<string> LastUsedStrokeFonts { get; set; } = new List<string>();

        public TextGeneratorType SourceType
        {
            [SuppressMessage("ReSharper", "UnusedMember.Global")]
            get => _sourceType;
            // Every visibility and enabled flag below derives from SourceType, so each is raised
            // here when it changes.
            set
            {
                SetProperty(ref _sourceType, value);
                RaisePropertyChanged(nameof(PathVis));
                RaisePropertyChanged(nameof(IncrementVis));
                RaisePropertyChanged(nameof(IncrementCustomVis));
                RaisePropertyChanged(nameof(TextEnabled));
                RaisePropertyChanged(nameof(DateVis));
                RaisePropertyChanged(nameof(ResultingTextVis));
                RaisePropertyChanged(nameof(LogVis));
                RaisePropertyChanged(nameof(IsCustomSourceType));
            }
        }

        public bool IsCustomSourceType => SourceType == TextGeneratorType.Custom;
        public VectorGraphicEngine VectorGraphicEngine
        {
            [SuppressMessage("ReSharper", "UnusedMember.Global")]
            get => _vectorGraphicEngine;
            set
            {
                SetProperty(ref _vectorGraphicEngine, value);
            }
        }

        /// <summary>
        /// Callback set by the owner to reset the generator's counter; OnResetCounter invokes it
        /// when present.
        /// </summary>
        [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
        public Action ResetCounter { get; set; }

        public Visibility PathVis => (SourceType == TextGeneratorType.File).ToVisibility();
        public Visibility IncrementVis => (SourceType == TextGeneratorType.File || SourceType == TextGeneratorType.Incremental || SourceType == TextGeneratorType.Custom).ToVisibility();
        public Visibility IncrementCustomVis => (SourceType == TextGeneratorType.Incremental || SourceType == TextGeneratorType.Custom).ToVisibility();
        public Visibility DateVis => (SourceType == TextGeneratorType.Timestamp).ToVisibility();
        /// <summary>
        /// Hidden for static text and whenever there is no generated preview text to show.
        /// </summary>
        public Visibility ResultingTextVis => (SourceType != TextGeneratorType.Static && !string.IsNullOrWhiteSpace(_resultingText)).ToVisibility();
        public Visibility LogVis => (SourceType != TextGeneratorType.Static).ToVisibility();

        public bool TextEnabled => SourceType == TextGeneratorType.Custom || SourceType == TextGeneratorType.Static;
        
        public bool IsSavedToVariable
        {
            [SuppressMessage("ReSharper", "UnusedMember.Global")]
            get => _isSavedToVariable;
            set => SetProperty(ref _isSavedToVariable, value);
        }

        public string VariableName
        {
            [SuppressMessage("ReSharper", "UnusedMember.Global")]
            get => _variableName;
            set => SetProperty(ref _variableName, value);
        }


        public Dictionary<string, string> DateStrings => DateTextGenerator.DateStrings;

        public bool HasTransformation
        {
            [SuppressMessage("ReSharper", "UnusedMember.Global")]
            get => _hasTransformation;
            set => SetProperty(ref _hasTransformation, value);
        }

        public double Rotation
        {
            [SuppressMessage("ReSharper", "UnusedMember.Global")]
            get => _rotation;
            set => SetProperty(ref _rotation, value);
        }

        public BindablePoint Scale
        {
            [SuppressMessage("ReSharper", "UnusedMember.Global")]
            get => _scale;
            set => SetProperty(ref _scale, value);
        }

        public BindablePoint Offset
        {
            [SuppressMessage("ReSharper", "UnusedMember.Global")]
            get => _offset;
            set => SetProperty(ref _offset, value);
        }


        public IVariableManager VariableManager { get; private set; }
        public string VariableScopeName { get; set; }

        private FontInformation _fontInformation = new FontInformation();
        /// <summary>
        /// Starts true so FontType and SelectedFontComboBoxItem ignore writes until UpdateFonts has
        /// filled the font lists; otherwise an empty combo box could overwrite
        /// FontInformation.FamilyName with a default.
        /// </summary>
        private bool _isUpdateDiabled = true;
        /// <summary>
        /// The TrueType default is whatever family a freshly constructed FontInformation carries.
        /// </summary>
        private readonly string _defaultTrueTypeFontName = new FontInformation().FamilyName;
        /// <summary>
        /// Replaced by CreateFontComboBoxContent once at least one stroke font is listed.
        /// </summary>
        private string _defaultStrokeFontName = "not initialized";

        /// <summary>
        /// Parsed once from the resource string and used as the height threshold in
        /// FontHeightEnabled.
        /// </summary>
        private readonly double _minSize = double.Parse(CommonStrings.minTextSize);
        private bool _hasTransformation;
        private double _rotation;
        private BindablePoint _scale;
        private BindablePoint _offset;
        private bool _isSavedToVariable;
        private string _variableName;
        private double _fixedAngle;
        private bool _isFixedAngle;

        /// <summary>
        /// Returns the live instance the view edits, after storing the fixed angle or null
        /// depending on IsFixedAngle.
        /// </summary>
        public FontInformation GetFontInformation()
        {
            _fontInformation.FixedAngle = _isFixedAngle ? (double?)_fixedAngle : null;
            return _fontInformation;
        }

        private void OnFixedSizeChanged() => RaisePropertyChanged(nameof(FontHeightEnabled));

        /// <summary>
        /// Builds a list of a disabled "last used" header, the last-used names, a disabled
        /// "available" header and then every system or stroke font name. Names in both sections
        /// appear twice; GetComboBoxItemFromString returns the first match, so the last-used entry
        /// is the one selected.
        /// </summary>
        private List<ComboBoxItem> CreateFontComboBoxContent(List<string> lastUsedFonts, bool isTrueTypeFont)
        {
            var result = new List<ComboBoxItem>(1)
            {
                new ComboBoxItem
                {
                    Content = GUIResources.LastUsedFonts,
                    IsEnabled = false,
                    FontWeight = FontWeights.UltraBold,
                    Background = Brushes.LightGray,
                    Foreground = Brushes.Black
                }
            };

            foreach (string lastFont in lastUsedFonts)
            {
                result.Add(new ComboBoxItem() { Content = lastFont });
            }

            var fonts = new List<ComboBoxItem>(1)
            {
                new ComboBoxItem
                {
                    Content = GUIResources.AvailableFonts,
                    IsEnabled = false,
                    FontWeight = FontWeights.UltraBold,
                    Background = Brushes.LightGray,
                    Foreground = Brushes.Black
                }
            };

            if (isTrueTypeFont)
            {
                foreach (var family in System.Drawing.FontFamily.Families) { fonts.Add(new ComboBoxItem { Content = family.Name }); }
            }
            else
            {
                // Index 1 is the first real font because index 0 is the header. The stroke default
                // prefers "1 Stroke Speed" and otherwise takes the first listed stroke font; with
                // no stroke fonts it keeps its earlier value.
                foreach (string stroke in VectorGraphicEngine.GetStrokeFontList()) {fonts.Add(new ComboBoxItem { Content = stroke }); }

                if (fonts.Count > 1)
                {
                    if (fonts.Any(x => x.Content as string == "1 Stroke Speed"))
                    {
                        _defaultStrokeFontName = "1 Stroke Speed";
                    }
                    else
                    {
                        _defaultStrokeFontName = (string)fonts[1].Content;
                    }
                }
            }

            var resultList = new List<ComboBoxItem>();

            resultList.AddRange(result);
            resultList.AddRange(fonts);

            return resultList;
        }

        /// <summary>
        /// Linear search by exact, case-sensitive Content text; every item must be a ComboBoxItem
        /// or the cast throws. A null name returns null without searching.
        /// </summary>
        private ComboBoxItem GetComboBoxItemFromString(ComboBox cb, string s)
        {
            if (s == null) return null;

            for (int i = 0; i < cb.Items.Count; i++)
            {
                var item = (ComboBoxItem)cb.Items[i];
                if ((string)item.Content != s) continue;
                return item;
            }

            return null;
        }

        /// <summary>
        /// Creates a fresh context menu for the text box with a placeholder submenu and, only when
        /// the variable manager produced entries, a job-variable submenu enabled for the custom
        /// source type. The button gets its own job-variable MenuItem because a WPF menu item can
        /// have only one parent.
        /// </summary>
        private void GenerateContextMenu()
        {
            var placeholders = new MenuItem { Header = "Placeholder", Margin = new Thickness(0) };
            TxtText.ContextMenu = new ContextMenu();
            placeholders.SetBinding(IsEnabledProperty, new Binding(nameof(IsCustomSourceType)));
            VariableManagerExtension.CreatePlaceHolderMenu(VariableManager, placeholders.Items, TxtText);

            var jobVariableRoot = new MenuItem { Header = "Job-Variable", Margin = new Thickness(0) };
            if (VariableManagerExtension.CreateVariableMenu(VariableManager, jobVariableRoot.Items,
                VariableScopeName, TxtText))
            {
                TxtText.ContextMenu.Items.Add(jobVariableRoot);
                jobVariableRoot.SetBinding(IsEnabledProperty, new Binding(nameof(IsCustomSourceType)));

                var jobVariableRootBtn = new MenuItem { Header = "Job-Variable", Margin = new Thickness(0) };
                if (VariableManagerExtension.CreateVariableMenu(VariableManager, jobVariableRootBtn.Items,
                    VariableScopeName, TxtText))
                    BtnPlaceholder.Items.Add(jobVariableRootBtn);
            }


            // Added after the job-variable entry, so placeholders come second in the context menu.
            TxtText.ContextMenu.Items.Add(placeholders);

            VariableManagerExtension.CreatePlaceHolderMenu(VariableManager, BtnPlaceholder.Items, TxtText);
        }

        /// <summary>
        /// Must run once the view's inputs are set: it builds both font lists, shows the one for
        /// the current type, lifts the update block and then re-applies FontType so the selection,
        /// IsTrueType and FamilyName are reconciled through the normal setter path.
        /// </summary>
        public void UpdateFonts()
        {
            GenerateContextMenu();

            _strokeFonts = CreateFontComboBoxContent(LastUsedStrokeFonts, false);
            _trueTypeFonts = CreateFontComboBoxContent(LastUsedTrueTypeFonts, true);

            if (FontInformation.Type == FontType.TrueType)
            {
                CmbFamily.ItemsSource = _trueTypeFonts;
            }
            else
            {
                CmbFamily.ItemsSource = _strokeFonts;
            }

            _isUpdateDiabled = false;
            CmbFamily.SelectedItem = GetComboBoxItemFromString(CmbFamily, FontInformation.FamilyName);

            FontType = FontInformation.Type;
        }

        private void BtnSelectPath_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ObrotorOpenFileDialog { Dialog = { Title = "Select source file" }, Filter = "txt|*.txt|All files|*.*" };
            // The counter is reset only when a file was actually chosen; cancelling keeps the old
            // path and iteration.
            if (dialog.ShowDialog())
            {
                CurrentIteration = 0;
                ResetCounterRequired = true;
                FilePath = dialog.FileName;
            }
        }
        private void BtnSelectLogPath_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ObrotorOpenFileDialog { Dialog = { Title = "Select log file" }, Filter = "log|*.log|txt|*.txt|All files|*.*" };
            if (dialog.ShowDialog())
            {
                LogPath = dialog.FileName;
            }
        }


        /// <summary>
        /// Copies a picked preset into DateFormat; blank selections, and those caused by DateFormat
        /// itself under the suspend flag, are ignored.
        /// </summary>
        private void CmbDateStrings_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_suspendUpdateDateSelection && !string.IsNullOrWhiteSpace(SelectedDateFormat)) { DateFormat = SelectedDateFormat; }
        }

        private void OnResetCounter(object sender, RoutedEventArgs e)
        {
            // The owner's counter is reset first, then the displayed iteration.
            ResetCounter?.Invoke();
            CurrentIteration = 0;
        }

        public string GetHelpID() => "nameddest_Chapter_Text_Extended-Marking-Objects";

        //Could be put in viewmodel, but could also unsettle the view.
        private void ThumbTxt_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // The resize thumb changes Width and MinHeight, clamped to MinWidth and 40, and moves
            // the thumb by the change actually applied rather than the raw drag. Example: Width
            // 150, MinWidth 120, drag -50 sets Width to 120 and moves the thumb -30, keeping it on
            // the corner.
            double cWold = TxtText.Width;
            double cHold = TxtText.MinHeight;
            TxtText.Width = Math.Max(TxtText.MinWidth, TxtText.Width + e.HorizontalChange);

            // A NaN vertical change is treated as zero so MinHeight stays a number.
            double verticalChange = double.IsNaN(e.VerticalChange) ? 0 : e.VerticalChange;
            TxtText.MinHeight = Math.Max(40, TxtText.MinHeight + verticalChange);

            // Relies on TxtText_Loaded having already installed a TranslateTransform; any other
            // transform type fails this cast.
            var dOffsetter = (System.Windows.Media.TranslateTransform)thumbTxt.RenderTransform;

            dOffsetter.X += TxtText.Width - cWold;
            dOffsetter.Y += TxtText.MinHeight - cHold;

            // Resizes the hosting window to fit the larger or smaller text box.
            Window window = Window.GetWindow(this);
            if (window != null) //In SubWindowLoader, the window isn't set yet a the time this method is called.
                window.SizeToContent = SizeToContent.WidthAndHeight;
        }

        /// <summary>
        /// Places the thumb at the text box's bottom-right corner. Example: a 200×40 box with a
        /// 10×10 thumb gives offset (189, 33).
        /// </summary>
        private void TxtText_Loaded(object sender, RoutedEventArgs e) =>
            thumbTxt.RenderTransform = new System.Windows.Media.TranslateTransform(TxtText.ActualWidth - thumbTxt.Width - 1, TxtText.ActualHeight - thumbTxt.Height + 3);

        private void TxtText_SizeChanged(object sender, SizeChangedEventArgs e) =>
            thumbTxt.RenderTransform = new System.Windows.Media.TranslateTransform(TxtText.ActualWidth - thumbTxt.Width - 1, TxtText.ActualHeight - thumbTxt.Height + 3);

        /// <summary>
        /// Orientation lives inside FontInformation and does not notify this view, so everything
        /// derived from it is refreshed here.
        /// </summary>
        private void OnOrienationChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateUnderlineEnabled();
            RaisePropertyChanged(nameof(FontHeightEnabled));
            RaisePropertyChanged(nameof(RadiusEnabled));
        }

        private void UpdateUnderlineEnabled() => UnderlineEnabled = IsTrueType && FontInformation.Orientation == Orientation.Horizontal;
        
        private void BtnGlyph_Click(object sender, RoutedEventArgs e)
        {
            // Arial is named as a fallback family, so glyphs missing from the selected font still
            // render in the picker.
            GlyphPicker.FontFamily = new System.Windows.Media.FontFamily(FontInformation.FamilyName + ", Arial");
            PUGlyph.IsOpen = true;
            GlyphPicker.Focus();
        }

        private void OnGlyphSelected(string c)
        {
            // The glyph is inserted at the caret and the caret is moved past all its characters,
            // which may be two for a surrogate pair, so repeated picks insert in sequence.
            var caretIndex = TxtText.CaretIndex;
            Text = Text.Insert(caretIndex, c);
            TxtText.CaretIndex = caretIndex + c.Length;
            PUGlyph.IsOpen = false;
        }

        /// <summary>
        /// Keeps the text box at least as wide as the source combo box.
        /// </summary>
        private void CmbSource_SizeChanged(object sender, SizeChangedEventArgs e) => TxtText.MinWidth = CmbSource.ActualWidth;
        
        /// <summary>
        /// The preview text goes through ResultingText so ResultingTextVis updates as well.
        /// </summary>
        public void UpdateDynamicText(string text) => ResultingText = text;
    }


    public class AttachmentPointRadioConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// The converter parameter must name an AttachmentPoint member; any other text throws
        /// ArgumentException. Convert yields true only for the radio button whose parameter equals
        /// the bound value.
        /// </summary>
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!Enum.TryParse((string)parameter, out AttachmentPoint ap)) throw new ArgumentException($"Unknown attachment point: {parameter}");

            return value is AttachmentPoint actual && actual == ap;
        }

        /// <summary>
        /// A checked button writes its own enum value back; an unchecked one returns DoNothing so a
        /// button being cleared never overwrites the newly selected value.
        /// </summary>
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!Enum.TryParse((string)parameter, out AttachmentPoint ap)) throw new ArgumentException($"Unknown attachment point: {parameter}");

            return value != null && (bool)value ? ap : System.Windows.Data.Binding.DoNothing;
        }
    }

    public class AlignmentConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Same scheme as AttachmentPointRadioConverter for TextAlignment: a parameter such as
        /// "Center" makes that button checked only while the bound alignment is
        /// TextAlignment.Center.
        /// </summary>
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!Enum.TryParse((string)parameter, out TextAlignment align)) throw new ArgumentException($"Unknown text alignment: {parameter}");

            return value is TextAlignment actual && actual == align;
        }

        /// <summary>
        /// Only a true checked state writes the alignment back; false or null leaves the source
        /// untouched through DoNothing.
        /// </summary>
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!Enum.TryParse((string)parameter, out TextAlignment align)) throw new ArgumentException($"Unknown text alignment: {parameter}");

            return value != null && (bool)value ? align : System.Windows.Data.Binding.DoNothing;
        }
    }
}
