/*
 * Plain holder of descriptive scanner text, marked for both [Serializable] and DataContract
 * serialization. Every property, Date included, is a string and starts as null.
 */
using System;
using System.Runtime.Serialization;

namespace OBNELIN.SPICE3
{
    [Serializable()]
    [DataContract()]
    public class ScannerInfo
    {
        [DataMember()]
        public string Model { get; set; }
        [DataMember()]
        public string IdentificationNumber { get; set; }
        [DataMember()]
        public string TechnicalDescription { get; set; }
        [DataMember()]
        public string Date { get; set; }
        [DataMember()]
        public string Version { get; set; }

        public ScannerInfo()
        {
        }
    }
}
