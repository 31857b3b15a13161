/*
 * Connects a client, launches one app on the server, logs every message the client receives, and
 * answers each file dialog the app raises. The message handler and the background tasks it starts
 * fill shared concurrent collections and counters, and the checks read them after a fixed wait.
 * Handlers are attached before ConnectAsync and LaunchAsync, so the events the launch causes reach
 * them. The checks run only after the wait and after pending downloads finish, then the remaining
 * windows are closed and the log is written.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Seamless.Core;

namespace Seamless.Client;

/// <summary>
/// Self-test that drives one application, captures everything the client receives, and
/// verifies it against what the app itself reports. Results go to dialog-app.log in outDir.
/// Returns 0 only if every check passed.
/// </summary>
public static class SelfTestDialogs
{
    /// <summary>
    /// The value of seconds is the whole time the app runs before checking. The value of appId
    /// picks the launched app, is embedded in local file names, and turns on the ownership checks
    /// when it contains "modal".
    /// </summary>
    public static async Task<int> RunAsync(string outDir, string appId, int seconds)
    {
        Directory.CreateDirectory(outDir);
        var localDir = Path.Combine(outDir, "local");
        Directory.CreateDirectory(localDir);
        // The handler and the background tasks all write here, so Note locks on it. It reaches
        // disk only at the end or on the early launch-failure return.
        var log = new StringWriter();
        // Answer tasks increment this concurrently with Check, so every increment goes through
        // Interlocked.
        int fails = 0;

        void Note(string s)
        {
            lock (log) log.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {s}");
        }
        // Records a failure without throwing, so every later check still runs and is logged.
        void Check(bool ok, string what)
        {
            Note((ok ? "PASS: " : "FAIL: ") + what);
            if (!ok) Interlocked.Increment(ref fails);
        }

        try
        {
            var windows = new ConcurrentDictionary<int, WindowOpened>();
            var dialogs = new ConcurrentDictionary<int, FileDialogOpened>();
            var downloads = new ConcurrentBag<string>();
            // Holds window ids in arrival order and keeps closed windows, unlike the windows
            // dictionary. The order check at the end reads it.
            var announced = new List<int>();
            var downloadTasks = new ConcurrentBag<Task>();
            int changes = 0;
            // Only the last save answer's path is kept, so with several save dialogs only the last
            // file is checked.
            string? savedLocal = null;
            int saves = 0, opens = 0;

            using var conn = new Connection(ClientConfig.Load(), null);
            conn.ProtocolError += e => Note("PROTOCOL ERROR: " + e);

            conn.MessageReceived += m =>
            {
                switch (m)
                {
                    case WindowOpened w:
                        windows[w.Id] = w;
                        // A repeated WindowOpened overwrites the dictionary entry but adds a
                        // second entry here. IndexOf later uses the first one.
                        lock (announced) announced.Add(w.Id);
                        Note($"window opened id={w.Id} popup={w.IsPopup} parent={w.Parent} '{w.Title}' {w.Width}x{w.Height} at {w.ScreenX},{w.ScreenY}");
                        break;
                    case WindowClosed c:
                        windows.TryRemove(c.Id, out _);
                        Note($"window closed id={c.Id}");
                        break;
                    case ServerNotice n:
                        Note("NOTICE: " + n.Text);
                        break;
                    case FileDialogOpened d:
                        dialogs[d.DialogId] = d;
                        Note($"EVENT file dialog id={d.DialogId} parent={d.Parent} kind={d.Kind} title='{d.Title}' name='{d.SuggestedName}' filters=[{string.Join(" | ", d.Filters)}]");
                        // The dialog is answered on a separate task so the handler returns at
                        // once. Errors are counted in the catch because nobody awaits this task.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                if (d.Kind == "save")
                                {
                                    // Increment returns the new count, so the first save gives
                                    // saved-<appId>-1.txt. Deleting it first means the later
                                    // existence check only passes for a file written during this
                                    // run.
                                    savedLocal = Path.Combine(localDir, $"saved-{appId}-{Interlocked.Increment(ref saves)}.txt");
                                    File.Delete(savedLocal);
                                    Note($"answering save with local path {savedLocal}");
                                    await conn.SendAsync(new FileDialogResult(d.DialogId, savedLocal, null, false));
                                }
                                else
                                {
                                    var local = Path.Combine(localDir, $"to-open-{appId}-{Interlocked.Increment(ref opens)}.txt");
                                    File.WriteAllText(local, "Arquivo local aberto no servidor: ação ✓");
                                    // An open dialog needs the file on the server, so it is
                                    // uploaded first. The result carries both the local path and
                                    // the staged path that UploadAsync returned.
                                    var stagedPath = await conn.UploadAsync(local);
                                    Note($"answering open with local {local}, uploaded to {stagedPath}");
                                    await conn.SendAsync(new FileDialogResult(d.DialogId, local, stagedPath, false));
                                }
                            }
                            catch (Exception e)
                            {
                                Note($"answer FAILED: {e.Message}");
                                Interlocked.Increment(ref fails);
                            }
                        });
                        break;
                    case FileChanged f:
                        Interlocked.Increment(ref changes);
                        Note($"EVENT file changed: {f.StagedPath} -> {f.LocalPath} ({f.Size} bytes)");
                        // Keep the download task so the checks can wait for it.
                        downloadTasks.Add(Task.Run(async () =>
                        {
                            try
                            {
                                // The file is written to the local path the server reports, for
                                // example the savedLocal answer. This is how the save checks find
                                // content. A failed download is only noted, and it then shows up
                                // as failed existence or content checks.
                                await conn.DownloadAsync(f.StagedPath, f.LocalPath);
                                downloads.Add(f.LocalPath);
                                Note($"downloaded to local path {f.LocalPath}");
                            }
                            catch (Exception e) { Note($"download FAILED: {e.Message}"); }
                        }));
                        break;
                }
            };

            await conn.ConnectAsync();
            await Task.Delay(1500);

            var launch = await conn.LaunchAsync(appId);
            Note($"launch '{appId}' ok={launch.Ok} pid={launch.Pid} error={launch.Error}");
            // The method returns 1 without running checks or closing windows, even though fails is
            // still 0.
            if (!launch.Ok)
            {
                File.WriteAllText(Path.Combine(outDir, "dialog-app.log"), log.ToString());
                return 1;
            }

            await Task.Delay(TimeSpan.FromSeconds(seconds));

            // Downloads run off the reader task, so the observations below would race them.
            try { await Task.WhenAll(downloadTasks); } catch { }

            Check(saves >= 1, $"save dialog event reached the client ({saves})");
            Check(opens >= 1, $"open dialog event reached the client ({opens})");
            // A dialog id that is also a key in windows was mirrored as a window. Closed windows
            // are no longer in windows, so a mirrored dialog that already closed is not caught
            // here.
            var mirroredDialogs = dialogs.Keys.Where(windows.ContainsKey).ToList();
            Check(mirroredDialogs.Count == 0, mirroredDialogs.Count == 0
                ? "file dialogs were hidden (never mirrored as a window)"
                : "file dialog also mirrored as a window: " + string.Join(",", mirroredDialogs));

            if (savedLocal != null)
            {
                Check(File.Exists(savedLocal), "saved file exists on the local PC");
                if (File.Exists(savedLocal))
                {
                    var content = File.ReadAllText(savedLocal);
                    Note("local file content=[" + content.Replace("\r", "").Replace("\n", " / ") + "]");
                    // Both markers must be in the last downloaded version, so the second save has
                    // to have replaced the first one locally.
                    Check(content.Contains("ação é ótimo"), "content and accents preserved");
                    Check(content.Contains("[REGRAVADO]"), "second save (same dialog, no new dialog) synchronized back");
                }
            }
            // The checks above pass with any count of one or more. This one fails if a dialog came
            // twice.
            Check(saves == 1 && opens == 1, $"exactly one save and one open dialog (saves={saves}, opens={opens})");

            // Popups are left out, and sorting by id makes the log order and the FirstOrDefault
            // picks below deterministic.
            var normalWindows = windows.Values.Where(w => !w.IsPopup).OrderBy(w => w.Id).ToList();
            foreach (var w in normalWindows)
                Note($"normal window id={w.Id} parent={w.Parent} '{w.Title}'");

            // The modal fixture opens three nested windows: each one owns the previous one.
            if (appId.Contains("modal", StringComparison.Ordinal))
            {
                // When several titles share a prefix, the lowest id wins.
                var main = normalWindows.FirstOrDefault(w => w.Title.StartsWith("DT Principal", StringComparison.Ordinal));
                var m1 = normalWindows.FirstOrDefault(w => w.Title.StartsWith("DT Modal1", StringComparison.Ordinal));
                var m2 = normalWindows.FirstOrDefault(w => w.Title.StartsWith("DT Modal2", StringComparison.Ordinal));
                Check(main != null && m1 != null && m2 != null, "main, modal1 and modal2 windows were mirrored");
                if (main != null && m1 != null && m2 != null)
                {
                    Check(main.Parent == 0, $"main has no owner (parent={main.Parent})");
                    Check(m1.Parent == main.Id, $"modal1 owner is main (parent={m1.Parent}, main={main.Id})");
                    Check(m2.Parent == m1.Id, $"modal2 owner is modal1, the last disabled window (parent={m2.Parent}, modal1={m1.Id})");
                    // All returns true when there are no dialogs. That case is caught by the open
                    // and save count checks instead.
                    Check(dialogs.Values.All(d => d.Parent == m2.Id), "file dialog parent is modal2 (" + string.Join(",", dialogs.Values.Select(d => d.Parent)) + ")");

                    List<int> order;
                    lock (announced) order = announced.ToList();
                    // For example, with announced [5,7,9], main=5, modal1=7 and modal2=9 give
                    // indexes 0<1<2, so the check passes. If modal1 came first, 1<0 would fail.
                    Check(order.IndexOf(main.Id) < order.IndexOf(m1.Id) && order.IndexOf(m1.Id) < order.IndexOf(m2.Id),
                        "owners are announced before the windows they own (announcement order)");
                }
            }

            // Close what stayed open.
            foreach (var w in windows.Values.ToList())
                await conn.SendAsync(new CloseRequest(w.Id));
            // The wait lets WindowClosed messages shrink the windows dictionary. The remaining
            // count is only logged, not checked.
            await Task.Delay(1500);
            Note($"windows still open after close: {windows.Count}");
        }
        catch (Exception e)
        {
            // An exception ends the remaining checks and counts as one failure, and the log is
            // still written below.
            Note("EXCEPTION: " + e);
            Interlocked.Increment(ref fails);
        }

        Note(fails == 0 ? "RESULT: ALL PASS" : $"RESULT: {fails} FAILED");
        File.WriteAllText(Path.Combine(outDir, "dialog-app.log"), log.ToString());
        return fails == 0 ? 0 : 1;
    }
}
