/*
 * Lists the correction types the scan-field manager accepts, FC3 and CT5, and maps each to its
 * file extension; any other type makes GetFileExtension throw NotSupportedException.
 */
using System;
using System.Linq;
using OBNELIN.Marker.Corrections;

namespace OBNELIN.ScanfieldManager
{
    public static class CorrectionTypesManager
    {
        /// <summary>
        /// Any type not in the two-entry array returns false.
        /// </summary>
        public static bool SupportsCorrectionType(OBNELIN.Marker.Corrections.CorrectionType type)
        {
            return _supportedCorrectionTypes.Contains(type);
        }

        private static readonly CorrectionType[] _supportedCorrectionTypes =
        { 
            CorrectionType.FC3,
            CorrectionType.CT5
        };


        public static string GetFileExtension(CorrectionType correctionType)
        {
            switch (correctionType)
            {
                case CorrectionType.FC3:
                    return ".fc3";
                case CorrectionType.CT5:
                    return ".ct5";
            }

            throw new NotSupportedException($"Could not determine a file extension for correction type {correctionType}.");
        }
    }
}
