/*
 * Wraps one scan-field correction file. The constructor picks the type from the file extension and
 * loads the file into a FieldCorrection, which later queries reuse. GetHash returns an identifying
 * string: for FC3 it is read from the file header, and for CT5 it is computed from sampled
 * correction commands and cached against the file's last write time. The bits-per-micron methods
 * convert a Z position through the loaded correction, except the CT5 marking value, which is read
 * from the raw file. Other types make GetHash and GetMarkingBitsPerMicron throw
 * NotSupportedException.
 */
using System.IO;
using FieldCorrection = OBNELIN.Marker.Corrections.FieldCorrection;
using static OBNELIN.ScanfieldManager.CorrectionTypesManager;
using static OBNELIN.Marker.Corrections.CorrectionType;
using System.Security.Cryptography;
using System.Collections.Generic;
using System;
using OBNELIN.SPICE3;

namespace OBNELIN.ScanfieldManager
{
    public class Correction
    {
        private readonly string _filename;
        private readonly FieldCorrection _fieldCorrection;

        public OBNELIN.Marker.Corrections.CorrectionType CorrectionType { get; } // See CorrectionTypesManager.cs

        /// <summary>
        /// Starts at MinValue so the first CT5 GetHash sees a differing write time and computes the
        /// hash.
        /// </summary>
        private DateTime _ct5WriteTimeForHash = DateTime.MinValue;
        private string _ct5Hash = null;

        public string GetHash()
        {
            switch (CorrectionType)
            {
                case FC3:
                    // FC3 files carry their hash in the header, so the file is reopened and the
                    // header is read on each call.
                    using (CorrectionFile correctionFile = CorrectionFile.OpenRead(_filename))
                        return correctionFile.Header.Hash;

                case CT5:
                    DateTime writeTime = File.GetLastWriteTime(_filename);
                    if (_ct5WriteTimeForHash != writeTime)
                        CalculateHashForCt5();
                    return _ct5Hash;
            }

            throw new NotSupportedException($"Correction type not supported. Could not determine hash of correction '{_filename}'.");
        }

        public Correction(string filename)
        {
            _filename = filename;

            CorrectionType = DetermineCorrectionType(_filename);

            // The type must be known before loading, because the FieldCorrection is built for that
            // type.
            _fieldCorrection = new FieldCorrection(CorrectionType);
            _fieldCorrection.Load(_filename);
        }


        private Marker.Corrections.CorrectionType DetermineCorrectionType(string filename)
        {
            // Any other extension falls through to DUMMY.
            string extension = Path.GetExtension(filename).ToLower();
            switch (extension)
            {
                case ".fc3":
                    return FC3;

                case ".ct5":
                    return CT5;

                default:
                    return DUMMY;
            }
        }


        /// <summary>
        /// Samples the loaded correction on its Rows by Columns grid, spread evenly over a field
        /// centred on 0; e.g. FieldSizeX 100 with 5 columns gives x = -50, -25, 0, 25, 50. The
        /// three command values of each point, row by row, feed the hash, which is written as
        /// uppercase hex with two digits per byte.
        /// </summary>
        private void CalculateHashForCt5()
        {
            double[,][] data = new double[_fieldCorrection.Rows, _fieldCorrection.Columns][];
            List<byte> bytes = new List<byte>();
            for (int r = 0; r < _fieldCorrection.Rows; r++)
                for (int c = 0; c < _fieldCorrection.Columns; c++)
                {
                    data[r, c] = new double[3];
                    double x = -0.5 * _fieldCorrection.FieldSizeX + (_fieldCorrection.FieldSizeX / (_fieldCorrection.Columns - 1)) * c;
                    double y = -0.5 * _fieldCorrection.FieldSizeY + (_fieldCorrection.FieldSizeY / (_fieldCorrection.Rows - 1)) * r;
                    _fieldCorrection.GetCommandAt(data[r, c], new GlmSharp.dvec3(x, y, 0f));

                    bytes.AddRange(BitConverter.GetBytes(data[r, c][0]));
                    bytes.AddRange(BitConverter.GetBytes(data[r, c][1]));
                    bytes.AddRange(BitConverter.GetBytes(data[r, c][2]));
                }

            HashAlgorithm hashAlgorithm = HashAlgorithm.Create();
            byte[] hash = hashAlgorithm.ComputeHash(bytes.ToArray());
            string hex = "";
            for (int i = 0; i < hash.Length; i++)
            {
                byte b = hash[i];
                hex += b.ToString("X2");
            }

            _ct5Hash = hex;
            _ct5WriteTimeForHash = File.GetLastWriteTime(_filename);
        }

        public double GetMarkingBitsPerMicron(double positionZ)
        {
            switch (CorrectionType)
            {
                case FC3:
                    return _fieldCorrection.GetApproximateConversionFactorZ(positionZ + _fieldCorrection.OpticalParam.FieldOffset.Z);

                case CT5:
                    using (BinaryReader reader = new BinaryReader(File.OpenRead(_filename)))
                    {
                        byte[] first64Bytes = new byte[64];
                        int n = reader.Read(first64Bytes, 0, 64);
                        // The marking factor is the unsigned 32-bit value at byte offset 4 divided
                        // by 1000, e.g. a stored 12345 gives 12.345.
                        uint value = BitConverter.ToUInt32(first64Bytes, 4);
                        return value * 0.001;
                    }
            }

            throw new NotSupportedException($"Correction type not supported. Could not determine pre-bits-per-micron of correction '{_filename}'.");
        }

        public double GetAnalysisBitsPerMicron(double positionZ)
        {
            return _fieldCorrection.GetApproximateConversionFactorZ(positionZ + _fieldCorrection.OpticalParam.FieldOffset.Z);
        }
    }
}
