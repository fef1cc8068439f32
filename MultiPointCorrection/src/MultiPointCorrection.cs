/*
 * Updates a correction file named by the command-line arguments and saves the result. The last
 * three characters of the input path in args[1] choose whether it loads as an fc3 field
 * correction, a pc3 power correction or, otherwise, a GCD field correction. ApplyError reads a
 * measurement table from args[2] and applies power errors, whole-field errors or errors limited to
 * a subfield rectangle. ApplyErrorSubfield parses that rectangle from the arguments and hands it
 * to ApplyError, while ApplyBitError applies a fixed built-in error pattern instead of a file.
 * Each path clips corrections that exceed the limit before saving.
 */
using System;
using System.IO;
using GlmSharp;
using OBNELIN.Marker.Corrections;

namespace MultiPointCorrection
{
    public class MultiPointCorrection
    {
        /// <summary>
        /// Shared by every command: args[0] is the command, args[1] the input file and args[2] the
        /// error file.
        /// </summary>
        private string[] _args;
        /// <summary>
        /// Assigned when a command loads the input and used until that command saves.
        /// </summary>
        private FieldCorrection _fieldCorrection;

        public MultiPointCorrection(string[] args)
        {
            _args = args;
        }

        /// <summary>
        /// subfield is either empty (whole field) or size X, size Y, offset X, offset Y; any other
        /// length keeps the defaults but still writes to the input file.
        /// </summary>
        public void ApplyError(double[] subfield)
        {
            Console.WriteLine("ApplyError ...");

            var inputFile = _args[1];
            var errorFile = _args[2];

            // The comparison ignores case, so "FC3" matches too, and an input path shorter than
            // three characters makes Substring throw.
            var ext = inputFile.Substring(inputFile.Length - 3).ToLower();
            var correctionType = ext == "fc3" ? CorrectionType.FieldCorrectionFC3 : (ext == "pc3" ? CorrectionType.PowerCorrectionPC3 : CorrectionType.FieldCorrectionGCD);

            _fieldCorrection = new FieldCorrection(correctionType);
            _fieldCorrection.Load(inputFile);

            if (correctionType == CorrectionType.FieldCorrectionGCD)
            {
                // For example, an input "lens.gcd" looks for "lens.txt" in the same folder, and it
                // is loaded only if it exists.
                var infoFile = Path.Combine(Path.GetDirectoryName(inputFile), Path.GetFileNameWithoutExtension(inputFile) + ".txt");
                if (File.Exists(infoFile))
                {
                    _fieldCorrection.LoadInfo(infoFile);
                }
            }

            var fieldParameter = new FieldParameter();
            // Defaults are read from the loaded correction, so Load must come first; the four
            // subfield values then override them.
            fieldParameter.SetDefaultsFrom(_fieldCorrection);
            if (subfield.Length == 4)
            {
                fieldParameter.SubFieldSizeX = subfield[0];
                fieldParameter.SubFieldSizeY = subfield[1];
                fieldParameter.OffsetX = subfield[2];
                fieldParameter.OffsetY = subfield[3];
            }

            var errorTable = new MeasurementTable
            {
                FieldParameter = fieldParameter
            };
            errorTable.Load(errorFile, false);

            if (correctionType == CorrectionType.PowerCorrectionPC3)
            {
                var powerErrors = errorTable.GetNullablePowerErrors();
                _fieldCorrection.ApplyPowerErrors(powerErrors);
            }
            else
            {
                var errors = errorTable.GetNullableErrors();
                if (fieldParameter.IsStandardField)
                {
                    _fieldCorrection.ApplyErrors(errors, errorTable.LayersSelected, errorTable.MagnificationsSelected);
                }
                else
                {
                    // The rectangle is centred on the offset: a 10 by 20 subfield at offset (5, 0)
                    // gives corners (0, -10) and (10, 10).
                    dvec2 bottomLeft = new dvec2(fieldParameter.OffsetX - 0.5 * fieldParameter.SubFieldSizeX, fieldParameter.OffsetY - 0.5 * fieldParameter.SubFieldSizeY);
                    dvec2 topRight = new dvec2(fieldParameter.OffsetX + 0.5 * fieldParameter.SubFieldSizeX, fieldParameter.OffsetY + 0.5 * fieldParameter.SubFieldSizeY);
                    _fieldCorrection.ApplyErrors(bottomLeft, topRight, errors, errorTable.LayersSelected, errorTable.MagnificationsSelected);
                }
            }

            // A whole-field run writes to args[3] if given, otherwise back over the input file.
            var outputFile = subfield.Length == 0 ? (_args.Length > 3 ? _args[3] : inputFile) : inputFile;
            // A subfield run writes to args[7] when present, otherwise over the input.
            if (subfield.Length == 4 && _args.Length > 7)
            {
                outputFile = _args[7];
            }

            if (_fieldCorrection.ExceedsLimit())
                _fieldCorrection.ClipCorrections();

            _fieldCorrection.Save(outputFile);

            // The message names the input file even when the result was written to another path.
            Console.WriteLine("{0} successfully updated.", inputFile);
        }

        /// <summary>
        /// Reads offset X, offset Y, size X and size Y from args[3] to args[6]; a value that fails
        /// to parse becomes 0, but fewer than seven arguments throws.
        /// </summary>
        public void ApplyErrorSubfield()
        {
            Console.WriteLine("ApplyErrorSubfield ...");

            double offsetX;
            if (!double.TryParse(_args[3], out offsetX))
                offsetX = 0;
            double offsetY;
            if (!double.TryParse(_args[4], out offsetY))
                offsetY = 0;
            double sizeX;
            if (!double.TryParse(_args[5], out sizeX))
                sizeX = 0;
            double sizeY;
            if (!double.TryParse(_args[6], out sizeY))
                sizeY = 0;

            // Reordered to size first, as ApplyError expects.
            ApplyError(new double[] { sizeX, sizeY, offsetX, offsetY });
        }

        public void ApplyBitError()
        {
            Console.WriteLine("ApplyBitError ...");

            var inputFile = _args[1];
            var errorFile = _args[2];      // ignored

            var ext = inputFile.Substring(inputFile.Length - 3).ToLower();
            var correctionType = ext == "fc3" ? CorrectionType.FieldCorrectionFC3 : (ext == "pc3" ? CorrectionType.PowerCorrectionPC3 : CorrectionType.FieldCorrectionGCD);

            // Power corrections are rejected before anything is loaded, so no file is written.
            if (correctionType == CorrectionType.PowerCorrectionPC3)
            {
                Console.WriteLine("applyBitError is not supported for power corrections. Use applyError instead.");
                return;
            }

            _fieldCorrection = new FieldCorrection(correctionType);
            _fieldCorrection.Load(inputFile);

            var fieldParameter = new FieldParameter();
            fieldParameter.SetDefaultsFrom(_fieldCorrection);

            var errorTable = new MeasurementTable
            {
                FieldParameter = fieldParameter
            };

            // set arbitrary error values directly in the error table (it is unrelated to a potentially provided error file)
            var arbitraryErrors = new double[3, 1, 2, 3, 3];
            // Only entries whose first index is 2 are set, as multiples of this unit; every other
            // element of the array stays 0.
            var unit = 1000;
            arbitraryErrors[2, 0, 0, 0, 0] = unit;
            arbitraryErrors[2, 0, 0, 0, 1] = 0;
            arbitraryErrors[2, 0, 0, 0, 2] = 0;
            arbitraryErrors[2, 0, 0, 1, 0] = 2 * unit;
            arbitraryErrors[2, 0, 0, 1, 1] = 2 * unit;
            arbitraryErrors[2, 0, 0, 1, 2] = 2 * unit;
            arbitraryErrors[2, 0, 0, 2, 0] = 0;
            arbitraryErrors[2, 0, 0, 2, 1] = -1 * unit;
            arbitraryErrors[2, 0, 0, 2, 2] = -2 * unit;

            errorTable.SetData(arbitraryErrors);
            var errors = errorTable.GetValues3D();

            // Don't use error file, overwrite it
            _fieldCorrection.ApplyBitErrors(errors, null, null, null, null);

            // With no args[3], the input file is overwritten.
            var outputFile = _args.Length > 3 ? _args[3] : inputFile;
            if (_fieldCorrection.ExceedsLimit())
                _fieldCorrection.ClipCorrections();

            _fieldCorrection.Save(outputFile);

            Console.WriteLine("{0} successfully updated.", inputFile);
        }

    }
}
