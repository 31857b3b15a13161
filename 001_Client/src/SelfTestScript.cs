/*
 * Runs a scripted end-to-end check against a server: it connects, launches one app, then carries
 * out the script's lines one by one, sending input and answering dialogs. Handlers on the
 * connection run beside the script loop and fill shared concurrent state: open windows, their open
 * order, the time of the last frame and window event, per-window surfaces, and queues of pending
 * dialogs. The loop reads that state to pick the window each command targets, to wait for quiet in
 * 'until', and to time each action up to the next frame. At the end it logs a summary with frame
 * rate and median and maximum latency, and writes every timestamped line to script.log in outDir.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Seamless.Core;

namespace Seamless.Client;

/// <summary>
/// Self-test variant that sends scripted input. Reads the plan from <c>scriptPath</c>
/// (one step per line, <c>#</c> starts a comment):
///
/// <c>wait MS</c> - sleeps
/// <c>until TITLE MS</c> - waits until a window with that title exists and the link has been quiet, at most MS
/// <c>focus TITLE</c> - focuses the newest window whose title contains TITLE
/// <c>key 0x56</c> - presses and releases a virtual key
/// <c>text Olá</c> - injects the characters of a whole line as Unicode
/// <c>clip texto</c> - sets the server's clipboard
/// <c>drop</c> - drops the link
/// <c>chord 0x11 0x56</c> - presses keys in order and releases them reversed
/// <c>click X Y</c> / <c>dbl X Y</c> / <c>rclick X Y</c> / <c>down X Y</c> / <c>up X Y</c> / <c>move X Y</c> - mouse on the window's point X,Y
/// <c>hover X1 Y1 X2 Y2 STEPS</c> - moves the mouse from one point to the other
/// <c>filedialog PATH|cancel</c>, <c>folderdialog PATH|cancel</c>, <c>printdialog ARG|cancel</c> - answers the next dialog
/// <c>shot NAME</c> - saves the client's copy of each window's surface as a PNG in <c>outDir</c>
///
/// Measures the latency until the <i>following</i> frame.
/// </summary>
internal static class SelfTestScript
{
    /// <summary>
    /// The result is 0 when the script runs to the end. It is 1 when the launch fails or any
    /// exception escapes, including a FormatException from a malformed number in the script, which
    /// the outer catch turns into an EXCEPTION line. Both paths still write script.log.
    /// </summary>
    public static async Task<int> RunAsync(string outDir, string appId, string scriptPath)
    {
        Directory.CreateDirectory(outDir);
        StringWriter log = new();
        // Connection handlers, background tasks and the script loop all call Log, so writes are
        // serialized by locking the writer itself. Each line starts with local time to the
        // millisecond.
        void Log(string s) { lock (log) log.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {s}"); }
        int result = 0;
        try
        {
            // The inner finally disposes the connection on every exit, including the early return
            // after a failed launch. The outer catch also covers exceptions thrown by
            // ClientConfig.Load or the constructor.
            Connection conn = new(ClientConfig.Load(), null);
            try
            {
            // This is used only to log link state transitions, so a repeated status with the same
            // state adds no line.
            LinkState? lastState = null;
            // This holds the Stopwatch timestamp of the last window lifecycle message or frame.
            // 'until' compares it with lastAction to see whether anything happened after the last
            // real command.
            long lastActivity = 0;
            // This holds the windows that are open now; entries are removed on WindowClosed, so
            // commands never target a closed window.
            ConcurrentDictionary<int, WindowOpened> windows = new();
            // This holds the time WindowOpened arrived, kept until the first frame for that id
            // removes it and logs the delay.
            ConcurrentDictionary<int, long> openTick = new();
            // This gives each window a sequence number from the opened counter, so the newest can
            // be chosen. Entries stay after a close, but only ids still in windows are ever
            // ranked.
            ConcurrentDictionary<int, long> openedAt = new();
            long opened = 0;
            conn.StatusChanged += st =>
            {
                if (st.State != lastState) { lastState = st.State; Log($"LINK {st.State}"); }
            };
            // Each window has a full-size buffer with 4 bytes per pixel that frames are painted
            // into and that 'shot' saves. It is replaced with a blank buffer whenever FullW or
            // FullH changes.
            ConcurrentDictionary<int, (byte[] Px, int W, int H)> surfaces = new();
            // frames counts every frame for the summary. lastFrameTicks is the timestamp WaitFrame
            // watches. scrolls counts frames flagged as Scroll.
            long frames = 0, lastFrameTicks = 0, scrolls = 0;
            // Dialog requests are queued as they arrive and dequeued in order by the matching
            // script command, so a dialog that opens before its command runs is still answered.
            ConcurrentQueue<FileDialogOpened> fileDialogs = new();
            ConcurrentQueue<PrintDialogRequest> printDialogs = new();
            ConcurrentQueue<FolderDialogRequest> folderDialogs = new();
            int jobs = 0;
            // PrintService.OutputOverride is set just before PrintJob and is shared by all jobs,
            // so the lock keeps two jobs from switching each other's output file between those two
            // calls.
            Lock printLock = new();
            conn.MessageReceived += m =>
            {
                if (m is WindowOpened or WindowActivated or WindowClosed or WindowChanged) Interlocked.Exchange(ref lastActivity, Stopwatch.GetTimestamp());
                // Records the window, starts its first-frame timer and gives it the next open
                // sequence number. ColorKey is logged only when it is not negative.
                if (m is WindowOpened wo) { windows[wo.Id] = wo; openTick[wo.Id] = Stopwatch.GetTimestamp(); openedAt[wo.Id] = Interlocked.Increment(ref opened); Log($"WINDOW #{wo.Id} '{wo.Title}' {wo.Width}x{wo.Height} at {wo.ScreenX},{wo.ScreenY}{(wo.IsPopup ? " popup" : "")} parent={wo.Parent}{(wo.ColorKey >= 0 ? $" colorkey={wo.ColorKey:X6}" : "")}"); }
                if (m is WindowActivated wa) Log($"ACTIVATED #{wa.Id} '{(windows.TryGetValue(wa.Id, out WindowOpened? w1) ? w1.Title : "?")}'");
                // Because TryRemove must succeed first, a close for an unknown id is not logged.
                if (m is WindowClosed wc && windows.TryRemove(wc.Id, out WindowOpened? w2)) Log($"CLOSED #{wc.Id} '{w2.Title}'");
                if (m is WindowChanged wch) Log($"CHANGED #{wch.Id} {wch.Width}x{wch.Height} at {wch.ScreenX},{wch.ScreenY}");
                if (m is CaretChanged cc) Log($"CARET #{cc.Id} {(cc.W > 0 ? $"{cc.W}x{cc.H} at {cc.X},{cc.Y}" : "hidden")}");
                // the user dragged the title bar on that window: move it by the configured amount. Here that's also what proves the
                // move is accepted - win.move() on a window nobody has touched has no effect, and waiting for GNOME to move it shows no
                // change on the surface, so we move it ourselves, release, and read the repainted coordinates back from MOVED.
                if (m is MoveSizeStart ms)
                {
                    // SEAMLESS_DRAG is read as "dx,dy" with invariant digits and defaults to
                    // 120,40.
                    string[] d = (Environment.GetEnvironmentVariable("SEAMLESS_DRAG") ?? "120,40").Split(',');
                    int dx = int.Parse(d[0], CultureInfo.InvariantCulture), dy = int.Parse(d[1], CultureInfo.InvariantCulture);
                    Log($"MOVESIZE #{ms.Id} hit={ms.Hit} -> moved locally by {dx},{dy}");
                    // Sends the move and then a left-button up at 100,15 to end the drag. This
                    // runs on a separate task so the message handler never waits on the sends.
                    _ = Task.Run(async () =>
                    {
                        await conn.SendAsync(new MoveRequest(ms.Id, dx, dy));
                        await conn.SendAsync(new MouseInput(ms.Id, "up", "l", 100, 15, 0));
                    });
                }
                // Answers with SEAMLESS_PRINTER_DELAY ms delay so tests the need to wait for PrinterListResult before showing the dialog
                int printerDelay = int.TryParse(Environment.GetEnvironmentVariable("SEAMLESS_PRINTER_DELAY"), out var pd) ? pd : 0;
                // If the variable is missing or does not parse, the delay is 0, so the caps and
                // printer-list replies go out at once.
                if (m is PrinterCapsRequest pcr) _ = Task.Run(async () => { await Task.Delay(printerDelay); await conn.SendAsync(PrintService.QueryCaps(pcr)); });
                // The list always names one printer, which is also given as the default.
                if (m is PrinterListRequest plr) _ = Task.Run(async () => { await Task.Delay(printerDelay); await conn.SendAsync(new PrinterListResult(plr.ReqId, new[] { "Microsoft Print to PDF" }, "Microsoft Print to PDF", null, null, null)); });
                if (m is FileDialogOpened fdo) { Log($"FILE DIALOG #{fdo.DialogId} kind={fdo.Kind} title='{fdo.Title}' name='{fdo.SuggestedName}' filters=[{string.Join(" | ", fdo.Filters)}]"); fileDialogs.Enqueue(fdo); }
                if (m is FolderDialogRequest fodr) { Log($"FOLDER DIALOG #{fodr.ReqId} title='{fodr.Title}'"); folderDialogs.Enqueue(fodr); }
                if (m is PrintDialogRequest pdr) { Log($"PRINT DIALOG #{pdr.ReqId} flags=0x{pdr.Flags:X} pages={pdr.MinPage}..{pdr.MaxPage} printer='{pdr.Printer}'"); printDialogs.Enqueue(pdr); }
                if (m is ServerNotice note) Log("NOTICE: " + note.Text);
                if (m is ClipboardText ct) Log("CLIPBOARD: " + ct.Text.ReplaceLineEndings("\\n"));
                // a file the app saved is downloaded under its own name
                if (m is FileChanged fc) { Log($"FILE CHANGED {fc.StagedPath} -> {fc.LocalPath} ({fc.Size} bytes)"); conn.DownloadAsync(fc.StagedPath, fc.LocalPath).ContinueWith(t => Log(t.IsFaulted ? "download FAILED: " + t.Exception.GetBaseException().Message : "DOWNLOADED " + fc.LocalPath), TaskScheduler.Default); }
                // prints each job to a PDF file in the output folder
                if (m is PrintJobReady pj) _ = Task.Run(async () =>
                {
                    // Job numbers start at 1, so files go out as job1.emf and job1.pdf, then job2,
                    // and so on, even when jobs overlap.
                    int n = Interlocked.Increment(ref jobs);
                    string emf = Path.Combine(outDir, $"job{n}.emf"), pdf = Path.Combine(outDir, $"job{n}.pdf");
                    try
                    {
                        await conn.DownloadAsync(pj.StagedPath, emf);
                        Log($"PRINT JOB {n} '{pj.Title}' printer='{pj.Printer}' copies={pj.Copies}: {new FileInfo(emf).Length} bytes");
                        using (printLock.EnterScope()) { PrintService.OutputOverride = pdf; PrintService.PrintJob(pj, emf); }
                        // The result is judged by whether the PDF exists 1.5 s after PrintJob
                        // returns, not by the call itself.
                        await Task.Delay(1500);
                        Log(File.Exists(pdf) ? $"PRINT OK job{n}: PDF {new FileInfo(pdf).Length} bytes at {pdf}" : $"PRINT FAIL job{n}: no PDF");
                    }
                    catch (Exception ex) { Log($"PRINT FAIL job{n}: {ex.Message}"); }
                });
                if (m is RawPrintJobReady raw) Log($"RAW JOB '{raw.Title}' printer='{raw.Printer}' {raw.Size} bytes");
            };
            conn.FrameReceived += (h, px) =>
            {
                Interlocked.Increment(ref frames);
                // On the first frame after WindowOpened, distinct colors are counted with the top
                // byte masked off. The scan covers at most W*H*4 bytes of the payload: a 10x10
                // frame scans 400 bytes, i from 0 to 396.
                if (openTick.TryRemove(h.Id, out long shown)) { HashSet<int> colors = new(); for (int i = 0; i + 3 < Math.Min(px.Length, h.W * h.H * 4); i += 4) colors.Add(BitConverter.ToInt32(px, i) & 0xFFFFFF); Log($"FIRSTFRAME #{h.Id} {Stopwatch.GetElapsedTime(shown).TotalMilliseconds:F0} ms after WINDOW, {h.W}x{h.H}, {colors.Count} colors"); }
                Interlocked.Exchange(ref lastFrameTicks, Stopwatch.GetTimestamp());
                Interlocked.Exchange(ref lastActivity, Stopwatch.GetTimestamp());
                // A size change allocates a fresh buffer, so earlier content is lost and later
                // partial frames are painted onto blank pixels.
                if (!surfaces.TryGetValue(h.Id, out var s) || s.W != h.FullW || s.H != h.FullH) surfaces[h.Id] = s = (new byte[h.FullW * h.FullH * 4], h.FullW, h.FullH);
                if (h.Scroll) { Interlocked.Increment(ref scrolls); Log($"SCROLL #{h.Id} {h.W}x{h.H} at {h.X},{h.Y} by {h.Dx},{h.Dy}"); }
                SelfTest.ApplyToSurface(s.Px, h, px);
            };
            conn.ScrollFrames = true;
            Log("screen reported to the server: " + (ScreenInfo.WorkArea() ?? "none"));
            await conn.ConnectAsync();
            await Task.Delay(1500);
            // Starting lastAction at this point means an 'until' placed before any command still
            // needs window activity after the launch request.
            long lastAction = Stopwatch.GetTimestamp();
            LaunchResponse r = await conn.LaunchAsync(appId);
            Log($"launch '{appId}' ok={r.Ok} pid={r.Pid} error={r.Error}");
            // This early return skips the final write, so it saves the log itself. The finally
            // block still disposes the connection.
            if (!r.Ok) { File.WriteAllText(Path.Combine(outDir, "script.log"), log.ToString()); return 1; }

            // latency until the first frame after the action
            List<double> latencies = new();
            Stopwatch clock = Stopwatch.StartNew();
            // Frames that arrived during connect and launch are left out of the summary's count
            // and rate.
            long framesAtStart = Interlocked.Read(ref frames);

            foreach (string raw in File.ReadAllLines(scriptPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;

                // The command is split from the rest of the line. 'text', 'clip', 'focus' and
                // dialog paths use arg whole, with its spaces kept, while numeric commands read
                // words.
                string[] parts = line.Split(' ', 2);
                string arg = parts.Length > 1 ? parts[1] : "";
                string[] words = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);

                // 'p' prefix = forward to the popup window most recently opened (menu, tooltip, combo).
                // We prefix rather than needing a parameter per command because focus/click/etc already took ARG as their rest-of-line
                // the choice is made when the command runs, not when the script is written
                bool popup = false;
                // The leading p is stripped so the plain case handles the command, with target
                // switched to the newest popup.
                if (parts[0] is "pclick" or "pmove" or "phover") { popup = true; parts[0] = parts[0][1..]; }
                // The target is resolved when each line runs, from the windows known at that
                // moment. Without the p prefix popups are skipped.
                WindowOpened? target = popup
                    ? windows.Values.Where(w => w.IsPopup).OrderByDescending(w => openedAt.GetValueOrDefault(w.Id)).FirstOrDefault()
                    : NewestWindow();
                // Text lines are logged only by their length, not their content.
                Log($"> {(parts[0] == "text" ? $"text <{arg.Length} caracteres>" : line)}" + (target is null ? "" : $"  [janela #{target.Id} '{target.Title}' {target.Width}x{target.Height}]"));
                // 'wait'/'until' don't count as actions, so 'until' measures from the last real one
                if (parts[0] is not ("wait" or "until")) lastAction = Stopwatch.GetTimestamp();

                switch (parts[0])
                {

                    case "wait": await Task.Delay(Num(arg)); break;

                    case "until":
                        // The title is everything before the last space, so it may contain spaces:
                        // "until Untitled Document 5000" gives title "Untitled Document" and max
                        // 5000.
                        int cut = arg.LastIndexOf(' ');
                        string title = arg[..cut];
                        int max = Num(arg[(cut + 1)..]);
                        long t0 = Stopwatch.GetTimestamp();
                        while (Stopwatch.GetElapsedTime(t0).TotalMilliseconds < max)
                        {
                            await Task.Delay(25);
                            long a = Interlocked.Read(ref lastActivity);
                            // Polling every 25 ms, the wait ends early only when there was
                            // activity after the last action, none for at least UntilQuietMs, and
                            // a non-popup title matches. Otherwise it runs to max. Either way the
                            // elapsed time is logged.
                            if (a > lastAction && Stopwatch.GetElapsedTime(a).TotalMilliseconds >= UntilQuietMs
                                && windows.Values.Any(w => !w.IsPopup && w.Title.Contains(title, StringComparison.OrdinalIgnoreCase))) break;
                        }
                        Log($"  until: {Stopwatch.GetElapsedTime(t0).TotalMilliseconds:F0} ms of {max}");
                        break;

                    case "focus":
                        WindowOpened? win = windows.Values.Where(w => !w.IsPopup && w.Title.Contains(arg, StringComparison.OrdinalIgnoreCase))
                            .OrderByDescending(w => openedAt.GetValueOrDefault(w.Id)).FirstOrDefault();
                        // When no window matches, no focus request is sent, but the frame wait
                        // still runs.
                        if (win is not null) { Log($"  focus -> #{win.Id} '{win.Title}'"); await conn.SendAsync(new FocusRequest(win.Id)); }
                        await WaitFrame("focus"); break;

                    case "text": await conn.SendAsync(new TextInput(arg)); await WaitFrame("text"); break;

                    // Setting the clipboard does not wait for a frame, so it adds no latency
                    // sample.
                    case "clip": await conn.SendAsync(new ClipboardText(arg)); break;

                    case "drop": conn.DropLinkForTest(); break;

                    // shortcut: down the keys in order, up the keys in reverse order
                    case "chord":
                        // "chord 0x11 0x56" sends down 0x11, down 0x56, up 0x56, up 0x11.
                        for (int i = 0; i < words.Length; i++) await conn.SendAsync(new KeyInput(true, Num(words[i])));
                        foreach (string k in words.Reverse()) await conn.SendAsync(new KeyInput(false, Num(k)));
                        await WaitFrame("chord"); break;

                    case "key":
                        await conn.SendAsync(new KeyInput(true, Num(arg)));
                        await conn.SendAsync(new KeyInput(false, Num(arg)));
                        await WaitFrame("key"); break;

                    // The target is focused and the pointer moved before pressing. 'dbl' sends two
                    // down/up pairs with no pause between them, and 'rclick' uses button "r" where
                    // the others use "l".
                    case "click" or "dbl" or "rclick":
                        if (target is null) break;
                        string b = parts[0] == "rclick" ? "r" : "l";
                        int x = Num(words[0]);
                        int y = Num(words[1]);

                        await conn.SendAsync(new FocusRequest(target.Id));
                        await conn.SendAsync(new MouseInput(target.Id, "move", b, x, y, 0));
                        for (int i = 0; i < (parts[0] == "dbl" ? 2 : 1); i++)
                        {
                            await conn.SendAsync(new MouseInput(target.Id, "down", b, x, y, 0));
                            await conn.SendAsync(new MouseInput(target.Id, "up", b, x, y, 0));
                        }
                        await WaitFrame(parts[0]); break;

                    case "down" or "up":
                        if (target is null) break;
                        await conn.SendAsync(new MouseInput(target.Id, parts[0], "l", Num(words[0]), Num(words[1]), 0));
                        await WaitFrame(parts[0]); break;

                    case "move":
                        if (target is null) break;
                        await conn.SendAsync(new MouseInput(target.Id, "move", "l", Num(words[0]), Num(words[1]), 0));
                        await WaitFrame("move"); break;

                    case "hover":
                        if (target is null) break;
                        // steps is at least 1, and steps+1 points are sent, both ends included,
                        // with integer interpolation. From 0,0 to 10,5 in 2 steps the points are
                        // 0,0 then 5,2 then 10,5, sent 16 ms apart.
                        int x1 = Num(words[0]), y1 = Num(words[1]), x2 = Num(words[2]), y2 = Num(words[3]), steps = Math.Max(1, Num(words[4]));
                        t0 = Stopwatch.GetTimestamp();
                        for (int i = 0; i <= steps; i++)
                        {
                            // gedit computes which character it's on on MouseOver
                            await conn.SendAsync(new MouseInput(target.Id, "move", "l", x1 + (x2 - x1) * i / steps, y1 + (y2 - y1) * i / steps, 0));
                            await Task.Delay(16);
                        }
                        // Passing t0 makes the latency count from the start of the hover, so it
                        // includes the time spent moving.
                        await WaitFrame("hover", t0); break;

                    case "filedialog":
                        FileDialogOpened? fd = null;
                        // This polls up to 300 times at 100 ms intervals, about 30 s, taking the
                        // oldest unanswered file dialog.
                        for (int i = 0; i < 300 && !fileDialogs.TryDequeue(out fd); i++) await Task.Delay(100);
                        if (fd is null) { Log("  no file dialog within 30 s"); break; }
                        FileDialogResult res;
                        // 'cancel' sends no paths. A folder dialog gets the directory created
                        // locally. "staged X" strips the seven characters of "staged " and sends X
                        // as both paths. An open dialog with an existing local file uploads it and
                        // sends the staged path. Anything else sends only the local path.
                        if (arg == "cancel") res = new FileDialogResult(fd.DialogId, null, null, false);
                        else if (fd.Kind == "folder")
                        {
                            Directory.CreateDirectory(arg);
                            res = new FileDialogResult(fd.DialogId, arg, null, true);
                        }
                        else if (words[0] == "staged") res = new FileDialogResult(fd.DialogId, arg[7..], arg[7..], false);
                        else if (fd.Kind == "open" && File.Exists(arg))
                        {
                            string local = arg, staged = await conn.UploadAsync(arg);
                            res = new FileDialogResult(fd.DialogId, local, staged, false);
                        }
                        else res = new FileDialogResult(fd.DialogId, arg, null, false);
                        Log($"  answering file dialog #{fd.DialogId} ({fd.Kind}) local='{res.LocalPath}' staged='{res.StagedPath}'");
                        await conn.SendAsync(res);
                        await WaitFrame("filedialog"); break;

                    case "folderdialog":
                        FolderDialogRequest? fr = null;
                        for (int i = 0; i < 300 && !folderDialogs.TryDequeue(out fr); i++) await Task.Delay(100);
                        if (fr is null) { Log("  no folder dialog within 30 s"); break; }
                        // 'cancel' sends a null path; any other path is created as a directory
                        // first. No frame wait follows.
                        string? loc = arg == "cancel" ? null : arg;
                        if (loc is not null) Directory.CreateDirectory(loc);
                        Log($"  answering folder dialog #{fr.ReqId} local='{loc}'");
                        await conn.SendAsync(new FolderDialogResult(fr.ReqId, loc));
                        break;

                    case "printdialog":
                        PrintDialogRequest? pd = null;
                        for (int i = 0; i < 300 && !printDialogs.TryDequeue(out pd); i++) await Task.Delay(100);
                        if (pd is null) { Log("  no print dialog within 30 s"); break; }
                        Log($"  answering print dialog #{pd.ReqId} with {arg}");
                        // A cancel is answered with fixed values. Any other argument is handed to
                        // PrintService.AutoAnswer to build the reply.
                        await conn.SendAsync(arg == "cancel"
                            ? new PrintDialogResult(pd.ReqId, 0, 0, 1, false, 1, 1, "", null)
                            : PrintService.AutoAnswer(pd, arg));
                        await WaitFrame("printdialog"); break;

                    case "shot":
                        await Task.Delay(300); // lets any pending frames arrive
                        // One PNG is written for each window open at this moment, named
                        // NAME-ID.png.
                        foreach (WindowOpened w in windows.Values) SelfTest.Save(Path.Combine(outDir, $"{arg}-{w.Id}.png"), w.Id, surfaces, Log);
                        break;

                    // Unknown commands are logged and skipped; they do not stop the script.
                    default: Log("  (ignored)"); break;
                }
            }

            double seconds = clock.Elapsed.TotalSeconds;
            long nframes = Interlocked.Read(ref frames) - framesAtStart;
            List<double> lat = latencies.OrderBy(v => v).ToList();
            // p50 is the element at Count/2 of the sorted list: for 10, 20, 30 and 40 ms that is
            // 30. The rate divides by at least 0.1 s, so it never divides by zero.
            Log($"SUMMARY {seconds:F1}s, {nframes} frames ({nframes / Math.Max(seconds, 0.1):F1}/s); response p50 {(lat.Count > 0 ? lat[lat.Count / 2] : 0):F0} ms, " +
                     $"max {(lat.Count > 0 ? lat[^1] : 0):F0} ms, {latencies.Count} measured");
            Log("windows at the end: " + string.Join(" | ", windows.Values.Select(w => $"#{w.Id} {w.Title} ({w.Width}x{w.Height})")));

            // most recently opened toplevel window that hasn't closed
            WindowOpened? NewestWindow() => windows.Values.Where(w => !w.IsPopup).OrderByDescending(w => openedAt.GetValueOrDefault(w.Id)).FirstOrDefault();

            // Polls every 20 ms for up to 100 rounds, about 2 s, until lastFrameTicks is later
            // than the start time. The latency recorded is the span from the start to the frame
            // timestamp read at that poll. If the time runs out, nothing is added to latencies.
            async Task WaitFrame(string what, long since = 0)
            {
                // A zero since means the wait is timed from now; 'hover' passes its own start
                // instead.
                long sent = since != 0 ? since : Stopwatch.GetTimestamp();
                for (int i = 0; i < 100; i++)
                {
                    await Task.Delay(20);
                    if (Interlocked.Read(ref lastFrameTicks) > sent)
                    {
                        double ms = Stopwatch.GetElapsedTime(sent, Interlocked.Read(ref lastFrameTicks)).TotalMilliseconds;
                        latencies.Add(ms);
                        Log($"  {what}: first frame after {ms:F0} ms");
                        return;
                    }
                }
                Log("  " + what + ": no frame within 2 s");
            }
            }

            finally { conn.Dispose(); }
        }
        catch (Exception ex) { Log("EXCEPTION: " + ex); result = 1; }

        // The log is written here after a normal end and after a caught exception.
        File.WriteAllText(Path.Combine(outDir, "script.log"), log.ToString());
        return result;

    }

    /// <summary>
    /// This is how long no window event or frame may arrive before 'until' treats the app as
    /// settled.
    /// </summary>
    private const int UntilQuietMs = 500;

    // decimal, or hex with the 0x prefix ("0x56" is 'v')
    internal static int Num(string s) => s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? int.Parse(s[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture) : int.Parse(s, CultureInfo.InvariantCulture);
}
