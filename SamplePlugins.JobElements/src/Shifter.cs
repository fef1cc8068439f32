/*
 * Runs its child elements once per translation and moves each pass by that translation.
 * TranslateText holds semicolon-separated numbers, read in groups of three as x, y, z and
 * multiplied by 1000. GenerateTranslates rebuilds the list and the loop's iteration count both
 * when the settings view is applied and at the start of each execution. Before each pass, the
 * translation at the current iteration index replaces the local model matrix.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using GlmSharp;
using JetBrains.Annotations;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;

namespace SamplePlugins.JobElements
{
    [PluginMetadata("Shifter", "Translate the children explicitly during each iteration")]
    public class Shifter : BaseLoopFlow
    {
        private readonly List<dvec3> _translates;

        [UsedImplicitly]
        public string TranslateText { get; set; }

        public Shifter()
        {
            _translates = new List<dvec3>();
        }

        public override void Initialize()
        {
        }

        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id)
        {
            return new ShifterSettingView { TranslateText = TranslateText };
        }

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
            // Any other kind of custom view leaves the current text and translations unchanged.
            if (!(settingsView.CustomSettingsView is ShifterSettingView customSettingsView))
            {
                return;
            }

            TranslateText = customSettingsView.TranslateText;
            GenerateTranslates();
        }

        private void GenerateTranslates()
        {
            // Blank or null text returns early, so the previous translations and
            // InternalIterations stay as they were.
            if (string.IsNullOrWhiteSpace(TranslateText))
            {
                return;
            }

            // Example: "1;2;3;4;5;6" splits into six items, giving (1000, 2000, 3000) and (4000,
            // 5000, 6000) and two iterations. A trailing ';' adds an empty seventh item, so the
            // count check throws.
            var textElements = TranslateText.Split(new[] { ';' });
            // Clearing happens before validation, so invalid text leaves the list empty when the
            // exception is thrown.
            _translates.Clear();

            if (textElements.Length % 3 != 0)
            {
                throw new ApplicationException(
                    "Invalid translate text. Make sure thay are semi-colon separated and there are multiple-of-3 values.");
            }

            for (var i = 0; i < textElements.Length; i += 3)
            {
                // double.Parse follows the current culture and throws on text that is not a
                // number.
                _translates.Add(1000 * new dvec3(double.Parse(textElements[i]), double.Parse(textElements[i + 1]),
                    double.Parse(textElements[i + 2])));
            }

            InternalIterations = _translates.Count > 0 ? _translates.Count : 1;
        }

        protected override bool PreExecute(ProcessingHolder parentProcessingHolder, ProcessingHolder processingHolder,
            MarkableConfiguration processMarkableConfiguration, Guid ownerID, int? maxFlowJobElementExecutions)
        {
            // Regenerating here keeps the list in step with TranslateText even when the text was
            // set without the settings callback.
            GenerateTranslates();
            return true;
        }

        protected override bool PreAllItemIteration(ProcessingHolder parentProcessingHolder,
            ProcessingHolder processingHolder,
            MarkableConfiguration processMarkableConfiguration, MarkableConfiguration localMarkableConfiguration,
            Guid ownerID, int? maxFlowJobElementExecutions)
        {
            if (_translates.Count > 0)
            {
                // CurrentIteration is used as a list index, so it stays in range only while
                // InternalIterations equals the list count. The translation replaces the model
                // matrix rather than being combined with it.
                localMarkableConfiguration.ModelMatrix = dmat4.Translate(_translates[(int)CurrentIteration]);
            }

            return true;
        }

        internal void TestExecute(ProcessingHolder parentProcessingHolder,
            ProcessingHolder processingHolder, MarkableConfiguration processMarkableConfiguration)
        {
            PreExecute(parentProcessingHolder, processingHolder, processMarkableConfiguration, Guid.Empty, null);
            // Runs the same setup as a normal execution, with an empty owner ID and no limit on
            // executions.
            ExecuteJobElements(parentProcessingHolder, processingHolder, processMarkableConfiguration, Guid.Empty, null);
        }
    }
}
