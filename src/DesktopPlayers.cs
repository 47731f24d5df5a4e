/*
 * Polls desktop music players and writes one JSON line per player to standard output about every
 * 350 ms, describing the current track, position, duration and play state. Main starts one
 * background STA thread per requested player name. Each thread runs its own loop: WeSing and Kugou
 * have dedicated loops, and Worker handles the rest. Each loop finds the player's window by
 * process name, reads UI Automation elements or window text, and builds a fresh Sample that Emit
 * serializes under a shared lock. When on-screen time is missing for cloudmusic, NeteaseClock
 * supplies the duration from the player's local history database and the position from the
 * player's process memory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Interop.UIAutomationClient;

public class DesktopPlayers
{
    /// <summary>
    /// One poll result. Each loop creates a fresh Sample, so nothing carries over between polls
    /// except the loop's own local state.
    /// </summary>
    [DataContract]
    public class Sample
    {
        [DataMember] public string player;
        [DataMember] public string label;
        [DataMember] public string title;
        [DataMember] public string status;
        /// <summary>
        /// Left null when no position could be read, so the JSON carries null rather than zero.
        /// </summary>
        [DataMember] public double? positionMs;
        [DataMember] public double? durationMs;
        /// <summary>
        /// Unix milliseconds. When a loop leaves it at 0, Emit stamps the current time.
        /// </summary>
        [DataMember] public long observedAtMs;
    }

    private delegate bool EnumWindowCallback(IntPtr handle, IntPtr parameter);
    /// <summary>
    /// Shared by every player thread so that whole JSON lines from different threads never
    /// interleave on stdout.
    /// </summary>
    private static readonly object OutputLock = new object();
    /// <summary>
    /// Matches "m:ss / m:ss" with 1–3 digit minutes and a '/', '|' or '／' separator, for example
    /// "1:05 / 3:30".
    /// </summary>
    private static readonly Regex Pair = new Regex(@"^\s*(\d{1,3}):(\d{2})\s*[/|／]\s*(\d{1,3}):(\d{2})\s*$");
    private static readonly Regex Single = new Regex(@"^\d{1,3}:\d{2}$");

    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int max);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowCallback callback, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out int pid);

    /// <summary>
    /// Releases a COM wrapper and ignores failures, so cleanup in finally and catch blocks cannot
    /// throw. Null and non-COM values are ignored.
    /// </summary>
    private static void Release(object value)
    {
        if (value != null && Marshal.IsComObject(value))
        {
            try { Marshal.ReleaseComObject(value); } catch { }
        }
    }

    private static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

    /// <summary>
    /// Serializes into memory first and holds the lock only for the write and flush, so each sample
    /// becomes one flushed line.
    /// </summary>
    private static void Emit(Sample sample)
    {
        if (sample.observedAtMs == 0) sample.observedAtMs = Now();
        var serializer = new DataContractJsonSerializer(typeof(Sample));
        using (var stream = new MemoryStream())
        {
            serializer.WriteObject(stream, sample);
            lock (OutputLock)
            {
                Console.WriteLine(Encoding.UTF8.GetString(stream.ToArray()));
                Console.Out.Flush();
            }
        }
    }

    /// <summary>
    /// Parses a time pair into milliseconds: "1:05 / 3:30" gives position 65000 and duration 210000
    /// and returns true. Null input is treated as empty and fails the match.
    /// </summary>
    private static bool Times(string text, out double position, out double duration)
    {
        position = duration = 0;
        var match = Pair.Match(text ?? "");
        if (!match.Success) return false;
        int positionMinutes = int.Parse(match.Groups[1].Value), positionSeconds = int.Parse(match.Groups[2].Value);
        int durationMinutes = int.Parse(match.Groups[3].Value), durationSeconds = int.Parse(match.Groups[4].Value);
        // A value such as "0:75" is rejected, so a two-digit field that is not a valid seconds
        // value cannot pass as a time.
        if (positionSeconds >= 60 || durationSeconds >= 60) return false;
        position = (positionMinutes * 60 + positionSeconds) * 1000.0;
        duration = (durationMinutes * 60 + durationSeconds) * 1000.0;
        // A zero duration is rejected, and the position may overrun the duration by up to one
        // second, since rounding can put it slightly past the end.
        return duration > 0 && position <= duration + 1000;
    }

    /// <summary>
    /// Reads a slider named "进度" through two numeric properties. Any other element falls back to
    /// parsing its Name text as a time pair.
    /// </summary>
    private static bool Progress(IUIAutomationElement element, out double position, out double duration)
    {
        if (element.CurrentControlType == 50015 && element.CurrentName == "进度")
        {
            // Both property values are multiplied by ten to get milliseconds, so a reading of 6500
            // becomes 65000 ms.
            position = Convert.ToDouble(element.GetCurrentPropertyValue(30047)) * 10;
            duration = Convert.ToDouble(element.GetCurrentPropertyValue(30050)) * 10;
            // 86400000 ms is one day, so a duration of a day or more is refused as implausible.
            return duration > 0 && duration < 86400000 && position >= 0 && position <= duration + 1000;
        }
        return Times(element.CurrentName, out position, out duration);
    }

    /// <summary>
    /// Builds a cache request for Worker's rescan, so the three properties are fetched in one batch
    /// with the element list rather than one cross-process call per element.
    /// </summary>
    private static IUIAutomationCacheRequest Cache(IUIAutomation automation)
    {
        var request = automation.CreateCacheRequest();
        request.TreeScope = TreeScope.TreeScope_Element;
        request.AddProperty(30003); // ControlType
        request.AddProperty(30005); // Name
        request.AddProperty(30011); // AutomationId
        return request;
    }

    /// <summary>
    /// IsWindow also fails for handles whose window has closed, so a cached handle is rechecked on
    /// every poll.
    /// </summary>
    private static bool Alive(IntPtr handle) { return handle != IntPtr.Zero && IsWindow(handle); }

    /// <summary>
    /// Text longer than the 2047-character buffer is truncated. A dead window yields an empty
    /// string.
    /// </summary>
    private static string WindowText(IntPtr handle)
    {
        var text = new StringBuilder(2048);
        GetWindowText(handle, text, text.Capacity);
        return text.ToString();
    }

    /// <summary>
    /// Returns the first top-level window owned by a WeSing process whose title starts with "全民K歌 -
    /// ", or zero when none exists.
    /// </summary>
    private static IntPtr SingingWindow()
    {
        var ids = new HashSet<int>();
        foreach (var p in Process.GetProcessesByName("WeSing"))
            using (p) ids.Add(p.Id);
        if (ids.Count == 0) return IntPtr.Zero;
        IntPtr found = IntPtr.Zero;
        // Returning false from the callback stops EnumWindows at the first match.
        EnumWindows((handle, unused) =>
        {
            if (ids.Contains(GetPid(handle)) && WindowText(handle).StartsWith("全民K歌 - ", StringComparison.Ordinal))
            {
                found = handle;
                return false;
            }
            return true;
        }, IntPtr.Zero);
        return found;
    }

    /// <summary>
    /// WeSing loop. It locates a text element showing a time pair and infers play state from
    /// whether the position changes between polls, because no play button is read here.
    /// </summary>
    private static void WeSing()
    {
        var automation = new CUIAutomation8Class();
        var automation2 = automation as IUIAutomation2;
        // The 2-second timeouts keep an unresponsive player from stalling this thread
        // indefinitely.
        if (automation2 != null) { automation2.ConnectionTimeout = 2000; automation2.TransactionTimeout = 2000; }
        var progressCondition = automation.CreatePropertyCondition(30003, 50020);
        IUIAutomationElement progress = null;
        IntPtr handle = IntPtr.Zero;
        string identity = "";
        double last = -1;
        long lastChange = 0;
        bool seenPlaying = false;
        while (true)
        {
            var sample = new Sample { player = "WeSing", title = "", label = "", status = "Unknown" };
            try
            {
                var current = SingingWindow();
                var title = current == IntPtr.Zero ? "" : WindowText(current);
                // A new window or a new title means a new track or session: the cached element and
                // the change-tracking state are dropped.
                if (current != handle || title != identity)
                {
                    Release(progress); progress = null;
                    handle = current; identity = title;
                    last = -1; lastChange = 0; seenPlaying = false;
                }
                if (handle != IntPtr.Zero)
                {
                    sample.title = title;
                    if (progress == null)
                    {
                        var root = automation.ElementFromHandle(handle);
                        IUIAutomationElementArray found = null;
                        try
                        {
                            found = root.FindAll(TreeScope.TreeScope_Descendants, progressCondition);
                            // At most 300 matching elements are checked. The first whose name
                            // parses as a time pair becomes the progress source.
                            for (int i = 0; i < Math.Min(found.Length, 300); i++)
                            {
                                var item = found.GetElement(i);
                                try
                                {
                                    double ignore, total;
                                    // Setting item to null keeps the finally block from releasing
                                    // the element now owned by progress.
                                    if (Times(item.CurrentName, out ignore, out total)) { progress = item; item = null; break; }
                                }
                                finally { Release(item); }
                            }
                        }
                        finally { Release(found); Release(root); }
                    }
                    // A name that no longer parses releases progress, so the next poll searches
                    // again.
                    if (progress != null)
                    {
                        long requestedAt = Now();
                        double position, duration;
                        if (Times(progress.CurrentName, out position, out duration))
                        {
                            long observedAt = Now();
                            sample.positionMs = position;
                            sample.durationMs = duration;
                            // The timestamp is the midpoint of the read: a request at 1000 and a
                            // result at 1040 give 1020.
                            sample.observedAtMs = (requestedAt + observedAt) / 2;
                            // The first reading only sets a baseline. Playing is reported only
                            // after the position has actually changed once.
                            if (last < 0) lastChange = observedAt;
                            else if (position != last)
                            {
                                lastChange = observedAt;
                                seenPlaying = true;
                            }
                            last = position;
                            // The text changes once per second, so 1700 ms without a change covers
                            // several 350 ms polls before the state becomes Paused.
                            sample.status = observedAt - lastChange > 1700 ? "Paused" : seenPlaying ? "Playing" : "Unknown";
                        }
                        else { Release(progress); progress = null; }
                    }
                    // When the title changed during the poll, the sample is dropped. Because
                    // continue skips the Sleep, the next poll starts at once and resets state for
                    // the new title.
                    if (WindowText(handle) != title) continue;
                }
                Emit(sample);
            }
            catch
            {
                Release(progress); progress = null;
                Emit(sample);
            }
            Thread.Sleep(350);
        }
    }

    /// <summary>
    /// KuGou loop: finds the progress slider once, refreshes the track label from list items and
    /// reads play state from the presence of a "暂停" button.
    /// </summary>
    private static void Kugou()
    {
        var automation = new CUIAutomation8Class();
        var progressCondition = automation.CreatePropertyCondition(30005, "进度");
        var listCondition = automation.CreatePropertyCondition(30003, 50005);
        var playingCondition = automation.CreateAndCondition(automation.CreatePropertyCondition(30003, 50000), automation.CreatePropertyCondition(30005, "暂停"));
        IUIAutomationElement root = null, progress = null;
        IntPtr handle = IntPtr.Zero;
        string label = "";
        long lastLabelRead = 0;
        while (true)
        {
            var sample = new Sample { player = "KuGou", title = "", label = "", status = "Unknown" };
            try
            {
                bool alive = false;
                foreach (var process in Process.GetProcessesByName("KuGou"))
                    using (process)
                    {
                        // The current handle is kept while its process still runs. Otherwise the
                        // first process with a main window supplies a new handle.
                        if (Alive(handle) && process.Id == GetPid(handle)) alive = true;
                        else if (!alive && process.MainWindowHandle != IntPtr.Zero) { handle = process.MainWindowHandle; alive = true; }
                    }
                // With no window, all cached state is cleared and an empty sample is emitted. The
                // 700 ms wait replaces the usual 350 ms, because continue skips it.
                if (!alive) { handle = IntPtr.Zero; Release(root); root = null; Release(progress); progress = null; label = ""; Emit(sample); Thread.Sleep(700); continue; }
                if (root == null) root = automation.ElementFromHandle(handle);
                // Stays null when no slider exists, in which case the search is repeated on every
                // poll.
                if (progress == null) progress = root.FindFirst(TreeScope.TreeScope_Descendants, progressCondition);
                // The list is rescanned at most once per second, or immediately while no label is
                // known.
                if (Now() - lastLabelRead > 1000 || label.Length == 0)
                {
                    var rows = root.FindAll(TreeScope.TreeScope_Descendants, listCondition);
                    try
                    {
                        // Only the last 12 list items are checked, and the last one whose name
                        // contains " - " becomes the label.
                        for (int i = Math.Max(0, rows.Length - 12); i < rows.Length; i++)
                        {
                            var row = rows.GetElement(i);
                            try
                            {
                                var name = row.CurrentName;
                                if (name != null && name.Contains(" - ")) label = name;
                            }
                            finally { Release(row); }
                        }
                    }
                    finally { Release(rows); }
                    lastLabelRead = Now();
                }
                var playing = root.FindFirst(TreeScope.TreeScope_Descendants, playingCondition);
                // When the button cannot be found, the state is Paused rather than Unknown.
                sample.status = playing == null ? "Paused" : "Playing";
                Release(playing);
                if (progress != null)
                {
                    long requestedAt = Now();
                    double position, duration;
                    if (Progress(progress, out position, out duration))
                    {
                        sample.positionMs = position;
                        sample.durationMs = duration;
                        sample.observedAtMs = (requestedAt + Now()) / 2;
                    }
                }
                sample.title = WindowText(handle);
                sample.label = label;
                Emit(sample);
            }
            catch { Release(root); root = null; Release(progress); progress = null; Emit(sample); }
            Thread.Sleep(350);
        }
    }

    /// <summary>
    /// Returns 0 when the handle does not resolve, which matches no running process.
    /// </summary>
    private static int GetPid(IntPtr handle)
    {
        int pid;
        GetWindowThreadProcessId(handle, out pid);
        return pid;
    }

    /// <summary>
    /// STAThread makes the main thread STA as well, matching the worker threads.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // UTF-8 without a byte-order mark, so the first JSON line has no BOM prefix.
        Console.OutputEncoding = new UTF8Encoding(false);
        var wanted = new[] { "cloudmusic", "KuGou", "WeSing" };
        // "--player name" restricts polling to one known player. An unknown name exits with code
        // 2.
        if (args.Length == 2 && args[0] == "--player")
        {
            if (Array.IndexOf(wanted, args[1]) < 0) { Environment.Exit(2); return; }
            wanted = new[] { args[1] };
        }
        foreach (var name in wanted)
        {
            // Copied into a local so each thread's delegate captures its own name.
            var player = name;
            var thread = new Thread(delegate ()
            {
                // An exception escaping a loop ends only that player's thread, and the others keep
                // running.
                try { Worker(player); }
                catch { }
            });
            // Background threads do not keep the process alive, so the process exits when Main
            // returns.
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
        // Blocks until stdin reaches end of input, so closing stdin stops the program.
        while (Console.Read() != -1) { }
    }

    /// <summary>
    /// Generic loop used for cloudmusic. Rescans the whole window at most every 2 s and reads
    /// cached progress and play elements on the polls in between.
    /// </summary>
    private static void Worker(string player)
    {
        if (player == "WeSing") { WeSing(); return; }
        if (player == "KuGou") { Kugou(); return; }
        IUIAutomation automation = player == "KuGou" ? (IUIAutomation)new CUIAutomationClass() : new CUIAutomation8Class();
        var automation2 = automation as IUIAutomation2;
        // Timeouts bound each UI Automation call at 2.5 s, so a hung player delays only this
        // thread.
        if (automation2 != null) { automation2.ConnectionTimeout = 2500; automation2.TransactionTimeout = 2500; }
        IUIAutomationElement progress = null, play = null;
        IntPtr handle = IntPtr.Zero;
        string identity = "", netLabel = "";
        long lastRescan = 0;
        var netease = new NeteaseClock();
        double netDuration = 0;
        long netDurationChecked = 0;
        while (true)
        {
            var sample = new Sample { player = player, title = "", label = "", status = "Unknown" };
            try
            {
                bool alive = false;
                foreach (var p in Process.GetProcessesByName(player))
                    using (p)
                    {
                        if (Alive(handle) && p.Id == GetPid(handle))
                        {
                            alive = true;
                            continue;
                        }
                        if (!alive && p.MainWindowHandle != IntPtr.Zero)
                        {
                            handle = p.MainWindowHandle;
                            alive = true;
                        }
                    }
                // Covers both "no process" and a handle that died after the check.
                if (!alive || !Alive(handle))
                {
                    handle = IntPtr.Zero;
                    identity = netLabel = "";
                    Release(progress); progress = null;
                    Release(play); play = null;
                    Emit(sample);
                    Thread.Sleep(800);
                    continue;
                }
                string title = WindowText(handle);
                // A title change means a new track: cached elements, label, duration and clock
                // baseline are reset, and lastRescan = 0 forces an immediate rescan.
                if (title != identity && player == "cloudmusic")
                {
                    identity = title;
                    netLabel = "";
                    Release(progress); progress = null;
                    Release(play); play = null;
                    lastRescan = 0;
                    netDuration = 0;
                    netDurationChecked = 0;
                    netease.ResetTrack();
                }
                double position = 0, duration = 0;
                bool hasProgress = false;
                // A failed read of the cached element releases it, and the next rescan looks for
                // it again.
                if (progress != null)
                    try { hasProgress = Progress(progress, out position, out duration); }
                    catch { Release(progress); progress = null; }
                // A full descendant scan is expensive, so it runs at most once per 2000 ms.
                if (Now() - lastRescan > 2000)
                {
                    var root = automation.ElementFromHandle(handle);
                    IUIAutomationElementArray found = null;
                    IUIAutomationCondition trueCondition = null;
                    IUIAutomationCacheRequest cache = Cache(automation);
                    try
                    {
                        trueCondition = automation.CreateTrueCondition();
                        found = player == "KuGou"
                            ? root.FindAll(TreeScope.TreeScope_Descendants, trueCondition)
                            : root.FindAllBuildCache(TreeScope.TreeScope_Descendants, trueCondition, cache);
                        // At most 6000 elements are examined in one rescan.
                        int count = player == "KuGou" ? found.Length : Math.Min(found.Length, 6000);
                        string pairedLabel = "";
                        bool sliderSeen = false;
                        for (int i = player == "KuGou" ? Math.Max(0, count - 160) : 0; i < count; i++)
                        {
                            var item = found.GetElement(i);
                            try
                            {
                                // Cached* properties come from the batch fetched by
                                // FindAllBuildCache, with no further cross-process calls.
                                string name = player == "KuGou" ? item.CurrentName : item.CachedName;
                                if (name == null) name = "";
                                string automationId = player == "KuGou" ? "" : item.CachedAutomationId ?? "";
                                int controlType = player == "KuGou" ? item.CurrentControlType : item.CachedControlType;
                                if (player == "KuGou" && controlType == 50005 && name.Contains(" - "))
                                {
                                    pairedLabel = name;
                                    if (sliderSeen) netLabel = name;
                                }
                                if (player == "KuGou" && controlType == 50015 && name == "进度")
                                {
                                    sliderSeen = true;
                                    double sliderPosition, sliderDuration;
                                    if (Progress(item, out sliderPosition, out sliderDuration))
                                    {
                                        Release(progress);
                                        progress = item; item = null;
                                        position = sliderPosition; duration = sliderDuration; hasProgress = true;
                                    }
                                    continue;
                                }
                                double foundPosition, foundDuration;
                                // Each element whose name parses as a time pair replaces the
                                // previous one, so the last match in tree order becomes the
                                // progress source.
                                if (Times(name, out foundPosition, out foundDuration) && !sliderSeen)
                                {
                                    Release(progress);
                                    progress = item; item = null;
                                    position = foundPosition; duration = foundDuration;
                                    hasProgress = true;
                                    if (player == "KuGou" && pairedLabel.Length > 0) netLabel = pairedLabel;
                                    continue;
                                }
                                // The play button is recognized by an automation id starting with
                                // "btn_pc_" that contains "play", or by the name "pause". The last
                                // match wins.
                                if (player == "cloudmusic" && automationId.StartsWith("btn_pc_") && (automationId.Contains("play") || name == "pause"))
                                { Release(play); play = item; item = null; continue; }
                                if (player == "KuGou" && hasProgress && (name == "播放" || name == "暂停") && controlType == 50000)
                                { Release(play); play = item; item = null; continue; }
                            }
                            finally { Release(item); }
                        }
                    }
                    finally { Release(found); Release(trueCondition); Release(cache); Release(root); }
                    // Set after the scan, so the 2 s interval counts from when the scan finished.
                    lastRescan = Now();
                }
                sample.title = title;
                sample.label = netLabel;
                if (play != null) try
                {
                    string state = play.CurrentName ?? "";
                    // The button shows the action it would perform, so "pause" means the track is
                    // playing and "play" means it is paused.
                    if (state == "pause" || state == "暂停") sample.status = "Playing";
                    else if (state == "play" || state == "播放") sample.status = "Paused";
                }
                catch { Release(play); play = null; }
                // The NeteaseClock fallback runs only when no on-screen time was found.
                if (hasProgress) { sample.positionMs = position; sample.durationMs = duration; }
                else if (player == "cloudmusic")
                {
                    // The history database is read at most once per second.
                    if (Now() - netDurationChecked > 1000) { netDuration = NeteaseClock.Duration(title); netDurationChecked = Now(); }
                    // The button-derived state is passed in, so a reading that has not yet been
                    // seen advancing is not emitted while the button says Playing.
                    if (netease.TryRead(GetPid(handle), netDuration, sample.status == "Playing", out position))
                    {
                        sample.positionMs = position;
                        sample.durationMs = netDuration;
                        // The clock's own state is used only when the button gave none.
                        if (sample.status == "Unknown") sample.status = netease.Status;
                    }
                }
                // A title change during the poll discards the sample and restarts immediately,
                // skipping the Sleep.
                if (WindowText(handle) != title) continue;
                Emit(sample);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(player + ":" + ex.GetType().Name);
                Release(progress); progress = null;
                Release(play); play = null;
                Emit(sample);
            }
            Thread.Sleep(350);
        }
    }
}

/// <summary>
/// Recovers cloudmusic playback when the window shows no time. Duration comes from the newest row
/// of the player's local history database, and position is an 8-byte double read from the player's
/// process at an address located by scanning the executable sections of cloudmusic.dll. TryRead
/// keeps per-track state in last, lastChange and verified, which ResetTrack clears on a track
/// change and Dispose clears along with the process handle.
/// </summary>
public sealed class NeteaseClock : IDisposable
{
    /// <summary>
    /// Only name and duration are read from the stored JSON. Other members are ignored.
    /// </summary>
    [DataContract]
    private class Song
    {
        [DataMember] public string name;
        [DataMember] public double duration;
    }
    [DllImport("kernel32.dll")] private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll")]
    private static extern bool ReadProcessMemory(IntPtr handle, IntPtr address, byte[] data, int size, out IntPtr read);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_open_v2(byte[] file, out IntPtr db, int flags, IntPtr vfs);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_close(IntPtr db);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_busy_timeout(IntPtr db, int ms);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int size, out IntPtr stmt, IntPtr tail);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_step(IntPtr stmt);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr sqlite3_column_text(IntPtr stmt, int column);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_column_bytes(IntPtr stmt, int column);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_finalize(IntPtr stmt);

    /// <summary>
    /// Set by TryRead from how recently the position has advanced.
    /// </summary>
    public string Status { get; private set; }
    /// <summary>
    /// Clears only the tracking state. The process handle and located address are kept across
    /// tracks.
    /// </summary>
    public void ResetTrack() { last = -1; verified = 0; Status = "Unknown"; }
    /// <summary>
    /// The SQLite C API takes NUL-terminated UTF-8, so a trailing zero byte is appended.
    /// </summary>
    private static byte[] Utf8(string value) { return Encoding.UTF8.GetBytes(value + "\0"); }

    private static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

    /// <summary>
    /// Returns the track's duration in milliseconds, or 0 on any failure or when the newest history
    /// entry is not the track named in the title.
    /// </summary>
    public static double Duration(string windowTitle)
    {
        var db = IntPtr.Zero; var stmt = IntPtr.Zero;
        try
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var file = Path.Combine(root, "NetEase", "CloudMusic", "Library", "webdb.dat");
            // A missing file or a failed open yields 0.
            if (!File.Exists(file) || sqlite3_open_v2(Utf8(file), out db, 1, IntPtr.Zero) != 0) return 0;
            sqlite3_busy_timeout(db, 100);
            const string query = "SELECT jsonStr FROM historyTracks ORDER BY playtime DESC LIMIT 1";
            // Returns 0 unless the prepared query produces a row.
            if (sqlite3_prepare_v2(db, Utf8(query), -1, out stmt, IntPtr.Zero) != 0 || sqlite3_step(stmt) != 100) return 0;
            int length = sqlite3_column_bytes(stmt, 0);
            // Empty values and values over 1,000,000 bytes are rejected before the buffer is
            // allocated.
            if (length <= 0 || length > 1000000) return 0;
            var buffer = new byte[length];
            // The text pointer is valid only until finalize, so the bytes are copied out first.
            Marshal.Copy(sqlite3_column_text(stmt, 0), buffer, 0, length);
            Song song;
            using (var stream = new MemoryStream(buffer))
                song = (Song)new DataContractJsonSerializer(typeof(Song)).ReadObject(stream);
            int dash = windowTitle.LastIndexOf(" - ", StringComparison.Ordinal);
            // For "Song A - Artist" the text before the last " - " is "Song A", which must equal
            // the stored name after trimming. A title without " - " gives 0.
            if (dash < 0 || windowTitle.Substring(0, dash).Trim() != song.name.Trim()) return 0;
            return song.duration > 0 && song.duration < 86400000 ? song.duration : 0;
        }
        catch { return 0; }
        finally
        {
            if (stmt != IntPtr.Zero) sqlite3_finalize(stmt);
            if (db != IntPtr.Zero) sqlite3_close(db);
        }
    }

    /// <summary>
    /// Returns null unless exactly size bytes were read, so a partial read never reaches the
    /// parser.
    /// </summary>
    private byte[] Read(long at, int size)
    {
        var data = new byte[size];
        IntPtr read;
        if (!ReadProcessMemory(process, new IntPtr(at), data, size, out read) || read.ToInt64() != size) return null;
        return data;
    }

    /// <summary>
    /// Opens the process and searches cloudmusic.dll for the position address. Dispose resets
    /// previous state first, and nextScan delays any retry by 10 s whether or not the search
    /// succeeds.
    /// </summary>
    private void Locate(int processId)
    {
        Dispose();
        pid = processId;
        nextScan = Now() + 10000;
        process = OpenProcess(0x1010, false, pid);
        if (process == IntPtr.Zero) return;
        using (var proc = Process.GetProcessById(pid))
            foreach (ProcessModule module in proc.Modules)
            {
                if (!module.ModuleName.Equals("cloudmusic.dll", StringComparison.OrdinalIgnoreCase)) continue;
                long start = module.BaseAddress.ToInt64(), end = start + module.ModuleMemorySize;
                var head = Read(start, 4096);
                // The module must begin with the "MZ" signature. Otherwise the search stops with
                // no address.
                if (head == null || head[0] != 0x4D || head[1] != 0x5A) return;
                // The PE header offset stored at 0x3c must fall inside the 4096-byte read for the
                // header fields below to be valid.
                int offset = BitConverter.ToInt32(head, 0x3c);
                if (offset < 0 || offset + 24 >= head.Length) return;
                int sections = BitConverter.ToUInt16(head, offset + 6);
                int headerSize = BitConverter.ToUInt16(head, offset + 20);
                // The section table follows the 4-byte signature, the 20-byte file header and the
                // optional header whose size was just read.
                int table = offset + 24 + headerSize;
                var candidates = new HashSet<long>();
                for (int s = 0; s < sections; s++)
                {
                    // Each section entry is 40 bytes. Entries past the first page are not
                    // examined.
                    int item = table + s * 40;
                    if (item + 40 > head.Length) break;
                    // Sections without the 0x20000000 characteristics bit are skipped.
                    if ((BitConverter.ToUInt32(head, item + 36) & 0x20000000) == 0) continue;
                    int length = BitConverter.ToInt32(head, item + 8);
                    int relative = BitConverter.ToInt32(head, item + 12);
                    // Sections that are tiny, over 100,000,000 bytes or extending past the module
                    // are skipped.
                    if (length < 16 || length > 100000000 || relative < 0 || start + relative + length > end) continue;
                    // Each step advances 16 bytes less than the 1 MiB block size, so a 16-byte
                    // pattern crossing a block boundary is still found in one block.
                    for (int delta = 0; delta < length; delta += 1048576 - 16)
                    {
                        var block = Read(start + relative + delta, Math.Min(1048576, length - delta));
                        if (block == null) continue;
                        for (int index = 0; index + 16 <= block.Length; index++)
                        {
                            if (block[index] != 0xF2 || block[index + 1] != 0x0F || block[index + 2] != 0x11 || block[index + 3] != 0x3D ||
                                block[index + 8] != 0xF2 || block[index + 9] != 0x0F || block[index + 10] != 0x11 || block[index + 11] != 0x35) continue;
                            // Each half of the pattern carries a 4-byte relative displacement
                            // resolved from the end of its own 8 bytes. For block address A, index
                            // 100 and displacement 64, the target is A + 108 + 64.
                            long at = start + relative + delta + index + 8 + BitConverter.ToInt32(block, index + 4);
                            long maximum = start + relative + delta + index + 16 + BitConverter.ToInt32(block, index + 12);
                            // Both targets must lie inside the module with room for 8 bytes. Only
                            // the first target is kept.
                            if (at >= start && at + 8 <= end && maximum >= start && maximum + 8 <= end) candidates.Add(at);
                        }
                    }
                }
                // An address is accepted only when exactly one candidate exists. With none or
                // several, address stays 0 until the next scan is allowed.
                if (candidates.Count == 1) foreach (var found in candidates) address = found;
            }
    }

    /// <summary>
    /// Reads the position in seconds, checks it against the duration and tracks how it moves. It
    /// returns false whenever the value is missing, out of range or, while playing, not yet
    /// trusted.
    /// </summary>
    public bool TryRead(int processId, double duration, bool playing, out double position)
    {
        position = 0;
        try
        {
            // Reads as "new pid, or (no address and the retry time has passed)", so a changed pid
            // always triggers a search immediately.
            if (processId != pid || address == 0 && Now() >= nextScan) Locate(processId);
            if (address == 0 || duration <= 0) return false;
            var current = Read(address, 8);
            // A failed read closes the handle and clears the address. Because pid is unchanged, a
            // new search waits until nextScan.
            if (current == null) { Dispose(); return false; }
            double seconds = BitConverter.ToDouble(current, 0);
            // NaN, infinity, negative values and values more than a second past the duration are
            // rejected without updating the tracking state.
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0 || seconds * 1000 > duration + 1000) return false;
            if (last < 0) { last = seconds; lastChange = Now(); verified = 0; }
            // Changes of 0.02 s or less count as no movement.
            if (Math.Abs(seconds - last) > 0.02)
            {
                double elapsed = (Now() - lastChange) / 1000.0, moved = seconds - last;
                // Movement counts as verified only at 0.25–2.5 seconds of track time per second:
                // moving 1.0 s in 1.05 s gives about 0.95, so verified increases.
                if (moved > 0 && elapsed > 0 && moved / elapsed > 0.25 && moved / elapsed < 2.5) verified++;
                last = seconds;
                lastChange = Now();
            }
            // Playing needs two verified moves and a change within 1200 ms. No change for 1200 ms
            // gives Paused, and anything else stays Unknown.
            Status = verified >= 2 && Now() - lastChange < 1200 ? "Playing" : Now() - lastChange >= 1200 ? "Paused" : "Unknown";
            // While the caller reports playing, the value is withheld until it has been verified
            // twice and changed within the last 2200 ms.
            if (playing && (verified < 2 || Now() - lastChange > 2200)) return false;
            position = seconds * 1000;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Also resets the tracking state, so the next successful read starts a new baseline.
    /// </summary>
    public void Dispose()
    {
        if (process != IntPtr.Zero) CloseHandle(process);
        process = IntPtr.Zero; address = 0; last = -1; verified = 0;
    }
    /// <summary>
    /// pid starts at 0, so the first TryRead for a real process always calls Locate.
    /// </summary>
    private IntPtr process = IntPtr.Zero;
    private long address, nextScan, lastChange;
    private int pid, verified;
    private double last = -1;
}
