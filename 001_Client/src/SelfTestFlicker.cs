using System.Collections.Concurrent;
using System.Diagnostics;
using Seamless.Core;

namespace Seamless.Client;

/// <summary>
/// Flicker self-test: launches an application, types into its window and resizes it, keeps the window's
/// picture from the frames, and counts the frames after which that picture is blank (one uniform colour)
/// between two pictures with content. Results go to flicker.log in outDir; 0 = no flicker, 1 = some,
/// 2 = the test itself failed.
/// </summary>
public static class SelfTestFlicker
{
    public static async Task<int> RunAsync(string outDir, string appId)
    {
        Directory.CreateDirectory(outDir);
        var log = new StringWriter();
        void Log(string s) { lock (log) log.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {s}"); }
        try { return await RunCoreAsync(appId, Log); }
        catch (Exception ex) { Log("EXCEPTION: " + ex); return 2; }
        finally { File.WriteAllText(Path.Combine(outDir, "flicker.log"), log.ToString()); }
    }

    static async Task<int> RunCoreAsync(string appId, Action<string> log)
    {
        using var conn = new Connection(ClientConfig.Load());
        var windows = new ConcurrentDictionary<int, WindowOpened>();
        // Arrival sequence per window. The dictionary keeps no order, and the main-window pick
        // needs the latest arrival.
        var opened = new ConcurrentDictionary<int, long>();
        long openCount = 0;
        var target = 0;
        byte[]? surface = null;
        int frames = 0, blankRun = 0, flickers = 0;
        var hadContent = false;
        // Guards target, surface and the counters, which the frame handler and the final result
        // both use.
        var gate = new Lock();

        conn.ProtocolError += e => log("PROTOCOL ERROR: " + e);
        conn.MessageReceived += m =>
        {
            switch (m)
            {
                case WindowOpened o:
                    windows[o.Id] = o;
                    opened[o.Id] = Interlocked.Increment(ref openCount);
                    break;
                case WindowClosed c:
                    windows.TryRemove(c.Id, out _);
                    break;
            }
        };
        conn.FrameReceived += (h, px) =>
        {
            lock (gate)
            {
                if (h.Id != target) return;
                // Four bytes per pixel at the full window size, e.g. 800x600 gives 1,920,000
                // bytes. A size change starts a new all-zero surface, and partial frames patch the
                // kept one.
                if (surface is null || surface.Length != h.FullW * h.FullH * 4) surface = new byte[h.FullW * h.FullH * 4];
                SelfTest.ApplyToSurface(surface, h, px);
                if (h.More) return;   // judged once the whole picture is in
                frames++;
                if (IsBlank(surface))
                {
                    blankRun++;
                    return;
                }
                // Blank pictures before the first content, and a blank run still open at the end,
                // are not counted. Only blanks with content on both sides count.
                if (hadContent && blankRun > 0)
                {
                    flickers += blankRun;
                    log($"FLICKER: {blankRun} blank frame(s) between two pictures ({h.FullW}x{h.FullH}, frame {frames})");
                }
                hadContent = true;
                blankRun = 0;
            }
        };
        conn.ScrollFrames = true;
        log("screen reported to the server: " + (ScreenInfo.WorkArea() ?? "none"));
        await conn.ConnectAsync();
        await Task.Delay(1500);
        // Windows already open before the launch are left out of the main-window pick.
        var before = windows.Keys.ToHashSet();
        var launch = await conn.LaunchAsync(appId);
        log($"launch '{appId}' ok={launch.Ok} pid={launch.Pid} error={launch.Error}");
        if (!launch.Ok) return 2;

        // The app's main window: the latest non-popup window that arrived after the launch, settled for 3 s.
        WindowOpened? win = null, candidate = null;
        long since = Stopwatch.GetTimestamp();
        // Polls every 100 ms for up to 900 rounds. Any change of candidate restarts the 3 s clock.
        for (var i = 0; i < 900 && win is null; i++)
        {
            await Task.Delay(100);
            var cur = windows.Values.Where(w => !w.IsPopup && !before.Contains(w.Id))
                .OrderByDescending(w => opened.GetValueOrDefault(w.Id)).FirstOrDefault();
            if (cur?.Id != candidate?.Id) { candidate = cur; since = Stopwatch.GetTimestamp(); }
            else if (candidate is not null && Stopwatch.GetElapsedTime(since).TotalSeconds >= 3) win = candidate;
        }
        // Returns 2, not 1: without a window nothing was judged.
        if (win is null) { log("FAIL: no window"); return 2; }
        log($"window id={win.Id} '{win.Title}' {win.Width}x{win.Height}");
        lock (gate) target = win.Id;
        await conn.SendAsync(new RefreshRequest(win.Id));
        await conn.SendAsync(new FocusRequest(win.Id));
        await Task.Delay(500);
        await conn.SendAsync(new MouseInput(win.Id, "down", "l", 200, 200, 0));
        await conn.SendAsync(new MouseInput(win.Id, "up", "l", 200, 200, 0));

        // Typing: every key repaints a small part of the window.
        for (var i = 0; i < 60; i++)
        {
            await conn.SendAsync(new TextInput("MWHQOAGD"[i % 8].ToString()));
            // Enter after every 20th letter (i = 19, 39, 59).
            if (i % 20 == 19) { await conn.SendAsync(new KeyInput(true, 0x0D)); await conn.SendAsync(new KeyInput(false, 0x0D)); }
            await Task.Delay(50);
        }
        await Task.Delay(1000);

        // Resizing: the whole window repaints, where a blank picture between two would show.
        var (w0, h0) = (win.Width, win.Height);
        // Grow, shrink (no smaller than 200x150), grow further, then restore. From 800x600 that is
        // 1000x720, 650x500, 1200x850, then 800x600.
        foreach (var (w, h) in new[] { (w0 + 200, h0 + 120), (Math.Max(200, w0 - 150), Math.Max(150, h0 - 100)), (w0 + 400, h0 + 250), (w0, h0) })
        {
            await conn.SendAsync(new ResizeRequest(win.Id, w, h));
            await Task.Delay(1200);
        }

        await conn.SendAsync(new CloseRequest(win.Id));
        await Task.Delay(800);
        // Answers a leftover save prompt: Alt+N.
        await conn.SendAsync(new KeyInput(true, 0x12)); await conn.SendAsync(new KeyInput(true, 0x4E));
        await conn.SendAsync(new KeyInput(false, 0x4E)); await conn.SendAsync(new KeyInput(false, 0x12));
        await Task.Delay(800);

        lock (gate)
        {
            log($"RESULT: {frames} picture(s), {flickers} blank frame(s) between pictures with content");
            // Zero pictures is a test failure, not a pass.
            if (frames == 0) { log("FAIL: no frame of the window arrived"); return 2; }
            return flickers == 0 ? 0 : 1;
        }
    }

    /// <summary>Whether every pixel of the picture has the same colour (alpha left out).</summary>
    static bool IsBlank(byte[] px)
    {
        // The low 24 bits of each 4-byte pixel word are compared with the first pixel's.
        // BitConverter.ToInt32 throws on an array shorter than four bytes.
        var first = BitConverter.ToInt32(px, 0) & 0xFFFFFF;
        for (var i = 4; i + 3 < px.Length; i += 4)
            if ((BitConverter.ToInt32(px, i) & 0xFFFFFF) != first) return false;
        return true;
    }
}
