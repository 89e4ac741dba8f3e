/*
 * Runs the host as a child dotnet process in a new temporary folder, writes the given lines to its
 * standard input, waits for it to exit and keeps standard output followed by standard error. Has,
 * Lines and Contains search that text, and File reads what the host wrote into its folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the host example in a fresh folder with arguments and input lines, and keeps its output.</summary>
public sealed class HostRun
{
    /// <summary>
    /// Each instance gets its own folder; a second Run on the same instance reuses it and sees the
    /// files of the first.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("meltevan-").FullName;
    public string Output { get; private set; } = "";
    public int ExitCode { get; private set; }

    public HostRun Run(string args, params string[] input)
    {
        var psi = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Host.dll") + "\" " + args)
        {
            WorkingDirectory = Dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        using var p = Process.Start(psi)!;
        // Both streams are drained asynchronously before input is written, so a full output pipe
        // cannot stall the child.
        var err = p.StandardError.ReadToEndAsync();
        var outp = p.StandardOutput.ReadToEndAsync();
        foreach (var l in input) p.StandardInput.WriteLine(l);
        // Closing standard input marks the end of the scripted lines.
        p.StandardInput.Close();
        // After 180 s the whole process tree is killed and the test fails with the output seen so
        // far.
        if (!p.WaitForExit(180_000)) { p.Kill(true); throw new TimeoutException("host did not end: " + outp.Result); }
        Output = outp.Result + err.Result;
        ExitCode = p.ExitCode;
        return this;
    }
    public bool Has(string s) => Output.Contains(s);
    /// <summary>
    /// Splits on newline only, so a line may keep a trailing carriage return.
    /// </summary>
    public string[] Lines(string s) => Output.Split('\n').Where(l => l.Contains(s)).ToArray();
    public string File(string rel) => System.IO.File.ReadAllText(Path.Combine(Dir, rel));
    public void Contains(params string[] parts) { foreach (var s in parts) Assert.True(Has(s), "missing \"" + s + "\" in:\n" + Output); }
}
