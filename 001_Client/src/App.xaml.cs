using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Threading;
using Seamless.Core;

namespace Seamless.Client;

public partial class App : Application
{
    internal const string SingleName = @"Local\Seamless.Client.Main";
    private static Mutex? _single;

    // Where a second instance leaves what it was asked to do, for the one that is
    // already running. The settings folder, because it is per-user and writable.
    private static readonly string OpenRequestPath = Path.Combine(
        Path.GetDirectoryName(ClientConfig.FilePath)!, "open-request.txt");

    // The newcomer gives up its foreground right so the running instance can come
    // to the front. -1 (ASFW_ANY): any process.
    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    public static string? AutoLaunch { get; internal set; }
    public static string? LinkServer { get; internal set; }

    /// <summary>The server an <c>seamless://connect</c> link names, or <c>null</c>
    /// for anything that is not such a link with an address in it.</summary>
    public static string? ServerOfLink(string link)
    {
        if (!Uri.TryCreate(link, UriKind.Absolute, out Uri? uri)
         || !uri.Scheme.Equals("seamless", StringComparison.OrdinalIgnoreCase))
            return null;

        // Https, and nothing else, naming a host, and without a userinfo part.
        return Uri.TryCreate(
            HttpUtility.ParseQueryString(uri.Query)["server"], UriKind.Absolute, out Uri? server)
         && server.Scheme == Uri.UriSchemeHttps
         && string.IsNullOrEmpty(server.UserInfo)
            ? server.GetLeftPart(UriPartial.Authority)
            : null;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        int retentionDays = 14;
        try
        {
            retentionDays = ClientConfig.Load().LogRetentionDays;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        ClientLog.Init(ClientEnvironment.LogLevel, retentionDays);
        Seamless.Shared.ThemeSupport.Start();
        Exit += (_, _) => ClientLog.Dispose();
        DispatcherUnhandledException += (_, ev) => { ClientLog.Error("App", "Unhandled UI exception", ev.Exception); ev.Handled = true; };
        AppDomain.CurrentDomain.UnhandledException += (_, ev) => ClientLog.Error("App", "Fatal exception", ev.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, ev) => { ClientLog.Error("Task", "Unobserved task exception", ev.Exception); ev.SetObserved(); };

        var args = e.Args;

        int local = Array.IndexOf(args, "--local-agent");
        if (local >= 0)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            int port = local + 2 < args.Length && args[local + 1] == "--port" && int.TryParse(args[local + 2], out int p) ? p : WebAccess.LocalAgentPort;
            _ = LocalAgent.RunAsync(port, Dispatcher).ContinueWith(t => Dispatcher.BeginInvoke(() => Shutdown(t.IsFaulted ? 1 : t.Result)), TaskScheduler.Default);
            return;
        }

        // A `seamless:` link; the server it names, if it names a valid one.
        var link = args.FirstOrDefault(a => a.StartsWith("seamless:", StringComparison.OrdinalIgnoreCase));
        if (link != null)
            LinkServer = ServerOfLink(link);

        // --launch: autostart one already-configured app instead of everything
        int l = Array.IndexOf(args, "--launch");
        if (l >= 0 && l + 1 < args.Length) AutoLaunch = args[l + 1];

        // Console self-test (no UI): connect, open app, send typing, print chars received
        int st = Array.IndexOf(args, "--selftest");
        if (st >= 0 && st + 1 < args.Length)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            string bench = st + 2 < args.Length ? args[st + 2] : "Ola mundo, acentos: ação é ótimo! çãõ ÁÉÍ|Segunda linha 0123456789";
            SelfTest.RunAsync(args[st + 1], bench).ContinueWith(t => Dispatcher.BeginInvoke(() => Shutdown(t.IsFaulted ? 1 : t.Result)));
            return;
        }

        // Placement arithmetic only: no pipe to the service, no print, no window.
        int pm = Array.IndexOf(args, "--selftest-placement");
        if (pm >= 0 && pm + 1 < args.Length)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            int rc = SelfTestPlacement.Run(args[pm + 1]);
            Dispatcher.BeginInvoke(new Action(() => Shutdown(rc)));
            return;
        }

        // Print arithmetic self-test, optionally followed by a replayed print job.
        int mt = Array.IndexOf(args, "--selftest-print-math");
        if (mt >= 0 && mt + 1 < args.Length)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            string dir = args[mt + 1];
            Directory.CreateDirectory(dir);
            var sw = new StringWriter();
            int rc = PrintService.SelfTestMath(s => sw.WriteLine(s));
            // Optional: a replayed print job, when its numbers are given.
            if (mt + 7 < args.Length)
            {
                try
                {
                    PrintService.OutputOverride = Path.Combine(dir, "replay.pdf");
                    int I(int k) => int.Parse(args[mt + k], System.Globalization.CultureInfo.InvariantCulture);
                    PrintService.PrintJob(new PrintJobReady("Microsoft Print to PDF", null, "", "replay", 1,
                        I(3), I(4), I(5), I(5), 0, 0, I(6), I(7)), args[mt + 2]);
                    sw.WriteLine("replay ok -> " + PrintService.OutputOverride + ": " + PrintService.LastTiming);
                }
                catch (Exception ex) { sw.WriteLine("replay FAILED: " + ex.Message); rc = 1; }
            }
            File.WriteAllText(Path.Combine(dir, "print-math.log"), sw.ToString());
            Dispatcher.BeginInvoke(new Action(() => Shutdown(rc)));
            return;
        }

        // Print properties self-test, logged to the given folder.
        int pp = Array.IndexOf(args, "--selftest-printprops");
        if (pp >= 0 && pp + 1 < args.Length)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            string dir = args[pp + 1];
            Directory.CreateDirectory(dir);
            var sw = new StringWriter();
            int rc = PrintService.SelfTestProperties(s => sw.WriteLine(s));
            File.WriteAllText(Path.Combine(dir, "printprops.log"), sw.ToString());
            Dispatcher.BeginInvoke(new Action(() => Shutdown(rc)));
            return;
        }

        // Window visibility + frame watcher
        int wt = Array.IndexOf(args, "--selftest-watch");
        if (wt >= 0 && wt + 2 < args.Length)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            int pace = wt + 3 < args.Length && int.TryParse(args[wt + 3], out int p) ? p : 0;
            SelfTest.WatchAsync(args[wt + 1], int.Parse(args[wt + 2], System.Globalization.CultureInfo.InvariantCulture), pace)
                .ContinueWith(t => Dispatcher.BeginInvoke(() => Shutdown(t.IsFaulted ? 1 : t.Result)));
            return;
        }

        // Hold a session for the given time.
        int hd = Array.IndexOf(args, "--selftest-hold");
        if (hd >= 0 && hd + 2 < args.Length)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            SelfTest.HoldAsync(args[hd + 1], int.Parse(args[hd + 2], System.Globalization.CultureInfo.InvariantCulture))
                .ContinueWith(t => Dispatcher.BeginInvoke(() => Shutdown(t.IsFaulted ? 1 : t.Result)));
            return;
        }

        // GUI latency harness: start a remote app, enter text, log timings, exit with results
        int da = Array.IndexOf(args, "--selftest-app");
        if (da >= 0 && da + 2 < args.Length)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            int seconds = da + 3 < args.Length && int.TryParse(args[da + 3], out int s) ? s : 40;
            SelfTest.AppAsync(args[da + 1], args[da + 2], seconds).ContinueWith(t => Dispatcher.BeginInvoke(() => Shutdown(t.IsFaulted ? 1 : t.Result)));
            return;
        }

        // Scripted self-test against a remote app.
        int sc = Array.IndexOf(args, "--selftest-script");
        if (sc >= 0 && sc + 3 < args.Length)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            SelfTestScript.RunAsync(args[sc + 1], args[sc + 2], args[sc + 3])
                .ContinueWith(t => Dispatcher.BeginInvoke(() => Shutdown(t.IsFaulted ? 1 : t.Result)));
            return;
        }

        // Latency self-test against a remote app at a given resolution.
        int lt = Array.IndexOf(args, "--selftest-latency");
        if (lt >= 0 && lt + 1 < args.Length)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            string exe = lt + 2 < args.Length ? args[lt + 2] : "notepad";
            string res = lt + 3 < args.Length ? args[lt + 3] : "1920x1040";
            SelfTestLatency.RunAsync(args[lt + 1], exe, res).ContinueWith(t => Dispatcher.BeginInvoke(() => Shutdown(t.IsFaulted ? 1 : t.Result)));
            return;
        }

        // Flicker self-test against a remote app.
        int fc = Array.IndexOf(args, "--selftest-flicker");
        if (fc >= 0 && fc + 1 < args.Length)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            string exe = fc + 2 < args.Length ? args[fc + 2] : "notepad";
            SelfTestFlicker.RunAsync(args[fc + 1], exe).ContinueWith(t => Dispatcher.BeginInvoke(() => Shutdown(t.IsFaulted ? 1 : t.Result)));
            return;
        }

        // Dialog self-test against a remote app.
        int dl = Array.IndexOf(args, "--selftest-dialog-app");
        if (dl >= 0 && dl + 2 < args.Length)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            int seconds = dl + 3 < args.Length && int.TryParse(args[dl + 3], out int s) ? s : 40;
            SelfTestDialogs.RunAsync(args[dl + 1], args[dl + 2], seconds).ContinueWith(t => Dispatcher.BeginInvoke(() => Shutdown(t.IsFaulted ? 1 : t.Result)));
            return;
        }

        // Control round-trip self-test against a remote app.
        int cb = Array.IndexOf(args, "--selftest-combo-app");
        if (cb >= 0 && cb + 2 < args.Length)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            SelfTestCombo.RunAsync(args[cb + 1], args[cb+2]).ContinueWith(t => Dispatcher.BeginInvoke(() => Shutdown(t.IsFaulted ? 1 : t.Result)));
            return;
        }

        // One client per session: a newcomer hands its request to the running copy
        // through a file and asks it to come to the front.
        _single = new Mutex(true, SingleName, out bool created);

        var showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, SingleName + ".Show");
        if (!created)
        {
            try
            {
                File.WriteAllLines(OpenRequestPath, new[] { LinkServer ?? "", AutoLaunch ?? "" });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ClientLog.Error("App", "Could not hand the request to the running client", ex);
            }
            AllowSetForegroundWindow(-1);
            showSignal.Set();
            ClientLog.Info("App", $"Another client is already running in this session: brought it to the front (server={LinkServer ?? "-"}, app={AutoLaunch ?? "-"})");
            Shutdown();
            return;
        }

        base.OnStartup(e);

        var main = new MainWindow();
        MainWindow = main;
        main.Show();

        // Each signal from a newcomer opens what it left in the request file.
        if (created)
            new Thread(() => { while (showSignal.WaitOne()) Dispatcher.BeginInvoke(() => main.OpenRequest(TakeOpenRequest())); })
            { IsBackground = true, Name = "single-instance" }.Start();
    }

    /// <summary>What a second instance could not do itself, if there was one. Read and
    /// removed here. A missing or unreadable file is simply nothing to do.</summary>
    private static (string? Server, string? AutoLaunch) TakeOpenRequest()
    {
        try
        {
            string[] lines = File.ReadAllLines(OpenRequestPath);
            static string? At(string[] l, int i) => l.Length > i && l[i].Length > 0 ? l[i] : null;
            File.Delete(OpenRequestPath);
            // The server in its own link form, so it gets exactly what a typed link gets.
            string? link = At(lines, 0) is { } server
                ? ServerOfLink("seamless://connect?server=" + Uri.EscapeDataString(server))
                : null;
            return (link, At(lines, 1));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (null, null);
        }
    }
}
