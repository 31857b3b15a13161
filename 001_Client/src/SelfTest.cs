/*
 * Runs scripted sessions against a remote server and writes each run's log into an output
 * directory, returning an exit code. Each entry point loads the client config, opens a Connection
 * and subscribes to MessageReceived and FrameReceived before connecting. It then launches an
 * application and drives it with focus, mouse, text and key messages. Meanwhile the handlers fill
 * concurrent maps and queues, which the script polls with short delays. Frames are painted into
 * per-window surfaces of 4 bytes per pixel that Save writes as PNG. Print and raw jobs are
 * replayed through PrintService's static output overrides, which every replay shares, so replays
 * are serialized under locks.
 */
using System.Collections.Concurrent;
using System.IO;
using Seamless.Core;

namespace Seamless.Client;

/// <summary>
/// Scripted end-to-end test: connect, launch Notepad, type, save, save again, open, print.
/// </summary>
public static class SelfTest {
    /// <summary>
    /// Runs the Notepad script and writes the log to selftest.log even when the script throws. It
    /// returns RunCoreAsync's 0 or 1, or 2 when an exception escapes.
    /// </summary>
    public static async Task<int> RunAsync(string outDir, string text) {
        Directory.CreateDirectory(outDir);
        var log = new StringWriter();
        int result;
        try {
            // The callback locks the writer because connection handlers and the scripted flow may
            // log at the same time.
            result = await RunCoreAsync(outDir, text, s => { lock (log) log.WriteLine(s); });
        } catch (Exception ex) {
            log.WriteLine("EXCEPTION: " + ex);
            result = 2;
        }
        // Written after the try/catch, so the log of a failed run is kept as well.
        File.WriteAllText(Path.Combine(outDir, "selftest.log"), log.ToString());
        return result;
    }

    /// <summary>A remote application under test: launch it, draw into its window, print, and check the results.</summary>
    public static async Task<int> AppAsync(string outDir, string appId, int seconds) {
        // Launches appId and answers every request the application raises while it runs: COM
        // ports, folder pickers, printer lists, caps, dialogs and properties, and raw and EMF
        // print jobs. It waits a fixed time, or until the first window in quick mode, then logs
        // frame statistics and saves one PNG per window still open. It returns 0, 1 when the
        // printer or window checks fail, or 2 on an exception.
        Directory.CreateDirectory(outDir);
        var log = new StringWriter();
        var result = 0;
        try {
            using var conn = new Connection(ClientConfig.Load());
            // Holds only the windows currently open, because closed ones are removed, so the final
            // report and PNGs cover survivors.
            var windows = new ConcurrentDictionary<int, WindowOpened>();
            // Per window id, the pixel buffer of FullW*FullH*4 bytes together with the size it was
            // allocated for.
            var surfaces = new ConcurrentDictionary<int, (byte[] px, int w, int h)>();
            // The job counters are bumped with Interlocked from background tasks. jobs and rawJobs
            // number the output files; physicalJobs enforces the paper limit.
            var jobs = 0;
            var rawJobs = 0;
            var physicalJobs = 0;
            var physical = Environment.GetEnvironmentVariable("SEAMLESS_PRINTER");
            if (string.IsNullOrWhiteSpace(physical)) physical = null;
            // One physical sheet per run is plenty: it proves the route, and it keeps the
            // test from costing real paper on every repetition.
            var maxPhysical = int.TryParse(Environment.GetEnvironmentVariable("SEAMLESS_PRINTER_MAX"), out var mx) && mx > 0 ? mx : 1;
            // The printer that print dialogs and printer properties are answered with. It is the
            // PDF printer unless SEAMLESS_PRINTER names a real one.
            var target = physical ?? "Microsoft Print to PDF";
            // A misspelled printer name must fail here, loudly, not silently print to a PDF.
            if (physical != null && !PrintService.LocalPrinterExists(physical)) {
                // Returns 1 before any connection is made, after writing what was logged so far to
                // app.log.
                Log("SEAMLESS_PRINTER '" + physical + "' nao existe neste PC");
                File.WriteAllText(Path.Combine(outDir, "app.log"), log.ToString());
                return 1;
            }
            // LOUD: with SEAMLESS_PRINTER set every print goes to real paper.
            if (physical != null) Log($"PHYSICAL PRINTING to '{physical}' (max {maxPhysical} job(s))");
            // Protocol errors are only logged; the run continues.
            conn.ProtocolError += e => Log("PROTOCOL ERROR: " + e);
            // ComService sends its replies through the connection. It is disposed with the using
            // block when AppAsync ends.
            using var com = new ComService(m => conn.SendAsync(m));
            // Requests are answered with SendAsync without awaiting, so the dispatch handler never
            // waits on the link.
            conn.MessageReceived += m => {
                switch (m) {
                    case ComOpen op:
                        Log($"COM OPEN {op.Port} (#{op.Id})");
                        com.Handle(m);
                        break;
                    case ComWrite or ComConfig or ComSignal or ComPurge or ComClose:
                        com.Handle(m);
                        break;
                    case WindowOpened o:
                        // Keyed by id, so a repeated WindowOpened for the same id replaces the
                        // earlier entry.
                        windows[o.Id] = o;
                        Log($"window opened id={o.Id} popup={o.IsPopup} parent={o.Parent} '{o.Title}' {o.Width}x{o.Height} at {o.ScreenX},{o.ScreenY} ownFrame={o.OwnFrame}");
                        break;
                    case WindowChanged ch:
                        Log($"window changed id={ch.Id} '{ch.Title}' {ch.Width}x{ch.Height}");
                        break;
                    case CaretChanged k:
                        Log($"CARET id={k.Id} {(k.W > 0 ? $"{k.W}x{k.H} at {k.X},{k.Y}" : "hidden")}");
                        break;
                    case WindowClosed cl:
                        windows.TryRemove(cl.Id, out _);
                        Log($"window closed id={cl.Id}");
                        break;
                    case FileDialogOpened f:
                        Log($"FILE DIALOG kind={f.Kind} title='{f.Title}' name='{f.SuggestedName}' filters=[{string.Join(" | ", f.Filters)}]");
                        break;
                    case FolderDialogRequest fd: {
                        // A client folder picker, answered with one guaranteed to exist so an
                        // application's save-to-folder flow gets past its own lookups.
                        var folder = Path.Combine(outDir, "pasta-local");
                        Directory.CreateDirectory(folder);
                        Log($"FOLDER DIALOG #{fd.ReqId} title='{fd.Title}' -> {folder}");
                        // The reply carries the request's ReqId so the server can pair it with the
                        // pending picker.
                        conn.SendAsync(new FolderDialogResult(fd.ReqId, folder));
                        break;
                    }
                    case FileChanged ch:
                        Log($"FILE CHANGED {ch.StagedPath} -> {ch.LocalPath} ({ch.Size} bytes)");
                        // Only paths under outDir are written; anything else is logged and
                        // skipped.
                        if (!IsUnder(outDir, ch.LocalPath)) {
                            Log($"download SKIPPED: {ch.LocalPath} is outside {outDir}");
                            break;
                        }
                        // The continuation reads the file back only when the download succeeded,
                        // putting its text in the log.
                        conn.DownloadAsync(ch.StagedPath, ch.LocalPath).ContinueWith(t =>
                            Log(t.IsFaulted ? "download FAILED: " + t.Exception!.GetBaseException().Message
                                            : $"DOWNLOADED {ch.LocalPath}: [{File.ReadAllText(ch.LocalPath)}]"));
                        break;
                    case ServerNotice n:
                        Log("NOTICE: " + n.Text);
                        break;
                    case PrinterCapsRequest cq: {
                        // The caps reply is logged with its settings size and counts, then sent
                        // back unchanged.
                        var capsResult = PrintService.QueryCaps(cq);
                        Log($"CAPS requested for '{cq.Printer}': settings {capsResult.DevMode?.Length ?? 0} bytes, counts [{string.Join(",", capsResult.Counts!)}]");
                        conn.SendAsync(capsResult);
                        break;
                    }
                    case PrinterListRequest pl:
                        // With SEAMLESS_PRINTER the enumeration answers with the physical printer.
                        if (pl.PaperFor != null) {
                            // A paper query is answered with an empty printer list and only the
                            // Paper field set, or null when the size is unknown.
                            var paper = PrintService.QueryPaper(pl.PaperFor, pl.Orientation, pl.PaperSize);
                            Log($"PAPER requested for '{pl.PaperFor}' orientation={pl.Orientation} paper={pl.PaperSize} -> {(paper == null ? "unknown" : string.Join(",", paper))}");
                            conn.SendAsync(new PrinterListResult(pl.ReqId, [], null, null, null, Paper: paper));
                        } else {
                            Log("PRINTER LIST requested");
                            // Without a physical printer, the PDF printer is advertised with extra
                            // name and port lists; with one, only its name is sent, as the list
                            // and the default.
                            conn.SendAsync(physical == null
                                ? new PrinterListResult(pl.ReqId, ["Microsoft Print to PDF"], "Microsoft Print to PDF", ["Microsoft Print To PDF"], ["PORTPROMPT:"])
                                : new PrinterListResult(pl.ReqId, [physical], physical));
                        }
                        break;
                    case PrintDialogRequest pd:
                        Log($"PRINT DIALOG flags=0x{pd.Flags:X} printer='{pd.Printer}'");
                        // AutoAnswer fills the dialog reply for target, so the application prints
                        // there.
                        conn.SendAsync(PrintService.AutoAnswer(pd, target));
                        break;
                    case PrinterPropertiesRequest pr: {
                        // The log shows the 32-bit value at byte 72 of the application's settings
                        // only when they are at least 76 bytes long, and 0 otherwise.
                        var reply = PrintService.AutoProperties(pr, target);
                        Log($"PRINTER PROPERTIES printer='{pr.Printer}' printerLevel={pr.PrinterLevel} app settings={pr.DevMode?.Length ?? 0} bytes" +
                            $" (fields 0x{(pr.DevMode is { Length: >= 76 } d ? BitConverter.ToUInt32(d, 72) : 0):X}) -> ok={reply.Ok}, {reply.DevMode?.Length ?? 0} bytes (landscape)");
                        conn.SendAsync(reply);
                        break;
                    }
                    case RawPrintJobReady raw: {
                        // Numbers each raw job, so output goes to raw1.bin, raw2.bin and so on.
                        var rawNo = Interlocked.Increment(ref rawJobs);
                        Log($"RAW JOB '{raw.Title}' printer='{raw.Printer}' {raw.Size} bytes");
                        // Runs off the handler; the task is discarded, and its failures are
                        // reported only through the log.
                        _ = Task.Run(async () => {
                            var sink = Path.Combine(outDir, $"raw{rawNo}.bin");
                            try {
                                var dl = sink + ".dl";
                                await conn.DownloadAsync(raw.StagedPath, dl);
                                // One replay at a time: the output override is shared.
                                lock (RawSinkLock) {
                                    // Set inside the lock and cleared in finally, so a throwing
                                    // replay cannot leave the next raw job writing into this sink.
                                    PrintService.RawOutputOverride = sink;
                                    try {
                                        PrintService.PrintRaw(raw, dl);
                                    } finally {
                                        PrintService.RawOutputOverride = null;
                                    }
                                }
                                // The downloaded copy is removed, then the replayed sink is
                                // compared byte for byte with ExpectedRaw.
                                File.Delete(dl);
                                var bytes = File.ReadAllBytes(sink);
                                Log(bytes.AsSpan().SequenceEqual(ExpectedRaw)
                                    ? $"RAW OK job{rawNo}: {bytes.Length} bytes identical to the expected ({Convert.ToHexString(bytes)})"
                                    : $"RAW FAIL job{rawNo}: got {bytes.Length} bytes [{Convert.ToHexString(bytes)}], expected {ExpectedRaw.Length} [{Convert.ToHexString(ExpectedRaw)}]");
                            } catch (Exception ex) { Log($"RAW FAIL job{rawNo}: {ex.Message}"); }
                        });
                        break;
                    }
                    case PrintJobReady pj: {
                        Log($"PRINT JOB '{pj.Title}' printer='{pj.Printer}' copies={pj.Copies} ref={pj.RefWidth}x{pj.RefHeight}@{pj.RefDpiX}dpi devmode={pj.DevMode?.Length ?? 0} bytes");
                        // Download and replay off the dispatch loop: a large EMF can take seconds.
                        var jobNo = Interlocked.Increment(ref jobs);
                        // Discarded task; any failure surfaces only as a PRINT FAIL log line.
                        _ = Task.Run(async () => {
                            var emf = Path.Combine(outDir, $"job{jobNo}.emf");
                            var pdf = Path.Combine(outDir, $"job{jobNo}.pdf");
                            try {
                                var sw = System.Diagnostics.Stopwatch.StartNew();
                                await conn.DownloadAsync(pj.StagedPath, emf);
                                // Download size is logged in whole KB, truncated: 1500 bytes logs
                                // as 1 KB.
                                Log($"PRINT TIMING job{jobNo}: download {new FileInfo(emf).Length / 1024} KB in {sw.ElapsedMilliseconds} ms");
                                sw.Restart();
                                // With SEAMLESS_PRINTER set this replays into the real spooler;
                                // without it, the same replay renders to a PDF file.
                                if (physical != null) {
                                    // The counter rises for skipped jobs too. With the default max
                                    // of 1, the first job prints, the second sees 2 > 1 and is
                                    // skipped.
                                    if (Interlocked.Increment(ref physicalJobs) > maxPhysical) {
                                        Log($"PRINT SKIPPED job{jobNo}: limite de {maxPhysical} folha(s) fisica(s)");
                                        return;
                                    }
                                    // The with-expression copies the job with only Printer
                                    // replaced by the physical name.
                                    PrintService.PrintJob(pj with { Printer = physical }, emf);
                                    Log($"PRINT SENT job{jobNo} to physical printer '{physical}' (StartDoc..EndDoc ok)");
                                } else {
                                    // One replay at a time: the output override is shared.
                                    lock (PdfSinkLock) {
                                        // Set inside the lock so two jobs cannot swap each other's
                                        // PDF path between setting it and replaying.
                                        PrintService.OutputOverride = pdf;
                                        PrintService.PrintJob(pj, emf);
                                    }
                                    Log($"PRINT TIMING job{jobNo}: replay into the printer {sw.ElapsedMilliseconds} ms");
                                    // Waits 1.5 s before checking for the PDF, giving the file
                                    // time to appear after PrintJob returns.
                                    await Task.Delay(1500);
                                    Log(File.Exists(pdf)
                                        ? $"PRINT OK job{jobNo}: PDF {new FileInfo(pdf).Length} bytes"
                                        : $"PRINT FAIL job{jobNo}: no PDF");
                                }
                            } catch (Exception ex) { Log($"PRINT FAIL job{jobNo}: {ex.Message}"); }
                        });
                        break;
                    }
                }
            };
            // Flood statistics: what actually crossed the link while the application drew.
            long frames = 0, frameBytes = 0, fullFrameBytes = 0;
            // Counts every band and its bytes. Bands as large as the whole window are counted
            // separately, so partial updates can be told apart from full repaints.
            conn.FrameReceived += (h, px) => {
                Interlocked.Increment(ref frames);
                Interlocked.Add(ref frameBytes, px.Length);
                if (h.W == h.FullW && h.H == h.FullH) Interlocked.Add(ref fullFrameBytes, px.Length);
                // A surface is created on the first frame and recreated when the window size
                // changes, dropping the old picture.
                if (!surfaces.TryGetValue(h.Id, out var s) || s.w != h.FullW || s.h != h.FullH)
                    surfaces[h.Id] = s = (new byte[h.FullW * h.FullH * 4], h.FullW, h.FullH);
                // ApplyToSurface copies plain bands and shifts the existing picture for scroll
                // bands.
                ApplyToSurface(s.px, h, px);
            };
            // Set before ConnectAsync, so frames flagged Scroll can reach ApplyToSurface from the
            // first one.
            conn.ScrollFrames = true;
            // Report this screen first, like a real client does at connect, so applications that
            // centre or size themselves on it get the right area.
            Log("screen reported to the server: " + (ScreenInfo.WorkArea() ?? "none"));
            // Start time for the connect+launch duration logged below.
            var begun = DateTime.UtcNow;
            await conn.ConnectAsync();
            // Waits 1.5 s between connecting and launching.
            await Task.Delay(TimeSpan.FromSeconds(1.5));
            var launch = await conn.LaunchAsync(appId);
            Log($"launch '{appId}' ok={launch.Ok} pid={launch.Pid} error={launch.Error} (connect+launch {(DateTime.UtcNow - begun).TotalSeconds:F1}s)");
            Log("versions: client " + BuildInfo.Version + ", server " + (conn.ServerBuild ?? "(not told)"));
            // Quick mode polls every 100 ms for up to seconds*10 rounds. With seconds=5 that is at
            // most 50 polls, or 5 s; the poll stops at the first window and then waits 1 s more.
            if (Environment.GetEnvironmentVariable("SEAMLESS_APP_QUICK") == "1") {
                // Fast carousel app: the picture is all black unless sampled in time.
                for (var w = 0; w < seconds * 10 && windows.IsEmpty; w++) await Task.Delay(100);
                // Returns 1 with the log written; the connection is disposed by the using as the
                // method exits.
                if (windows.IsEmpty) { Log("FAIL: no window"); File.WriteAllText(Path.Combine(outDir, "app.log"), log.ToString()); return 1; }
                await Task.Delay(1000);
            } else {
                await Task.Delay(TimeSpan.FromSeconds(seconds));
            }
            // The 64-bit counters are read with Interlocked.Read to match the Interlocked updates
            // made from the frame handler.
            Log($"frames: {Interlocked.Read(ref frames)}, decoded pixel bytes: {Interlocked.Read(ref frameBytes)} (full-window frames: {Interlocked.Read(ref fullFrameBytes)})");
            // One PNG per window still open; a window that never sent a frame only logs "no
            // surface".
            foreach (var w in windows.Values)
                Save(Path.Combine(outDir, $"window-{w.Id}.png"), w.Id, surfaces, Log);
            Log($"windows at the end: {windows.Count} -> " + string.Join(" | ", windows.Values.Select(w => $"{w.Title} ({w.Width}x{w.Height})")));
        } catch (Exception ex) {
            Log("EXCEPTION: " + ex);
            result = 2;
        }
        File.WriteAllText(Path.Combine(outDir, "app.log"), log.ToString());
        return result;
        // Local function captured by every handler; it timestamps each line and locks the writer.
        void Log(string s) { lock (log) log.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {s}"); }
    }

    /// <summary>
    /// The kiosk's auto-return when nobody types: while an occasional keystroke keeps the session
    /// alive the picture must never go black, typing must keep changing it, and the client must be
    /// told as often that the picture is held as that it came back.
    /// </summary>
    public static async Task<int> HoldAsync(string outDir, int seconds) {
        // Launches Notepad and waits up to 30 s for its main window. It then types one character
        // every 2 s for the given seconds, sampling frame progress and how dark the picture is.
        // Four checks follow, and the window is closed without saving. It returns the number of
        // failures, where an exception counts as one.
        Directory.CreateDirectory(outDir);
        var log = new StringWriter();
        var failures = 0;
        var surfaces = new ConcurrentDictionary<int, (byte[] px, int w, int h)>();
        // Id of the window under watch. It stays 0 until the window is known, and frames for any
        // other id are dropped.
        var target = 0;
        try {
            using var conn = new Connection(ClientConfig.Load());
            // RunContinuationsAsynchronously keeps the awaiting script from running inline inside
            // the message handler.
            var opened = new TaskCompletionSource<WindowOpened>(TaskCreationOptions.RunContinuationsAsynchronously);
            var frames = 0;
            conn.MessageReceived += m => {
                // Accepts a non-popup window whose title contains either string, ignoring case.
                // TrySetResult keeps the first match and ignores later ones.
                if (m is WindowOpened w && !w.IsPopup && w.Title.Contains("Notepad", StringComparison.OrdinalIgnoreCase)
                    || m is WindowOpened w2 && !w2.IsPopup && w2.Title.Contains("Bloco", StringComparison.OrdinalIgnoreCase))
                    opened.TrySetResult((WindowOpened)m);
            };
            conn.FrameReceived += (h, px) => {
                if (h.Id != Volatile.Read(ref target)) return;
                Interlocked.Increment(ref frames);
                if (!surfaces.TryGetValue(h.Id, out var s) || s.w != h.FullW || s.h != h.FullH)
                    surfaces[h.Id] = s = (new byte[h.FullW * h.FullH * 4], h.FullW, h.FullH);
                // Plain row copy into the surface, with no scroll handling in this scenario.
                for (var row = 0; row < h.H; row++)
                    Buffer.BlockCopy(px, row * h.W * 4, s.px, ((h.Y + row) * h.FullW + h.X) * 4, h.W * 4);
            };
            // Counts of DisplayHeld messages in each state, compared by the last check.
            var heldOn = 0;
            var heldOff = 0;
            conn.MessageReceived += m => {
                if (m is DisplayHeld d) {
                    if (d.Held) heldOn++; else heldOff++;
                    Log("server: picture " + (d.Held ? "held" : "back"));
                }
            };
            await conn.ConnectAsync();
            var launch = await conn.LaunchAsync("notepad");
            // WaitAsync throws TimeoutException after 30 s; the catch logs it and counts one
            // failure.
            var win = await opened.Task.WaitAsync(TimeSpan.FromSeconds(30));
            // Published with Volatile so the frame handler starts keeping this window's frames.
            Volatile.Write(ref target, win.Id);
            Log($"launch ok={launch.Ok}; window {win.Id} '{win.Title}' {win.Width}x{win.Height}");
            await Task.Delay(2000);
            await conn.SendAsync(new FocusRequest(win.Id));
            // Sample the picture every 2 s while an occasional keystroke keeps it alive.
            var worst = 0.0;
            var lastFrames = Volatile.Read(ref frames);
            var idleAfterRecovery = 0;
            // Steps 2 s at a time. With seconds=10 there are 5 rounds, t=0 to 8, logged as 2s to
            // 10s.
            for (var t = 0; t < seconds; t += 2) {
                await conn.SendAsync(new TextInput("x"));
                await Task.Delay(2000);
                var now = Volatile.Read(ref frames);
                var dark = DarkFraction();
                worst = Math.Max(worst, dark);
                Log($"t={t + 2,3}s frames +{now - lastFrames,3}, dark {dark:P0}, link {conn.Status.State}");
                // Counts consecutive samples that brought no new frame and resets to 0 when one
                // does. The later check therefore passes only if the last sample saw frames.
                idleAfterRecovery = now == lastFrames ? idleAfterRecovery + 1 : 0;
                lastFrames = now;
            }
            // A sample counts as black when at least half the sampled pixels are dark.
            Check(worst < 0.5, $"the picture never went black (darkest sample: {worst:P0})");
            Check(DarkFraction() < 0.5, "the final picture is not black");
            Check(idleAfterRecovery == 0, "typing still changes the picture at the end");
            // Passes when every held notice was matched by a back notice, including when neither
            // was sent.
            Check(heldOn == heldOff, $"the client was told when the picture was held and when it came back ({heldOn} held, {heldOff} back)");
            Save(Path.Combine(outDir, "hold.png"), win.Id, surfaces, Log);
            // Clean up: Alt+F4, then answer the save prompt with No,
            // so a running kiosk is left exactly the way it was.
            await conn.SendAsync(new KeyInput(true, 0x12));
            await conn.SendAsync(new KeyInput(true, 0x73));
            await conn.SendAsync(new KeyInput(false, 0x73));
            await conn.SendAsync(new KeyInput(false, 0x12));
            // Gives the save prompt time to appear before the answer key is sent.
            await Task.Delay(1500);
            await conn.SendAsync(new KeyInput(true, 0x4E));
            await conn.SendAsync(new KeyInput(false, 0x4E));
            await Task.Delay(1000);
        } catch (Exception ex) { Log("EXCEPTION: " + ex); failures++; }
        // The result line and the log file are written even after an exception.
        Log(failures == 0 ? "RESULT: all passed" : $"RESULT: {failures} failure(s)");
        File.WriteAllText(Path.Combine(outDir, "hold.log"), log.ToString());
        return failures;
        void Log(string s) { lock (log) log.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {s}"); }
        // Logs PASS or FAIL for each check and counts each failure.
        void Check(bool ok, string what) { Log((ok ? "PASS " : "FAIL ") + what); if (!ok) failures++; }
        // Returns 1, fully dark, when the window has no surface yet. It tests every 53rd pixel (a
        // 212-byte step); a pixel is dark when its first three bytes are all below 16. A 100x100
        // surface of 40000 bytes yields 189 samples.
        double DarkFraction() {
            if (!surfaces.TryGetValue(Volatile.Read(ref target), out var s)) return 1;
            long dark = 0, total = 0;
            for (var i = 0; i < s.px.Length; i += 4 * 53) {
                if (s.px[i] < 16 && s.px[i + 1] < 16 && s.px[i + 2] < 16) dark++;
                total++;
            }
            // total is 0 only for an empty surface, which also counts as dark.
            return total == 0 ? 1 : (double)dark / total;
        }
    }

    /// <summary>
    /// Serializes raw replays, which share PrintService.RawOutputOverride.
    /// </summary>
    static readonly object RawSinkLock = new();
    /// <summary>
    /// Serializes PDF replays, which share PrintService.OutputOverride. It is a separate lock, so
    /// raw and PDF jobs do not wait on each other.
    /// </summary>
    static readonly object PdfSinkLock = new();

    // What the raw test job sends: reset, the text (its "ação" in a single-byte code page),
    // line feeds, then the cut.
    static readonly byte[] ExpectedRaw = [0x1B, 0x40, .. "TESTE RAW ESC/POS: a"u8, 0xE7, 0xE3, 0x6F,
        0x0A, 0x0A, 0x0A, 0x0A, 0x1D, 0x56, 0x42, 0x00];

    /// <summary>
    /// Joins a text file's lines with " / " so its content fits on one log line. A missing file
    /// throws.
    /// </summary>
    static string Flat(string path) => string.Join(" / ", File.ReadAllLines(path));

    /// <summary>
    /// Tells whether path resolves inside baseDir, ignoring case. The trailing separator keeps a
    /// sibling from matching: with a base of C:\out, C:\output\x fails the test. Null or empty
    /// paths, and paths that GetFullPath rejects, return false.
    /// </summary>
    static bool IsUnder(string baseDir, string? path) {
        if (string.IsNullOrEmpty(path)) return false;
        try {
            var root = Path.GetFullPath(baseDir);
            if (!Path.EndsInDirectorySeparator(root)) root += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        } catch (Exception) {
            return false;
        }
    }

    /// <summary>
    /// Non-scroll bands copy W*4 bytes per row from px into the surface at X, Y+row. Scroll bands
    /// move pixels already in the surface by Dx, Dy within the band, and px is not read.
    /// </summary>
    internal static void ApplyToSurface(byte[] s, FrameHeader h, byte[] px) {
        if (!h.Scroll) {
            for (var row = 0; row < h.H; row++)
                Buffer.BlockCopy(px, row * h.W * 4, s, ((h.Y + row) * h.FullW + h.X) * 4, h.W * 4);
            return;
        }
        // The band moved by (dx, dy): shift the overlap of old and new.
        var x1 = Math.Max(h.X, h.X - h.Dx);
        var y1 = Math.Max(h.Y, h.Y - h.Dy);
        // The right and bottom edges are also clamped to the window's full size.
        var x2 = Math.Min(Math.Min(h.X + h.W, h.X + h.W - h.Dx), h.FullW);
        var y2 = Math.Min(Math.Min(h.Y + h.H, h.Y + h.H - h.Dy), h.FullH);
        if (x2 > x1 && y2 > y1) {
            var rowBytes = (x2 - x1) * 4;
            // Copy order depends on direction. A downward move goes bottom-up and an upward move
            // top-down, so each source row is read before the copy overwrites it.
            if (h.Dy > 0)
                for (var y = y2 - 1; y >= y1; y--)
                    Buffer.BlockCopy(s, (y * h.FullW + x1) * 4, s, ((y + h.Dy) * h.FullW + x1 + h.Dx) * 4, rowBytes);
            else
                for (var y = y1; y < y2; y++)
                    Buffer.BlockCopy(s, (y * h.FullW + x1) * 4, s, ((y + h.Dy) * h.FullW + x1 + h.Dx) * 4, rowBytes);
        }
    }

    /// <summary>
    /// Writes the window's surface as a 96-dpi Bgr32 PNG with a stride of w*4. When there is no
    /// surface for the id, it only logs that.
    /// </summary>
    internal static void Save(string path, int id, ConcurrentDictionary<int, (byte[] px, int w, int h)> surfaces, Action<string> log) {
        if (!surfaces.TryGetValue(id, out var s)) { log("no surface for " + id); return; }
        var src = System.Windows.Media.Imaging.BitmapSource.Create(s.w, s.h, 96, 96,
            System.Windows.Media.PixelFormats.Bgr32, null, s.px, s.w * 4);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(src));
        using var f = File.Create(path);
        enc.Save(f);
        log("saved " + path);
    }

    /// <summary>
    /// Connects as another session and records the title of every window it is told about. After
    /// half the time, when foreignId is not 0, it sends focus, a click, text and a close request to
    /// that id; it then waits the other half and logs which windows it saw. With seconds=5 each
    /// half is 2.5 s. It returns 0, or 2 on an exception.
    /// </summary>
    public static async Task<int> WatchAsync(string outDir, int seconds, int foreignId) {
        Directory.CreateDirectory(outDir);
        var log = new StringWriter();
        var result = 0;
        try {
            using var conn = new Connection(ClientConfig.Load());
            var seen = new ConcurrentDictionary<int, string>();
            conn.MessageReceived += m => { if (m is WindowOpened o) seen[o.Id] = o.Title; };
            await conn.ConnectAsync();
            log.WriteLine("connected");
            await Task.Delay(TimeSpan.FromSeconds(seconds / 2.0));
            if (foreignId != 0) {
                // A session that does not own the window must be rejected at the server.
                log.WriteLine($"attacking window {foreignId}");
                await conn.SendAsync(new FocusRequest(foreignId));
                await conn.SendAsync(new MouseInput(foreignId, "down", "l", 100, 100, 0));
                await conn.SendAsync(new MouseInput(foreignId, "up", "l", 100, 100, 0));
                await conn.SendAsync(new TextInput("HACKED-BY-OTHER-USER"));
                await conn.SendAsync(new CloseRequest(foreignId));
            }
            await Task.Delay(TimeSpan.FromSeconds(seconds / 2.0));
            // Lists every window this session saw opened; closed windows are not removed from this
            // map.
            log.WriteLine($"windows visible to this user: {seen.Count} -> {string.Join(", ", seen.Values)}");
        } catch (Exception ex) {
            log.WriteLine("EXCEPTION: " + ex);
            result = 2;
        }
        File.WriteAllText(Path.Combine(outDir, "watch.log"), log.ToString());
        return result;
    }

    /// <summary>
    /// Notepad script in order: type, select all, save via the dialog, dirty and save again, open
    /// an uploaded file, type past one page and print to PDF, then close. It returns 1 only when no
    /// window appears. Later failures are logged and it still returns 0, unless an exception
    /// reaches RunAsync.
    /// </summary>
    static async Task<int> RunCoreAsync(string outDir, string text, Action<string> log) {
        using var conn = new Connection(ClientConfig.Load());
        var windows = new ConcurrentDictionary<int, WindowOpened>();
        var titles = new ConcurrentDictionary<int, string>();
        var dialogs = new ConcurrentQueue<FileDialogOpened>();
        var printDialogs = new ConcurrentQueue<PrintDialogRequest>();
        var printJobs = new ConcurrentQueue<PrintJobReady>();
        var surfaces = new ConcurrentDictionary<int, (byte[] px, int w, int h)>();
        conn.ProtocolError += e => log("PROTOCOL ERROR: " + e);

        // Every message type is logged, and the queues are filled here for the script to poll.
        conn.MessageReceived += m => {
            log("msg: " + m.GetType().Name);
            if (m is WindowOpened o) { windows[o.Id] = o; titles[o.Id] = o.Title; }
            if (m is WindowChanged c) titles[c.Id] = c.Title;
            if (m is WindowClosed cl) windows.TryRemove(cl.Id, out _);
            if (m is FileDialogOpened f) { log($"EVENT file dialog: kind={f.Kind} title='{f.Title}' name='{f.SuggestedName}' filters=[{string.Join(" | ", f.Filters)}]"); dialogs.Enqueue(f); }
            if (m is ServerNotice n) log("NOTICE: " + n.Text);
            // The caps reply is built and sent on the thread pool, outside the handler.
            if (m is PrinterCapsRequest cq) _ = Task.Run(async () => await conn.SendAsync(PrintService.QueryCaps(cq)));
            if (m is PrinterListRequest pl) { log("EVENT printer list requested"); conn.SendAsync(new PrinterListResult(pl.ReqId, ["Microsoft Print to PDF"], "Microsoft Print to PDF")); }
            if (m is PrintDialogRequest pq) { log($"EVENT print dialog: flags=0x{pq.Flags:X} copies={pq.Copies} pages={pq.MinPage}..{pq.MaxPage} printer='{pq.Printer}'"); printDialogs.Enqueue(pq); }
            if (m is PrintJobReady pj) { log($"EVENT print job: '{pj.Title}' for '{pj.Printer}' ref={pj.RefWidth}x{pj.RefHeight}@{pj.RefDpiX}dpi off={pj.RefOffsetX},{pj.RefOffsetY}"); printJobs.Enqueue(pj); }
            if (m is FileChanged fc) {
                log($"EVENT file changed: {fc.StagedPath} -> {fc.LocalPath} ({fc.Size} bytes)");
                // The return leaves only this handler invocation.
                if (!IsUnder(outDir, fc.LocalPath)) { log($"download SKIPPED: {fc.LocalPath} is outside {outDir}"); return; }
                conn.DownloadAsync(fc.StagedPath, fc.LocalPath).ContinueWith(
                    t => log(t.IsFaulted ? "download FAILED: " + t.Exception!.GetBaseException().Message : "downloaded to local path"));
            }
        };
        conn.FrameReceived += (h, px) => {
            if (!surfaces.TryGetValue(h.Id, out var s) || s.w != h.FullW || s.h != h.FullH)
                surfaces[h.Id] = s = (new byte[h.FullW * h.FullH * 4], h.FullW, h.FullH);
            for (var row = 0; row < h.H; row++)
                Buffer.BlockCopy(px, row * h.W * 4, s.px, ((h.Y + row) * h.FullW + h.X) * 4, h.W * 4);
        };
        await conn.ConnectAsync();
        await Task.Delay(1500);
        // Snapshot of the windows already open, so the Notepad window is the first non-popup whose
        // id is new.
        var before = windows.Keys.ToHashSet();

        var launch = await conn.LaunchAsync("notepad");
        log($"launch ok={launch.Ok} pid={launch.Pid}");

        WindowOpened? win = null;
        // Up to 100 polls of 100 ms, about 10 s.
        for (var i = 0; i < 100 && win == null; i++) {
            await Task.Delay(100);
            win = windows.Values.FirstOrDefault(w => !w.IsPopup && !before.Contains(w.Id));
        }
        if (win == null) { log("FAIL: no window"); return 1; }
        log($"window id={win.Id} '{win.Title}' {win.Width}x{win.Height} icon={win.Icon?.Length ?? 0}b");
        await conn.SendAsync(new FocusRequest(win.Id));
        await Task.Delay(400);
        // click in the text area, then type (newlines -> key Return)
        await conn.SendAsync(new MouseInput(win.Id, "down", "l", 200, 200, 0));
        await conn.SendAsync(new MouseInput(win.Id, "up", "l", 200, 200, 0));
        // The text is split on '|', and each part is followed by Return: "a|b" sends a, Return, b,
        // Return.
        foreach (var line in text.Split('|')) {
            await conn.SendAsync(new TextInput(line));
            await conn.SendAsync(new KeyInput(true, 0x0D));
            await conn.SendAsync(new KeyInput(false, 0x0D));
        }
        await Task.Delay(1500);
        // Waits 1.5 s so the typed text can arrive as frames before the PNG is taken.
        Save(Path.Combine(outDir, "typed.png"), win.Id, surfaces, log);

        // Ctrl+A: select everything
        await conn.SendAsync(new KeyInput(true, 0x11));
        await conn.SendAsync(new KeyInput(true, 0x41));
        await conn.SendAsync(new KeyInput(false, 0x41));
        await conn.SendAsync(new KeyInput(false, 0x11));
        await Task.Delay(800);
        Save(Path.Combine(outDir, "selected.png"), win.Id, surfaces, log);

        // Ctrl+S -> a save dialog appears in the Windows sandbox; answer it, then verify the file
        var savePath = Path.Combine(outDir, "saved-from-remote.txt");
        // Removed first, so the existence check below reflects this run only.
        File.Delete(savePath);
        await conn.SendAsync(new KeyInput(true, 0x11));
        await conn.SendAsync(new KeyInput(false, 0x11));
        // Presses the modifier, then the key, and releases them in reverse order.
        async Task Chord(int mod, int key) {
            await conn.SendAsync(new KeyInput(true, mod));
            await conn.SendAsync(new KeyInput(true, key));
            await conn.SendAsync(new KeyInput(false, key));
            await conn.SendAsync(new KeyInput(false, mod));
        }
        await Chord(0x11, 0x53);
        FileDialogOpened? saveDlg = null;
        // Polls up to 60 times at 100 ms, about 6 s. TryDequeue leaves saveDlg null when nothing
        // came.
        for (var i = 0; i < 60 && !dialogs.TryDequeue(out saveDlg); i++) await Task.Delay(100);
        // A missing dialog is only logged, and the script moves on to the open flow.
        if (saveDlg == null) { log("FAIL: no save dialog event. Server dialogs:"); }
        else {
            // The answer names the dialog by DialogId and gives the local path to save to.
            await conn.SendAsync(new FileDialogResult(saveDlg.DialogId, savePath));
            await Task.Delay(3500);
            // The file is checked after 3.5 s, giving the save time to come back to this machine.
            log(File.Exists(savePath) ? "SAVE OK: local file exists, content=[" + Flat(savePath) + "]" : "SAVE FAIL: local file missing");
            log("window title now: " + (titles.TryGetValue(win.Id, out var t) ? t : "?"));
            // dirty again +RE-SAVE (no dialog expected this time; must not crash the client)
            await conn.SendAsync(new TextInput(" EXTRA"));
            await Chord(0x11, 0x53);
            await Task.Delay(3000);
            // Flat throws if the file is missing, so RunAsync would return 2. dialogsQueued shows
            // whether an unexpected dialog arrived.
            log($"RE-SAVE content=[{Flat(savePath)}] dialogsQueued={dialogs.Count}");
        }

        // Open flow: upload a local file, send its staged path, verify the content is replaced
        var openPath = Path.Combine(outDir, "to-open.txt");
        // Non-ASCII text is included, so the opened content shows whether encoding survived.
        File.WriteAllText(openPath, "Arquivo local aberto no servidor: ação ✓");
        await Chord(0x11, 0x4F);
        FileDialogOpened? openDlg = null;
        for (var i = 0; i < 60 && !dialogs.TryDequeue(out openDlg); i++) await Task.Delay(100);
        if (openDlg == null) { log("FAIL: no open dialog event"); }
        else {
            // The upload returns a staged path; the dialog answer carries both it and the local
            // path.
            var staged = await conn.UploadAsync(openPath);
            log("uploaded to " + staged);
            await conn.SendAsync(new FileDialogResult(openDlg.DialogId, openPath, staged));
            await Task.Delay(2500);
            Save(Path.Combine(outDir, "opened.png"), win.Id, surfaces, log);
            log("window title after open: " + (titles.TryGetValue(win.Id, out var t2) ? t2 : "?"));
        }

        // Print flow: the job is downloaded as an EMF and replayed on the client into a PDF printer.
        var pdfPath = Path.Combine(outDir, "printed-from-remote.pdf");
        // Deleted so the check after printing can only pass for a new PDF.
        File.Delete(pdfPath);
        // Enough lines to run past the bottom of an A4 page, so pagination is exercised.
        await conn.SendAsync(new TextInput("Texto para imprimir: ação, é, ótimo."));
        // 110 numbered lines after the first, each starting on a fresh line with Return.
        for (var i = 1; i <= 110; i++) {
            await conn.SendAsync(new KeyInput(true, 0x0D));
            await conn.SendAsync(new KeyInput(false, 0x0D));
            await conn.SendAsync(new TextInput($"Linha {i:000} - segunda pagina deve continuar com a mesma fonte"));
        }
        await Task.Delay(1500);
        Save(Path.Combine(outDir, "before-print.png"), win.Id, surfaces, log);
        await Chord(0x11, 0x50); // Ctrl+P
        PrintDialogRequest? printDlg = null;
        // Polls up to 1500 times at 100 ms, about 150 s.
        for (var i = 0; i < 1500 && !printDialogs.TryDequeue(out printDlg); i++) await Task.Delay(100);
        if (printDlg == null) { log("PRINT FAIL: no print dialog event"); Save(Path.Combine(outDir, "print-fail.png"), win.Id, surfaces, log); }
        else {
            // Replay into Microsoft Print to PDF.
            PrintService.OutputOverride = pdfPath;
            // OutputOverride was set just before answering, so the replay below writes to pdfPath.
            await conn.SendAsync(PrintService.AutoAnswer(printDlg, "Microsoft Print to PDF"));
            PrintJobReady? job = null;
            // Waits up to 300 polls of 100 ms, about 30 s, for the job.
            for (var i = 0; i < 300 && !printJobs.TryDequeue(out job); i++) await Task.Delay(100);
            if (job == null) log("PRINT FAIL: no print job arrived");
            else {
                var emf = Path.Combine(outDir, "job.emf");
                await conn.DownloadAsync(job.StagedPath, emf);
                log($"print job downloaded: {new FileInfo(emf).Length} bytes");
                // The replay runs on the thread pool and is awaited.
                await Task.Run(() => PrintService.PrintJob(job, emf));
                await Task.Delay(1500);
                log(File.Exists(pdfPath)
                    ? $"PRINT OK: PDF produced on the client, {new FileInfo(pdfPath).Length} bytes"
                    : "PRINT FAIL: no PDF on the client");
            }
        }

        // Asks the server to close the Notepad window; the log then lists any windows still open.
        await conn.SendAsync(new CloseRequest(win.Id));
        await Task.Delay(1500);
        log("windows still open after close: " + windows.Count + " -> " +
            string.Join(", ", windows.Values.Select(w => w.Title)));
        // Returns 0 whatever the save, open and print steps logged; their outcome lives only in
        // the log.
        return 0;
    }
}
