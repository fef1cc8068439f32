/*
 * Builds a calibration marking as a stack of vector-graphic layers, one per Z step, with
 * GridPoints.z steps in all. BuildContent walks the steps, opens a layer that starts with a Z-bias
 * command at the configured bias, and calls the subclass's DoBuildContent, which adds lines
 * through AddLine. AddLine offsets each step's bias by DeltaZ and checks the line against the
 * field correction loaded through CorrectionFile. It then either skips the line or marks it,
 * emitting a new bias command when needed. The current layer, the command flag, the skip flag and
 * the last marked end are shared between these calls during one build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Corrections;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement;
using OutOfFieldException = OBNELIN.SPICE3.OutOfFieldException;

namespace OBNELIN.CalibrationPlugin.JobElements
{
    /*
     * A 3D calibration marking that marks across Z.
     */
    public abstract class BaseMarkableCalibrationPattern3D : BaseMarkableVectorGraphic
    {
        private double width = 10000;
        private double height = 10000;
        /// <summary>
        /// z is the number of Z layers BuildContent creates; with 9 the bias steps run from -4 to 4
        /// times DeltaZ.
        /// </summary>
        private ivec3 gridPoints = new ivec3(3, 3, 9);
        private double zPosition;
        private double configuredZBias;
        /// <summary>
        /// Bias step between neighbouring layers, in the same scaled units as the correction range
        /// checked in DoesLineFitIntoField.
        /// </summary>
        private double deltaZ;
        private double lineSpacing = 100;
        private int nthZ;
        private string correctionFile;
        /// <summary>
        /// Set only by the CorrectionFile setter; the fit checks in AddLine depend on it, which is
        /// why BuildContent waits for a file name.
        /// </summary>
        private FieldCorrection correction;
        private double maxLensTravel = 11000;
        private double biasDelay = 1000;
        private double extensionDistance;
        private bool linesSkipped;

        /// <summary>
        /// Scale between the configured bias and the units of the correction range: AddLine
        /// multiplies the configured bias by it and divides the summed bias by it again when
        /// emitting the command.
        /// </summary>
        private const double CORRECTION_UNIT = 1048575;
        // minimum and maximum values for correction file Z coordinates
        private const double MIN_CORRECTION_Z = -524288;
        private const double MAX_CORRECTION_Z = 524287;
        /// <summary>
        /// Layer of the Z step being built; AddLine and SetZAndBiasCommand write into it.
        /// </summary>
        private VectorGraphicLayer layer;
        /// <summary>
        /// True once a step bias command sits in the current layer; cleared whenever the configured
        /// bias is restored.
        /// </summary>
        private bool zAndBiasCommandSet;
        /// <summary>
        /// Extended end of the last marked line, used to check the move to the next line's start.
        /// </summary>
        private dvec2 lastMarkedLinePos = new dvec2();

        /// <summary>
        /// Called once per Z step with NthZ already set; implementations add their lines through
        /// AddLine.
        /// </summary>
        protected abstract void DoBuildContent();

        public ivec3 GridPoints
        {
            get => gridPoints;
            set => UpdateField(ref gridPoints, value);
        }

        public int NthZ
        {
            get => nthZ;
            // Set by BuildContent as its loop index; AddLine reads it to pick the bias step.
            set => UpdateField(ref nthZ, value);
        }

        public double Width
        {
            get => width;
            set => UpdateField(ref width, value);
        }

        public double Height
        {
            get => height;
            set => UpdateField(ref height, value);
        }

        /**
         * Z position in marking coordinates.
         */
        public double ZPosition
        {
            get => zPosition;
            set => UpdateField(ref zPosition, value);
        }

        /**
         * Configured global bias (not the one calculated in the correction).
         *
         */
        public double ConfiguredZBias
        {
            get => configuredZBias;
            set => UpdateField(ref configuredZBias, value);
        }

        public double DeltaZ
        {
            get => deltaZ;
            set => UpdateField(ref deltaZ, value);
        }

        /*
         * Line distance in marker units.
         * 
         */
        public double LineSpacing
        {
            get => lineSpacing;
            set => UpdateField(ref lineSpacing, value);
        }

        public string CorrectionFile
        {
            get => correctionFile;
            set
            {
                // A null or unchanged name keeps the loaded correction; a new name loads it, and a
                // .e2i file also loads a sibling .inf file when one exists.
                if (value != null && value != correctionFile)
                {
                    correction = new FieldCorrection(value);
                    if (System.IO.Path.GetExtension(value).ToLower() == ".e2i" &&
                        System.IO.File.Exists(System.IO.Path.ChangeExtension(value, ".inf")))
                    {
                        correction.LoadInfo(System.IO.Path.ChangeExtension(value, ".inf"));
                    }
                }

                UpdateField(ref correctionFile, value);
            }
        }

        /**
         * Maximum allowed travel of the lens for focusing.
         */
        public double MaxLensTravel
        {
            get => maxLensTravel;
            set => UpdateField(ref maxLensTravel, value);
        }

        /**
         * Delay after setting a new bias (and the focus lens), before the next marking.
         */
        public double BiasDelay
        {
            get => biasDelay;
            set => UpdateField(ref biasDelay, value);
        }

        public double ExtensionDistance
        {
            get => extensionDistance;
            set => UpdateField(ref extensionDistance, value);
        }

        public bool LinesSkipped { get => linesSkipped;
            protected set => linesSkipped = value;
        }

        public override void Initialize()
        {
            // The pen must exist before content is built with it.
            if (!VectorGraphicEngine.PenSet.PenMap.ContainsKey(PenNumber))
            {
                VectorGraphicEngine.PenSet.AddPen(PenNumber, new MarkerPen());
            }

            BuildContent();
        }

        protected override void BuildContent()
        {
            // Without a correction file the fit checks cannot run, so nothing is built.
            if (string.IsNullOrWhiteSpace(CorrectionFile))
            {
                return; // too early
            }

            lock (DirtyFlagLocker)
            {
                Logger.Debug(string.Format("{0} : Building {1} marking pattern at offset {2}", PluginMetadata.ShortLabel,
                    GridPoints.ToString("#,##0"), MarkableConfiguration.Offset));

                NthZ = 0;
                while (NthZ < GridPoints.z)
                {
                    linesSkipped = false;
                    layer = VectorGraphicEngine.AddLayer();
                    // Each layer opens with a path at the origin that restores the configured
                    // bias; clearing the flag makes the first marked line of the layer carry its
                    // own step bias.
                    VectorGraphicPath vectorPath = layer.AddPath(dvec3.Zero, true, false);
                    SetZAndBiasCommand(vectorPath, configuredZBias);
                    zAndBiasCommandSet = false;

                    DoBuildContent();

                    ++NthZ;
                }
            }
        }

        /*
         * Checks if a scaled line fits both extensions into the correction field.
         */
        private bool DoesLineFitIntoField(dvec2 start, dvec2 end, double zBias)
        {
            double rangeFrom, rangeTo;

            try
            {
                // Both points are shifted by the correction's field offset and placed at ZPosition
                // before asking for the Z range the correction needs along the line.
                var fieldOffset = new dvec3(correction.OpticalParam.FieldOffset.X,
                    correction.OpticalParam.FieldOffset.Y,
                    correction.OpticalParam.FieldOffset.Z);
                correction.GetLineZRange(new dvec3(start, ZPosition) + fieldOffset,
                    new dvec3(end, ZPosition) + fieldOffset, out rangeFrom, out rangeTo, 2);
            }
            catch (OutOfFieldException e)
            {
                throw new OutOfFieldException("Check calibration plugin spacing values.", e);
            }

            // The bias plus that range must stay inside the correction Z limits; for example,
            // zBias 6485.75 with a range of -1000 to 2000 gives 5485.75 to 8485.75, which fits.
            return zBias + rangeFrom >= MIN_CORRECTION_Z && zBias + rangeTo <= MAX_CORRECTION_Z;
        }

        protected bool AddLine(dvec2 start, dvec2 end)
        {
            var markStart = start;
            var markEnd = end;

            // The ends move outward by ExtensionDistance along the line's direction, and the fit
            // check uses these extended ends.
            if (ExtensionDistance > 0)
            {
                // both in relative units
                var direction = (end - start).Normalized;

                markStart = start - direction * ExtensionDistance;
                markEnd = end + direction * ExtensionDistance;
            }

            // Z location in bias units
            var relativeZBias = (NthZ - (GridPoints.z - 1) / 2) * DeltaZ;
            // absolute Z with original bias
            var zBias = relativeZBias + configuredZBias * CORRECTION_UNIT;

            if (DoesLineFitIntoField(markStart, markEnd, zBias))
            {
                // if previously marked line was skipped, check if it still fits
                // if not, we have to issue a new Z setting command
                if (zAndBiasCommandSet && (linesSkipped || !DoesLineFitIntoField(lastMarkedLinePos, markStart, zBias)))
                {
                    // marking a line would push extension over the border
                    // we must emit a new zbias command now
                    SetZAndBiasCommand(null, configuredZBias);
                    // The reset goes on the layer's last path, so the check below attaches a fresh
                    // step bias to the new path.
                    zAndBiasCommandSet = false;
                }

                // This path starts at the extended start and carries any new bias command.
                var path = layer.AddPath(new dvec3(markStart, 0), false, false);

                if (!zAndBiasCommandSet)
                {
                    SetZAndBiasCommand(path, zBias / CORRECTION_UNIT);
                    zAndBiasCommandSet = true;
                }

                // we need to add a second path if we use line extensions
                if (ExtensionDistance > 0)
                {
                    // With extension the drawn line runs from start to end on its own path, while
                    // the first path only positions at the extended start.
                    path = layer.AddPath(new dvec3(start, 0), false, false);
                }

                path.LineTo(new dvec3(end, 0));

                // Stored as the extended end, so the next line's connecting move is checked from
                // there.
                lastMarkedLinePos = markEnd;

                return true;
            }

            // linesSkipped stays set until the next layer, so each later marked line in this layer
            // first restores the configured bias and then emits its step bias again.
            linesSkipped = true;

            return false;
        }

        private void SetZAndBiasCommand(VectorGraphicPath path, double bias)
        {
            // The bias travels as the last element of the Z bias command. The bias delay command
            // carries the settling delay, which always follows it.
            var vgPath = path ?? layer.Paths.Last();
            vgPath.SetData(Marker.VectorGraphicElement.MetafileCommand.SetDataMetafileCommandCode.SetActiveZBias, "BYTE", new List<double>()
                {0x00, 0x07, 0x00, 0x00, bias});

            vgPath.SetData(Marker.VectorGraphicElement.MetafileCommand.SetDataMetafileCommandCode.SetBiasDelay, "BYTE",
                new List<double> {biasDelay});
        }
    }
}
