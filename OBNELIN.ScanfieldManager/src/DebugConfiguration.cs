/*
 * Keeps the process-wide debug settings as a lazily created, lock-guarded singleton that views can
 * bind to. Switching IsDebugModeActive on restores the boolean properties marked with DebugFlag to
 * the set that was on when the mode was last switched off. Switching it off records which flags
 * are on and then sets them all to false. The directory properties build debug output folders
 * under SystemIO.Instance.DebugDirectory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Prism.Mvvm;

namespace OBNELIN.ScanfieldManager
{
    public sealed class DebugConfiguration : BindableBase
    {
        private static readonly object padlock = new object();
        private static DebugConfiguration _instance;

        private bool _isDebugModeActive = false;
        public bool IsDebugModeActive
        {
            get
            {
                return _isDebugModeActive;
            }
            set
            {
                // The early return stops a repeated deactivate from running CloseSession again.
                // That second run would clear the remembered flags and record none, because they
                // are all false by then.
                if (_isDebugModeActive == value)
                    return;

                SetProperty(ref _isDebugModeActive, value);

                if (_isDebugModeActive)
                    OpenSession();
                else
                    CloseSession();
            }
        }

        /// <summary>
        /// Names of the flags that were true at the last CloseSession. It is empty until the first
        /// one, so the first activation turns every flag off.
        /// </summary>
        private readonly HashSet<string> _previousSessionDebugFlags = new HashSet<string>();

        private DebugConfiguration() { }

        /// <summary>
        /// Every flag is overwritten, so a flag set while debug mode was off is dropped on
        /// activation.
        /// </summary>
        private void OpenSession()
        {
            PropertyInfo[] properties = GetType().GetProperties();
            foreach (PropertyInfo property in properties)
                if (property.GetCustomAttribute<DebugFlagAttribute>() != null)
                    if (_previousSessionDebugFlags.Contains(property.Name))
                        property.SetValue(this, true);
                    else
                        property.SetValue(this, false);
        }

        /// <summary>
        /// Clears the set first so it holds only the flags that are true now, not those from older
        /// sessions.
        /// </summary>
        private void CloseSession()
        {
            _previousSessionDebugFlags.Clear();

            PropertyInfo[] properties = GetType().GetProperties();
            foreach (PropertyInfo property in properties)
                if (property.GetCustomAttribute<DebugFlagAttribute>() != null)
                {
                    bool flag = (bool)property.GetValue(this);
                    if (flag)
                        _previousSessionDebugFlags.Add(property.Name);
                    property.SetValue(this, false);
                }
        }

        // Debug directory entries
        //
        public string TemplateImagesDirectory { get => Path.Combine(SystemIO.Instance.DebugDirectory, "Template images"); }
        public string ImageRecognitionDirectory { get => Path.Combine(SystemIO.Instance.DebugDirectory, "Image recognition"); }
        public string ZCalibrationDirectory { get => Path.Combine(SystemIO.Instance.DebugDirectory, "Z Calibration"); }


        public void ActivateDebugMode() { IsDebugModeActive = true; }
        public void DeactivateDebugMode() { IsDebugModeActive = false; }
        public void ToggleDebugMode() { IsDebugModeActive = !IsDebugModeActive; }


        /// <summary>
        /// Private marker attribute that OpenSession and CloseSession use to find flags by
        /// reflection, so a new flag must be a public bool property carrying it.
        /// </summary>
        private class DebugFlagAttribute : Attribute { }

        [DebugFlag]
        public bool ProduceMakeFiducialTemplateDebugImage { get; set; } = false;

        [DebugFlag]
        public bool ProduceMakeLineTemplateDebugImage { get; set; } = false;

        [DebugFlag]
        public bool ProduceMakeLinePairTemplateDebugImage { get; set; } = false;

        [DebugFlag]
        public bool ProduceMakeCrossTemplateDebugImage { get; set; } = false;

        [DebugFlag]
        public bool ProduceMakeSwordTemplateDebugImage { get; set; } = false;

        [DebugFlag]
        public bool ProduceThresholdDebugImage { get; set; } = false;

        [DebugFlag]
        public bool ProduceContoursFoundDebugImage { get; set; } = false;

        [DebugFlag]
        public bool ProduceTemplateContourDebugImage { get; set; } = false;

        [DebugFlag]
        public bool ProduceShapeCandidatesDebugImage { get; set; } = false;

        [DebugFlag]
        public bool ProduceShapesFoundDebugImage { get; set; } = false;

        [DebugFlag]
        public bool ProduceTemplateMatchDebugImage { get; set; } = false;

        [DebugFlag]
        public bool ProduceQrCodeDebugImage { get; set; } = false;

        [DebugFlag]
        public bool ProduceZCalibrationProfileAnnotations { get; set; } = false;


        /// <summary>
        /// The lock around the null check keeps concurrent first calls from creating two instances.
        /// </summary>
        public static DebugConfiguration Instance
        {
            get
            {
                lock (padlock)
                {
                    if (_instance == null)
                        _instance = new DebugConfiguration();

                    return _instance;
                }
            }
        }
    }
}
