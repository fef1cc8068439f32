using System.Reflection;
using Xunit;

namespace OBNELIN.Marker.GUI.Wrapper.Tests
{
    public class CustomUIPlacementTests
    {
        // The GUI's custom UIs (click & teach, illumination, remote interface) are placed in Plugins\ of its
        // build, where the licensed scans look: the GUI's (custom-UI licence) and the loader's (SDK licence).
        [Fact]
        public void TheGuisBuildPlacesItsCustomUIsInThePluginsFolder()
        {
            var guiFolder = typeof(CustomUIPlacementTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(x => x.Key == "GuiFolder").Value;
            var customUIs = new[] { "OBNELIN.Marker.ClickAndTeachPlugin", "OBNELIN.Marker.IlluminationControllersPlugin", "OBNELIN.Marker.RemoteInterfacePlugin" };

            foreach (var customUI in customUIs)
                Assert.Equal(customUI, AssemblyName.GetAssemblyName(Path.Combine(guiFolder, "Plugins", customUI + ".dll")).Name);
        }
    }
}
