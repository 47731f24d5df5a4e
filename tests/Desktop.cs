using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A fresh stand-in desktop folder, processes named as players, and DesktopPlayers.exe run on it
/// with mono. Everything it starts is stopped on Dispose.
/// </summary>
sealed class Desktop : IDisposable
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "desktop-test-" + Guid.NewGuid().ToString("N"));
    private Process Program;
    private readonly List<Process> started = new List<Process>();
    private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

    [DllImport("libc")] private static extern int rename(string from, string to);

    public Desktop() { Directory.CreateDirectory(Path.Combine(Folder, "bin")); }

    /// <summary>Starts a process named <paramref name="name"/>: a copy of sleep so named.</summary>
    public Process Named(string name)
    {
        var file = Path.Combine(Folder, "bin", name);
        File.Copy("/bin/sleep", file, true);
        var process = Process.Start(new ProcessStartInfo(file, "60") { UseShellExecute = false });
        started.Add(process);
        return process;
    }

    /// <summary>Writes a window file at once, so that no reader sees it half written.</summary>
    public void Window(int handle, int pid, string title, params string[] elements)
    {
        var file = Path.Combine(Folder, handle.ToString());
        File.WriteAllText(file + ".new", pid + "\n" + title + "\n" + string.Join("\n", elements) + "\n");
        rename(file + ".new", file);
    }

    public Process Start(params string[] arguments)
    {
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DesktopPlayers.exe") + "\" " + string.Join(" ", arguments))
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8,
        };
        info.EnvironmentVariables["DESKTOP_STUB"] = Folder;
        Program = Process.Start(info);
        Program.OutputDataReceived += (sender, line) => { if (line.Data != null) lines.Add(line.Data); };
        Program.BeginOutputReadLine();
        return Program;
    }

    /// <summary>The first sample printed from now on that matches, within a few seconds.</summary>
    public DesktopPlayers.Sample Until(Func<DesktopPlayers.Sample, bool> match)
    {
        var serializer = new DataContractJsonSerializer(typeof(DesktopPlayers.Sample));
        var watch = Stopwatch.StartNew();
        string line;
        while (lines.TryTake(out line, Math.Max(0, 6000 - (int)watch.ElapsedMilliseconds)))
        {
            var sample = (DesktopPlayers.Sample)serializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(line)));
            if (match(sample)) return sample;
        }
        throw new TimeoutException("No such sample");
    }

    public void Dispose()
    {
        if (Program != null) started.Add(Program);
        foreach (var process in started)
            using (process)
                if (!process.HasExited) process.Kill();
        Directory.Delete(Folder, true);
    }
}
