/*
 * Imports a plotter file into a markable vector graphic while a marker API instance is open, then
 * sets the mark speed on two pens of the graphic's profile: the one PenSet returns for 1, and the
 * first red one.
 */
using OBNELIN.Marker;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.MarkerPlugin.JobElements;
using OBNELIN.Marker.JobElement;

using System.Linq;
using System.Windows.Media;

namespace Pens {
    class Program {
        static void Main(string[] args) {
            // The using block disposes the API after the pen edits.
            using (MarkerAPI markerAPI = new MarkerAPI()) {
                MarkableVectorGraphic markableVectorGraphic = new MarkableVectorGraphic();
                markableVectorGraphic.ImportVectorGraphic(new ImportSettings() {
                    FilePath = "2Pen.plt"
                });
                
                markableVectorGraphic.MarkerProfile.PenSet[1].MarkSpeed = 1;            
                // First throws InvalidOperationException if no pen in the map is exactly
                // Colors.Red.
                var penWithRedColor = markableVectorGraphic.MarkerProfile.PenSet.PenMap.Values.First(x => x.Color == Colors.Red);
                penWithRedColor.MarkSpeed = 2;
            }
        }
    }
}
