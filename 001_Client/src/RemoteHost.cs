using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using Seamless.Core;
using Application = System.Windows.Application;

namespace Seamless.Client;

/// <summary>
/// Receives messages and applies them to the desktop: one window per window of the
/// remote desktop, a taskbar button, and dialogs and dropdowns that open on top of
/// their owner.
/// </summary>
public sealed class RemoteHost : IDisposable
{
    private readonly Connection _conn;
    private readonly Dispatcher _ui;
    private readonly ComService _com;
    /// <summary>
    /// Keyed by the server's window id, which stays the same across a reconnection.
    /// </summary>
    private readonly Dictionary<int, RemoteWindow> _windows = [];
    /// <summary>
    /// Kept so windows opened later start with the current remote cursor.
    /// </summary>
    private Cursor _cursor = Cursors.Arrow;
    /// <summary>Whether the applications fill the screen. Set from the environment or the
    /// stored settings, and then to what the settings say when they change.</summary>
    private string _fullscreen = ClientEnvironment.Fullscreen ?? ClientConfig.Load().Fullscreen;
    /// <summary>
    /// File dialogs being handled or recently answered. A dialog announced again after
    /// a reconnection is not shown a second time.
    /// </summary>
    private readonly Dictionary<int, DateTime> _fileDialogs = [];
    private readonly HashSet<int> _printDialogs = [];
    private readonly HashSet<int> _properties = [];
    /// <summary>
    /// True from the loss of the link until Resume. It gates the reconnecting text.
    /// </summary>
    private bool _offline;
    /// <summary>
    /// Windows to recover after the reconnection that have not been announced again yet:
    /// the windows that existed before the interruption. What is not announced again
    /// is closed.
    /// </summary>
    private HashSet<int>? _awaitingAgain;
    private DispatcherTimer? _syncFallback;
    /// <summary>Print jobs already printed or printing, so a job announced again is not printed twice.</summary>
    private readonly HashSet<string> _jobs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Files being copied, so the same file is not copied twice at once
    /// when it changes twice quickly.
    /// </summary>
    private readonly HashSet<string> _pulls = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Last version sent of each file being copied, copied when the running copy ends.</summary>
    private readonly Dictionary<string, FileChanged> _pullAgain = new(StringComparer.OrdinalIgnoreCase);
    private readonly DispatcherTimer _metricsTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private ConnectionMetrics? _lastMetrics;
    private long _lastMetricsAt;
    /// <summary>What the metrics bar shows for printing and files.</summary>
    private readonly Activity _print = new("Nenhuma impressão nesta sessão. A impressão usa as impressoras deste computador.");
    private readonly Activity _files = new("Nenhum arquivo copiado nesta sessão. Abrir e Salvar usam os discos deste computador.");

    /// <summary>
    /// A kind of work done on this PC for the server (printing, opening or saving a file),
    /// shown as busy in the bar while it runs.
    /// </summary>
    private sealed class Activity
    {
        public int Busy;
        public RemoteWindow.Light Last;
        public string Tip;

        public Activity(string idle) => Tip = idle;
        public void Begin() => Busy++;
        public void End(bool ok, string tip)
        {
            // Busy never goes below zero, even if End or Cancel is called more often than Begin.
            Busy = Math.Max(0, Busy - 1);
            Last = ok ? RemoteWindow.Light.Ok : RemoteWindow.Light.Error;
            // The tip carries the local time the task ended.
            Tip = $"{tip} ({DateTime.Now:HH:mm:ss})";
        }

        /// <summary>
        /// The task was interrupted by the loss of the connection: it runs again after the
        /// reconnection, so it is not shown as a failure.
        /// </summary>
        public void Cancel() => Busy = Math.Max(0, Busy - 1);

        /// <summary>Busy while at work, otherwise the light of the last completed task.</summary>
        public RemoteWindow.Light Level => Busy > 0 ? RemoteWindow.Light.Busy : Last;
    }
    public event Action<string>? Notice;
    /// <summary>
    /// After a reconnection: whether every window came back, and the message to show
    /// the user about it.
    /// </summary>
    public event Action<bool, string>? Resynced;
    /// <summary>
    /// The server has announced that it read the permissions again (after they were
    /// saved in the manager): the applications are read again to refresh the icons and
    /// lists of applications.
    /// </summary>
    public event Action? PermissionsChanged;

    public RemoteHost(Connection conn, Dispatcher ui)
    {
        _conn = conn;
        _ui = ui;
        _com = new ComService(conn.SendAsync);
        // The metrics bar: the timer always runs, since the bar can be shown again from
        // the context menu.
        RemoteWindow.MetricsOn = ClientConfig.Load().ShowMetrics;
        RemoteWindow.MetricsToggleRequested += SetMetrics;
        _metricsTimer.Tick += (_, _) =>
        {
            // During a reconnection each tick also refreshes the elapsed time and attempt shown in
            // the windows, not only the bar.
            if (_offline && _conn.Status.State == LinkState.Reconnecting)
            { ShowReconnecting(_conn.Status); return; }
            UpdateMetrics();
        };
        _metricsTimer.Start();
        conn.MessageReceived += m =>
        {
            // Messages the COM service takes are handled on the thread that received them.
            // Everything else goes to the UI thread, where the windows live.
            if (!_com.Handle(m))
                _ui.BeginInvoke(() => Handle(m));
        };
        conn.FrameReceived += OnFrame;
        conn.ScrollFrames = true;
        // Link events arrive off the UI thread, so they are marshalled there before touching the
        // windows.
        conn.LinkLost += reason => _ui.BeginInvoke(() => GoOffline(reason));
        conn.Resumed += hello => _ui.BeginInvoke(() => Resume(hello));
        conn.StatusChanged += s => { if (s.State == LinkState.Reconnecting)
            _ui.BeginInvoke(() => ShowReconnecting(s)); };
    }

    public void Dispose()
    {
        _metricsTimer.Stop();
        RemoteWindow.MetricsToggleRequested -= SetMetrics;
        _com.Dispose();
    }

    /// <summary>
    /// Applies settings changed while connected. A value given by the environment
    /// takes precedence over the stored one.
    /// </summary>
    public void ApplySettings(ClientConfig cfg)
    {
        if (ClientEnvironment.Fullscreen is null) _fullscreen = cfg.Fullscreen;
        if (ClientEnvironment.Scale is null) RemoteWindow.ZoomFixed = RemoteWindow.ParseZoom(cfg.Scale);
        // Fullscreen and zoom are applied first. The return only skips the metrics work when the
        // bar visibility did not change.
        if (RemoteWindow.MetricsOn == cfg.ShowMetrics) return;
        RemoteWindow.MetricsOn = cfg.ShowMetrics;
        foreach (var w in _windows.Values) w.SetMetricsVisible(cfg.ShowMetrics);
        UpdateMetrics();
    }

    /// <summary>The user showed or hid the metrics bar from a window: applies it to all and remembers it.</summary>
    private void SetMetrics(bool on)
    {
        RemoteWindow.MetricsOn = on;
        foreach (var w in _windows.Values) w.SetMetricsVisible(on);
        // When the environment manages the connection, the choice applies now but is not stored.
        if (!ClientEnvironment.ManagesConnection)
        {
            var cfg = ClientConfig.Load();
            cfg.ShowMetrics = on;
            try { cfg.Save(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                ClientLog.Error("Config", "Could not remember the metrics bar choice in " + ClientConfig.FilePath, e);
                Notice?.Invoke("A escolha da barra de métricas vale agora, mas não foi salva (" + Ui.Friendly(e) + ").");
            }
        }
        ClientLog.Info("App", "Connection metrics bar " + (on ? "shown" : "hidden"));
        UpdateMetrics();
    }

    /// <summary>Refreshes the metrics bar of every window: latency, server, frame rate, traffic and compression.</summary>
    private void UpdateMetrics()
    {
        var now = _conn.Metrics();
        long at = Stopwatch.GetTimestamp();
        // The first call has no previous sample, so it uses 1 s and prev equals now, which gives
        // zero traffic. After that the interval is floored at 0.2 s so a tick right after another
        // cannot inflate the rates: 100 KB over 0.05 s is counted over 0.2 s as 500.0 KB/s.
        double secs = _lastMetricsAt != 0 ? Math.Max(0.2, Stopwatch.GetElapsedTime(_lastMetricsAt, at).TotalSeconds) : 1;
        var prev = _lastMetrics ?? now;
        _lastMetrics = now;
        _lastMetricsAt = at;
        if (!RemoteWindow.MetricsOn)
        {
            // Frame counters are taken even when the bar is hidden. When the bar is shown again,
            // the fps reflects only the last interval.
            foreach (var w in _windows.Values) w.TakeFrames();
            return;
        }

        string latency = now.LatencyMs >= 0 ? $"{now.LatencyMs} ms" : "sem conexão";
        string mode = now.Mode switch
        {
            "isolated" => "sessão isolada",
            "shared" => "área compartilhada",
            _ => "",
        };
        string server = now.Server + (now.ServerIp is { } ip ? " (" + ip + ")" : "") + " · TLS" + (mode.Length > 0 ? " · " + mode : "");
        string traffic = "↓ " + Rate((now.BytesIn - prev.BytesIn) / secs) + "  ↑ " + Rate((now.BytesOut - prev.BytesOut) / secs);
        // The ratio is image bytes over bytes on the wire, guarded against a zero divisor. For
        // example, 40 MB of image in 2 MB gives "20:1".
        string screen = now.FrameWire > 0 ? $"tela {now.FrameCodec} {(double)now.FrameRaw / now.FrameWire:0}:1" : "tela —";
        string files = now.FileZstd ? "arquivos zstd" : "arquivos sem compressão";
        string tip = $"Latência (ida e volta de um ping): {latency}\nServidor: {server}\nTráfego total: recebido {Size(now.BytesIn)}, enviado {Size(now.BytesOut)}\n"
                   + $"Tela: {(now.FrameWire > 0 ? $"{now.FrameCodec}, {Size(now.FrameRaw)} de imagem em {Size(now.FrameWire)} pela rede" : "nenhum quadro ainda")}\n"
                   + $"Impressão e arquivos: {(now.FileZstd ? "compressão zstd" : "sem compressão (servidor antigo ou desligada)")}\n"
                   + "Clique com o botão direito na barra de título para ocultar.";
        var indicators = Indicators(now);
        foreach (var w in _windows.Values)
        {
            int frames = w.TakeFrames();
            if (!w.HasMetricsBar) continue;
            w.SetMetricsText($"{latency}   │   {server}   │   {frames / secs:0} fps   │   {traffic}   │   {screen} · {files}", tip);
            w.SetIndicators(indicators);
        }

        // Example: 1536 bytes/s gives "1.5 KB/s", and 3 145 728 bytes/s gives "3.0 MB/s".
        static string Rate(double bytesPerSecond) =>
            bytesPerSecond >= 1024 * 1024 ? $"{bytesPerSecond / (1024 * 1024):0.0} MB/s" : $"{bytesPerSecond / 1024:0.0} KB/s";

        // Example: 1 610 612 736 bytes gives "1.50 GB", and 2 621 440 bytes gives "2.5 MB".
        static string Size(long bytes) =>
            bytes >= 1024L * 1024 * 1024 ? $"{bytes / (1024.0 * 1024 * 1024):0.00} GB"
            : bytes >= 1024L * 1024 ? $"{bytes / (1024.0 * 1024):0.0} MB"
            : $"{bytes / 1024.0:0.0} KB";
    }

    /// <summary>
    /// The lights of the bar: the connection, printing, files and serial ports. While the
    /// link is down the work lights are held as paused.
    /// </summary>
    private List<RemoteWindow.Indicator> Indicators(ConnectionMetrics m)
    {
        var link = _conn.Status;
        // The first matching arm wins, so a silence over 3 s shows Instável even with low latency.
        // A negative latency means no measurement and falls to the plain Conectado arm. The
        // silence is shown in whole seconds: 4500 ms gives "4 s".
        var (netLight, netLabel, netTip) = link.State switch
        {
            LinkState.Online when link.SilentMs > 3000 =>
                (RemoteWindow.Light.Warn, "Instável", $"O servidor não responde há {link.SilentMs / 1000} s."),
            LinkState.Online when m.LatencyMs is >= 0 and < 150 =>
                (RemoteWindow.Light.Ok, "Conectado", $"Conectado ao servidor, latência {m.LatencyMs} ms."),
            LinkState.Online when m.LatencyMs >= 150 =>
                (RemoteWindow.Light.Warn, "Lento", $"Conectado, mas a rede está lenta: {m.LatencyMs} ms de latência."),
            LinkState.Online =>
                (RemoteWindow.Light.Ok, "Conectado", "Conectado ao servidor."),
            LinkState.Connecting or LinkState.Reconnecting =>
                (RemoteWindow.Light.Busy, "Reconectando", "Conexão perdida: tentando reconectar a cada segundo."),
            _ => (RemoteWindow.Light.Error, "Desconectado", "Sem conexão com o servidor." + (link.Detail is { } detail ? " " + detail : "")),
        };
        bool online = link.State == LinkState.Online;
        // While the link is not online, any light other than Idle is shown as Warn. Idle stays
        // Idle so unused features do not look paused.
        RemoteWindow.Light Gate(RemoteWindow.Light light) => !online && light != RemoteWindow.Light.Idle ? RemoteWindow.Light.Warn : light;
        string Paused(string tip) => online ? tip : "Pausado até a conexão voltar. " + tip;

        string comError = _com.LastError ?? "";
        int ports = _com.OpenPorts;
        var (comLight, comTip) = ports > 0
            ? (RemoteWindow.Light.Ok, $"{ports} porta(s) serial deste computador em uso por aplicativos do servidor.")
            : comError.Length > 0
                ? (RemoteWindow.Light.Error, "Última falha na porta serial: " + comError)
                : (RemoteWindow.Light.Idle, "Nenhuma porta serial (COM) em uso. Os aplicativos podem usar as portas COM deste computador.");
        return
        [
            new RemoteWindow.Indicator("net", "\uE703", netLabel, netLight, netTip),
            new RemoteWindow.Indicator("print", "\uE749", "Impressão", Gate(_print.Level), Paused(_print.Busy > 0 ? "Imprimindo…" : _print.Tip)),
            new RemoteWindow.Indicator("files", "\uE8B7", "Arquivos", Gate(_files.Level), Paused(_files.Busy > 0 ? "Copiando arquivo…" : _files.Tip)),
            new RemoteWindow.Indicator("com", "\uE88E", "COM", Gate(comLight), Paused(comTip)),
        ];
    }

    /// <summary>
    /// Frame groups received off the UI thread, waiting to be applied there. Each pixel
    /// array comes from the shared pool and goes back to it once applied.
    /// </summary>
    private readonly ConcurrentQueue<(FrameHeader, byte[])[]> _frames = new();
    /// <summary>
    /// Fragments of the group being gathered, used only by OnFrame.
    /// </summary>
    private readonly List<(FrameHeader, byte[])> _group = [];
    /// <summary>
    /// The most fragments a group may gather. A fragment that asks for more is held until
    /// the last one arrives; if that one was lost (the link dropped, the server restarted),
    /// the group is closed here instead of waiting forever.
    /// </summary>
    private const int MaxGroup = 64;
    /// <summary>Text shown in every window when the connection is lost.</summary>
    private const string LostText = "Conexão perdida. Tentando reconectar…";
    /// <summary>
    /// 1 while a drain is queued on the dispatcher, 0 otherwise. It is changed only through
    /// Interlocked and Volatile.
    /// </summary>
    private int _drainScheduled;

    private void OnFrame(FrameHeader h, byte[] px)
    {
        // A fragment that asks for continuation is kept until the last one arrives; a
        // single fragment (the common case) goes on its own.
        if (h.More && _group.Count < MaxGroup)
        { _group.Add((h, px)); return; }
        _group.Add((h, px));
        // The group is copied into its own array because _group is cleared and reused for the next
        // group right after this.
        _frames.Enqueue([.. _group]);
        _group.Clear();

        // Only one drain is queued at a time: the flag goes from 0 to 1 here and back to 0 at the
        // start of DrainFrames. Frames that arrive while a drain is queued are picked up by that
        // same pass.
        if (Interlocked.Exchange(ref _drainScheduled, 1) == 0)
            _ui.BeginInvoke(DispatcherPriority.Send, DrainFrames);
    }

    /// <summary>
    /// Applies all the frames pending on the UI thread. A single pass, no matter how many
    /// frames arrived since the last, keeps frames from piling up in the dispatcher queue
    /// under load.
    /// </summary>
    private void DrainFrames()
    {
        // The flag is reset before the queue is read, not after. A group enqueued during this pass
        // then schedules a new pass instead of waiting in the queue with nothing scheduled to
        // apply it.
        Volatile.Write(ref _drainScheduled, 0);
        long t0 = Stopwatch.GetTimestamp();
        int n = 0;
        while (_frames.TryDequeue(out var group))
        {
            foreach (var (h, px) in group)
            {
                n++;
                if (_windows.TryGetValue(h.Id, out var w))
                {
                    w.ApplyFrame(h, px);
                    // A popup is placed again after every frame and change, because what it shows
                    // and its anchor can move.
                    if (w.IsPopup) w.PlacePopup(PopupAnchor(w));
                }
                // The pixel array goes back to the pool whether or not a window still exists for
                // the id. Frames for a window closed meanwhile are dropped here without leaking
                // the rented array.
                ArrayPool<byte>.Shared.Return(px);
            }
        }
        _uiTicks += Stopwatch.GetTimestamp() - t0;
        _uiFrames += n;
        ReportUiStats();
    }

    // Time spent on the UI thread applying frames, logged every few seconds for diagnosing
    // delays on the client.
    private long _uiTicks, _uiFrames;
    private long _uiReportAt = Stopwatch.GetTimestamp();
    /// <summary>Activation order of the windows, most recent last.</summary>
    private readonly List<RemoteWindow> _activation = [];

    private void ReportUiStats()
    {
        long now = Stopwatch.GetTimestamp();
        // Stats are logged at most every 5 seconds. The frame count check keeps the per-frame
        // average from dividing by zero.
        if (now - _uiReportAt < Stopwatch.Frequency * 5) return;
        if (_uiFrames > 0)
            ClientLog.Debug("Frames", string.Create(CultureInfo.InvariantCulture, $"{_uiFrames} frames applied in {_uiTicks * 1000.0 / Stopwatch.Frequency:F1} ms on the UI thread ({_uiTicks * 1000.0 / Stopwatch.Frequency / _uiFrames:F2} ms/frame)"));
        _uiTicks = _uiFrames = 0;
        _uiReportAt = now;
    }

    /// <summary>How many windows exist on the desktop, to know if it got empty.</summary>
    public int WindowCount => _windows.Values.Count(w => !w.IsPopup);

    /// <summary>The server ended: closes all the windows without reporting back.</summary>
    public void CloseAll()
    {
        foreach (var w in _windows.Values.ToArray()) w.CloseFromRemote();
        _windows.Clear();
        _syncFallback?.Stop();
        _awaitingAgain = null;
    }

    /// <summary>The link got lost: the windows wait frozen for the reconnection, the popups close.</summary>
    private void GoOffline(string reason)
    {
        _offline = true;
        _syncFallback?.Stop();
        _awaitingAgain = null;
        // A copy is taken because popups are removed from _windows inside the loop.
        foreach (var (id, w) in _windows.Where(kv => kv.Value.IsPopup).ToArray())
        { _windows.Remove(id); w.CloseFromRemote(); }
        // Frames from before the loss are discarded; their pixel arrays go back to the pool.
        while (_frames.TryDequeue(out var group))
            foreach (var (_, px) in group) ArrayPool<byte>.Shared.Return(px);
        foreach (var w in _windows.Values)
            w.SetOffline(LostText + "\n\nNão feche esta janela. Quando a conexão voltar, o aplicativo continua de onde parou, se ainda estiver aberto no servidor.");
        // Counted after the popups were removed, so only the frozen windows are reported.
        ClientLog.Warn("Net", $"Connection lost ({reason}): {WindowCount} window(s) kept frozen until the reconnection");
    }

    /// <summary>
    /// Shows in each window how long the link has been down and which attempt is running,
    /// counted from the loss rather than from the last attempt.
    /// </summary>
    private void ShowReconnecting(LinkStatus s)
    {
        if (!_offline) return;
        // The time is counted from the loss and shown as minutes:seconds. For example, 125 s gives
        // "2:05".
        var gone = s.Since.HasValue ? DateTime.UtcNow - s.Since.Value : TimeSpan.Zero;
        string m = $"{LostText}\nSem conexão há {(int)gone.TotalMinutes}:{gone.Seconds:00} · tentativa {s.Attempt} · verificando a cada segundo"
                 + "\n\nNão feche esta janela. Quando a conexão voltar, o aplicativo continua de onde parou, se ainda estiver aberto no servidor.";
        foreach (var w in _windows.Values) w.SetOffline(m);
        UpdateMetrics();
    }

    /// <summary>
    /// The connection came back. The windows keep their numbers and wait for the server to
    /// announce them again; the windows that are not announced again are closed.
    /// </summary>
    private void Resume(ServerHello? hello)
    {
        _offline = false;
        // Popups were already closed on the loss, so only regular windows are waited for.
        var existing = _windows.Where(kv => !kv.Value.IsPopup).Select(kv => kv.Key).ToHashSet();
        ClientLog.Info("Net", $"Reconnected: applications kept {(hello is null ? "unknown (old server)" : hello.SessionKept.ToString())}; waiting for the server to announce {existing.Count} window(s) again");
        // With no window to recover, _awaitingAgain stays null and a later WindowsSynced ends
        // nothing.
        if (existing.Count == 0) return;
        _awaitingAgain = existing;
        foreach (var id in existing)
            _windows[id].SetOffline("Conexão restabelecida. Restaurando o aplicativo…");
        // A server that greets the client tells when every window was announced again;
        // with an old one, what was not announced after a while is taken as closed.
        if (hello is null)
        {
            // Without a greeting, no WindowsSynced is expected, so after 6 s whatever was not
            // announced again is taken as closed.
            _syncFallback = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            _syncFallback.Tick += (_, _) => { _syncFallback?.Stop(); FinishResync(); };
            _syncFallback.Start();
        }
    }

    /// <summary>Ends the reconnection: the windows that were not announced again are closed.</summary>
    private void FinishResync()
    {
        // Runs once per reconnection. Whichever of WindowsSynced and the fallback timer comes
        // second finds null and returns.
        if (_awaitingAgain is not { } ids) return;
        _awaitingAgain = null;
        var lost = new List<string>();
        foreach (var id in ids)
            if (_windows.Remove(id, out var w)) { lost.Add(w.Title); w.CloseFromRemote(); }
        if (lost.Count == 0)
        {
            ClientLog.Info("Net", "Every window came back after the reconnection");
            Resynced?.Invoke(true, "Conexão restabelecida. Seus aplicativos continuam de onde pararam.");
            return;
        }
        var titles = string.Join(", ", lost.Select(t => "\"" + t + "\""));
        ClientLog.Warn("Net", $"{lost.Count} window(s) no longer exist on the server after the reconnection: {titles}; reason given by the server: {_conn.Hello?.LostReason ?? "none"}");
        // What the message says depends on whether the server lost the session (and why)
        // or only the applications ended during the interruption.
        string why = _conn.Hello switch
        {
            { SessionKept: false } h => "A sua sessão no servidor não existia mais quando a conexão voltou"
                                      + (h.LostReason is { } r ? ". Motivo: " + r + ". " : " (o servidor foi reiniciado ou ficou tempo demais sem conexão). ")
                                      + "Estas janelas foram fechadas: " + titles + ". O que não tinha sido salvo nelas não pôde ser recuperado.",
            _ => "Conexão restabelecida, mas estas janelas não existem mais no servidor "
                                      + "(o aplicativo foi encerrado durante a interrupção): " + titles
                                      + ". O que não tinha sido salvo nelas não pôde ser recuperado.",
        };
        Resynced?.Invoke(false, why);
    }

    private void Handle(Message m)
    {
        switch (m)
        {
            case WindowOpened o: Open(o); break;
            case WindowChanged c: Change(c); break;
            case WindowActivated a: Activated(a); break;
            case WindowClosed d: Closed(d); break;
            case DisplayHeld held: Held(held); break;
            case WindowsSynced: Synced(); break;
            case FileDialogOpened f: _ = ShowFileDialogAsync(f); break;
            case FileChanged f: _ = PullFileAsync(f); break;
            case PrintDialogRequest p: _ = ShowPrintDialogAsync(p); break;
            case FolderDialogRequest fd: _ = ShowFolderDialogAsync(fd); break;
            case PrinterPropertiesRequest pp: _ = ShowPropertiesAsync(pp); break;
            case ServerNotice n: ClientLog.Info("Server", n.Text); Notice?.Invoke(n.Text); break;
            case Seamless.Core.PermissionsChanged: ClientLog.Info("Server", "Permissions changed: reading the applications again"); PermissionsChanged?.Invoke(); break;
            case PrintJobReady job: _ = PrintJobAsync(job); break;
            case RawPrintJobReady rjob: _ = RawJobAsync(rjob); break;
            case PrinterListRequest plr: _ = AnswerPrinterListAsync(plr); break;
            case PrinterCapsRequest pcr: _ = AnswerCapsAsync(pcr); break;
            case MoveSizeStart ms: MoveSize(ms); break;
            case CaretChanged caret: Caret(caret); break;
            case CursorChanged cur: CursorShape(cur); break;
            case ClipboardText ct: CopyToClipboard(ct.Text); break;
        }
    }

    private void Change(WindowChanged c)
    {
        if (!_windows.TryGetValue(c.Id, out var w)) return;
        w.ApplyChange(c);
        if (w.IsPopup) w.PlacePopup(PopupAnchor(w));
    }

    /// <summary>
    /// The server activated a window: brings it forward here, or, if it has not been shown
    /// yet, activates it once it is.
    /// </summary>
    private void Activated(WindowActivated a)
    {
        if (!_windows.TryGetValue(a.Id, out var w)) return;
        // A window not yet revealed cannot be activated, so activation waits until its first frame
        // shows it.
        if (!w.Revealed) { w.ActivateOnReveal(); return; }
        if (!w.IsVisible || w.IsActive) return;
        if (w.WindowState == System.Windows.WindowState.Minimized)
            w.WindowState = System.Windows.WindowState.Normal;
        w.Activate();
    }

    /// <summary>A window closed on the server: closes it here and gives the focus to the last window used.</summary>
    private void Closed(WindowClosed d)
    {
        if (!_windows.Remove(d.Id, out var w)) return;
        // The next window is chosen only when the closing window had the focus and is not a popup.
        // It is chosen before closing, excluding the window itself.
        var next = w.IsActive && !w.IsPopup ? LastActive(w) : null;
        w.CloseFromRemote();
        _activation.Remove(w);
        GiveFocusBack(next);
    }

    /// <summary>The server lost or got back the picture of the session: the windows wait meanwhile.</summary>
    private void Held(DisplayHeld held)
    {
        ClientLog.Warn("Net", held.Held ? "The server lost the picture of the session for a moment: windows held" : "The server has the picture again");
        // Popups are left alone; only regular windows show the held state.
        foreach (var w in _windows.Values.Where(x => !x.IsPopup))
            w.SetOffline(held.Held ? "O servidor perdeu a imagem por um instante. Aguarde…" : null);
    }

    /// <summary>The server announced every window again after the reconnection.</summary>
    private void Synced()
    {
        _syncFallback?.Stop();
        FinishResync();
    }

    /// <summary>The server started moving or sizing a window: the move is done locally.</summary>
    private void MoveSize(MoveSizeStart ms)
    {
        if (_windows.TryGetValue(ms.Id, out var w)) w.StartLocalMoveSize(ms.Hit);
    }

    /// <summary>Places the remote caret in its window.</summary>
    private void Caret(CaretChanged caret)
    {
        if (_windows.TryGetValue(caret.Id, out var w)) w.SetCaret(caret);
    }

    /// <summary>
    /// Writes in the clipboard of this PC a text copied on the server, for Ctrl+V.
    /// </summary>
    private static void CopyToClipboard(string text)
    {
        // Passing true keeps the text on the clipboard after this process exits. Writing fails
        // with an ExternalException while another process holds the clipboard, which is logged,
        // not thrown.
        try { Clipboard.SetDataObject(text, true); }
        catch (System.Runtime.InteropServices.ExternalException e)
        { ClientLog.Warn("Clipboard", "Could not write the copied text", e); }
    }

    private void CursorShape(CursorChanged cur)
    {
        _cursor = Map(cur.Name);
        foreach (var w in _windows.Values) w.SetRemoteCursor(_cursor);
    }

    private void Open(WindowOpened o)
    {
        // A window announced again keeps its number: the same window is refreshed instead
        // of opening another.
        if (_windows.TryGetValue(o.Id, out var again))
        {
            again.Reannounced(o);
            // Announced again after the reconnection: the application came back, the
            // reconnecting screen goes.
            if (_awaitingAgain?.Remove(o.Id) == true) again.SetOffline(null);
            return;
        }
        // Only top-level windows get a taskbar button; windows of an already mirrored
        // window do not, or the taskbar would fill with repeated buttons.
        var onBar = !o.IsPopup && (o.Parent == 0 || !_windows.TryGetValue(o.Parent, out var parentWindow) || parentWindow.IsPopup);
        var win = new RemoteWindow(_conn, o, onBar);
        win.SetRemoteCursor(_cursor);

        if (o.IsPopup)
        {
            // A popup whose parent is not mirrored is anchored to the window that would own a dialog.
            var anchorWin = _windows.TryGetValue(o.Parent, out var parent) ? parent : DialogOwner(o.Parent);
            if (anchorWin?.Id != o.Parent)
                ClientLog.Info("Place", $"Popup {o.Id} '{o.Title}': parent {o.Parent} is not mirrored, anchored to {anchorWin?.Id ?? 0}");
            _windows[o.Id] = win;
            // A popup appears on its first frame without taking the focus.
            win.RevealOnFirstFrame(false, 400);
            win.PlacePopup(anchorWin);
            return;
        }

        // A dialog is owned by its parent window, or else by the window in use, so it
        // opens over it.
        RemoteWindow? anchor = null;
        if (o.Parent != 0 && _windows.TryGetValue(o.Parent, out var p) && !p.IsPopup)
        { win.Owner = p; anchor = p; }
        else if (_windows.Values.Any(w => !w.IsPopup))
        {
            var host = DialogOwner(o.Parent);
            if (host is not null) { win.Owner = host; anchor = host; }
        }

        // Computed before the new window is added, so it does not avoid its own rectangle. Popups
        // are left out.
        var avoid = _windows.Values.Where(w => !w.IsPopup).Select(w => w.OuterRectPx()!.Value).ToList();
        // The main window is passed only when it is visible and not minimized, and 0 otherwise.
        nint selfHwnd = Application.Current?.MainWindow is { IsVisible: true, WindowState: not System.Windows.WindowState.Minimized } me
            ? new WindowInteropHelper(me).Handle
            : 0;
        win.PlaceNormal(anchor, avoid, selfHwnd, _fullscreen);
        _windows[o.Id] = win;
        // Activation order, most recent last: where the focus goes back when a window closes.
        win.Activated += (_, _) => { _activation.Remove(win); _activation.Add(win); };
        win.RevealOnFirstFrame(true, 400);
    }

    /// <summary>
    /// The anchor of a popup: its parent window, or, if that is not mirrored, the window
    /// that owns the popup.
    /// </summary>
    private RemoteWindow? PopupAnchor(RemoteWindow popup) =>
        _windows.TryGetValue(popup.ParentId, out var anchor) ? anchor : popup.Owner as RemoteWindow;

    /// <summary>
    /// The last activated window that is still visible and mirrored, other than
    /// <paramref name="except"/>.
    /// </summary>
    private RemoteWindow? LastActive(RemoteWindow? except = null)
    {
        // Closed, hidden and no longer mirrored windows are pruned here, so the answer is always a
        // live window.
        _activation.RemoveAll(w => !w.IsVisible || !_windows.ContainsValue(w));
        return _activation.LastOrDefault(w => w != except);
    }

    /// <summary>
    /// The window to own a new window or dialog: the parent if it is still visible,
    /// otherwise the active window, the last one used, or the last visible one.
    /// </summary>
    private RemoteWindow? DialogOwner(int parent)
    {
        if (_windows.TryGetValue(parent, out var p) && !p.IsPopup && p.IsVisible) return p;
        var host = _windows.Values.Where(w => !w.IsPopup && w.IsVisible).ToList();
        // Order of preference: the active window, then the last one used, then the last visible
        // one. The result is null when no regular window is visible.
        return host.FirstOrDefault(w => w.IsActive) ?? LastActive() ?? host.LastOrDefault();
    }

    /// <summary>
    /// Gives the focus back to the owner window after a dialog closes, restoring it if it
    /// was minimized.
    /// </summary>
    private static void GiveFocusBack(RemoteWindow? owner)
    {
        if (owner is null || !owner.IsVisible) return;
        if (owner.WindowState == System.Windows.WindowState.Minimized)
            owner.WindowState = System.Windows.WindowState.Normal;
        owner.Activate();
    }

    /// <summary>
    /// Shows a file dialog asked for by the server to the user of this PC, and sends back
    /// what was chosen. A file chosen to open is uploaded to the server; a file chosen to
    /// save is written later, when the server sends it. What the user chooses is granted
    /// for access.
    /// </summary>
    private async Task ShowFileDialogAsync(FileDialogOpened d)
    {
        var now = DateTime.UtcNow;
        // Answered dialogs are forgotten 2 minutes after their answer. Entries holding
        // DateTime.MaxValue mark dialogs still open and never expire. A dialog announced again
        // within 2 minutes of its answer is therefore not shown twice.
        foreach (var old in _fileDialogs.Where(kv => now - kv.Value > TimeSpan.FromMinutes(2) && kv.Value != DateTime.MaxValue).Select(kv => kv.Key).ToList())
            _fileDialogs.Remove(old);
        if (_fileDialogs.ContainsKey(d.DialogId))
        { ClientLog.Info("Files", $"File dialog {d.DialogId} announced again: already being handled"); return; }
        // MaxValue marks the dialog as in progress until the answer time replaces it below.
        _fileDialogs[d.DialogId] = DateTime.MaxValue;

        var owner = DialogOwner(d.Parent);
        string? local = null;
        string? staged = null;
        try
        {
            var filter = BuildFilter(d.Filters);
            if (d.Kind == "folder")
            {
                // A folder is chosen with the folder picker of this PC.
                var fd = new OpenFolderDialog
                {
                    Title = string.IsNullOrWhiteSpace(d.Title) ? "Selecione a pasta" : d.Title,
                    Multiselect = false,
                };
                if (fd.ShowDialog(owner) is true)
                {
                    local = fd.FolderName;
                    LocalFileGrants.GrantFolder(local);
                }
            }
            else if (d.Kind == "open")
            {
                var od = new OpenFileDialog { Title = d.Title, Filter = filter, CheckFileExists = true };
                if (od.ShowDialog(owner) is true)
                {
                    local = od.FileName;
                    LocalFileGrants.Grant(local);
                    _files.Begin();
                    try
                    {
                        staged = await _conn.UploadAsync(local);
                    }
                    catch (Exception e)
                    {
                        _files.End(false, "Falha ao enviar " + local + ": " + Ui.Friendly(e));
                        throw;
                    }
                    _files.End(true, "Último arquivo aberto deste computador: " + local);
                }
            }
            else
            {
                var sd = new SaveFileDialog
                {
                    Title = d.Title,
                    Filter = filter,
                    FileName = d.SuggestedName.IndexOfAny(['*', '?']) >= 0 ? "" : d.SuggestedName,
                    OverwritePrompt = true,
                    AddExtension = true,
                };
                if (sd.ShowDialog(owner) is true)
                {
                    local = sd.FileName;
                    LocalFileGrants.Grant(local);
                }
            }
        }
        catch (Exception e)
        {
            // Both values are cleared, so a failed upload is answered exactly like a cancelled
            // dialog while the warning tells the user why.
            staged = null;
            // Whether the upload or the dialog failed, the user needs to know why nothing was
            // chosen: without this notice, a failed upload looked like a cancelled dialog.
            local = null;
            ClientLog.Warn("Files", "The file dialog failed", e);
            Ui.Warn(owner, "Não foi possível acessar o arquivo: " + Ui.Friendly(e));
        }

        // The answer time starts the 2-minute window during which a repeated announcement is
        // ignored.
        _fileDialogs[d.DialogId] = DateTime.UtcNow;
        GiveFocusBack(owner);
        // An answer is always sent, with nulls when the dialog was cancelled or failed, so the
        // server is not left waiting.
        await _conn.SendAsync(new FileDialogResult(d.DialogId, local, staged, d.Kind == "folder"));
    }

    /// <summary>
    /// Shows a folder dialog asked for by the server to the user of this PC, and sends back
    /// the chosen folder. The folder is granted, so files saved in it can be written.
    /// </summary>
    private async Task ShowFolderDialogAsync(FolderDialogRequest req)
    {
        // Request ids are never removed from this set, so each folder request id is shown at most
        // once for the life of this host.
        if (!_folderDialogs.Add(req.ReqId))
        { ClientLog.Info("Files", $"Folder dialog #{req.ReqId} announced again: already being handled"); return; }
        var owner = DialogOwner(req.Parent);
        string? chosen = null;
        try
        {
            var fd = new OpenFolderDialog
            {
                Title = string.IsNullOrWhiteSpace(req.Title) ? "Selecione a pasta" : req.Title,
                Multiselect = false,
            };
            if (fd.ShowDialog(owner) is true) { chosen = fd.FolderName; LocalFileGrants.GrantFolder(chosen); ClientLog.Info("Files", $"Folder dialog #{req.ReqId}: {chosen}"); }
        }
        catch (Exception e) { ClientLog.Warn("Files", "The folder dialog failed", e); chosen = null; }
        GiveFocusBack(owner);
        await _conn.SendAsync(new FolderDialogResult(req.ReqId, chosen));
    }
    private readonly HashSet<int> _folderDialogs = [];

    /// <summary>Printers whose failure was already shown to the user, until one job on them succeeds.</summary>
    private readonly HashSet<string> _printWarned = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Paths already refused with a notice: repeated writes without a grant do not show
    /// a notice for each save.
    /// </summary>
    private readonly HashSet<string> _deniedWarned = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Shows the print dialog asked for by the server to the user of this PC, and sends
    /// back what was chosen.
    /// </summary>
    private async Task ShowPrintDialogAsync(PrintDialogRequest req)
    {
        // Like the folder requests, a print request id is handled at most once for the life of
        // this host.
        if (!_printDialogs.Add(req.ReqId))
        { ClientLog.Info("Print", $"Print dialog #{req.ReqId} announced again: already being handled"); return; }
        var owner = DialogOwner(req.Parent);
        nint hwnd = owner is null ? 0 : new WindowInteropHelper(owner).Handle;
        PrintDialogResult result;
        try { result = PrintService.ShowDialog(req, hwnd); }
        catch (Exception e)
        {
            ClientLog.Warn("Print", "The print dialog failed", e);
            // A default answer is still sent when the dialog fails, so the server does not wait
            // for one.
            result = new PrintDialogResult(req.ReqId, 0, 0, 1, false, 1, 1, "", null);
        }
        GiveFocusBack(owner);
        await _conn.SendAsync(result);
    }

    private async Task ShowPropertiesAsync(PrinterPropertiesRequest req)
    {
        if (!_properties.Add(req.ReqId))
        { ClientLog.Info("Print", $"Printer properties #{req.ReqId} announced again: already being handled"); return; }
        var owner = DialogOwner(req.Parent);
        nint hwnd = owner is null ? 0 : new WindowInteropHelper(owner).Handle;
        PrinterPropertiesResult result;
        try { result = PrintService.ShowProperties(req, hwnd); }
        catch (Exception e)
        {
            ClientLog.Warn("Print", $"The properties of '{req.Printer}' could not be shown", e);
            Ui.Warn(owner, "Não foi possível abrir as propriedades de '" + req.Printer + "': " + Ui.Friendly(e));
            result = new PrinterPropertiesResult(req.ReqId, false, null);
        }
        GiveFocusBack(owner);
        await _conn.SendAsync(result);
    }


    /// <summary>
    /// Answers the server's request for the printers or for the paper of one printer: the
    /// answer is read in background, so a slow port monitor does not stall the UI.
    /// </summary>
    private async Task AnswerPrinterListAsync(PrinterListRequest req)
    {
        PrinterListResult result;
        try
        {
            string? paperPrinter = req.PaperFor;
            // A paper request is answered with the paper list only and an empty printer list.
            result = paperPrinter is not null
                ? await Task.Run(() => new PrinterListResult(req.ReqId, [], null, null, null, PrintService.QueryPaper(paperPrinter, req.Orientation, req.PaperSize)))
                : await Task.Run(() => PrintService.ListPrinters(req.ReqId));
        }
        catch (Exception e)
        {
            ClientLog.Warn("Print", "Could not list the printers", e);
            // An empty answer, so the server does not wait, for a paper request as well.
            result = new PrinterListResult(req.ReqId, [], null, null, null, null);
        }
        await _conn.SendAsync(result);
    }

    /// <summary>
    /// Answers the request for printer capabilities, read in background through a cache
    /// per printer. On failure every capability is answered as unavailable.
    /// </summary>
    private async Task AnswerCapsAsync(PrinterCapsRequest req)
    {
        PrinterCapsResult result;
        try { result = await Task.Run(() => PrintService.QueryCapsCached(req)); }
        catch (Exception e)
        {
            ClientLog.Warn("Print", $"Could not read the settings of '{req.Printer}'", e);
            // The fallback has one -1 and one empty array per requested capability, matching
            // req.Caps in length and order.
            result = new PrinterCapsResult(req.ReqId, null,
                req.Caps.Select(_ => -1).ToArray(), req.Caps.Select(_ => Array.Empty<byte>()).ToArray());
        }
        await _conn.SendAsync(result);
    }

    /// <summary>
    /// Downloads the finished EMF and prints it on the printer the server sent.
    /// </summary>
    private async Task PrintJobAsync(PrintJobReady job)
    {
        // Jobs are told apart by their staged path. A path stays in the set after success or
        // failure, so a job announced again is never printed twice.
        if (!_jobs.Add(job.StagedPath))
        { ClientLog.Info("Print", $"Print job '{job.Title}' announced again: already printed or printing"); return; }
        // Each job gets its own temporary file, deleted in finally. A delete error is ignored.
        string tmp = Path.Combine(Path.GetTempPath(), "seamless-print-" + Guid.NewGuid().ToString("N") + ".emf");
        _print.Begin();
        try
        {
            await _conn.DownloadAsync(job.StagedPath, tmp);
            await Task.Run(() => PrintService.PrintJob(job, tmp));
            _print.End(true, "Última impressão: \"" + job.Title + "\" enviada para " + job.Printer);
            // One success on the printer allows its next failure to warn the user again.
            _printWarned.Remove(job.Printer);
        }
        catch (Exception e)
        {
            if (!_conn.IsOnline)
            {
                _print.Cancel();
                // The job is forgotten only when the link is gone, so the same job announced after
                // the reconnection is accepted and printed.
                _jobs.Remove(job.StagedPath);
                ClientLog.Warn("Print", $"Print job '{job.Title}' interrupted by the connection loss; it comes back after the reconnection", e);
                return;
            }
            ClientLog.Warn("Print", $"Print job '{job.Title}' failed", e);
            _print.End(false, "Falha ao imprimir \"" + job.Title + "\": " + Ui.Friendly(e));
            // Only the first failure per printer shows a dialog; the rest are logged and shown in
            // the bar.
            if (_printWarned.Add(job.Printer)) Ui.Warn(LastActive(), "Não foi possível imprimir em " + job.Printer + ": " + Ui.Friendly(e));
        }
        finally { try { File.Delete(tmp); } catch { } }
    }

    /// <summary>
    /// Downloads a RAW job and sends it straight to the spooler of the printer the server
    /// sent.
    /// </summary>
    private async Task RawJobAsync(RawPrintJobReady job)
    {
        if (!_jobs.Add(job.StagedPath))
        { ClientLog.Info("Print", $"RAW job '{job.Title}' announced again: already printed or printing"); return; }
        string tmp = Path.Combine(Path.GetTempPath(), "seamless-print-" + Guid.NewGuid().ToString("N") + ".raw");
        _print.Begin();
        try
        {
            await _conn.DownloadAsync(job.StagedPath, tmp);
            await Task.Run(() => PrintService.PrintRaw(job, tmp));
            ClientLog.Info("Print", $"RAW job '{job.Title}' ({job.Size} bytes) sent to '{job.Printer}'");
            _print.End(true, "Última impressão: \"" + job.Title + "\" (RAW) enviada para " + job.Printer);
            _printWarned.Remove(job.Printer);
        }
        catch (Exception e)
        {
            if (!_conn.IsOnline)
            {
                _print.Cancel();
                // Forgotten only on loss of the link, so the job announced again after the
                // reconnection runs; otherwise it stays in the set.
                _jobs.Remove(job.StagedPath);
                ClientLog.Warn("Print", $"RAW job '{job.Title}' interrupted by the connection loss; it comes back after the reconnection", e);
                return;
            }
            ClientLog.Warn("Print", $"RAW job '{job.Title}' failed", e);
            _print.End(false, "Falha ao imprimir \"" + job.Title + "\" (RAW): " + Ui.Friendly(e));
            if (_printWarned.Add(job.Printer)) Ui.Warn(LastActive(), "Não foi possível imprimir em " + job.Printer + ": " + Ui.Friendly(e));
        }
        finally { try { File.Delete(tmp); } catch { } }
    }

    /// <summary>
    /// Downloads the version of a file that was changed on the server and writes it where
    /// the user chose it on this PC. A path that was not chosen in a dialog here is refused.
    /// </summary>
    private async Task PullFileAsync(FileChanged f)
    {
        // The same file changed again while the previous version is still being copied:
        // the new version waits and is copied after the previous one ends.
        if (!_pulls.Add(f.StagedPath)) { _pullAgain[f.StagedPath] = f; return; }
        // The grant is checked before the activity begins, so a refused write never shows as busy.
        if (!LocalFileGrants.IsGranted(f.LocalPath))
        {
            _pulls.Remove(f.StagedPath);
            ClientLog.Warn("Files", $"The server asked to write {f.LocalPath}, which was not chosen in a dialog on this PC: refused");
            if (_deniedWarned.Add(f.LocalPath))
                Ui.Warn(LastActive(), "O servidor pediu para gravar " + f.LocalPath + ", um arquivo que não foi escolhido neste computador. A gravação foi recusada; use \"Salvar como\" no aplicativo para escolher o arquivo.");
            return;
        }

        _files.Begin();
        try
        {
            await _conn.DownloadAsync(f.StagedPath, f.LocalPath);
            // The grant is refreshed after the write, following the file just written.
            LocalFileGrants.Refresh(f.LocalPath);
            _files.End(true, "Último arquivo salvo neste computador: " + f.LocalPath);
        }
        catch (Exception e)
        {
            if (!_conn.IsOnline) _files.Cancel();
            else _files.End(false, "Falha ao salvar " + f.LocalPath + ": " + Ui.Friendly(e));
            if (!_conn.IsOnline)
                ClientLog.Warn("Files", $"Download of {f.LocalPath} interrupted by the connection loss; it comes back after the reconnection", e);
            else { ClientLog.Error("Files", $"Could not write {f.LocalPath}", e); Ui.Warn(LastActive(), "Não foi possível gravar " + f.LocalPath + ": " + Ui.Friendly(e)); }
        }
        finally { _pulls.Remove(f.StagedPath); }
        // The waiting version is copied after the running copy ends, whether that copy succeeded
        // or failed.
        if (_pullAgain.Remove(f.StagedPath, out var next)) await PullFileAsync(next);
    }

    /// <summary>
    /// The filters of the server come as captions only, like "Text Files (*.txt)", without
    /// the caption|mask pairs the dialog expects: the mask is taken from the parentheses,
    /// or all files when there is none.
    /// </summary>
    internal static string BuildFilter(string[] serverFilters)
    {
        var pairs = new List<string>();
        foreach (var f in serverFilters)
        {
            // The mask is taken from the last parenthesized group at the end of the caption. For
            // example, "Text Files (*.txt, *.log)" becomes "Text Files (*.txt,
            // *.log)|*.txt;*.log".
            var m = Regex.Match(f, @"\(([^()]*)\)\s*$");
            var mask = m.Success
                ? string.Join(';', m.Groups[1].Value.Split([';', ',', ' '], StringSplitOptions.RemoveEmptyEntries))
                : "*.*";
            pairs.Add($"{f}|{mask}");
        }
        // With no filters at all the dialog still gets one pair, since an empty filter string is
        // not a valid pair list.
        if (pairs.Count == 0) pairs.Add("All files (*.*)|*.*");
        return string.Join('|', pairs);
    }

    /// <summary>The local cursor for a cursor of the server desktop; the arrow if unknown.</summary>
    private static Cursor Map(string name) => name switch
    {
        "ibeam" => Cursors.IBeam,
        "wait" => Cursors.Wait,
        "appstarting" => Cursors.AppStarting,
        "cross" => Cursors.Cross,
        "uparrow" => Cursors.UpArrow,
        "sizenwse" => Cursors.SizeNWSE,
        "sizenesw" => Cursors.SizeNESW,
        "sizewe" => Cursors.SizeWE,
        "sizens" => Cursors.SizeNS,
        "sizeall" => Cursors.SizeAll,
        "no" => Cursors.No,
        "hand" => Cursors.Hand,
        "help" => Cursors.Help,
        "none" => Cursors.None,
        _ => Cursors.Arrow,
    };
}
