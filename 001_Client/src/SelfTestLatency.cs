using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Seamless.Core;

namespace Seamless.Client;

// experiment only: launch GUI apps, wait for the window, type into it, and measure
// what the user would feel.
public static class SelfTestLatency {
    /// <summary>
    /// Counters for the current measurement. Everything except Measuring is read and written under
    /// Gate; Measuring is volatile because the handlers read it without the lock.
    /// </summary>
    sealed class Probe {
        public int WindowId;
        public long Frames, Bytes, Pixels, DecodeTicks;
        public long MenuSent;
        public volatile bool Measuring;
        public readonly Lock Gate = new();
        /// <summary>
        /// Send timestamps of keys still waiting for their echo frame, oldest first.
        /// </summary>
        public readonly Queue<long> Pending = new();
        public readonly List<double> Echo = new();
        public readonly List<long> FrameTicks = new();     // every frame while measuring
        public readonly HashSet<int> PopupIds = new();     // popup surface ids seen once
        public readonly Dictionary<int, long> PopupSeen = new();
        public readonly List<double> Menu = new();
        public readonly List<string> Rects = new();
    }

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds. With a 10,000,000 Hz frequency, 25,000 ticks = 2.5
    /// ms.
    /// </summary>
    static double Ms(long ticks) => ticks * 1000d / Stopwatch.Frequency;
    static string Pct(List<double> v) {
        if (v.Count == 0) return "n=0";
        var s = v.OrderBy(x => x).ToArray();
        // Nearest-rank percentile: index ceil(q·n) − 1, clamped to the last element. With n = 50,
        // p50 is element 24 and p95 element 47 (zero-based).
        double P(double q) => s[Math.Min(s.Length - 1, (int)Math.Ceiling(q * s.Length) - 1)];
        // Invariant culture keeps '.' as the decimal separator in the log.
        return string.Create(CultureInfo.InvariantCulture,
            $"n={s.Length} min={s[0]:F1} p50={P(.5):F1} p95={P(.95):F1} max={s[^1]:F1} ms");
    }

    /// <summary>
    /// full is the window size for the second scenario, written as width x height, e.g. 1600x900.
    /// Returns 2 on any exception, 1 when no window appears and otherwise 0; the measurements are
    /// only logged, not judged.
    /// </summary>
    public static async Task<int> RunAsync(string outDir, string appId, string full) {
        Directory.CreateDirectory(outDir);
        var log = new StringWriter();
        void Log(string s) { lock (log) log.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {s}"); }
        try { return await RunCoreAsync(outDir, appId, full, Log); }
        catch (Exception ex) { Log("EXCEPTION: " + ex); return 2; }
        finally { File.WriteAllText(Path.Combine(outDir, "latency.log"), log.ToString()); }
    }

    static async Task<int> RunCoreAsync(string outDir, string appId, string full, Action<string> log) {
        using var conn = new Connection(ClientConfig.Load());
        var probe = new Probe();
        var windows = new ConcurrentDictionary<int, WindowOpened>();
        var sizes = new ConcurrentDictionary<int, (int w, int h)>();
        var dialogs = new ConcurrentQueue<FileDialogOpened>();
        // arrival order of window-opened events: the new root window for a launched app
        // is not "before" any -window snapshot (the app starts reliably unavailable on a
        // busy desktop). Among windows that appeared since the launch, the most recently
        // arrived non-popup one is the app's.
        var opened = new ConcurrentDictionary<int, long>();
        long openCount = 0;
        conn.MessageReceived += m => {
            switch (m) {
                case WindowOpened o:
                    windows[o.Id] = o; sizes[o.Id] = (o.Width, o.Height);
                    opened[o.Id] = Interlocked.Increment(ref openCount);
                    if (o.IsPopup) lock (probe.Gate) probe.PopupIds.Add(o.Id);
                    break;
                case WindowChanged c: sizes[c.Id] = (c.Width, c.Height); break;
                case FileDialogOpened fd: dialogs.Enqueue(fd); break;
                // The file saved during the integrity run reaches its local path only through this
                // download.
                case FileChanged fc: _ = conn.DownloadAsync(fc.StagedPath, fc.LocalPath); break;
                case WindowClosed wc: windows.TryRemove(wc.Id, out _);
                    lock (probe.Gate) probe.PopupIds.Remove(wc.Id); break;
            }
        };
        conn.FrameStats += (wire, decode) => {
            if (!probe.Measuring) return;
            lock (probe.Gate) { probe.Bytes += wire; probe.DecodeTicks += decode; }
        };
        conn.FrameReceived += (h, _) => {
            // Taken before the lock, so time spent waiting for it is not added to the latency.
            long t = Stopwatch.GetTimestamp();
            if (!probe.Measuring) return;
            lock (probe.Gate) {
                probe.Frames++;
                probe.Pixels += (long)h.W * h.H;
                probe.FrameTicks.Add(t);
                if (probe.Rects.Count < 12) probe.Rects.Add($"id{h.Id}:{h.X},{h.Y} {h.W}x{h.H}");
                // focus/chrome/status-bar repaints are small (~1-2px); only match the text.
                if (h.Id == probe.WindowId && h.W >= 6 && h.H >= 6)
                    while (probe.Pending.Count > 0 && probe.Pending.Peek() <= t)
                        probe.Echo.Add(Ms(t - probe.Pending.Dequeue()));
                // Menu latency is measured to the first frame of each popup surface after a click.
                // MenuSent = 0 means no click is pending.
                if (probe.PopupIds.Contains(h.Id) && probe.MenuSent != 0
                    && !probe.PopupSeen.ContainsKey(h.Id)) {
                    probe.PopupSeen[h.Id] = t;
                    probe.Menu.Add(Ms(t - probe.MenuSent));
                }
            }
        };
        await conn.ConnectAsync();
        await Task.Delay(1500);
        var before = windows.Keys.ToHashSet();
        var launch = await conn.LaunchAsync(appId);
        log($"launch '{appId}' ok={launch.Ok} pid={launch.Pid} error={launch.Error}");
        // wait for the app's main window: the latest non-popup window that arrived after the launch.
        // The new window keeps arriving until it settles (e.g. an .lnk opening its document
        // grows from the small target-less window); settled = the same candidate for 3 s.
        WindowOpened? win = null, candidate = null;
        long since = Stopwatch.GetTimestamp();
        for (int i = 0; i < 900 && win == null; ++i) {
            await Task.Delay(100);
            var cur = windows.Values.Where(w => !w.IsPopup && !before.Contains(w.Id))
                .OrderByDescending(w => opened.GetValueOrDefault(w.Id)).FirstOrDefault();
            if (cur?.Id != candidate?.Id) { candidate = cur; since = Stopwatch.GetTimestamp(); }
            else if (candidate != null && Stopwatch.GetElapsedTime(since).TotalSeconds >= 3) win = candidate;
        }
        if (win == null) { log("FAIL: no window"); return 1; }
        probe.WindowId = win.Id;
        log($"window id={win.Id} '{win.Title}' {win.Width}x{win.Height}");
        await Task.Delay(1500);
        await conn.SendAsync(new FocusRequest(win.Id));
        await Task.Delay(300);
        // click into the window so the typing lands there
        await conn.SendAsync(new MouseInput(win.Id, "down", "l", 200, 200, 0));
        await conn.SendAsync(new MouseInput(win.Id, "up", "l", 200, 200, 0));
        await Task.Delay(600);
        await MeasureAsync("small", conn, probe, sizes, win.Id, log);
        var parts = full.Split('x');
        // A value without an 'x' or with a non-number throws, which RunAsync turns into exit code
        // 2.
        int fw = int.Parse(parts[0], CultureInfo.InvariantCulture), fh = int.Parse(parts[1], CultureInfo.InvariantCulture);
        await conn.SendAsync(new ResizeRequest(win.Id, fw, fh));
        // Waits up to 30 × 200 ms = 6 s for the width to come within 40 px of the request.
        for (int i = 0; i < 30; ++i) { await Task.Delay(200);
            if (sizes.TryGetValue(win.Id, out var sz) && sz.w >= fw - 40) break; }
        await Task.Delay(1500);
        await MeasureAsync("full", conn, probe, sizes, win.Id, log);
        if (appId == "notepad") await IntegrityAsync(conn, dialogs, outDir, log);
        await conn.SendAsync(new CloseRequest(win.Id));
        await Task.Delay(800);
        // answer a leftover save prompt: alt+N
        await conn.SendAsync(new KeyInput(true, 0x12)); await conn.SendAsync(new KeyInput(true, 0x4E));
        await conn.SendAsync(new KeyInput(false, 0x4E)); await conn.SendAsync(new KeyInput(false, 0x12));
        await Task.Delay(800);
        log("windows left: " + windows.Count);
        return 0;
    }

    // notepad must hold several thousand characters typed in a burst: the client streams
    // them, the daemon drains its input queue, and frames change constantly while it works.
    // Afterwards the saved file must equal what was
    // typed — "eventual" is not acceptable.
    static async Task IntegrityAsync(Connection conn, ConcurrentQueue<FileDialogOpened> dialogs,
        string outDir, Action<string> log) {
        // Drops earlier dialogs so only the one raised by this Ctrl+S is answered.
        while (dialogs.TryDequeue(out _)) { }
        // Ctrl+A then Delete empties the document before the burst.
        await conn.SendAsync(new KeyInput(true, 0x11)); // ctrl+a
        await conn.SendAsync(new KeyInput(true, 0x41));
        await conn.SendAsync(new KeyInput(false, 0x41)); await conn.SendAsync(new KeyInput(false, 0x11));
        await conn.SendAsync(new KeyInput(true, 0x2E)); // delete
        await conn.SendAsync(new KeyInput(false, 0x2E));
        var expected = new List<string>();
        var sw = Stopwatch.StartNew();
        for (int i = 1; i <= 110; ++i) {
            var line = $"Linha {i:000} - texto de teste com acentos: ação é ótimo çãõ ÁÉÍ";
            expected.Add(line);
            await conn.SendAsync(new TextInput(line));
            await conn.SendAsync(new KeyInput(true, 0x0D)); await conn.SendAsync(new KeyInput(false, 0x0D));
        }
        await conn.SendAsync(new KeyInput(true, 0x11));
        await conn.SendAsync(new KeyInput(true, 0x53)); // ctrl+s
        await conn.SendAsync(new KeyInput(false, 0x53)); await conn.SendAsync(new KeyInput(false, 0x11));
        FileDialogOpened? dlg = null;
        // Allows up to 1800 × 100 ms = 3 min for the save dialog, because the burst may still be
        // draining.
        for (int i = 0; i < 1800 && !dialogs.TryDequeue(out dlg); ++i) await Task.Delay(100);
        if (dlg == null) { log("BURST INTEGRITY FAIL: no save dialog after the burst"); return; }
        var typed = sw.Elapsed.TotalSeconds;
        var path = Path.Combine(outDir, "burst-saved.txt");
        // Deleted first so the existence wait below only sees this save.
        File.Delete(path);
        await conn.SendAsync(new FileDialogResult(dlg.DialogId, path, null, false));
        for (int i = 0; i < 100 && !File.Exists(path); ++i) await Task.Delay(100);
        // File.Exists turns true when the file appears, not necessarily once its contents are
        // complete; this pause gives the rest time to arrive.
        await Task.Delay(800);
        if (!File.Exists(path)) { log("BURST INTEGRITY FAIL: the saved file never arrived"); return; }
        // Empty lines are dropped, so the blank line left by the final Enter does not break the
        // comparison.
        var got = File.ReadAllLines(path).Where(l => l.Length > 0).ToList();
        // drop anything in front of the first typed line before comparing; every other
        // character must arrive.
        if (got.Count > 0) { var at = got[0].IndexOf("Linha 001", StringComparison.Ordinal);
            // Only a positive index is cut. If the marker is missing, the line stays as it is and
            // the comparison fails.
            if (at > 0) got[0] = got[0][at..]; }
        bool same = got.SequenceEqual(expected);
        log($"BURST INTEGRITY {(same ? "OK" : "FAIL")}: {got.Count} of {expected.Count} lines, " +
            $"{(same ? "identical" : "first difference at line " + (Enumerable.Range(0, Math.Min(got.Count, expected.Count))
                .FirstOrDefault(i => got[i] != expected[i], Math.Min(got.Count, expected.Count)) + 1))}; " +
            $"typed and saved in {typed:F1}s ({6820 / typed:F0} chars/s)");
    }

    static async Task MeasureAsync(string name, Connection conn, Probe probe,
        ConcurrentDictionary<int, (int w, int h)> sizes, int id, Action<string> log) {
        sizes.TryGetValue(id, out var s0);
        log($"=== scenario {name}: window {s0.w}x{s0.h} ===");
        // Fixed seed, so the pauses between keys (200–319 ms) repeat from run to run.
        var rnd = new Random(42);
        // typing, one char at a time: what the daemon ships per keystroke
        Reset(probe);
        probe.Measuring = true;
        var sw = Stopwatch.StartNew();
        for (int i = 0; i < 50; ++i) {
            // Enqueued before the send, so the echo time includes sending.
            lock (probe.Gate) probe.Pending.Enqueue(Stopwatch.GetTimestamp());
            await conn.SendAsync(new TextInput("MWHQOAGD"[i % 8].ToString()));
            await Task.Delay(rnd.Next(200, 320));
        }
        await Task.Delay(600);
        probe.Measuring = false;
        Report(log, name + " echo(text)", probe, sw.Elapsed.TotalSeconds);
        log($"{name} echo(text) {Pct(probe.Echo)}");
        // Keys that no frame of 6x6 or larger answered.
        log($"{name} echo(text) unanswered={probe.Pending.Count}");

        // backspace: the character disappears from the frame (its box still repaints).
        // A backspace of a wide glyph repaints >= 6px and is rightly counted; the small
        // caret-only frames are excluded by the size rule, not by accident.
        Reset(probe);
        probe.Measuring = true;
        sw.Restart();
        for (int i = 0; i < 30; ++i) {
            lock (probe.Gate) probe.Pending.Enqueue(Stopwatch.GetTimestamp());
            await conn.SendAsync(new KeyInput(true, 0x08)); await conn.SendAsync(new KeyInput(false, 0x08));
            await Task.Delay(rnd.Next(200, 320));
        }
        await Task.Delay(600);
        probe.Measuring = false;
        log($"{name} echo(backspace) {Pct(probe.Echo)} (caret-only frames excluded by size; " +
            $"backspace of a wide glyph repaints >=6px)");

        // sustained typing at 30 cps: server should batch, not deluge (maybe advisory)
        Reset(probe);
        probe.Measuring = true;
        sw.Restart();
        for (int i = 0; i < 180; ++i) {
            // case letters: ~10px of distinct glyphs per key, not the same tiny '-' each time
            await conn.SendAsync(new TextInput("MWHQOAGD"[i % 8].ToString())); await Task.Delay(33);
        }
        // The rate uses typing time only, but frames arriving in the 500 ms tail still count.
        double secs = sw.Elapsed.TotalSeconds;
        await Task.Delay(500);
        probe.Measuring = false;
        Report(log, name + " burst30cps", probe, secs);

        // menu: click the window's first menu; any frame on a popup surface of the window
        Reset(probe);
        probe.Measuring = true;
        for (int i = 0; i < 10; ++i) {
            probe.MenuSent = Stopwatch.GetTimestamp();
            await conn.SendAsync(new MouseInput(id, "down", "l", 18, 8, 0));
            await conn.SendAsync(new MouseInput(id, "up", "l", 18, 8, 0));
            await Task.Delay(700);
            // Cleared before Escape so popup frames drawn while the menu closes are not measured.
            probe.MenuSent = 0;
            await conn.SendAsync(new KeyInput(true, 0x1B)); await conn.SendAsync(new KeyInput(false, 0x1B)); // close
            await Task.Delay(500);
            // Cleared each round so a popup surface that is reused is measured again.
            lock (probe.Gate) probe.PopupSeen.Clear();
        }
        probe.Measuring = false;
        log($"{name} menu-popup {Pct(probe.Menu)}");

        // idle: 3 s with no input — how many frames does the daemon still send?
        Reset(probe);
        probe.Measuring = true;
        sw.Restart();
        await Task.Delay(3000);
        probe.Measuring = false;
        Report(log, name + " idle", probe, sw.Elapsed.TotalSeconds);
        lock (probe.Gate) log($"{name} idle first frames: " + string.Join(" | ", probe.Rects));
    }

    /// <summary>
    /// Under Gate because a frame handler can still be running.
    /// </summary>
    static void Reset(Probe p) {
        lock (p.Gate) {
            p.Pending.Clear(); p.Echo.Clear(); p.Menu.Clear(); p.PopupSeen.Clear();
            p.Frames = p.Bytes = p.Pixels = p.DecodeTicks = 0; p.FrameTicks.Clear();
            p.Rects.Clear(); p.MenuSent = 0;
        }
    }

    static void Report(Action<string> log, string name, Probe p, double secs) {
        var gaps = new List<double>();
        // Gaps between consecutive frames; fewer than two frames gives n=0.
        lock (p.Gate) for (int i = 1; i < p.FrameTicks.Count; ++i) gaps.Add(Ms(p.FrameTicks[i] - p.FrameTicks[i - 1]));
        // Zero frames gives 0 instead of a division by zero.
        double decodeMs = p.Frames == 0 ? 0 : Ms(p.DecodeTicks) / p.Frames;
        log(string.Create(CultureInfo.InvariantCulture, $"{name}: {secs:F1}s frames={p.Frames} fps={p.Frames / secs:F1} " +
            $"wire={p.Bytes / 1024.0 / secs:F1} KB/s avgFrame={(p.Frames == 0 ? 0 : p.Bytes / p.Frames / 1024.0):F1} KB " +
            $"avgPixels={(p.Frames == 0 ? 0 : p.Pixels / p.Frames)} decode={decodeMs:F2} ms/frame gap[{Pct(gaps)}]"));
    }
}
