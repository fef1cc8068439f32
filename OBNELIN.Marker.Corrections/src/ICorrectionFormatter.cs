/*
 * Contract for a format handler: which CorrectionType values it covers, plus importing, loading
 * and saving a correction by file name.
 */
using System.Collections.Generic;

namespace OBNELIN.Marker.Corrections
{
    interface ICorrectionFormatter
    {
        IEnumerable<CorrectionType> SupportedTypes { get; }

        void Import( string filename );

        void Load( string filename );

        void Save( string filename );
    }
}
