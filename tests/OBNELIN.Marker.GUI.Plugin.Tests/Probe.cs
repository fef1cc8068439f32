using OBNELIN.Marker;
using Xunit;
public class Probe
{
    [Fact]
    public void Api()
    {
        var dir = Path.Combine(Path.GetTempPath(), "h25-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var api = new MarkerAPI(dir + "/sys/", dir + "/usr/");
        var map = api.PluginManager.GetPluginMap();
        foreach (var k in map) System.Console.WriteLine(k.Key.Name + ": " + string.Join(",", k.Value.Values.Select(x => x.ShortLabel + "|" + x.SourceType)));
    }
}
