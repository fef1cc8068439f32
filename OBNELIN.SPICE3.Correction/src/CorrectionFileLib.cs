/*
 * Exposes creating and opening correction files to COM clients through a dispatch interface and a
 * class that implements it. Each method forwards to static methods of CorrectionFile or
 * InverseCorrection. The class keeps no state, so its methods can be called in any order. Both
 * Create overloads pass null for the last three arguments of CorrectionFile.Create.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace OBNELIN.SPICE3.Correction
{
    #region CorrectionFileLib interface
    // Guid for your CorrectionFileLib interface
    [Guid("921C1390-0407-2398-296F-FD938B012A50")]
    public interface Correction_Interface
    {
        /// <summary>
        /// COM clients that bind late call members by these DispId numbers, so changing a number
        /// breaks those callers.
        /// </summary>
        [DispId(1)]
        CorrectionFile Create(string path, OpticalParameters parameters, Stream correction, bool compressPayload = true);

        [DispId(2)]
        CorrectionFile Open(string path);

        [DispId(3)]
        OpticalParameters GetOpticalParameters(string path);

        [DispId(4)]
        CorrectionFile Create(string path, OpticalParameters parameters, List<Stream> correctionTables, bool compressPayload = true);

        [DispId(5)]
        InverseCorrection OpenInverseCorrection(string path);

        [DispId(6)]
        CorrectionFile OpenRead(string filePath);

        [DispId(7)]
        CorrectionFile OpenWrite(string filePath);
    }
    #endregion


    #region CorrectionFileLib implementation
    // Guid for your CorrectionFileLib
    [Guid("9E957032-165D-4956-A5B7-E4956B4D7AAE"),
    ClassInterface(ClassInterfaceType.None),
    ComSourceInterfaces(typeof(Correction_Events))]
    public class CorrectionFileLib : Correction_Interface
    {
        /// <summary>
        /// COM activation needs a public parameterless constructor.
        /// </summary>
        public CorrectionFileLib()
            : base()
        {
        }

        public CorrectionFile Create(string path, OpticalParameters parameters, Stream correction, bool compressPayload = true)
        {
            return CorrectionFile.Create(path, parameters, correction, compressPayload, null, null, null);
        }

        public CorrectionFile Create(string path, OpticalParameters parameters, List<Stream> correctionTables, bool compressPayload = true)
        {
            // The list is passed as IReadOnlyList<Stream>, so the call binds to a
            // CorrectionFile.Create overload that takes that type.
            IReadOnlyList<Stream> tables = correctionTables;
            return CorrectionFile.Create(path, parameters, tables, compressPayload, null, null, null);
        }

        public CorrectionFile OpenRead(string filePath)
        {
            return CorrectionFile.OpenRead(filePath);
        }

        public CorrectionFile OpenWrite(string filePath)
        {
            return CorrectionFile.OpenWrite(filePath);
        }

        [System.Obsolete("This method is deprecated and will be removed in the future! Please use OpenWrite (current behaviour) or OpenRead instead.")]
        public CorrectionFile Open(string path)
        {
            // Forwards to OpenWrite, so existing callers of Open keep write access.
            return OpenWrite(path);
        }

        public InverseCorrection OpenInverseCorrection(string path)
        {
            return InverseCorrection.Load(path);
        }

        public OpticalParameters GetOpticalParameters(string path)
        {
            OpticalParameters retVal = null;
            // The file is opened read-only just to fetch its Header and is disposed before the
            // header is returned.
            using (CorrectionFile correctionFile = CorrectionFile.OpenRead(path))
            {
                retVal = correctionFile.Header;
            }
            return retVal;
        }
    }
    #endregion
}
