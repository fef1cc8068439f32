/*
 * Marks a line of text that is either a literal string or a value produced by a text generator
 * (file, date, incrementing number or custom rule). Assigning a generator through Source re-reads
 * its value, which is stored in the text field and raised through TextChangedEvent. BuildContent
 * then renders that text through the vector graphic engine. DoShowUI fills a TextSettingView from
 * the current state and subscribes it to text changes. DoShowUICallback copies the edited settings
 * back while updates are suspended and then refreshes the text once, and DoDisposeUI unsubscribes
 * the view. When enabled, the current text is also written into a job variable.
 */
using System;
using System.IO;
using System.Windows.Controls;
using GlmSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.Common.TextGenerator;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.GUI;
using OBNELIN.Shared;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;

namespace OBNELIN.MarkerPlugin.JobElements
{
    [PluginMetadata("Text", "Simple literal text")]
    public class MarkableText : BaseMarkableVectorGraphic, IMarkableTextVectorGraphic, IMarkableElementWithLogFile, IMarkableElementWithInputFile
    {
        /// <summary>
        /// True only for a custom generator that already has a user rule callback; a literal text
        /// or any other generator gives false.
        /// </summary>
        public override bool IsUsingVariable
        {
            get 
            {
                var customTextGenerator = Source as CustomTextGenerator;
                return customTextGenerator is not null && customTextGenerator.UserRuleGenerator is not null;
            }
        } 

        private string _text;
        private FontInformation _fontInformation;
        private dvec2 _fixedSize;
        private bool _isSizeFixed;
        /// <summary>
        /// Set during DoShowUICallback so that swapping the generator through Source does not read
        /// a value before the new generator's settings have been copied in.
        /// </summary>
        private bool _suspendUpdate;

        private BaseTextGenerator _textGenerator;
        public BaseTextGenerator Source
        {
            get => _textGenerator;
            set
            {
                // Counter resets that the generator triggers by itself then refresh the text and
                // notify any open settings view.
                if (value is BaseIncrementalTextGenerator incTextGenerator)
                    incTextGenerator.ResetCounterDelegate = () =>
                        UpdateDynamicContent(peek: true, preUpdate: false, simulationID: Guid.NewGuid());

                UpdateField(ref _textGenerator, value);
                IsDynamic = value is not null;

                if (!_suspendUpdate)
                {
                    // The pre-update pass and the normal pass share one simulation ID.
                    var guid = Guid.NewGuid();
                    UpdateDynamicContent(peek: true, preUpdate: true, simulationID: guid);
                    UpdateDynamicContent(peek: true, preUpdate: false, simulationID: guid);
                }
            }
        }

        public string Text
        {
            get => _text;
            set
            {
                // The job variable is written before the field changes, so it receives the text
                // held before this assignment.
                DoSetJobVariable();

                // While a generator is set, assignments are ignored and the text only changes
                // through UpdateDynamicContent.
                if (_textGenerator == null)
                    UpdateField(ref _text, value);
            }
        }
        
        public FontInformation FontInformation
        {
            get => _fontInformation;
            set => UpdateField(ref _fontInformation, value);
        }
        public dvec2 FixedSize
        {
            get => _fixedSize;
            set => UpdateField(ref _fixedSize, value);
        }
        public bool IsSizeFixed
        {
            get => _isSizeFixed;
            set => UpdateField(ref _isSizeFixed, value);
        }
        public bool IsSavedToVariable { get; set; }
        public string VariableName { get; set; }

        [JsonIgnore]
        public string FilePath
        {
            // Gives an empty string when the source is not a file generator, and the setter then
            // does nothing.
            get => ((Source as FileTextGenerator)?.Path) ?? string.Empty;
            set
            {
                if (Source is FileTextGenerator fileTextGenerator)
                {
                    fileTextGenerator.Path = value;
                }
            }
        }
        
        [JsonIgnore]
        public string LogPath
        {
            get => Source?.LogPath;
            // With no generator, Source is null and the value is ignored.
            set
            {
                if (Source is not null)
                    Source.LogPath = value;
            }
        }

        /// <summary>
        /// Raised only on peek updates; the settings view subscribes in DoShowUI and unsubscribes
        /// in DoDisposeUI.
        /// </summary>
        public event Action<string> TextChangedEvent;

        public MarkableText()
        {
            // Goes through the Text setter; with no generator yet, the value is stored directly.
            Text = "OBROTOR";
            FontInformation = new FontInformation()
            {
                FamilyName = "Arial",
                Type = FontType.TrueType,
                FontHeight = 10000,
                Style = FontStyle.Normal, 
                Alignment = TextAlignment.Default, 
                AttachmentPoint = AttachmentPoint.MiddleCenter, 
            };
        }

        public override void Initialize() => BuildContent();
        protected override void BuildContent()
        {
            // The base class's dirty-flag lock is held for the whole rebuild.
            lock (DirtyFlagLocker)
            {
                Logger.Debug($"Rebuilding '{PluginMetadata.ShortLabel}' with text '{Text}' with center at {MarkableConfiguration.Offset}");

                // Empty or null text skips rendering and leaves _lastBuildText at its previous
                // value.
                if (string.IsNullOrEmpty(Text)) return;

                // A fixed box size is passed only when IsSizeFixed is set; otherwise null is
                // passed.
                dvec2? fixedSize = IsSizeFixed ? FixedSize : null;

                VectorGraphicEngine.CreateText(
                    Text, FontInformation, dvec3.Zero, 
                    0, dvec2.Ones, fixedSize, 
                    true);

                // Remembered so the settings view can show the text that was actually rendered.
                _lastBuildText = Text;
                // Re-assigning through the setter runs DoSetJobVariable, so the job variable
                // receives the text just built; the field itself is not changed.
                Text = Text;
            }
        }
        
        /// <summary>
        /// Calls coming from the base class always use peek set to false, while the UI paths in
        /// this class use peek set to true.
        /// </summary>
        protected override void DoUpdateDynamicContent(bool preUpdate, Guid? simulationID) => 
            UpdateDynamicContent(false, preUpdate, simulationID);

        private void UpdateDynamicContent(bool peek, bool preUpdate, Guid? simulationID)
        {
            DoSetJobVariable();

            if (_textGenerator != null)
            {
                // Custom generators that lack a rule callback get OnUserToken attached before
                // their first value is read.
                if (_textGenerator is CustomTextGenerator customText && customText.UserRuleGenerator == null)
                    customText.UserRuleGenerator = OnUserToken;

                // Writes the field directly, bypassing the Text setter that ignores values while a
                // generator is set.
                UpdateField(ref _text, _textGenerator.GetNextValue(peek, preUpdate, simulationID));

                if (peek)
                    TextChangedEvent?.Invoke(_text);
            }
        }

        /// <summary>
        /// If the requested type matches the current generator, that instance is kept along with
        /// its counter state. Otherwise a new generator is assigned through Source, which sets
        /// IsDynamic. The Null type, or any unlisted type, maps to no generator.
        /// </summary>
        private void CreateTextGenerator(TextGeneratorType type)
        {
            if (_textGenerator?.Type == type)
            {
                if (_textGenerator is CustomTextGenerator customText && customText.UserRuleGenerator == null)
                    customText.UserRuleGenerator = OnUserToken;
            }
            else
                Source = type switch
                {
                    TextGeneratorType.File => new FileTextGenerator(),
                    TextGeneratorType.Date => new DateTextGenerator(),
                    TextGeneratorType.IncrementNumber => new IncrementalNumber(),
                    TextGeneratorType.Custom => new CustomTextGenerator { UserRuleGenerator = OnUserToken },
                    _ => null
                };
        }

        /// <summary>
        /// Resolves a variable name in this element's scope, returning an empty string when the
        /// scope name is blank or the scope does not exist.
        /// </summary>
        private string OnUserToken(string variableName)
        {
            if (!string.IsNullOrWhiteSpace(VariableScopeName)
                && VariableManager.HasScope(VariableScopeName))
                return VariableManager.GetVariable(VariableScopeName, variableName);

            return string.Empty;
        }

        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id)
        {
            // A new default configuration is used when none has been saved yet.
            var config = ConfigurationManager.LoadConfiguration<SharedConfiguration>("Shared") ?? new SharedConfiguration();

            // Settings that belong to other generator types fall back to defaults. The shown
            // iteration is one less than the generator's counter, so a CurrentIteration of 5
            // displays as 4, and it is 0 with no incremental generator. A custom generator's own
            // template text is shown in place of its last generated value.
            var textSettingView = new TextSettingView(VariableManager)
            {
                VariableScopeName = jobElementHolder.JobElement.VariableScopeName,
                Text = (Source as CustomTextGenerator)?.Text ?? Text,
                FontInformation = new FontInformation().CopyFrom(FontInformation),
                VectorGraphicEngine = VectorGraphicEngine,
                IsSizeFixed = IsSizeFixed,
                FixedSize = FixedSize.ToBindablePoint(),
                SourceType = (_textGenerator?.Type ?? TextGeneratorType.Null),
                FilePath = (Source as FileTextGenerator)?.Path ?? "",
                Start = (Source as BaseIncrementalTextGenerator)?.Start ?? 1,
                Increment = (Source as BaseIncrementalTextGenerator)?.Increment ?? 1,
                Batch = (Source as BaseIncrementalTextGenerator)?.Batch ?? 1,
                Digits = (Source as BaseIncrementalTextGenerator)?.MinDigits ?? 1,
                ResetType = (Source as BaseIncrementalTextGenerator)?.ResetType ?? IncrementalTextResetType.JobStart,
                CurrentIteration = (Source as BaseIncrementalTextGenerator)?.CurrentIteration - 1 ?? 0,
                ResetCounter = DoResetCounter,
                Cache = (Source as FileTextGenerator)?.CacheFile ?? true,
                WrapAround = (Source as FileTextGenerator)?.WrapAround ?? false,
                DateFormat = (Source as DateTextGenerator)?.Format ?? "yyyy'-'MM'-'dd HH':'mm':'ss",
                ResultingText = _lastBuildText,
                LogPath = _textGenerator?.LogPath,
                IsSavedToVariable = IsSavedToVariable,
                VariableName = VariableName
            };
            // The view's recent-font lists are replaced with the saved ones before its font
            // choices are rebuilt.
            textSettingView.LastUsedStrokeFonts.Clear();
            textSettingView.LastUsedStrokeFonts.AddRange(config.LastUsedStrokeFonts);
            textSettingView.LastUsedTrueTypeFonts.Clear();
            textSettingView.LastUsedTrueTypeFonts.AddRange(config.LastUsedTrueTypeFonts);
            textSettingView.UpdateFonts();

            // Keeps the view's preview text in step with later peek updates.
            TextChangedEvent += textSettingView.UpdateDynamicText;

            return textSettingView;
        }

        private void DoResetCounter()
        {
            // Only incremental generators have a counter; for other sources nothing happens.
            if (_textGenerator is BaseIncrementalTextGenerator incrementalText)
            {
                incrementalText.ResetCounter();

                UpdateDynamicContent(peek: true, preUpdate: false, simulationID: Guid.NewGuid());
            }
        }

        private string _lastBuildText;
        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
            // Settings views of any other type are ignored.
            if (!(settingsView.CustomSettingsView is TextSettingView textSettingView))
                return;

            _suspendUpdate = true;

            IsSavedToVariable = textSettingView.IsSavedToVariable;
            VariableName = textSettingView.VariableName;  
            
            if (textSettingView.SourceType == TextGeneratorType.Null)
            {
                // The field is cleared directly so that the following Text assignment is stored
                // instead of being ignored; CreateTextGenerator below then also sets Source to
                // null.
                _textGenerator = null;
                Text = textSettingView.Text;
            }

            // Copies into the existing font object rather than replacing the reference.
            FontInformation.CopyFrom(textSettingView.GetFontInformation());
            IsSizeFixed = textSettingView.IsSizeFixed;
            FixedSize = textSettingView.FixedSize.ToDvec2();

            CreateTextGenerator(textSettingView.SourceType);
            if (_textGenerator != null)
            {
                _textGenerator.LogPath = textSettingView.LogPath;

                // File and Custom generators are cast to BaseIncrementalTextGenerator in the
                // IncrementNumber case, so they also receive the counter settings by jumping
                // there.
                switch (_textGenerator.Type)
                {
                    case TextGeneratorType.File:
                        var fileTextGenerator = (FileTextGenerator) _textGenerator;
                        fileTextGenerator.Path = textSettingView.FilePath;
                        fileTextGenerator.CacheFile = textSettingView.Cache;
                        fileTextGenerator.WrapAround = textSettingView.WrapAround;
                        // Fallthrough 
                        goto case TextGeneratorType.IncrementNumber;

                    case TextGeneratorType.Custom:
                        var customTextGenerator = (CustomTextGenerator) _textGenerator;
                        customTextGenerator.Text = textSettingView.Text;
                        // Fallthrough 
                        goto case TextGeneratorType.IncrementNumber;

                    case TextGeneratorType.IncrementNumber:
                        var incrementalTextGenerator = (BaseIncrementalTextGenerator) _textGenerator;
                        incrementalTextGenerator.Start = textSettingView.Start;
                        incrementalTextGenerator.Increment = textSettingView.Increment;
                        incrementalTextGenerator.Batch = textSettingView.Batch;
                        incrementalTextGenerator.ResetType = textSettingView.ResetType;
                        incrementalTextGenerator.MinDigits = textSettingView.Digits;

                        // The counter is reset only when the view reports that a reset is
                        // required.
                        if (textSettingView.ResetCounterRequired)
                            incrementalTextGenerator.ResetCounter();
                        break;

                    case TextGeneratorType.Date:
                        ((DateTextGenerator) _textGenerator).Format = textSettingView.DateFormat;
                        break;
                }
            }

            // Updates resume only after every generator setting has been applied, and the text is
            // then refreshed once.
            _suspendUpdate = false;

            var guid = Guid.NewGuid();
            UpdateDynamicContent(peek: true, preUpdate: true, simulationID: guid);
            UpdateDynamicContent(peek: true, preUpdate: false, simulationID: guid);
            
            // Records the chosen font in the shared recent-font list.
            UpdateLastUsedFontNames();
        }

        protected override void DoDisposeUI(PluginSettingsView settingsView)
        {
            if (!(settingsView.CustomSettingsView is TextSettingView textSettingView))
                return;

            // Without this, the view would keep receiving text updates after it is closed.
            TextChangedEvent -= textSettingView.UpdateDynamicText;
        }

        /// <summary>
        /// Keeps a most-recent-first list of at most five font names for each font type. With
        /// [A,B,C,D,E], choosing F gives [F,A,B,C,D]. Choosing C instead moves it to the front and
        /// gives [C,A,B,D,E].
        /// </summary>
        private void UpdateLastUsedFontNames()
        {
            var config = ConfigurationManager.LoadConfiguration<SharedConfiguration>("Shared") ?? new SharedConfiguration();

            var list = FontInformation.Type == FontType.TrueType
                ? config.LastUsedTrueTypeFonts
                : config.LastUsedStrokeFonts;

            list.Remove(FontInformation.FamilyName);
            list.Insert(0, FontInformation.FamilyName);
            if (list.Count > 5)
                list.RemoveAt(5);

            ConfigurationManager.SaveConfiguration(config, "Shared");
        }

        /// <summary>
        /// Worked example: p0=(0,0,0) and p1=(10,4,0) give a fixed size of (10,4) and a translation
        /// to (5,2,0). Because Abs is applied, the corners can be given in any order.
        /// </summary>
        public override void CreateFromBox(dvec3 p0, dvec3 p1)
        {
            FixedSize = dvec2.Abs((p0 - p1).xy);
            IsSizeFixed = true;
            var translation = p0 + (p1 - p0) / 2;
            MarkableConfiguration.ModelMatrix = dmat4.Translate(translation);
        }

        /// <summary>
        /// Writes the current text only when saving is enabled and both the scope name and the
        /// variable name are non-blank, and it returns whether the write happened.
        /// </summary>
        private bool DoSetJobVariable()
        {
            if (IsSavedToVariable
                && !string.IsNullOrWhiteSpace(VariableScopeName)
                && !string.IsNullOrWhiteSpace(VariableName))
            {
                VariableManager.SetVariable(VariableScopeName, VariableName, Text);
                return true;
            }

            return false;
        }
    }
}
