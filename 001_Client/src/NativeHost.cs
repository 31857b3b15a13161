using System.IO;
using System.Net.WebSockets;
using System.Reflection;
using System.Text.Json;
using Seamless.Core;
using Microsoft.Win32;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using OpenFolderDialog = Microsoft.Win32.OpenFolderDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using MessageBox = System.Windows.MessageBox;
using Window = System.Windows.Window;

namespace Seamless.Client;

/// <summary>
/// Agente local acionado pela página do Seamless (Native Messaging com a extensão).
/// Lê os pedidos do navegador, mostra os diálogos locais e devolve as respostas.
/// </summary>
internal sealed class NativeHost : IDisposable
{
    /// <summary>
    /// The part after '+' is dropped, so "1.4.0+abc" reports "1.4.0". Without the attribute the
    /// version is "?".
    /// </summary>
    internal static readonly string Version =
        typeof(NativeHost).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            .Split('+')[0] ?? "?";
    /// <summary>
    /// Sent in every hello and status reply so the page can tell which services this agent offers.
    /// </summary>
    private static readonly string[] Features = [ClientFeatures.PrinterProperties, ClientFeatures.SerialPorts, ClientFeatures.Folders, ClientFeatures.PrinterCaps];
    private readonly Func<Task<byte[]?>> _read;
    private readonly Func<byte[], Task> _write;
    private readonly System.Windows.Threading.Dispatcher _ui;
    private readonly string _pageOrigin;
    /// <summary>
    /// Replies, events and notices are written both from the read loop and from background tasks.
    /// The gate keeps one frame on the port at a time.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private Connection? _conn;
    // The server the browser asked for, once its own token proves it is there.
    private string? _origin;
    private string? _user;
    private ComService? _com;                       // linhas seriais para o servidor
    /// <summary>
    /// Ids handled so far, one set per kind of dialog. Nothing removes an id, so each one is
    /// answered once per run.
    /// </summary>
    private readonly HashSet<int> _fileDialogs = [];
    private readonly HashSet<int> _printDialogs = [];
    private readonly HashSet<int> _properties = [];
    private readonly HashSet<int> _folderDialogs = [];
    private readonly HashSet<string> _jobs = new(StringComparer.OrdinalIgnoreCase);     // impressões vindas do servidor
    private readonly HashSet<string> _pulls = new(StringComparer.OrdinalIgnoreCase);    // gravações vindas do servidor
    /// <summary>
    /// Per staged path, only the newest announcement that arrived while that path was downloading.
    /// </summary>
    private readonly Dictionary<string, FileChanged> _pullAgain = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// 1 while a hello is running. A second hello is refused rather than queued.
    /// </summary>
    private int _helloBusy;

    public NativeHost(Func<Task<byte[]?>> read, Func<byte[], Task> write, System.Windows.Threading.Dispatcher ui, string pageOrigin)
    {
        _read = read;
        _write = write;
        _ui = ui;
        _pageOrigin = pageOrigin;
    }

    /// <summary>Lê mensagens até a extensão fechar a porta. Não mostra janela: o host só roda quando a página pediu algo.</summary>
    public async Task<int> RunAsync()
    {
        try
        {
            while (true)
            {
                var body = await _read();
                // A null body ends the loop normally (exit code 0); I/O faults on the port end it
                // with 1.
                if (body is null) break; // a página foi embora
                NativeHostRequest? req;
                // An unreadable message is logged and skipped, and the loop keeps reading.
                try { req = JsonSerializer.Deserialize<NativeHostRequest>(body, SeamlessJson.Options); }
                catch (JsonException ex) { ClientLog.Warn("Native", $"Unreadable message from the browser: {ex.Message}"); continue; }
                // Whatever origin the message carries is replaced by the one this host was started
                // with, so every check below uses the port's origin.
                if (req is not null)
                    // The browser appends its own reading of the page it is running for; it cannot be turned off.
                    await HandleAsync(req with { Origin = _pageOrigin });
            }
            ClientLog.Info("Native", "The browser closed the port");
            return 0;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or WebSocketException)
        {
            ClientLog.Warn("Native", "The link with the browser broke", ex);
            return 1;
        }
    }

    public void Dispose()
    {
        _com?.Dispose();
        _conn?.Dispose();
        _writeGate.Dispose();
    }

    /// <summary>A page of this server claimed a dialog already being handled: it gets the first answer.</summary>
    private static bool First(HashSet<int> handled, int id)
    {
        // Locks the set itself. Add is false for an id already seen, so a repeated announcement
        // from a second window does nothing.
        lock (handled) return handled.Add(id);
    }

    private async Task HandleAsync(NativeHostRequest req)
    {
        if (!NativeHostOps.IsKnown(req.Op))
        {
            // Unknown ops get an error at once, before any authorization check.
            await ReplyAsync(new NativeHostReply(req.Id, false, Error: "Operação desconhecida"));
            return;
        }
        switch (req.Op)
        {
            // Nothing about the user or the server is answered before the page has
            // proved, with its own token, that it is that server's page.
            case NativeHostOps.Status:
                // Answered without authorization. Until a hello succeeds, the user name is empty.
                await ReplyAsync(new NativeHostReply(req.Id, true,
                    Hello: new NativeHostHello(Version, _user ?? string.Empty, Features)));
                break;
            case NativeHostOps.Hello:
                // Exchange checks and claims the flag in one step, so two hellos read close
                // together cannot both start.
                if (Interlocked.Exchange(ref _helloBusy, 1) == 1)
                    await ReplyAsync(new NativeHostReply(req.Id, false,
                        Error: "Já há uma autorização em andamento"));
                else
                    _ = Task.Run(async () =>
                    {
                        // This runs off the read loop because the user may take a while in the
                        // trust prompt, and other requests must still be read and answered
                        // meanwhile. The flag is cleared in finally, whatever the outcome.
                        try { await HelloAsync(req); }
                        finally { Volatile.Write(ref _helloBusy, 0); }
                    });
                break;
            default:
                // _conn and _com are set only by a successful hello. After that, the request's
                // origin must still match the server that hello was for, so a page of another
                // server is refused.
                if (_conn is null || _com is null)
                    await ReplyAsync(new NativeHostReply(req.Id, false,
                        Error: "Agente local ainda não autorizado para este servidor"));
                else if (req.Origin is null || !SameOrigin(req.Origin, _origin))
                    await ReplyAsync(new NativeHostReply(req.Id, false, Error: "Página de outro servidor"));
                else
                {
                    Message? m = null;
                    // A missing or malformed message becomes null and is refused below, like any
                    // message outside the allowed set.
                    try { if (req.Message is { } document) m = JsonSerializer.Deserialize<Message>(document, SeamlessJson.Options); }
                    catch (JsonException) { }
                    if (m is null || !NativeHostOps.Handled(m))
                    {
                        ClientLog.Warn("Native", $"Refused a message the local agent does not handle ({m?.GetType().Name ?? "unreadable"})");
                        await ReplyAsync(new NativeHostReply(req.Id, false, Error: "Mensagem não permitida ao agente local"));
                        return;
                    }
                    // The request is acknowledged before the work. Results come later as
                    // "messages" events, and failures only as notices.
                    await ReplyAsync(new NativeHostReply(req.Id, true));
                    // Serial work is resolved in the queue; the queue goes on serving its port too.
                    if (_com.Handle(m)) break;
                    // Dialogs wait for the user, so they run off the read loop.
                    _ = Task.Run(() => HandleServerMessageAsync(m));
                }
                break;
        }
    }

    /// <summary>O agente só conversa com o servidor da página pela porta dela (mesma origem da extensão, que a página declara).</summary>
    private async Task HelloAsync(NativeHostRequest req)
    {
        try
        {
            // The page's origin is checked before the token, and both before the user is asked or
            // the network is touched.
            var server = TrustedServer(_pageOrigin, req.Server)
                ?? throw new HelloRefused("A página não é do servidor que ela informou");
            if (!WebAccess.IsWellFormed(req.Token) || !req.Token.StartsWith(WebAccess.DeviceTokenPrefix, StringComparison.Ordinal))
                throw new HelloRefused("Token de dispositivo inválido");
            // Null when the user refuses now, or already refused this server in this run.
            var thumbprint = await WebServerTrust.ConfirmAsync(server, _ui)
                ?? throw new HelloRefused("O usuário não permitiu este servidor neste computador");
            var conn = new Connection(new ClientConfig { Server = server, Thumbprint = thumbprint }, "Bearer " + req.Token);
            DeviceWhoAmI who;
            // The previous connection is replaced only after the server accepts the token, so a
            // failed hello leaves the earlier one serving.
            try { who = await conn.GetDeviceIdentityAsync(); }
            catch { conn.Dispose(); throw; }   // a refused hello keeps no connection open
            _conn?.Dispose();
            _conn = conn;
            _origin = server;
            _user = who.Username;
            // Created once and kept across later hellos. It writes through EmitAsync, which goes
            // to the browser and needs no connection.
            _com ??= new ComService(EmitAsync);
            ClientLog.Info("Native", $"Serving {server} for '{who.Username}' (device token valid until {who.ExpiresUtc:u})");
            await ReplyAsync(new NativeHostReply(req.Id, true, null, new NativeHostHello(Version, who.Username, Features)));
        }
        catch (Exception ex)
        {
            ClientLog.Warn("Native", "Hello refused", ex);
            // Only the two known refusals show their own reason. Any other failure gets a generic
            // message, with the details in the log.
            await ReplyAsync(new NativeHostReply(req.Id, false, Error: ex switch
            {
                AuthenticationFailedException => "O servidor recusou o token do agente local",
                HelloRefused h => h.Message,
                _ => "Não foi possível conectar ao servidor do Seamless"
            }));
        }
    }

    /// <summary>The server URL this computer may trust for a given extension page, or null.</summary>
    /// <remarks>The origin is taken from the port the browser used, not from what the page said; only an https
    /// page whose origin is the server it claims gets one.</remarks>
    internal static string? TrustedServer(string pageOrigin, string? claimed)
    {
        // A page that is not https never gets a server.
        if (!pageOrigin.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return null;
        if (!SameOrigin(pageOrigin, claimed)) return null;
        // Scheme, host and port only; the page's path, query and fragment are dropped.
        return new Uri(pageOrigin).GetLeftPart(UriPartial.Authority);
    }

    /// <summary>
    /// Marks refusals whose message is meant to be shown to the page.
    /// </summary>
    private sealed class HelloRefused(string message) : Exception(message);

    private static bool SameOrigin(string a, string? b)
    {
        // Input that cannot be parsed on either side counts as a different origin.
        if (b is null || !Uri.TryCreate(a, UriKind.Absolute, out var ua) || !Uri.TryCreate(b, UriKind.Absolute, out var ub))
            return false;
        // Uri.Port gives the scheme's default port when none is written, so an explicit default
        // port still matches.
        return ua.Scheme.Equals(ub.Scheme, StringComparison.OrdinalIgnoreCase)
            && ua.Host.Equals(ub.Host, StringComparison.OrdinalIgnoreCase)
            && ua.Port == ub.Port;
    }

    /// <summary>Serviço da área de trabalho: mostra o diálogo e responde.</summary>
    private async Task HandleServerMessageAsync(Message m)
    {
        try
        {
            switch (m)
            {
                case FileDialogOpened d:
                    await FileDialogAsync(d);
                    break;
                case FileChanged f:
                    await PullFileAsync(f);  // o servidor já guardou a versão nova; grava neste computador
                    break;
                case FolderDialogRequest req:
                    await FolderDialogAsync(req);
                    break;
                case PrintDialogRequest req:
                    if (!First(_printDialogs, req.ReqId)) break;
                    // If the dialog throws, the fallback gives the same answer as a cancelled
                    // dialog.
                    var pr = await OnUiAsync(
                        () => { using var owner = new DialogOwner(); return PrintService.ShowDialog(req, owner.Handle); },
                        () => new PrintDialogResult(req.ReqId, 0, 0, 1, false, 1, 1, "", null));
                    await EmitAsync(pr);
                    break;
                case PrinterPropertiesRequest req:
                    if (!First(_properties, req.ReqId)) break;
                    var pp = await OnUiAsync(
                        () => { using var owner = new DialogOwner(); return PrintService.ShowProperties(req, owner.Handle); },
                        () => new PrinterPropertiesResult(req.ReqId, false, null));
                    await EmitAsync(pp);
                    break;
                case PrinterListRequest req:
                    // With PaperFor set, only that printer's page geometry is sent, with an empty
                    // printer list.
                    await EmitAsync(req.PaperFor is { } pname
                        ? new PrinterListResult(req.ReqId, [], null, null, null, PrintService.QueryPaper(pname, req.Orientation, req.PaperSize))
                        : PrintService.ListPrinters(req.ReqId));
                    break;
                case PrinterCapsRequest req:
                    PrinterCapsResult caps;
                    try { caps = PrintService.QueryCapsCached(req); }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        ClientLog.Warn("Print", $"Could not read the settings of '{req.Printer}'", ex);
                        // One -1 count and one empty block per requested cap, so the answer keeps
                        // the shape of the request.
                        caps = new PrinterCapsResult(req.ReqId, null, [.. req.Caps.Select(_ => -1)], [.. req.Caps.Select(_ => Array.Empty<byte>())]);
                    }
                    await EmitAsync(caps);
                    break;
                case PrintJobReady req:   // a página imprime um documento HTML montado pelo servidor
                    await PrintAsync(req.StagedPath, req.Title, req.Printer, ".emf",
                        tmp => PrintService.PrintJob(req, tmp));
                    break;
                case RawPrintJobReady req: // ZPL pronto para a impressora térmica ligada a este computador
                    await PrintAsync(req.StagedPath, req.Title, req.Printer, ".raw",
                        tmp => PrintService.PrintRaw(req, tmp));
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any failure reaches the page only as a notice, because the request was already
            // acknowledged.
            ClientLog.Error("Native", $"{m.GetType().Name} failed", ex);
            await NoticeAsync("O agente local não conseguiu concluir a operação.");
        }
    }

    /// <summary>Diálogo de arquivo anunciado pelo servidor: envia o arquivo escolhido e responde.</summary>
    private async Task FileDialogAsync(FileDialogOpened d)
    {
        if (!First(_fileDialogs, d.DialogId))
        {
            ClientLog.Info("Files", $"File dialog {d.DialogId} announced again: already being handled");
            return;
        }
        var local = await OnUiAsync(() =>
        {
            var filter = RemoteHost.BuildFilter(d.Filters);
            using var owner = new DialogOwner();
            if (d.Kind == "folder")
            {
                var folders = new OpenFolderDialog { Title = string.IsNullOrWhiteSpace(d.Title) ? "Selecione a pasta" : d.Title, Multiselect = false };
                return folders.ShowDialog(owner.Window) == true ? folders.FolderName : null;
            }
            if (d.Kind == "open")
            {
                var open = new OpenFileDialog { Title = d.Title, Filter = filter, CheckFileExists = true };
                return open.ShowDialog(owner.Window) == true ? open.FileName : null;
            }
            // A suggested name containing a wildcard is not offered as the file name, so the
            // dialog opens with an empty name.
            var name = d.SuggestedName.IndexOfAny(['*', '?']) >= 0 ? "" : d.SuggestedName;
            var save = new SaveFileDialog { Title = d.Title, Filter = filter, FileName = name, OverwritePrompt = true, AddExtension = true };
            return save.ShowDialog(owner.Window) == true ? save.FileName : null;
        }, () => null);

        var path = local;
        string? staged = null;
        // The choice is granted before any upload. A later FileChanged for this path is written
        // only when it is granted.
        if (local is not null && d.Kind == "folder")
            LocalFileGrants.GrantFolder(local);
        else if (local is not null)
        {
            // The grant stays even when the upload below fails.
            LocalFileGrants.Grant(local);
            if (d.Kind == "open")
            {
                // Only opened files are uploaded. A save choice sends just the path, and the file
                // comes back later through PullFileAsync.
                try { staged = await _conn!.UploadAsync(local); }
                catch (Exception ex)
                {
                    ClientLog.Error("Files", $"Upload of {local} failed", ex);
                    await NoticeAsync("Não foi possível enviar o arquivo escolhido.");
                    path = null;          // escolheu mas não pôde mandar: devolve cancelado
                }
            }
        }
        await EmitAsync(new FileDialogResult(d.DialogId, path, staged, d.Kind == "folder"));
    }

    private async Task FolderDialogAsync(FolderDialogRequest req)
    {
        if (!First(_folderDialogs, req.ReqId)) return;
        var local = await OnUiAsync(() =>
        {
            using var owner = new DialogOwner();
            var dialog = new OpenFolderDialog { Title = string.IsNullOrWhiteSpace(req.Title) ? "Selecione a pasta" : req.Title, Multiselect = false };
            return dialog.ShowDialog(owner.Window) == true ? dialog.FolderName : null;
        }, () => null);
        // The chosen folder is granted before the page hears of it.
        if (local is not null) LocalFileGrants.GrantFolder(local);
        await EmitAsync(new FolderDialogResult(req.ReqId, local));
    }

    // Writes a file the server just stored on this computer. Gated by an explicit
    // grant: a page can never make the agent write anywhere on its own.
    private async Task PullFileAsync(FileChanged f)
    {
        lock (_pulls)
        {
            // A second announcement for a path already downloading does not start a parallel write
            // to the same file.
            if (!_pulls.Add(f.StagedPath))
            {
                _pullAgain[f.StagedPath] = f;   // uma versão mais nova que a baixada em curso
                return;
            }
        }
        try
        {
            // Writes only to a path the user chose in a dialog on this computer.
            if (!LocalFileGrants.IsGranted(f.LocalPath))
            {
                ClientLog.Warn("Files", $"The server asked to write {f.LocalPath}, which was not chosen in a dialog on this PC: refused");
                await NoticeAsync($"O servidor pediu para gravar {f.LocalPath}, que não foi escolhido neste computador. Use \"Salvar como\" no aplicativo.");
                return;
            }
            await _conn!.DownloadAsync(f.StagedPath, f.LocalPath);
            LocalFileGrants.Refresh(f.LocalPath);   // um save seguido desta gravação continua liberado, sem nova pergunta
            await NoticeAsync("Salvo neste computador: " + f.LocalPath);
        }
        catch (Exception ex)
        {
            ClientLog.Error("Files", $"Could not write {f.LocalPath}", ex);
            await NoticeAsync("Não foi possível gravar o arquivo neste computador.");
        }
        finally
        {
            lock (_pulls)
            {
                // Both are cleared under the same lock. A newer announcement either lands in
                // _pullAgain before this point or starts a fresh pull afterwards.
                _pulls.Remove(f.StagedPath);
                // f becomes the pending newer announcement, or null when none came.
                _pullAgain.Remove(f.StagedPath, out f);
            }
            if (f is not null) await PullFileAsync(f);   // gravou a versão anterior: grava a mais nova também
        }
    }

    // Broadcasts are recent-only and carry no request id: a second window or a dialog reopened announcing
    // the same job must not print it twice, so jobs are keyed by the staged path the server overwrites.
    private async Task PrintAsync(string staged, string title, string? printer, string extension, Action<string> print)
    {
        lock (_jobs)
        {
            // A successful job stays in the set for the rest of the run; only a failure removes
            // it.
            if (!_jobs.Add(staged))
            {
                ClientLog.Info("Print", $"Print job '{title}' announced again: already printed or printing");
                return;
            }
        }
        // A new file name per job, so two jobs never share a temp file.
        var tmp = Path.Combine(Path.GetTempPath(), "seamless-print-" + Guid.NewGuid().ToString("N") + extension);
        try
        {
            await _conn!.DownloadAsync(staged, tmp);
            await Task.Run(() => print(tmp));
            ClientLog.Info("Print", $"'{title}' printed on '{printer}' for the browser");
            await NoticeAsync("\"" + title + "\" enviado para " + printer);
        }
        catch (Exception ex)
        {
            lock (_jobs) _jobs.Remove(staged);   // a próxima rodada do broadcast pode repetir o pedido
            ClientLog.Warn("Print", $"Print job '{title}' failed", ex);
            await NoticeAsync("Falha ao imprimir \"" + title + "\".");
        }
        finally
        {
            // The temp file is removed whatever happened. A file that cannot be deleted stays
            // behind without failing the job.
            try { File.Delete(tmp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Runs <paramref name="show"/> in the WPF dispatcher; if it fails, <paramref name="fallback"/> answers.</summary>
    private Task<T> OnUiAsync<T>(Func<T> show, Func<T> fallback) =>
        _ui.InvokeAsync(() =>
        {
            // The fallback also runs on the dispatcher, inside the same call. OutOfMemoryException
            // is not caught.
            try { return show(); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                ClientLog.Warn("Native", "A local dialog failed", ex);
                return fallback();          // impressora com problema entre dialogar e iniciar o documento: cancelado
            }
        }).Task;

    /// <summary>
    /// Sent as an event named "messages" carrying a one-item array.
    /// </summary>
    private Task EmitAsync(Message m) =>
        WriteAsync(new NativeHostEvent("messages", [JsonSerializer.SerializeToElement(m, SeamlessJson.Options)]));

    private Task NoticeAsync(string text) =>
        WriteAsync(new NativeHostEvent("notice", null, text));

    private Task ReplyAsync(NativeHostReply reply) => WriteAsync(reply);

    private async Task WriteAsync<T>(T value)
    {
        // Serialized before waiting, so the gate is held only for the write itself.
        var json = JsonSerializer.SerializeToUtf8Bytes(value, SeamlessJson.Options);
        await _writeGate.WaitAsync();
        // Write failures are logged and swallowed, so callers go on as if the write had succeeded.
        try { await _write(json); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ObjectDisposedException or WebSocketException)
        { ClientLog.Warn("Native", "Could not write to the browser", ex); }
        finally { _writeGate.Release(); }
    }

    // Window.Owner proprio para o diálogo nativo ficar modal sobre o navegador, mesmo a janela do host
    // estar fora da tela e sem estilo de janela (transparente, sem barra de título).
    private sealed class DialogOwner : IDisposable
    {
        public Window Window { get; }
        public DialogOwner()
        {
            Window = new Window
            {
                Width = 1,
                Height = 1,
                WindowStyle = System.Windows.WindowStyle.None,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                ShowInTaskbar = false,
                ShowActivated = true,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
                Title = "Seamless",
            };
            Window.Topmost = true;          // o host não tem janela do navegador a frente: senão o diálogo nasce atrás e dá a impressão de travado
            // Shown and activated before the dialog: the interop handle stays zero for a window
            // that has never been shown.
            Window.Show();
            Window.Activate();
        }
        public nint Handle => new System.Windows.Interop.WindowInteropHelper(Window).Handle;
        /// <summary>
        /// Every use sits in a using block, so the window closes once the dialog returns.
        /// </summary>
        public void Dispose() => Window.Close();
    }
}

// The servers the local agent has agreed to serve, with their certificates. The user is asked once per new
// server and once more whenever the certificate has changed.
internal static class WebServerTrust
{
    /// <summary>
    /// Per user, a map from server URL to the SHA-256 of the certificate allowed for it.
    /// </summary>
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Seamless", "web-servers.json");
    private static readonly Lock Gate = new();
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    /// <summary>
    /// One prompt at a time, so two hellos cannot show the same question twice at once.
    /// </summary>
    private static readonly SemaphoreSlim Asking = new(1, 1);
    /// <summary>
    /// Refusals are kept in memory only, so a new run asks again.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> Refused =
        new(StringComparer.OrdinalIgnoreCase);

    public static IEnumerable<string> Allowed() { using (Gate.EnterScope()) return [.. Load().Keys]; }

    private static Dictionary<string, string> Load()
    {
        try
        {
            // A missing, unreadable or corrupt file reads as empty, which means every server is
            // asked again rather than the hello failing.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
                    ?? new Dictionary<string, string>()
                : new Dictionary<string, string>();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        { return new Dictionary<string, string>(); }
    }

    /// <summary>The user's answer, per server. Saying no is kept for this run, not forever.</summary>
    public static async Task<string?> ConfirmAsync(string server, System.Windows.Threading.Dispatcher ui)
    {
        await Asking.WaitAsync();
        // A server refused in this run returns null at once, without its certificate being probed.
        try { return Refused.ContainsKey(server) ? null : await AskAsync(server, ui); }
        finally { Asking.Release(); }
    }

    private static async Task<string?> AskAsync(string server, System.Windows.Threading.Dispatcher ui)
    {
        // The certificate is probed before the prompt, so the user sees the one that will be
        // pinned.
        var (sha, subject) = await CertificatePinning.ProbeAsync(server);
        var saved = Load();
        // Both hashes are normalized before comparing, so different spellings of the same hash
        // match.
        lock (Gate)
            if (saved.TryGetValue(server, out var known) && CertificatePinning.Normalize(known) == CertificatePinning.Normalize(sha))
                return known;                                       // already allowed, no asking again
        // A server already saved with another hash gets the warning text and a destructive-style
        // prompt.
        var changed = saved.ContainsKey(server);
        var text = (changed
                ? $"ATENÇÃO: o certificado de {server} mudou desde que você o autorizou. Só continue se o administrador confirmou a troca.\n\n"
                : $"A página do Seamless em {server} quer usar, neste computador, as impressoras, os diálogos de arquivos e as portas seriais (COM).\n\n")
            + $"Certificado: {subject}\nSHA-256: {sha}\n\nPermitir este servidor?";
        if (!await ui.InvokeAsync(() =>
            {
                var owner = new Window { Width = 1, Height = 1, WindowStyle = System.Windows.WindowStyle.None,
                    AllowsTransparency = true, Background = System.Windows.Media.Brushes.Transparent, ShowInTaskbar = false,
                    WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen, Topmost = true };
                owner.Show();
                try { return Ui.Confirm(owner, text, destructive: changed, assent: true); }
                finally { owner.Close(); }
            }))
        { Refused[server] = true; return null; }
        lock (Gate)
        {
            // Reloaded under the lock so that entries saved since the first read are kept.
            saved = Load();
            saved[server] = sha;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(saved, Indented));
        }
        ClientLog.Info("Native", $"The user allowed {server} (certificate {sha})");
        // The returned hash becomes the pin for this connection.
        return sha;
    }
}
