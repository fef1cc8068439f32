/*
 * Holds a named template, possibly marked as the default, whose element is the first child of a
 * wrapper holder, together with a byte payload.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.VectorGraphicElement;




namespace OBNELIN.Marker.JobElement
{
    class JobElementTemplate
    {
        public JobElementHolder JobElementHolderWrapper { get; set; }

        public JobElementHolder JobElementHolder => JobElementHolderWrapper?.Children.FirstOrDefault();
        public string Name { get; set; }
        public bool IsDefault { get; set; }

        /// <summary>
        /// This is not null-guarded like JobElementHolder: a null wrapper or a wrapper without
        /// children makes this access throw.
        /// </summary>
        public Type Type => JobElementHolder.JobElement.GetType();

        public byte[] ExtraData { get; set; }

        public JobElementTemplate()
        {
        }
    }
}
