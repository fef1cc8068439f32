/*
 * Job-level metadata: ID, name, material, bounds and a list of string name/value pairs. The list
 * and JobDimensions are created with the object, so both are non-null by default, and ToString
 * reports only how many pairs there are.
 */
using System.Collections.Generic;
using OBNELIN.ProcessingLib.Importer.Utils;

namespace OBNELIN.ProcessingLib.Importer.Materialise
{
    public class GeneralInfo
    {
        public string? JobID { get; set; }
        public string? JobName { get; set; }
        public List<NameValuePair<string, string>> NameValuePairs { get; private set; } = [];
        public Dimensions JobDimensions { get; set; } = new Dimensions();
        public string? Material { get; set; }

        public override string ToString()
        {
            return string.Format("GeneralInfo: [JobID:{0}, JobName:{1}, JobDimensions:{2}, Material:{3}, NameValuePairs:{4}]", JobID, JobName, JobDimensions, Material, NameValuePairs.Count);
        }
    }
}
