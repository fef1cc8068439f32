using System.Collections.Generic;
using OBNELIN.Marker.VectorGraphicElement.Filling;

namespace OBNELIN.Marker.JobElement
{
    /// <summary>
    /// A named set of filling profiles, stored with the environment configuration.
    /// </summary>
    public class FillingTemplate
    {
        public string Name { get; set; }

        public IList<BaseFillingProfile> Fillings { get; } = new List<BaseFillingProfile>();
    }
}
