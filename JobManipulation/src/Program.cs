using CommonCode;
using GlmSharp;
using OBNELIN.Marker;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Common.Plugin;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace JobManipulation
{
    class Program
    {
        async static Task Main(string[] args)
        {
            Console.WriteLine("Start CreateJob with Minimal Marker");

            // Step 1: Get a new JobDefinition object. Use the CreateNew function of the JobSettingsUtil
            JobDefinition job = JobSettingsUtil.CreateNew();

            // Local function closing over job, so lookups always search the job created in Step 1.
            BaseJobElement findJobByName(string name)
            {
                // Returns the first element whose plugin short label matches, so a job with
                // duplicate labels only ever yields the first; null when no element matches.
                return job.JobElements.FirstOrDefault(x => x.JobElement.PluginMetadata.ShortLabel == name)?.JobElement;
            }

            // Step 2: Set the content of the text and barcode elements.
            BaseJobElement markerText = findJobByName(CommonPlugins.CommandText);
            // The null-conditional skips an absent element, but if the element exists and lacks
            // the named property, FindProperty's result is dereferenced unguarded.
            markerText?.FindProperty("Value").FromString(new SerializablePropertyContainer(), "H2K-34567");

            // Barcode elements are looked up by plugin short label, not by element name.
            BaseJobElement barcode1 = findJobByName("BarcodesHorizontal");
            barcode1?.FindProperty("ContentString").FromString(new SerializablePropertyContainer(), "1234-567");

            BaseJobElement barcode2 = findJobByName("BarcodesNormal");
            barcode2?.FindProperty("ContentString").FromString(new SerializablePropertyContainer(), "6001234000061");

            // Step 3: Export the job to JSON. Now run the OBNELINMarkerDemo and import the file "test_job/job.json"
            await JobSettingsUtil.WriteToJsonFile(job, "test_job/job.json");
        }
    }
}
