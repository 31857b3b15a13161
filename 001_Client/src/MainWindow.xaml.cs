using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using System.Drawing;
using Seamless.Core;
using WpfKey = System.Windows.Input.Key;
using Media = System.Windows.Media;
using WinForms = System.Windows.Forms;

namespace Seamless.Client;

/// <summary>
/// Seamless application list: after a successful login the user picks an application (double click or button)
/// and it is streamed into its own window. Also switches user (asks before closing open windows)
/// and provides access to the settings.
/// </summary>
/// <remarks>
/// Lives in the notification area too: minimizing hides the window to a tray icon whose menu opens an application,
/// the settings or closes the client. Closing with open windows asks first. Each open application is handled by <see cref="RemoteHost"/>.
/// </remarks>
public partial class MainWindow : Window, IDisposable
{
    private ClientConfig _cfg = new();
    private Connection? _conn;
    private RemoteHost? _host;
    private LinkStatus _link = new(LinkState.Connecting, null, 0, 0, null, null, null);
    private readonly DispatcherTimer _linkTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly WinForms.NotifyIcon _tray = new()
    {
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
        Text = "Seamless",
        Visible = true,
        ContextMenuStrip = new WinForms.ContextMenuStrip(),
    };

    /// <summary>Round trip times (ms) above which the connection counts as degraded / very degraded.</summary>
    private const int HighLatencyMs = 150, VeryHighLatencyMs = 400;
    private const int StatusLines = 3;
    private bool _trayHinted, _signedOut, _parked, _launching;

    public MainWindow()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            ClientUpdater.ReportPrevious(this);
            await ConnectAsync();
        };
        // Automation names for the items (screen readers): "Open <application>".
        Apps.ItemContainerGenerator.StatusChanged += (_, _) =>
        {
            // This runs on every generator status change, so containers created later by scrolling
            // or filtering also get a name.
            foreach (var a in Apps.Items.OfType<AppInfo>())
                if (Apps.ItemContainerGenerator.ContainerFromItem(a) is ListBoxItem item)
                    AutomationProperties.SetName(item, "Abrir " + a.Name);
        };
        Activated += async (_, _) =>
        {
            // A client whose session was taken by another window of this computer reconnects as soon as the window gets focus again.
            if (_parked)
            {
                // Cleared before awaiting, so a second activation during the reconnect does not
                // start another one.
                _parked = false;
                _signedOut = false;
                await SafeAsync(() => ConnectAsync(autoResume: true));
            }
        };
        // Refreshes the connection quality indicator every second (even outside the link's events, which also push updates).
        _linkTimer.Tick += (_, _) => ShowLink();
        _linkTimer.Start();
        _tray.DoubleClick += (_, _) => ShowMain();
        _tray.ContextMenuStrip.Opening += (_, _) => BuildTrayMenu();
    }

    /// <summary>Rebuilds the notification area menu each time it opens (applications, main window, settings, close).</summary>
    private void BuildTrayMenu()
    {
        var menu = _tray.ContextMenuStrip!;
        menu.Items.Clear();
        var open = new WinForms.ToolStripMenuItem("Abrir aplicativo");
        // Before connecting, ItemsSource is null and the menu lists nothing.
        foreach (var a in Apps.ItemsSource as IEnumerable<AppInfo> ?? [])
        {
            open.DropDownItems.Add(a.Name, null, async (_, _) => await SafeAsync(() => LaunchAsync(a.Id)));
        }
        if (open.DropDownItems.Count == 0)
            open.DropDownItems.Add(_conn is null ? "(não conectado)" : "(nenhum aplicativo)").Enabled = false;
        menu.Items.Add(open);
        menu.Items.Add("Abrir o Seamless", null, (_, _) => ShowMain()).Font = new Font(menu.Font, System.Drawing.FontStyle.Bold);
        // The main window is shown first so the settings dialog has a visible owner.
        menu.Items.Add("Configurações", null, (_, _) => { ShowMain(); OnSettings(this, new RoutedEventArgs()); });
        menu.Items.Add(new WinForms.ToolStripSeparator());
        // The main window is shown first so the confirmation in OnClosing appears over a visible
        // window.
        menu.Items.Add("Fechar", null, (_, _) => { ShowMain(); Close(); });
    }

    /// <summary>Minimizing hides the window to the notification area.</summary>
    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        if (WindowState == WindowState.Minimized)
            HideToTray();
    }

    /// <summary>Shows the main window: restores it from the notification area and brings it to the front.</summary>
    internal void ShowMain()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>Open request from a second start of the program (a server and/or an application to open).</summary>
    internal async void OpenRequest((string? Server, string? App) req)
    {
        ShowMain();  // every request brings the window forward
        ClientLog.Info("App", $"Open request from a second start: server={req.Server ?? "-"}, app={req.App ?? "-"}");
        if (req.Server is not null && !req.Server.Equals(_cfg.Server?.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
        {
            // A request for another server: switching closes the windows open here.
            var n = _host?.WindowCount ?? 0;
            // The user is asked only when windows are open; with none the switch happens straight
            // away.
            if (n > 0 && !Ui.Confirm(this, $"O link pede o servidor {req.Server}. Trocar de servidor fecha os {n} aplicativo(s) abertos aqui. Continuar?", true, true))
                return;
            App.LinkServer = req.Server;
            App.AutoLaunch = req.App;
            await SafeAsync(() => ConnectAsync());
            // AutoLaunch is reset whatever the outcome, because SafeAsync swallows failures. A
            // later reconnect will not reopen the application.
            App.AutoLaunch = null;
        }
        else if (req.App is { } app)
        {
            // Open this application here, connecting first when there is no connection yet.
            if (_conn is null)
            {
                App.AutoLaunch = app;  // ConnectAsync opens it once the session is up
                await SafeAsync(() => ConnectAsync());
                App.AutoLaunch = null;
            }
            else
                await SafeAsync(() => LaunchAsync(app));
        }
    }

    /// <summary>Hides to the notification area; remembers the first time so the "minimized, not closed" hint is shown once (a balloon tip).</summary>
    private void HideToTray()
    {
        Hide();
        // The balloon tip is shown only on the first hide of each run.
        if (_trayHinted) return;
        _trayHinted = true;
        _tray.ShowBalloonTip(4000, "Seamless",
            "O Seamless continua aberto aqui. Clique com o botão direito para abrir outro aplicativo, as configurações ou fechar.",
            WinForms.ToolTipIcon.Info);
    }

    /// <summary>Connects to the server, asking for the login and the certificate confirmation when needed.</summary>
    /// <param name="forceLogin">Shows the login window even with saved credentials.</param>
    /// <param name="autoResume">The reconnect is automatic, not something the user asked for.</param>
    private async Task ConnectAsync(bool forceLogin = false, bool autoResume = false)
    {
        Reconnect.Visibility = Visibility.Collapsed;
        Status.Text = "Conectando…";
        _cfg = ClientConfig.Load();
        ClientLog.SetLevel(ClientEnvironment.LogLevel ?? _cfg.LogLevel);
        // A link naming a different server drops the saved thumbprint and password and asks for the login again.
        if (App.LinkServer is { } linkServer && !linkServer.Equals(_cfg.Server?.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
        {
            _cfg.Server = linkServer;
            _cfg.Thumbprint = "";
            _cfg.Password = "";
            forceLogin = true;
        }
        string? error = null;
        var certificateProblem = false;          // the last attempt failed on a certificate different from the trusted one
        while (true)
        {
            // The login is shown when forced, after any failed attempt (error set), or when no
            // credentials are saved. Otherwise saved credentials connect silently.
            if (forceLogin || error is not null || !_cfg.HasCredentials)
            {
                var login = new LoginWindow(_cfg, error, certificateProblem)
                {
                    Owner = IsVisible ? this : null,
                };
                if (login.ShowDialog() != true)
                {
                    Status.Text = "Não conectado.";
                    Reconnect.Visibility = Visibility.Visible;
                    return;
                }
                if (!login.Server.Equals(_cfg.Server, StringComparison.OrdinalIgnoreCase))
                    _cfg.Thumbprint = "";   // a different server gets validated from scratch

                _cfg.Server = login.Server;
                _cfg.Username = login.Username;
                _cfg.Password = login.Password;
                if (login.ForgetCertificate)
                    _cfg.Thumbprint = "";
                forceLogin = false;
                error = null;
                certificateProblem = false;
            }

            // First contact with this server: show the certificate fingerprint and ask the user to confirm it.
            if (string.IsNullOrWhiteSpace(_cfg.Thumbprint))
            {
                try
                {
                    Status.Text = "Verificando o servidor…";
                    // The fingerprint is shown as four space-separated groups of 16 characters, so
                    // it must be at least 64 characters long.
                    var (hash, subject) = await Connection.ProbeCertificateAsync(_cfg.Server);
                    var text = $"Primeira conexão com este servidor.\n\n{_cfg.Server}\nCertificado: {subject}\nSHA-256:\n" +
                               $"{string.Join(' ', Enumerable.Range(0, 4).Select(i => hash.Substring(i * 16, 16)))}\n\n" +
                               "Confira essa impressão digital com o administrador do servidor. Confiar nele?";
                    if (!Ui.Confirm(this, text, false, false))
                    {
                        error = "Conexão cancelada: o servidor não foi aceito.";
                        // The rejected server is cleared, and the error makes the next pass reopen
                        // the login.
                        _cfg.Server = "";
                        continue;
                    }
                    _cfg.Thumbprint = hash;
                    ClientLog.Info("Tls", $"User trusted the certificate {hash} of {_cfg.Server}");
                }
                catch (Exception ex)
                {
                    ClientLog.Warn("Net", $"Could not reach {_cfg.Server}", ex);
                    error = "Não foi possível contactar o servidor: " + Ui.Friendly(ex);
                    // The thumbprint is still empty, so after the login reopens the certificate is
                    // probed again.
                    continue;
                }
            }

            _host?.CloseAll();       // new session: close the windows of the previous one
            _host?.Dispose();        // and free its COM ports, metrics timer and handlers
            _conn?.Dispose();
            // The new connection is stored before it connects, and each handler below keeps this
            // local copy. Events from a disposed earlier connection then fail the ReferenceEquals
            // checks and are ignored.
            var conn = _conn = new Connection(_cfg) { AutoResume = autoResume };
            try
            {
                var apps = await conn.GetAppsAsync();
                var host = _host = new RemoteHost(conn, Dispatcher);
                host.Notice += PrependStatus;
                // Connection and host events are marshalled to the UI thread with BeginInvoke.
                // Each handler receives the connection it belongs to, so it can tell whether that
                // connection is still current.
                host.PermissionsChanged += () => Dispatcher.BeginInvoke(() => RefreshPermissionsAsync(conn));
                host.Resynced += (ok, text) => OnResynced(conn, ok, text);
                conn.StatusChanged += s => Dispatcher.BeginInvoke(() => { if (ReferenceEquals(_conn, conn)) { _link = s; ShowLink(); } });
                conn.Disconnected += reason => Dispatcher.BeginInvoke(() => OnLinkFailed(conn, reason));
                conn.SessionEnded += ended => Dispatcher.BeginInvoke(() => OnSessionEnded(conn, ended));
                // This is cleared before connecting, so a session end reported from here on can
                // set it again.
                _signedOut = false;
                await conn.ConnectAsync();
                var saveNote = "";
                // Nothing is written when the environment manages the connection. A failed save
                // does not undo the connection; it is only added to the status text.
                if (!ClientEnvironment.ManagesConnection)
                    try { _cfg.Save(); }
                    catch (Exception saveEx) when (saveEx is IOException or UnauthorizedAccessException)
                    {
                        ClientLog.Error("Config", $"Could not save the connection to {ClientConfig.FilePath}", saveEx);
                        saveNote = $"\nAtenção: os dados de conexão NÃO foram salvos em {ClientConfig.FilePath}: {saveEx.Message}";
                    }
                Apps.ItemsSource = apps;
                UpdateEmptyHint();
                Heading.Text = "Aplicativos de " + _cfg.Username;
                Status.Text = apps.Count == 0
                    ? $"Conectado a {_cfg.Server}. Nenhum aplicativo liberado para este usuário."
                    : $"Conectado a {_cfg.Server}\nDuplo clique em um item para abri-lo.";
                Status.Text += saveNote;
                ClientUpdater.Start(conn, this, () => _host?.WindowCount ?? 0);
                // This runs after the list is loaded, with _conn set and _signedOut false.
                // LaunchAsync therefore does not connect again.
                if (App.AutoLaunch is { } auto)
                    await LaunchAsync(auto);
            }
            catch (AuthenticationFailedException ex)
            {
                error = ex.Message;
                conn.Dispose();
                continue;
            }
            catch (CertificateMismatchException ex)
            {
                // Only the first 16 characters of the presented fingerprint are shown.
                // certificateProblem is passed to the next login window.
                error = $"O certificado do servidor é diferente do que você aprovou ({ex.Presented[..16]}…). Se o administrador o trocou, marque a opção de confiar em um novo certificado.";
                certificateProblem = true;
                conn.Dispose();
                continue;
            }
            catch (Exception ex)
            {
                ClientLog.Error("Net", "Connection failed", ex);
                Status.Text = "Falha: " + Ui.Friendly(ex);
                Reconnect.Visibility = Visibility.Visible;
            }
            // Reached after success or an unexpected failure. Only credential and certificate
            // errors loop back to the login.
            break;
        }
    }

    /// <summary>Updates the connection quality badge next to the version label (state, latency, retry countdown).</summary>
    private void ShowLink()
    {
        var l = _link;
        string text;
        Media.Brush color;
        switch (l.State)
        {
            case LinkState.Online:
                // Server silence takes priority over the last measured latency.
                if (l.SilentMs > 0)
                {
                    // The server has been silent for a while: the link may still be alive but its messages are late.
                    text = $"Sem resposta do servidor há {l.SilentMs / 1000.0:0} s…";
                    color = Ui.Warning;
                }
                else if (l.LatencyMs is int ms)
                    (text, color) = ms > HighLatencyMs
                        ? (ms > VeryHighLatencyMs ? $"Latência muito alta · {ms} ms (o aplicativo vai responder devagar)" : $"Latência elevada · {ms} ms", ms > VeryHighLatencyMs ? Ui.Danger : Ui.Warning)
                        : ($"Conectado · {ms} ms", Ui.Success);
                else
                    (text, color) = _conn?.Hello is null ? ("Conectado (latência indisponível: servidor sem suporte)", Ui.Success) : ("Conectado · medindo a latência…", Ui.Success);
                break;
            case LinkState.Reconnecting:
                // With no retry time, due is zero. Seconds are rounded up and negatives clamped,
                // so 2.1 s left shows "3 s".
                var due = (l.NextRetryUtc ?? DateTime.UtcNow) - DateTime.UtcNow;
                var next = l.NextRetryUtc is null ? "conectando…" : $"nova tentativa em {Math.Max(0, (int)Math.Ceiling(due.TotalSeconds))} s";
                text = $"Conexão perdida. Tentando reconectar… (tentativa {l.Attempt}, {next})" + (string.IsNullOrEmpty(l.Detail) ? "" : $"\nMotivo: {l.Detail}");
                color = Ui.Danger;
                break;
            case LinkState.Failed:
                text = "Sem conexão: a reconexão automática desistiu.";
                color = Ui.Danger;
                break;
            case LinkState.Closed:
                text = "Desconectado.";
                color = Ui.Muted;
                break;
            case LinkState.Ended:
                text = LinkText.Text;   // OnSessionEnded wrote why
                color = Ui.Muted;
                break;
            default:
                text = "Conectando…";
                color = Ui.Muted;
                break;
        }
        // This runs every second from the timer, so each property is only assigned when its value
        // changes.
        if (LinkText.Text != text) LinkText.Text = text;
        if (LinkDot.Fill != color) LinkDot.Fill = color;
        var dotName = "Indicador de conexão: " + text;
        if (AutomationProperties.GetName(LinkDot) != dotName) AutomationProperties.SetName(LinkDot, dotName);

        // Title bar and tray tooltip carry the live state too.
        var title = l.State switch
        {
            LinkState.Online when l.LatencyMs is { } ms && l.SilentMs == 0 => $"Seamless · {ms} ms",
            LinkState.Reconnecting => "Seamless · reconectando…",
            LinkState.Failed => "Seamless · sem conexão",
            _ => "Seamless",
        };
        if (Title != title) { Title = title; _tray.Text = title; }

        var version = $"Cliente {BuildInfo.Version}" + (_conn?.ServerBuild is { } sv ? $" · Servidor {sv}" : "");
        if (Versions.Text != version)
        {
            Versions.Text = version;
            // The version line is logged once per change and only once the server build is known.
            if (_conn?.ServerBuild is not null) ClientLog.Info("App", version);
        }

        // While reconnecting the "Reconnect" button becomes "Reconnect now" (skips the remaining auto retry wait).
        if (l.State == LinkState.Reconnecting)
        {
            Reconnect.Content = "_Reconectar agora";
            Reconnect.Visibility = Visibility.Visible;
        }
        else if (l.State == LinkState.Online && Reconnect.Content as string == "_Reconectar agora")
        {
            Reconnect.Content = "_Reconectar";
            Reconnect.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Outcome of the rejoin after an automatic reconnection.</summary>
    private void OnResynced(Connection conn, bool ok, string text)
    {
        // Results from a connection that has since been replaced are ignored.
        if (!ReferenceEquals(_conn, conn)) return;
        Status.Text = text;
        if (!ok)
        {
            ShowMain();  // a window lost while no one was looking must not go unnoticed
            Ui.Warn(this, text);
        }
    }

    private void OnLinkFailed(Connection conn, string reason)
    {
        if (!ReferenceEquals(_conn, conn)) return;
        var open = _host?.WindowCount ?? 0;
        _host?.CloseAll();
        // A missing hello or zero KeepMinutes gives the text without a time limit.
        var keep = conn.Hello?.KeepMinutes ?? 0;
        Status.Text = $"Não foi possível reconectar: {reason}." +
            (open == 0
                ? ""
                : keep > 0
                    ? $"\nSe o servidor continua no ar, seus aplicativos ficam abertos lá por até {keep} minutos sem conexão: clique em Reconectar para voltar a eles. Depois disso, o que não foi salvo neles será perdido."
                    : "\nSe o servidor continua no ar, seus aplicativos continuam abertos lá: clique em Reconectar para voltar a eles.");
        Reconnect.Content = "_Reconectar";
        Reconnect.Visibility = Visibility.Visible;
        // The main window is shown and an error raised only when windows were lost. With none, the
        // status text is enough.
        if (open > 0)
        {
            ShowMain();  // windows the user lost: they must know
            Ui.Error(this, Status.Text);
        }
    }

    /// <summary>The session was closed by the server (logoff by the user, or session taken by another device or another window of this computer).</summary>
    private void OnSessionEnded(Connection conn, SessionEnded ended)
    {
        if (!ReferenceEquals(_conn, conn)) return;
        if (ended.Kind is SessionEnded.Replaced or SessionEnded.OtherTab)
        {
            var otherWindow = ended.Kind == SessionEnded.OtherTab;
            var parked = otherWindow && !IsActive;   // reconnects on its own as soon as the window is focused again
            _host?.CloseAll();
            _signedOut = true;
            ClientLog.Info("Net", otherWindow ? "Another window of this PC took the session" : "The session was opened on another device");
            Status.Text = ended.Reason;
            LinkText.Text = otherWindow ? "Em uso em outra janela deste computador" : "Sessão aberta em outro aparelho";
            Reconnect.Content = "_Reconectar aqui";
            Reconnect.Visibility = Visibility.Visible;
            ShowMain();   // the user must know the session is gone here
            // A session taken by another window parks this client only when it is not the active
            // window. Setting the flag after ShowMain keeps the Activated handler from immediately
            // taking the session back.
            _parked = parked;   // only now: the activation ShowMain causes must not reconnect and take the session back
            return;
        }
        _signedOut = true;
        var open = _host?.WindowCount ?? 0;
        _host?.CloseAll();
        ClientLog.Info("Net", $"Signed out of the server's Windows session ({open} window(s) closed)");
        Status.Text = "Você saiu (logoff) da sessão do Windows no servidor. " +
                      (open > 1 ? "A área de trabalho e os aplicativos abertos nela foram fechados.\n" : "A área de trabalho foi fechada.\n") +
                      "Para entrar de novo, abra um item da lista (duplo clique, Enter ou o botão Abrir).";
        LinkText.Text = "Sessão do Windows encerrada por você";
        Reconnect.Content = "_Entrar novamente";
        Reconnect.Visibility = Visibility.Visible;
        ShowMain();   // a logoff while the window was elsewhere must not go unnoticed
    }

    private string CloseWarning(int open, string question) =>
        $"Há {open} janela(s) de aplicativo aberta(s).\n\nAs janelas serão fechadas aqui, e os aplicativos continuam abertos no servidor por {KeepText()}. " +
        $"Depois disso, o servidor os encerra e o que não tiver sido salvo é perdido.\n\n{question}";

    /// <summary>Keep alive text of <see cref="CloseWarning"/> (from the server's hello; without it a generic text).</summary>
    private string KeepText() => _conn?.Hello is { KeepMinutes: > 0 } h ? $"{h.KeepMinutes} min" : "o tempo configurado no servidor";

    /// <summary>Refreshes the applications list after the server reports a permission change.</summary>
    private async Task RefreshPermissionsAsync(Connection conn)
    {
        try
        {
            var apps = await conn.GetAppsAsync();
            if (!ReferenceEquals(_conn, conn)) return;  // another connection took over meanwhile
            Apps.ItemsSource = apps;
            UpdateEmptyHint();
            PrependStatus("O administrador alterou suas permissões: a lista foi atualizada.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            ClientLog.Error("Api", "Could not refresh the applications after a permission change", ex);
        }
    }

    private void PrependStatus(string text)
    {
        // The new text goes first, blank lines are dropped and only StatusLines (3) lines are
        // kept, so the oldest lines fall off.
        var lines = (text + "\n" + Status.Text).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        Status.Text = string.Join(Environment.NewLine, lines.Take(StatusLines));
    }

    private async void OnAppDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => await OpenSelectedAsync();
    private async void OnOpenClick(object sender, RoutedEventArgs e) => await OpenSelectedAsync();

    /// <summary>Keyboard path equivalent to <see cref="OnAppDoubleClick"/>: Enter in the list or in the search box opens the selected application.</summary>
    private async void OnAppsKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != WpfKey.Enter) return;
        // Marked handled so the Enter key is not processed any further.
        e.Handled = true;
        await OpenSelectedAsync();
    }

    private void OnAppsSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => Open.IsEnabled = Apps.SelectedItem is AppInfo;

    /// <summary>Filters the applications list by the name being typed and selects the first match when nothing is selected.</summary>
    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        if (Apps.ItemsSource is null) return;
        var query = Search.Text.Trim();
        // A null filter shows every item. A match is a case-insensitive substring of the name in
        // the current culture.
        CollectionViewSource.GetDefaultView(Apps.ItemsSource).Filter = query.Length == 0
            ? null
            : o => o is AppInfo a && a.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase);
        // The first visible item is selected so that Enter in the search box has something to
        // open.
        if (Apps.SelectedItem is null && Apps.Items.Count > 0)
            Apps.SelectedIndex = 0;
        UpdateEmptyHint();
    }

    private void UpdateEmptyHint()
    {
        // Before the first list arrives, the hint is hidden.
        if (Apps.ItemsSource is null || Apps.Items.Count > 0)
        {
            EmptyHint.Visibility = Visibility.Collapsed;
            return;
        }
        var query = Search.Text.Trim();
        EmptyHint.Text = query.Length == 0 ? "Nenhum aplicativo liberado para este usuário." : $"Nenhum aplicativo encontrado para “{query}”.";
        EmptyHint.Visibility = Visibility.Visible;
    }

    private async Task OpenSelectedAsync()
    {
        if (Apps.SelectedItem is AppInfo app)
            await SafeAsync(() => LaunchAsync(app.Id));
    }

    /// <summary>Opens an application on the server: its windows come as the server announces them. One launch at a time;
    /// after a logoff or a session taken elsewhere, signs in again first.</summary>
    private async Task LaunchAsync(string app)
    {
        // A second request while one is running returns silently. This covers double clicks, Enter
        // and the tray menu.
        if (_launching) return;
        _launching = true;
        try
        {
            if (_signedOut || _conn is null)
            {
                await ConnectAsync();
                if (_signedOut || _conn is null) return;   // the sign-in did not go through: ConnectAsync said why
            }
            // If the id is not in the list, the id itself is shown as the name.
            var name = (Apps.ItemsSource as IEnumerable<AppInfo>)?.FirstOrDefault(a => a.Id.Equals(app, StringComparison.OrdinalIgnoreCase))?.Name ?? app;
            Status.Text = $"Abrindo {name}…";
            var r = await _conn.LaunchAsync(app);
            Status.Text = r.Ok
                ? $"{name} foi aberto no servidor: a janela aparece em instantes."
                : $"O servidor não abriu {name}: {r.Error ?? "motivo não informado"}.";
        }
        finally { _launching = false; }
    }

    private async void OnReconnect(object sender, RoutedEventArgs e)
    {
        // "Reconnect now" during an automatic retry: the link skips its pending wait and tries right away.
        if (_conn?.Status is { State: LinkState.Reconnecting })
        {
            _conn.RetryNow();
            return;
        }
        // Clicking Reconnect after a logoff or a session lost elsewhere signs in again.
        _signedOut = false;
        await SafeAsync(() => ConnectAsync());
    }

    private async void OnSwitchUser(object sender, RoutedEventArgs e)
    {
        var open = _host?.WindowCount ?? 0;
        if (open > 0 && !Ui.Confirm(this, CloseWarning(open, "Trocar de usuário mesmo assim?"), true, true))
            return;
        // The windows close before the login, because the user has already confirmed.
        _host?.CloseAll();
        await SafeAsync(() => ConnectAsync(forceLogin: true));
    }

    /// <summary>Runs a UI operation, logging and showing a failure instead of letting it escape.</summary>
    private async Task SafeAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            ClientLog.Error("Ui", "Operation failed", ex);
            Status.Text = "Falha: " + Ui.Friendly(ex);
            Reconnect.Visibility = Visibility.Visible;
        }
    }

    private void OnOpenLogs(object sender, RoutedEventArgs e) => LogViewerWindow.ShowFor(this);
    private void OnOpenLogFolder(object sender, RoutedEventArgs e) => LogViewerWindow.OpenFolder();

    private void OnInstallCertificate(object sender, RoutedEventArgs e)
    {
        if (_conn is null)
        {
            Ui.Info(this, "Conecte-se ao servidor primeiro.");
            return;
        }
        new CertificateWindow(_conn) { Owner = this }.ShowDialog();
    }

    private async void OnSettings(object sender, RoutedEventArgs e)
    {
        var managed = ClientEnvironment.ManagesConnection;
        var cfg = managed ? _cfg : ClientConfig.Load();   // never saved on this path, so no other setting can sneak in from the file
        var settings = new SettingsWindow(cfg, managed) { Owner = this };
        if (settings.ShowDialog() != true) return;

        if (settings.ConnectionChanged && (_host?.WindowCount ?? 0) > 0 && !Ui.Confirm(this,
            "A conexão mudou e o cliente vai entrar de novo: as janelas abertas serão fechadas aqui " +
            "(os aplicativos continuam no servidor). Continuar?", false, false))
            return;

        try
        {
            if (!managed) cfg.Save();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ClientLog.Error("Config", "Could not save settings", ex);
            Ui.Error(this, "Não foi possível salvar as configurações: " + Ui.Friendly(ex));
            return;
        }

        ClientLog.SetLevel(ClientEnvironment.LogLevel ?? cfg.LogLevel);
        ClientLog.Info("Config", $"Settings {(managed ? "applied (not saved: SEAMLESS_* variables)" : "saved")} (log {cfg.LogLevel}, keep {cfg.LogRetentionDays} d, fullscreen {cfg.Fullscreen}, scale {cfg.Scale}, metrics {cfg.ShowMetrics}, connection changed {settings.ConnectionChanged})");
        // Without a connection change, only these five settings are copied into the live config
        // and applied to the open windows, without reconnecting.
        if (!settings.ConnectionChanged)
        {
            _cfg.LogLevel = cfg.LogLevel;
            _cfg.LogRetentionDays = cfg.LogRetentionDays;
            _cfg.Fullscreen = cfg.Fullscreen;
            _cfg.Scale = cfg.Scale;
            _cfg.ShowMetrics = cfg.ShowMetrics;
            _host?.ApplySettings(cfg);
            Status.Text = managed
                ? "Configurações aplicadas só nesta execução (iniciado com variáveis SEAMLESS_*: nada foi gravado)."
                : $"Configurações salvas em {ClientConfig.FilePath}";
            return;
        }

        _cfg = cfg;
        // The open windows are closed before the new connection, as confirmed above.
        _host?.CloseAll();
        await SafeAsync(() => ConnectAsync());
    }

    /// <summary>Closing with open application windows asks for confirmation first; without open windows it just closes.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        var open = _host?.WindowCount ?? 0;
        // No question is asked if another handler already cancelled, if nothing is open, or while
        // the application shuts down.
        if (e.Cancel || open == 0 || Dispatcher.HasShutdownStarted)
            return;
        if (!Ui.Confirm(this, CloseWarning(open, "Fechar o Seamless mesmo assim?"), true, true))
        {
            e.Cancel = true;  // the user stays here, nothing was disposed
            return;
        }
        ClientLog.Info("App", $"Client closed by the user with {open} window(s) open (the server keeps them {KeepText()})");
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _linkTimer.Stop();
        // Disposing the NotifyIcon removes the icon from the notification area.
        _tray.Dispose();
        _host?.CloseAll();
        _host?.Dispose();
        _conn?.Dispose();
        ClientLog.Info("App", "Client closed");
    }

    /// <summary>Releases the connection manually; handy when closing the <see cref="MainWindow"/> from the code hosting it.</summary>
    public void Dispose()
    {
        _host?.Dispose();
        _conn?.Dispose();
        GC.SuppressFinalize(this);
    }
}
