/*
 * Tests the bot crowd through host runs: networked bot movement, LOD tiers and impostors, ghost
 * hits and mounts, enemy search, ground heights and chat bubbles. Bots are moved with "server"
 * commands and read back through "crowd N" lines. Int, Vec and Ground pull numbers from those
 * lines, and the tests compare positions within small tolerances. Lod prefixes every run's flags.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>The crowd jobs (network client, LOD, impostors, ghosts and mounts, monster search, ground heights) through the host, and the rules they rest on.</summary>
public class CrowdTests
{
    /// <summary>
    /// The trailing space lets further flags be appended directly.
    /// </summary>
    const string Lod = "-crowd_lowend 0 ";

    /// <summary>
    /// Returns the first capture group; a missing match leaves it empty and int.Parse throws.
    /// </summary>
    static int Int(string text, string pattern) => int.Parse(Regex.Match(text, pattern).Groups[1].Value);
    static float[] Vec(string line, string name)
    {
        // Escaping the name keeps spaces and dots literal; "mount at (1.00, 2.00, 3.00)" yields
        // {1, 2, 3}.
        var m = Regex.Match(line, Regex.Escape(name) + @" \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)");
        Assert.True(m.Success, "no " + name + " in: " + line);
        return Enumerable.Range(1, 3).Select(i => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
    }
    /// <summary>
    /// A missing "ground" value makes float.Parse throw.
    /// </summary>
    static float Ground(string line) => float.Parse(Regex.Match(line, @"ground ([-\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);

    [Fact]
    public void NetworkClientMovesBotsFiresTriggersKeepsRidersAndUploads()
    {
        // "crowd 2" runs twice, 1 s apart, so Bot2's ZDO position can be compared over time.
        var r = new HostRun().Run(Lod + "-bots 3", "wait 4", "server carry 2", "wait 1", "crowd 1", "crowd 2", "wait 1", "crowd 2", "server status", "quit");
        r.Contains("CrowdNet: beim Server angemeldet", "CrowdNet: Server nimmt kompakte Bewegung an (v5)");
        string[] b2 = r.Lines("[host] Bot2:");
        float[] z1 = Vec(b2[0], "zdo"), z2 = Vec(b2[1], "zdo"), s2 = Vec(b2[1], "server");
        // A move of more than 0.5 in x plus z counts as movement; height is ignored.
        Assert.True(Math.Abs(z1[0] - z2[0]) + Math.Abs(z1[2] - z2[2]) > 0.5f, "Bot2's ZDO did not move:\n" + r.Output);
        // The ZDO must end within 4 units (x plus z) of the position the server reports.
        Assert.True(Math.Abs(z2[0] - s2[0]) + Math.Abs(z2[2] - s2[2]) < 4f, "Bot2's ZDO is far from the server's place:\n" + r.Output);
        // on the carrier: the rider's relative part as the server sent it
        Assert.Contains("relPos (0.00, 0.40, 1.50) on carrier", b2[1]);
        // At least one jump trigger must have fired on Bot1.
        Assert.Matches(@"Bot1: .* object yes, .*triggers [1-9]\d* \(jump\)", r.Lines("[host] Bot1:")[0]);
        Assert.True(Int(r.Output, @"\[server\] bots 3, uploads (\d+)") > 0, r.Output);
    }

    [Fact]
    public void StatsLineTiersMatchBotDistancesAndNonAdminKeepsLodOn()
    {
        var r = new HostRun().Run(Lod + "-bots 60", "wait 5", "screen", "crowd", "key F8", "wait 0.5", "screen", "quit");
        string stats = r.Lines("Crowd LOD ON (F8)")[0], bands = r.Lines("[host] crowd:")[0];
        Assert.Matches(@"FPS \d+  \|  Crowd LOD ON \(F8\)  \|  players 60, on screen \d+  \|  full \d+ / mid \d+ / far \d+ \(impostors \d+\)", stats);
        // the bands are counted a moment after the tier pass: a bot at a band's edge may have crossed it
        int full = Int(stats, @"full (\d+)"), mid = Int(stats, @"mid (\d+)"), far = Int(stats, @"far (\d+)");
        // Every one of the 60 bots falls into exactly one tier.
        Assert.Equal(60, full + mid + far);
        Assert.InRange(full - Int(bands, @"under 22 m (\d+)"), -1, 1);
        Assert.InRange(mid - Int(bands, @"22-55 m (\d+)"), -1, 1);
        // The far tier covers both the 55 to 120 m band and the band beyond 120 m.
        Assert.InRange(far - Int(bands, @"55-120 m (\d+)") - Int(bands, @"120 m and more (\d+)"), -1, 1);
        // Without admin=1, F8 leaves LOD on and shows this label.
        r.Contains("[screen] label (x:12, y:8, w:900, h:26) Crowd LOD stays on on this server");
    }

    [Fact]
    public void FarBotsAreDrawnAsInstancedImpostors()
    {
        var r = new HostRun().Run(Lod + "-bots 60", "wait 5", "screen", "quit");
        r.Contains("Impostor: Puppe fertig, ");
        Assert.True(Int(r.Output, @"\(impostors (\d+)\)") > 0, r.Output);
        Assert.True(Int(r.Output, @"\[screen\] draw: .*, instances (\d+)") > 0, r.Output);
    }

    [Fact]
    public void GhostsWithoutObjectsComeBackWhenNearPassHitsAndMountsStayUnderRiders()
    {
        var r = new HostRun().Run(Lod + "-bots 60 -server pvpforce=1", "wait 8", "crowd 30", "ghosthit 10",
            "server bot 30 10", "server mount 20", "wait 2", "crowd 30", "crowd 20", "quit");
        string[] b30 = r.Lines("[host] Bot30:");
        // Bot30 has no object while far away, and gets one after being moved to 10 m.
        Assert.True(b30.Length == 2 && b30[0].Contains("object no") && b30[1].Contains("object yes"), r.Output);
        // With pvpforce, a hit from a ghost bot goes through.
        Assert.Matches(@"ghost hit from Bot\d+: health 100 -> 90, passed, attacker cleared", r.Output);
        string b20 = r.Lines("[host] Bot20:")[0];
        float[] mount = Vec(b20, "mount at"), rider = Vec(b20, "under");
        // The "under" position must sit straight above the "mount at" position within 0.05 in x
        // and z, and 3.44 higher.
        Assert.True(Math.Abs(mount[0] - rider[0]) < 0.05f && Math.Abs(mount[2] - rider[2]) < 0.05f && Math.Abs(rider[1] - mount[1] - 3.44f) < 0.05f, b20);
    }

    [Fact]
    public void BenchmarkMobLogCountsSortedEnemySearches()
    {
        var r = new HostRun().Run(Lod + "-crowdbench -crowd_mobs 45 -crowd_out out", "wait 18", "quit");
        var m = Regex.Match(r.Output, @"Mobs: lebend 45, .*Gegnersuche (\d+)x / (\d+) Pruefungen");
        // Both the search count and the check count must be parsed and be above zero.
        Assert.True(m.Success && int.Parse(m.Groups[1].Value) > 0 && int.Parse(m.Groups[2].Value) > 0, r.Output);
    }

    [Fact]
    public void BotSentUnderGroundIsLiftedToTheHeightmap()
    {
        var r = new HostRun().Run(Lod + "-bots 3", "wait 3", "crowd 1", "quit");
        string b1 = r.Lines("[host] Bot1:")[0];
        // The lifted ZDO height must lie within 0.3 of the reported ground.
        Assert.True(Math.Abs(Vec(b1, "zdo")[1] - Ground(b1)) < 0.3f, b1);
    }

    [Fact]
    public void SortedEnemySearchStillPicksTheNearestSensedEnemy()
    {
        var r = new HostRun().Run(Lod + "-bots 20", "wait 3", "monsters 45", "wait 1", "monsters", "quit");
        string l = r.Lines("[host] monsters 45,")[0];
        // At least 40 characters must be counted around the 45 monsters.
        Assert.True(Int(l, @"characters (\d+)") >= 40, l);
        Assert.Equal(0, Int(l, @"none (\d+)"));
        // Every one of the 45 monsters must pick the nearest sensed enemy.
        Assert.Equal(45, Int(l, @"nearest sensed enemy (\d+)"));
    }

    [Fact]
    public void LodToggleForAdminsAndNoStatsLineUnderTwentyPlayers()
    {
        var r = new HostRun().Run(Lod + "-bots 10 -server admin=1", "wait 3", "screen", "key F8", "wait 0.5", "screen", "key F8", "wait 0.5", "screen", "quit");
        string[] labels = r.Lines("Crowd LOD");
        // Three screens but only two labels: with 10 bots no stats line shows, so only the labels
        // from the two F8 presses remain.
        Assert.Equal(2, labels.Length);
        Assert.EndsWith("Crowd LOD OFF", labels[0].TrimEnd());
        Assert.EndsWith("Crowd LOD ON", labels[1].TrimEnd());
    }

    [Fact]
    public void GroundOffLeavesBotUnderGroundAndGhostHitsWithoutPvpAreDropped()
    {
        var r = new HostRun().Run(Lod + "-bots 60 -crowd_ground 0", "wait 8", "crowd 1", "ghosthit 10", "quit");
        string b1 = r.Lines("[host] Bot1:")[0];
        // With ground correction off, the bot stays 2 m below the ground, within 0.3.
        Assert.True(Math.Abs(Vec(b1, "zdo")[1] - (Ground(b1) - 2f)) < 0.3f, b1);
        // Without pvpforce the ghost hit is dropped and health stays at 100.
        Assert.Matches(@"ghost hit from Bot\d+: health 100 -> 100, dropped", r.Output);
    }

    [Fact]
    public void FarShoutsOverTheChatCapShowNoBubble()
    {
        // cap 12: new far shouts stop at 12 bubbles, near ones at 24; with the cap off all show
        var r = new HostRun().Run(Lod + "-bots 60", "wait 3", "server shout 60", "wait 0.5", "screen", "quit");
        // Between 12 and 24 bubbles appear, depending on how many shouts count as near.
        Assert.InRange(r.Lines("[screen] label").Count(l => l.Contains(" bubble ")), 12, 24);
        var off = new HostRun().Run(Lod + "-bots 60 -crowd_chatcap 0", "wait 3", "server shout 60", "wait 0.5", "screen", "quit");
        // With the cap off, all 60 shouts get a bubble.
        Assert.Equal(60, off.Lines("[screen] label").Count(l => l.Contains(" bubble ")));
    }
}
