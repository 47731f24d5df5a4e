/*
 * Checks NeteaseClock against fake player data that the tests build themselves. Duration is fed a
 * SQLite database made through direct calls into libsqlite3, at
 * NetEase/CloudMusic/Library/webdb.dat under a temporary XDG_DATA_HOME, holding a historyTracks
 * table of JSON rows with play times. TryRead is pointed at this test process, into which
 * WithModule maps a tiny cloudmusic.dll whose code stores doubles to given offsets. The tests
 * write a playback time in seconds at such an offset through the mapped view, then check the
 * position and status that come back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

public class NeteaseClockTests
{
    [DllImport("libsqlite3.so.0")] private static extern int sqlite3_open(string file, out IntPtr db);
    [DllImport("libsqlite3.so.0")] private static extern int sqlite3_prepare_v2(IntPtr db, string sql, int size, out IntPtr stmt, IntPtr tail);
    [DllImport("libsqlite3.so.0")] private static extern int sqlite3_bind_text(IntPtr stmt, int index, byte[] text, int size, IntPtr destructor);
    [DllImport("libsqlite3.so.0")] private static extern int sqlite3_bind_int64(IntPtr stmt, int index, long value);
    [DllImport("libsqlite3.so.0")] private static extern int sqlite3_step(IntPtr stmt);
    [DllImport("libsqlite3.so.0")] private static extern int sqlite3_finalize(IntPtr stmt);
    [DllImport("libsqlite3.so.0")] private static extern int sqlite3_close(IntPtr db);

    /// <summary>
    /// Runs one statement to completion. A size of -1 lets SQLite read the SQL up to its
    /// terminator, and a destructor of -1 is SQLITE_TRANSIENT, so SQLite copies the JSON bytes
    /// before the call returns. 101 is SQLITE_DONE, so a statement that fails or yields a row fails
    /// the test.
    /// </summary>
    private static void Execute(IntPtr db, string sql, string json = null, long playtime = 0)
    {
        IntPtr stmt;
        Assert.Equal(0, sqlite3_prepare_v2(db, sql, -1, out stmt, IntPtr.Zero));
        if (json != null)
        {
            var text = Encoding.UTF8.GetBytes(json);
            sqlite3_bind_text(stmt, 1, text, text.Length, new IntPtr(-1));
            sqlite3_bind_int64(stmt, 2, playtime);
        }
        Assert.Equal(101, sqlite3_step(stmt));
        sqlite3_finalize(stmt);
    }

    [Fact]
    public void DurationComesFromTheLatestHistoryRowOfTheSameName()
    {
        var data = Path.Combine(Path.GetTempPath(), "xdg-" + Guid.NewGuid().ToString("N"));
        var library = Path.Combine(data, "NetEase", "CloudMusic", "Library");
        Directory.CreateDirectory(library);
        // The variable is process-wide, which is why it is reset in finally and test
        // parallelization is turned off for the assembly.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        try
        {
            // The Library folder exists but webdb.dat does not yet, and the duration is then 0.
            Assert.Equal(0, NeteaseClock.Duration("晴天 - 周杰伦"));
            IntPtr db;
            sqlite3_open(Path.Combine(library, "webdb.dat"), out db);
            Execute(db, "CREATE TABLE historyTracks(jsonStr TEXT, playtime INTEGER)");
            const string insert = "INSERT INTO historyTracks VALUES (?1, ?2)";
            // Play time 2 makes the 晴天 row the latest; the 七里香 row, with 1, is older.
            Execute(db, insert, "{\"name\":\"晴天\",\"duration\":269000}", 2);
            Execute(db, insert, "{\"name\":\"七里香\",\"duration\":299000}", 1);
            sqlite3_close(db);

            Assert.Equal(269000, NeteaseClock.Duration("晴天 - 周杰伦"));
            // 七里香 has a row of its own yet gives 0, so only the latest row is matched against the
            // song name in the title.
            Assert.Equal(0, NeteaseClock.Duration("七里香 - 周杰伦"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Directory.Delete(data, true);
        }
    }

    /// <summary>
    /// Maps a small cloudmusic.dll into this process: "MZ", a PE header at 0x40 with one executable
    /// section at 0x100 holding one pair of movsd stores for each target given (each target and the
    /// 8 bytes after it lie in the module).
    /// </summary>
    private static void WithModule(Action<MemoryMappedViewAccessor> use, params int[] targets)
    {
        var folder = Path.Combine(Path.GetTempPath(), "module-" + Guid.NewGuid().ToString("N"));
        var file = Path.Combine(folder, "cloudmusic.dll");
        var image = new byte[4096];
        image[0] = 0x4D; image[1] = 0x5A; image[0x3c] = 0x40;
        image[0x40 + 6] = 1;
        // The section header sits at 0x58, after the 4-byte signature and 20-byte file header that
        // start at 0x40, with no optional header. Its virtual size covers the store pairs, its
        // address is 0x100, and 0x20000000 marks it executable.
        BitConverter.GetBytes(16 * targets.Length).CopyTo(image, 0x58 + 8);
        BitConverter.GetBytes(0x100).CopyTo(image, 0x58 + 12);
        BitConverter.GetBytes(0x20000000).CopyTo(image, 0x58 + 36);
        // Each pair takes 16 bytes: two 8-byte movsd stores whose 32-bit displacements count from
        // the end of their own instruction, as RIP-relative addresses do. For target 0x200 and i =
        // 0: at = 0x100, the first displacement is 0x200 - 0x108 = 0xF8 and the second is 0x208 -
        // 0x110 = 0xF8.
        for (int i = 0; i < targets.Length; i++)
        {
            int at = 0x100 + 16 * i;
            new byte[] { 0xF2, 0x0F, 0x11, 0x3D }.CopyTo(image, at);
            BitConverter.GetBytes(targets[i] - (at + 8)).CopyTo(image, at + 4);
            new byte[] { 0xF2, 0x0F, 0x11, 0x35 }.CopyTo(image, at + 8);
            BitConverter.GetBytes(targets[i] + 8 - (at + 16)).CopyTo(image, at + 12);
        }
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(file, image);
        try
        {
            using (var map = MemoryMappedFile.CreateFromFile(file, FileMode.Open))
            using (var view = map.CreateViewAccessor())
                use(view);
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>
    /// TryRead is given this process, which holds the mapping made by WithModule.
    /// </summary>
    private static readonly int Self = Process.GetCurrentProcess().Id;

    [Fact]
    public void PositionIsTrustedAfterMovingAtRealTimeThenPauses()
    {
        WithModule(view =>
        {
            var clock = new NeteaseClock();
            var watch = Stopwatch.StartNew();
            double position = 0, seconds = 0;
            for (int i = 0; i < 4; i++)
            {
                // The written value starts at 12 s and advances with real time, ending near 12.9 s
                // after four reads 300 ms apart; the first read reports Unknown.
                seconds = 12 + watch.Elapsed.TotalSeconds;
                view.Write(0x200, seconds);
                Assert.True(clock.TryRead(Self, 269000, false, out position));
                if (i == 0) Assert.Equal("Unknown", clock.Status);
                Thread.Sleep(300);
            }
            Assert.Equal("Playing", clock.Status);
            // Precision 3 compares to a thousandth of a millisecond against the last written
            // seconds times 1000.
            Assert.Equal(seconds * 1000, position, 3);
            // For 1.3 s nothing is written, so the value stands still, and that reads as Paused.
            Thread.Sleep(1300);
            clock.TryRead(Self, 269000, false, out position);
            Assert.Equal("Paused", clock.Status);
        }, 0x200);
    }

    [Fact]
    public void PositionIsWithheldWhileUntrustedOrAmbiguous()
    {
        double position;
        WithModule(view =>
        {
            view.Write(0x200, 12.0);
            var clock = new NeteaseClock();
            // With the third argument true, this first reading is refused; with false, the same
            // reading is given as 12.0 s × 1000 = 12000 ms.
            Assert.False(clock.TryRead(Self, 269000, true, out position));
            Assert.True(clock.TryRead(Self, 269000, false, out position));
            Assert.Equal(12000, position);
        }, 0x200);
        WithModule(view =>
        {
            view.Write(0x200, 12.0);
            // Two store pairs, for 0x200 and 0x300, make the place ambiguous, so no position is
            // given even though 0x200 holds 12.0.
            Assert.False(new NeteaseClock().TryRead(Self, 269000, false, out position));
        }, 0x200, 0x300);
    }
}
