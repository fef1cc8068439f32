/*
 * Stores the click-and-teach options as mutable properties with defaults. JsonIgnore marks the
 * members that Newtonsoft.Json should skip. The tile target is kept as a pair of an enum value and
 * its display text, and the derived flags read only the key. Copy and Clone return a memberwise
 * copy; every field is a value type or a string, so the copy shares no mutable state with the
 * original.
 */
using System;
using GlmSharp;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;
using OBNELIN.Marker.GUI.Common.Properties;
#pragma warning disable CS1591

namespace OBNELIN.Marker.ClickAndTeachPlugin
{
    internal class ClickAndTeachSettings : ICloneable
    {
        /// <summary>
        /// IsTileShowResultProgress is true for any value but None. IsTileResultInWorkspace is true
        /// only for Workspace.
        /// </summary>
        public enum TileTargets
        {
            None,
            Workspace,
            PreViewPane,
        }

        [JsonIgnore]
        public ObservableCollection<KeyValuePair<TileTargets, string>> AllTileTargets => new ObservableCollection<KeyValuePair<TileTargets, string>>
        {
            new KeyValuePair<TileTargets, string>(TileTargets.None, GUIResources.ClickAndTeachDisplayTileNone),
            new KeyValuePair<TileTargets, string>(TileTargets.PreViewPane, GUIResources.ClickAndTeachDisplayTileInLiveView),
            new KeyValuePair<TileTargets, string>(TileTargets.Workspace, GUIResources.ClickAndTeachDisplayTileInWorkspace)
        };

        [JsonIgnore]
        public bool IsTileShowResultProgress => TileTarget.Key != TileTargets.None;

        [JsonIgnore]
        public bool IsTileResultInWorkspace => TileTarget.Key == TileTargets.Workspace;

        /// <summary>
        /// The default pair has key None and null text, so both derived flags are false until a
        /// target is set.
        /// </summary>
        private KeyValuePair<TileTargets, string> tileTarget;

        public KeyValuePair<TileTargets, string> TileTarget
        {
            get { return tileTarget; }
            set { tileTarget = value; }
        }

        /// <summary>
        /// Always true. It has no setter, so a value read from JSON cannot change it.
        /// </summary>
        public bool NumericUpDown_HideUpDownButtons => true;

        private DateTime saveTime;

        /// <summary>
        /// Left at DateTime.MinValue until something assigns it; nothing in this class sets it.
        /// </summary>
        public DateTime SaveTime
        {
            get { return saveTime; }
            set { saveTime = value; }
        }

        /// <summary>
        /// Kept as an int, matching how ClickAndTeach casts ClearingModeType values to int for the
        /// view model.
        /// </summary>
        private int clearingMode = 0;

        public int ClearingMode
        {
            get { return clearingMode; }
            set { clearingMode = value; }
        }

        private double jumpSpeed = 10;

        public double JumpSpeed
        {
            get { return jumpSpeed; }
            set { jumpSpeed = value; }
        }

        private double jumpDelay;

        public double JumpDelay
        {
            get { return jumpDelay; }
            set { jumpDelay = value; }
        }

        /// <summary>
        /// The default is 1.02. No range is enforced here.
        /// </summary>
        private double overlappingFactor = 1.02;

        public double OverlappingFactor
        {
            get { return overlappingFactor; }
            set { overlappingFactor = value; }
        }

        private double crossHairsSize = 4;

        public double CrossHairsSize
        {
            get { return crossHairsSize; }
            set { crossHairsSize = value; }
        }

        private double crossHairsThickness = 2;

        /// <summary>
        /// The property is named CrossHairsThickness1 while its field is crossHairsThickness, so
        /// JSON stores the value under the property name. Renaming the property changes the key
        /// that saved settings are read from.
        /// </summary>
        public double CrossHairsThickness1
        {
            get { return crossHairsThickness; }
            set { crossHairsThickness = value; }
        }

        private Color crossHairsColor = Colors.Red;

        public Color CrossHairsColor
        {
            get { return crossHairsColor; }
            set { crossHairsColor = value; }
        }

        private bool crossHairsWithCircle = true;

        public bool CrossHairsWithCircle
        {
            get { return crossHairsWithCircle; }
            set { crossHairsWithCircle = value; }
        }

        private bool isAlignmentLine;

        public bool IsAlignmentLine
        {
            get { return isAlignmentLine; }
            set { isAlignmentLine = value; }
        }

        /// <summary>
        /// The default is 50. No range is enforced here.
        /// </summary>
        private int alignmentLinePosition = 50;

        public int AlignmentLinePosition
        {
            get { return alignmentLinePosition; }
            set { alignmentLinePosition = value; }
        }

        private bool isGrayValueProgression;

        public bool IsGrayValueProgression
        {
            get { return isGrayValueProgression; }
            set { isGrayValueProgression = value; }
        }

        /// <summary>
        /// The defaults give the start and end points the same y of 0.5, with x running from 0 to
        /// 1, so the line is horizontal.
        /// </summary>
        private dvec2 grayValueLineStartPositionRatio = new dvec2(0, 0.5);

        public dvec2 GrayValueLineStartPositionRatio
        {
            get { return grayValueLineStartPositionRatio; }
            set { grayValueLineStartPositionRatio = value; }
        }

        private dvec2 grayValueLineEndPositionRatio = new dvec2(1, 0.5);

        public dvec2 GrayValueLineEndPositionRatio
        {
            get { return grayValueLineEndPositionRatio; }
            set { grayValueLineEndPositionRatio = value; }
        }

        private bool isAutoZoom;

        public bool IsAutoZoom
        {
            get { return isAutoZoom; }
            set { isAutoZoom = value; }
        }

        private bool isRectify;

        public bool IsRectify
        {
            get { return isRectify; }
            set { isRectify = value; }
        }

        private bool isPreviewEndless;

        public bool IsPreviewEndless
        {
            get { return isPreviewEndless; }
            set { isPreviewEndless = value; }
        }

        private bool areTileOffsetsToRectify;

        public bool AreTileOffsetsToRectify
        {
            get { return areTileOffsetsToRectify; }
            set { areTileOffsetsToRectify = value; }
        }

        private bool isDistortionToRectify;

        public bool IsDistortionToRectify
        {
            get { return isDistortionToRectify; }
            set { isDistortionToRectify = value; }
        }

        private int liveViewRotation;

        public int LiveViewRotation
        {
            get { return liveViewRotation; }
            set { liveViewRotation = value; }
        }

        /// <summary>
        /// Defaults to a negative value, -5.
        /// </summary>
        private double previewSpeed = -5;

        public double PreviewSpeed
        {
            get { return previewSpeed; }
            set { previewSpeed = value; }
        }

        /// <summary>
        /// This value and the ones below up to P2 are floats, unlike the double settings above, and
        /// all default to 0 until set.
        /// </summary>
        private float focalLengthX;

        public float FocalLengthX
        {
            get { return focalLengthX; }
            set { focalLengthX = value; }
        }

        private float focalLengthY;

        public float FocalLengthY
        {
            get { return focalLengthY; }
            set { focalLengthY = value; }
        }

        private float centerX;

        public float CenterX
        {
            get { return centerX; }
            set { centerX = value; }
        }

        private float centerY;

        public float CenterY
        {
            get { return centerY; }
            set { centerY = value; }
        }

        private int brightness;

        public int Brightness
        {
            get { return brightness; }
            set { brightness = value; }
        }

        private int contrast;

        public int Contrast
        {
            get { return contrast; }
            set { contrast = value; }
        }

        private float k1;

        public float K1
        {
            get { return k1; }
            set { k1 = value; }
        }

        private float k2;

        public float K2
        {
            get { return k2; }
            set { k2 = value; }
        }

        private float k3;

        public float K3
        {
            get { return k3; }
            set { k3 = value; }
        }

        private float p1;

        public float P1
        {
            get { return p1; }
            set { p1 = value; }
        }

        private float p2;

        public float P2
        {
            get { return p2; }
            set { p2 = value; }
        }

        /// <summary>
        /// The initializer reads DateiResourceManager.DefaultBackgroundFilePath each time an
        /// instance is constructed. Copies made by Copy keep the current value instead.
        /// </summary>
        private string lastUsedBackgroundFile = DateiResourceManager.DefaultBackgroundFilePath;

        public string LastUsedBackgroundFile
        {
            get { return lastUsedBackgroundFile; }
            set { lastUsedBackgroundFile = value; }
        }

        private Color workspaceRegionColor = Colors.Blue;

        public Color WorkspaceRegionColor
        {
            get { return workspaceRegionColor; }
            set { workspaceRegionColor = value; }
        }

        private bool clearWorkspaceBackgroundAfterExecution;

        public bool ClearWorkspaceBackgroundAfterExecution
        {
            get { return clearWorkspaceBackgroundAfterExecution; }
            set { clearWorkspaceBackgroundAfterExecution = value; }
        }

        private bool hidePointerWhileTakePicture;

        public bool HidePointerWhileTakePicture
        {
            get { return hidePointerWhileTakePicture; }
            set { hidePointerWhileTakePicture = value; }
        }

        /// <summary>
        /// Satisfies ICloneable by returning the same copy as Copy, typed as object.
        /// </summary>
        public object Clone()
        {
            return Copy();
        }

        /// <summary>
        /// MemberwiseClone runs no constructor or field initializers, so the copy keeps every
        /// current value, including SaveTime and TileTarget.
        /// </summary>
        public ClickAndTeachSettings Copy()
        {
            return (ClickAndTeachSettings)MemberwiseClone();
        }
    }
}
