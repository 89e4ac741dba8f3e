/*
 * Checks a plain start: the host loads, connects to the server, draws a screen, writes a config of
 * 22 set keys, logs no warning and exits with code 0. A malformed -crowd_impq value must end
 * start-up before the loaded message.
 */
using System.Linq;
using Xunit;

public class StartTests
{
    [Fact]
    public void LoadsConnectsAndQuits()
    {
        var r = new HostRun().Run("-crowd_lowend 0", "wait 3", "screen", "quit");
        r.Contains("Sparmodus: aus", "MelteVan geladen. LOD an, Bench False", "CrowdNet: beim Server angemeldet",
            "Server-Einstellungen: ", "Event-Einstellungen: ", "[screen] draw:", "[host] quit after");
        Assert.Empty(r.Lines("[Warning"));
        // Counts only uncommented lines holding a key = value pair.
        var cfg = r.File("config/rusty.crowd.cfg").Split('\n').Where(l => !l.StartsWith("#") && l.Contains(" = "));
        Assert.Equal(22, cfg.Count());
        Assert.Equal(0, r.ExitCode);
    }

    [Fact]
    public void MalformedImpostorQualityEndsAwakeEarly()
    {
        var r = new HostRun().Run("-crowd_lowend 0 -crowd_impq x", "wait 1", "quit");
        Assert.False(r.Has("MelteVan geladen"), r.Output);
    }
}
