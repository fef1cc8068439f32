/*
 * Builds a 3D calibration pattern as vector graphic layers, one or more per Z step, where each
 * step's Z offset is applied through Z-bias metafile commands rather than through path
 * coordinates. BuildContent runs the subclass's DoBuildContent once for each value of NthZ, and
 * the subclass draws through AddLine. AddLine checks each line against the field correction's Z
 * range with IsInField and emits bias commands only when the bias has to change. The fields
 * _vgLayer, _biasActive, _lastEndExtended and _lastLineSkipped carry state from one AddLine call
 * to the next, so lines must be added in marking order within each pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Corrections;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.ScanfieldManager;
using MetafileCommand = OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OutOfFieldException = OBNELIN.SPICE3.OutOfFieldException;

namespace OBNELIN.Marker.JobElement
{
    public abstract class BaseMarkableCalibrationPattern3D : BaseMarkableVectorGraphic
    {
        #region Z data type constants

        /// <summary>
        /// ZMin and ZMax span a signed 20-bit value; IsInField accepts a line only if its Z offset
        /// plus the corrected Z range stays within them.
        /// </summary>
        private const double ZMin = -524288;
        private const double ZMax = 524287;

        /// <summary>
        /// Bias values are written as bit offsets divided by MaxBit, so ConfiguredZBias and the
        /// emitted bias are fractions of this value.
        /// </summary>
        public const double MaxBit = 1048575;

        #endregion

        #region Private fields

        private double _width = 10000;
        private double _height = 10000;

        private double _zPosition;

        /// <summary>
        /// The z component is the number of Z steps, so it sets how many passes BuildContent makes.
        /// </summary>
        private ivec3 _gridPoints = new ivec3(3, 3, 9);
        private double _deltaZ;

        private double _lineSpacing = 100;

        private string _correctionFile;

        private double _maxLensTravel = 11000;
        private double _biasDelay = 1000;

        private int _nthZ;

        private double _configuredZBias;

        private FieldCorrection _fieldCorrection;

        private VectorGraphicLayer _vgLayer;

        private dvec2 _lastEndExtended = new dvec2(0, 0);
        private bool _lastLineSkipped;

        private bool _biasActive;

        private double _extensionDistance;

        private dvec2 _scanHeadOffset = new dvec2(0);

        private dmat2 _scanHeadRotationMatrix = dmat2.Identity;

        private dmat2 _scanHeadRotationMatrixInverse = dmat2.Identity;

        #endregion

        #region Abstract methods

        protected abstract void DoBuildContent();

        #endregion

        #region Properties

        public ivec3 GridPoints
        {
            get => _gridPoints;
            set => UpdateField(ref _gridPoints, value);
        }

        public int NthZ
        {
            get => _nthZ;
            set => UpdateField(ref _nthZ, value);
        }

        public double Width
        {
            get => _width;
            set => UpdateField(ref _width, value);
        }

        public double Height
        {
            get => _height;
            set => UpdateField(ref _height, value);
        }

        public double ZPosition
        {
            get => _zPosition;
            set => UpdateField(ref _zPosition, value);
        }

        public double ConfiguredZBias
        {
            get => _configuredZBias;
            set => UpdateField(ref _configuredZBias, value);
        }

        public double DeltaZ
        {
            get => _deltaZ;
            set => UpdateField(ref _deltaZ, value);
        }

        public void SetDeltaZMicroMeters(double deltaZMicrometers)
        {
            // DeltaZ is held in correction units, converted with the factor at Z 0, so a
            // correction file must be loaded before this is called.
            DeltaZ = _fieldCorrection.GetApproximateConversionFactorZ(0) * deltaZMicrometers;
        }

        public double LineSpacing
        {
            get => _lineSpacing;
            set => UpdateField(ref _lineSpacing, value);
        }

        public string CorrectionFile
        {
            get => _correctionFile;
            set
            {
                // The FieldCorrection is rebuilt only when the path changes; assigning null keeps
                // the previous correction object.
                if (value != null && value != _correctionFile)
                {
                    _fieldCorrection = new FieldCorrection(value);
                    if (Path.GetExtension(value).ToLower() == ".gcd" && File.Exists(Path.ChangeExtension(value, ".txt"))) _fieldCorrection.LoadInfo(Path.ChangeExtension(value, ".txt")); // For GCD only
                }
                UpdateField(ref _correctionFile, value);
            }
        }

        public double MaxLensTravel
        {
            get => _maxLensTravel;
            set => UpdateField(ref _maxLensTravel, value);
        }

        public double BiasDelay
        {
            get => _biasDelay;
            set => UpdateField(ref _biasDelay, value);
        }

        public double ExtensionDistance
        {
            get => _extensionDistance;
            set => UpdateField(ref _extensionDistance, value);
        }

        public dvec2 ScanHeadOffset
        {
            get => _scanHeadOffset;
            set => UpdateField(ref _scanHeadOffset, value);
        }

        public double ScanHeadRotation
        {
            // The angle is recovered from the cosine alone, so the getter returns values in 0..π
            // and loses the sign of a negative rotation.
            get => Math.Acos(_scanHeadRotationMatrix[0, 0]);
            set
            {
                double a = Math.Cos(value); double b = Math.Sin(value);
                // Both matrices are updated together; IsInField uses the inverse to map pattern
                // coordinates into the scan head frame.
                UpdateField(ref _scanHeadRotationMatrix, new dmat2(a, b, -b, a));
                UpdateField(ref _scanHeadRotationMatrixInverse, _scanHeadRotationMatrix.Inverse);
            }
        }

        /// <summary>
        /// Optional callback that picks a pen number from a drawn path's length.
        /// </summary>
        public Func<double, int> SetRampingPen { get; set; }

        #endregion

        #region Methods

        public override void Initialize()
        {
            if (!VectorGraphicEngine.PenSet.PenMap.ContainsKey(PenNumber)) VectorGraphicEngine.PenSet.AddPen(PenNumber, new Common.MarkerPen());
            BuildContent();
        }

        protected override void BuildContent()
        {
            if (string.IsNullOrWhiteSpace(CorrectionFile)) return;
            lock (DirtyFlagLocker)
            {
                Logger.Debug($"Rebuilding calibration pattern 3D '{PluginMetadata.ShortLabel}' of size {GridPoints.ToString(" x ")} with center at {MarkableConfiguration.Offset}");
                // NthZ is written through its property, so each pass goes through UpdateField, and
                // AddLine reads it to pick the Z offset.
                for (NthZ = 0; NthZ < GridPoints.z; NthZ++)
                {
                    _vgLayer = VectorGraphicEngine.AddLayer();
                    // Each pass starts with a non-jump path at the origin that carries the
                    // configured bias; _biasActive is cleared so the first accepted line sets its
                    // own offset.
                    VectorGraphicPath configuredBias = _vgLayer.AddPath(dvec3.Zero, isNonJump: true);
                    SetBias(configuredBias, ConfiguredZBias);
                    _biasActive = false;
                    DoBuildContent();
                }
            }
        }

        private bool IsInField(dvec2 start, dvec2 end, double zOffsetBit)
        {
            double zMin, zMax;
            try
            {
                // The scan head offset is removed first, then the rotation is undone.
                dvec2 startShifted = _scanHeadRotationMatrixInverse * (start - ScanHeadOffset);
                dvec2 endShifted = _scanHeadRotationMatrixInverse * (end - ScanHeadOffset);
                dvec3 fieldOffset = new dvec3(_fieldCorrection.OpticalParam.FieldOffset.X, _fieldCorrection.OpticalParam.FieldOffset.Y, _fieldCorrection.OpticalParam.FieldOffset.Z);
                _fieldCorrection.GetLineZRange(new dvec3(startShifted, ZPosition) + fieldOffset, new dvec3(endShifted, ZPosition) + fieldOffset, out zMin, out zMax, 2);
            }
            catch (OutOfFieldException ex)
            {
                string exMessage;
                // The failing axis stored in the exception selects the message: 0 or 1 for XY, 2
                // for Z.
                switch (ex.Data["axis"])
                {
                    case 0:
                    case 1:
                        exMessage = "The calibration pattern exceeds the bounds of the field in the xy coordinates.\nCheck the configuration of the workspace in use.";
                        break;
                    case 2:
                        exMessage = "The calibration pattern exceeds the bounds of the field. \nTry to reduce the line spacing or the lines per point.";
                        break;
                    default:
                        exMessage = "The calibration pattern exceeds the bounds of the field.";
                        break;
                }
                throw new OutOfFieldException(exMessage, ex);
            }
            return zOffsetBit + zMin >= ZMin && zOffsetBit + zMax <= ZMax;
        }

        protected bool AddLine(dvec2 start, dvec2 end, bool startNewLayer = false)
        {
            dvec2 startExtended = start;
            dvec2 endExtended = end;
            if (ExtensionDistance > 0)
            {
                // For example, start (0,0), end (100,0) and ExtensionDistance 10 give an extended
                // line from (-10,0) to (110,0).
                dvec2 extensionVector = (end - start).Normalized;
                startExtended = start - extensionVector * ExtensionDistance;
                endExtended = end + extensionVector * ExtensionDistance;
            }

            // (GridPoints.z - 1) / 2 is integer division, so the steps are centred on the middle
            // step. With z = 9, NthZ 0 gives -4·DeltaZ and NthZ 8 gives +4·DeltaZ. With z = 4, the
            // steps are -1, 0, 1 and 2 times DeltaZ.
            double zOffset = (NthZ - (GridPoints.z - 1) / 2) * DeltaZ;
            zOffset += ConfiguredZBias * MaxBit;
            if (IsInField(startExtended, endExtended, zOffset))
            {
                // If the previous line was skipped, or the jump from its extended end to this
                // start leaves the field, the configured bias is restored first. With a null path,
                // SetBias attaches it to the last existing path, before the new one is added.
                if (_biasActive && (_lastLineSkipped || !IsInField(_lastEndExtended, startExtended, zOffset)))
                {
                    SetBias(null, ConfiguredZBias);
                    _biasActive = false;
                }

                if (startNewLayer) _vgLayer = VectorGraphicEngine.AddLayer();

                // The first path starts at the extended start, so the bias set below comes before
                // any marking.
                VectorGraphicPath path = _vgLayer.AddPath(new dvec3(startExtended, ZPosition));
                if (!_biasActive)
                {
                    // zOffset is constant within a pass, so the bias is written once and again
                    // only after a reset.
                    SetBias(path, zOffset / MaxBit);
                    _biasActive = true;
                }

                // With an extension, a second path begins at the real start, so only start to end
                // is drawn. endExtended is used only in the field checks.
                if (ExtensionDistance > 0) path = _vgLayer.AddPath(new dvec3(start, ZPosition));
                path.LineTo(new dvec3(end, ZPosition));

                if (SetRampingPen != null) path.PenNumber = SetRampingPen(path.GetLength());

                _lastEndExtended = endExtended;
                _lastLineSkipped = false;
                return true;
            }
            // A skipped line forces the next accepted line to restore the configured bias before
            // setting its own.
            _lastLineSkipped = true;
            return false;
        }

        private void SetBias(VectorGraphicPath path, double zBias)
        {
            // A null path falls back to the last path of the current layer.
            VectorGraphicPath pathToModify = path ?? _vgLayer.Paths.Last();
            pathToModify.SetData(MetafileCommand.SetDataMetafileCommandCode.SetActiveZBias, "", new List<double>() { 0, 7, 0, 0, zBias });
            pathToModify.SetData(MetafileCommand.SetDataMetafileCommandCode.SetBiasDelay, "", new List<double>() { BiasDelay });
        }

        #endregion
    }
}
