/*
 * Drives the host through benchmark, script-probe, frame-cap and network-lag runs, then checks
 * what each run prints and writes. Each test starts a HostRun with command-line flags and a script
 * of host commands, then matches the output and files under the run directory with regular
 * expressions. Frames reads the frame count from the closing quit line, and two tests use it to
 * judge how fast the host ran. The benchmark test finds the run id from the single JSONL file name
 * and uses it to open the results, summary, PNGs and done marker.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class BenchTests
{
    /// <summary>
    /// Takes the number from the closing "quit after N frames" line; if that line is missing, the
    /// group value is empty and int.Parse throws, which fails the test.
    /// </summary>
    static int Frames(HostRun r) => int.Parse(Regex.Match(r.Output, @"\[host\] quit after (\d+) frames").Groups[1].Value);

    [Fact]
    public void BenchmarkStepsThroughCountsAndSettingsAndQuits()
    {
        // The script waits 60 s before its own quit, so a run that ends under 55 s must have been
        // quit by the benchmark itself.
        var sw = Stopwatch.StartNew();
        // Two counts times two configs give four measurement passes, each with 1 s settle and 2 s
        // measure after a 1 s bot settle, well inside the 55 s limit.
        var r = new HostRun().Run("-crowdbench -crowd_lowend 0 -crowd_control ctl.txt -crowd_out out -crowd_counts 20,40 -crowd_configs vanilla,lodb"
            + " -crowd_settle 1 -crowd_measure 2 -crowd_botsettle 1 -crowd_bottimeout 30", "wait 60", "quit");
        Assert.True(sw.Elapsed.TotalSeconds < 55, "did not quit by itself:\n" + r.Output);
        r.Contains("MelteVan geladen. LOD an, Bench True", "Bench: Phasen-Messung aktiv", "Bench: Bots da: 20 von 20", "Bench: Bots da: 40 von 40",
            "Bench: 20 Bots, vanilla: ", "Bench: 40 Bots, lodb: ", "Bench: Messlauf fertig", "[host] quit after");
        // Trim drops the trailing newline so Split leaves no empty last entry; the whole control
        // file must match this exact sequence.
        Assert.Equal(new[] { "day", "formation front 0", "bots 20", "bots 40", "formation ring", "bots 300" }, r.File("ctl.txt").Trim().Split('\n'));
        // The name has the form crowd_<run>.jsonl: [6..^6] cuts the 6-character "crowd_" prefix
        // and ".jsonl" suffix, so "crowd_abc.jsonl" gives "abc"; Single fails if there are zero or
        // several JSONL files.
        string run = Path.GetFileName(Directory.GetFiles(Path.Combine(r.Dir, "out"), "*.jsonl").Single())[6..^6];
        var lines = r.File("out/crowd_" + run + ".jsonl").Trim().Split('\n');
        // Counts form the outer loop and configs the inner one, so both configs are measured at 20
        // bots before the run moves to 40.
        Assert.Equal(new[] { "20 vanilla", "20 lodb", "40 vanilla", "40 lodb" },
            lines.Select(l => Regex.Match(l, "\"bots\":(\\d+),\"cfg\":\"(\\w+)\"")).Select(m => m.Groups[1].Value + " " + m.Groups[2].Value));
        foreach (var l in lines)
        {
            // The pattern accepts only digits and dots, so a negative or exponent value would not
            // match and the parse would throw; invariant culture keeps '.' as the decimal point on
            // any machine locale.
            double V(string k) => double.Parse(Regex.Match(l, "\"" + k + "\":([0-9.]+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            Assert.True(V("fps") > 5 && V("cpu_p50") > 0 && V("remote") >= 17 && V("prof_tiers_max") > 0, l);
            // Precision 3: the four tier counts must add up to the remote count to three decimal
            // places.
            Assert.Equal(V("remote"), V("tier0") + V("tier1") + V("tier2") + V("tier3"), 3);
            // Searching only from the phases object onward keeps a key found elsewhere in the line
            // from passing the check.
            string phases = l[l.IndexOf("\"phases\":{")..];
            foreach (var k in new[] { "\"Update.ScriptRunBehaviourUpdate\":", "\"PreLateUpdate.ScriptRunBehaviourLateUpdate\":", "\"mb.", "\"list.MonoUpdaters." }) Assert.Contains(k, phases);
        }
        // lines[1] is "20 lodb" by the order asserted above; a tier0 equal to remote would mean
        // every player stayed in tier 0.
        Assert.True(Regex.Match(lines[1], "\"tier0\":([0-9.]+)").Groups[1].Value != Regex.Match(lines[1], "\"remote\":([0-9.]+)").Groups[1].Value, "lodb sets no tiers");
        // Exactly one summary table row is expected for each of the four count and config pairs.
        Assert.Equal(4, r.File("out/crowd_" + run + "_summary.md").Split('\n').Count(l => Regex.IsMatch(l, @"^\| (20|40) \| (vanilla|lodb) \|")));
        foreach (var png in new[] { "20_vanilla", "20_lodb", "40_vanilla", "40_lodb" })
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(Path.Combine(r.Dir, "out", "crowd_" + run + "_" + png + ".png")).Take(4));
        // The done file must hold exactly "fertig" with no trailing newline, since it is not
        // trimmed.
        Assert.Equal("fertig", r.File("out/crowd_" + run + "_done.txt"));
    }

    [Fact]
    public void BenchMeasuresAnywayWhenBotsDoNotComeInTime()
    {
        // no control file: the request goes nowhere, and the timeout starts the measurement with the 3 bots there are
        var r = new HostRun().Run("-crowdbench -crowd_lowend 0 -bots 3 -crowd_out out -crowd_counts 20 -crowd_configs vanilla"
            + " -crowd_settle 0 -crowd_measure 0.5 -crowd_botsettle 0 -crowd_bottimeout 1", "wait 40", "quit");
        // "3 von 20 nach 1 s" ties the three bots from -bots 3 to the 1 s bot timeout.
        r.Contains("Bench: Bots da: 3 von 20 nach 1 s", "Bench: 20 Bots, vanilla: ", "Bench: Messlauf fertig");
        Assert.False(r.Has("Steuerbefehl"), r.Output);
    }

    [Fact]
    public void ScriptProbeTimesAllGameScriptsOrJustTheNamedOnes()
    {
        var all = new HostRun().Run("-crowd_lowend 0 -crowd_probe_methods all", "wait 1", "quit");
        // Throws if the probe line is missing, because the empty group cannot be parsed.
        int n = int.Parse(Regex.Match(all.Output, @"Skript-Messung \(alle\): (\d+) Methoden").Groups[1].Value);
        Assert.True(n > 2, all.Output);
        // an unknown type and a name without a dot are skipped
        var named = new HostRun().Run("-crowd_lowend 0 -crowd_probe_methods Player.Update,EnvMan.GetDayFraction,NoSuchType.Update,Update", "wait 1", "quit");
        // Of the four names given, only the two with a known type and a dot are counted.
        named.Contains("Skript-Messung (gezielt): 2 Methoden");
    }

    [Fact]
    public void FrameCapHoldsFramesToAtLeastTheirShare()
    {
        // The log line confirms the cap took effect before the frame count is judged.
        var r = new HostRun().Run("-crowd_lowend 0 -crowd_fpscap 20", "wait 3", "quit");
        r.Contains("Bildrate begrenzt auf 20");
        // about 4 s (the player comes 1 s after the connection, then 3 s) at 20 frames a
        // second; the host alone runs 60
        Assert.InRange(Frames(r), 20, 110);
    }

    [Fact]
    public void NetLagDelaysServerPackets()
    {
        var r = new HostRun().Run("-crowd_lowend 0 -bots 20 -crowd_netlag \"200 0 10 1\"",
            "wait 3", "server set bossnear 30", "wait 0.1", "type mark", "wait 0.6", "screen", "quit");
        r.Contains("Netz-Test: Verzoegerung 200 ms, Schwankung 0 ms, Haenger alle 10 s fuer 1 s", "CrowdNet: beim Server angemeldet", "players 20, on screen");
        // the settings the server sends at once arrive after the mark 0.1 s later, and before the screen 0.7 s later
        int sent = r.Output.IndexOf("Boss-Beute Spieler im Umkreis 30 m");
        // IndexOf returns -1 for a missing line, so a missing mark, settings line or screen also
        // fails this order check.
        Assert.True(r.Output.IndexOf("[host] > mark") < sent && sent < r.Output.IndexOf("[screen]"), r.Output);
    }

    [Fact]
    public void MalformedOrMissingToolValuesLeaveTheToolsOff()
    {
        // a flag given last takes its default; a netlag value that is no number only warns
        var r = new HostRun().Run("-crowd_lowend 0 -crowd_netlag x -crowd_fpscap", "wait 2", "quit");
        // The non-numeric netlag value produces only the warning line, while the client still
        // connects and receives settings.
        r.Contains("[Warning:Renlevel Client] Netz-Test: ", "CrowdNet: beim Server angemeldet", "Server-Einstellungen: ");
        Assert.False(r.Has("Bildrate begrenzt") || r.Has("Netz-Test: Verzoegerung"), r.Output);
        // More than 60 frames in about 2 s shows that no cap held the frame rate down.
        Assert.True(Frames(r) > 60, r.Output);
    }
}
