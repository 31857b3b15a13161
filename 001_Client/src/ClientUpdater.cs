using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Seamless.Core;

namespace Seamless.Client;

/// <summary>
/// Atualização automática do cliente pelo servidor: o cliente pergunta ao servidor da conexão se há uma versão mais nova e,
/// com o consentimento do agente ou sem nenhuma janela aberta, baixa o instalador `SeamlessClient-Setup-<versão>.exe` do mesmo
/// servidor, dentro do limite de tamanho, e o executa em modo silencioso com `/RELAUNCH=1` e um log no diretório temporário.
/// O instalador precisa conferir em tamanho, SHA-256, produto e versão; a assinatura digital precisa ser do editor fixado no
/// build (ou do editor do cliente em execução). Sem assinatura verificável, o instalador só é executado com um segundo consentimento.
/// </summary>
internal static class ClientUpdater
{
    // Bem acima do instalador real (poucos MB); recusa o resto antes de executar.
    private const long MaxSize = 512L * 1024 * 1024;
    private static readonly TimeSpan Every = TimeSpan.FromHours(4);
    private static readonly string Marker =
        Path.Combine(Path.GetDirectoryName(ClientConfig.FilePath)!, "update-pending.json");
    private static int _running;
    private static ClientUpdateDto? _postponed;

    /// <summary>Uma atualização que falhou uma vez não é tentada de novo neste processo.</summary>
    private static readonly HashSet<string> GaveUp = new();
    private static DispatcherTimer? _timer;
    private static Connection? _conn;

    /// <summary>O editor do instalador embutido na compilação (metadado `SeamlessUpdateSigner`), ou <c>null</c> nos
    /// builds sem ele: aí o que vale é a identidade do cliente em execução, se ele tiver uma.</summary>
    private static readonly string? PinnedSigner =
        typeof(ClientUpdater).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
            .Cast<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "SeamlessUpdateSigner")?.Value is { Length: > 0 } pinned ? pinned : null;

    /// <summary>
    /// Inicia a rotina para a conexão atual: checa agora e depois a cada 4 h e na volta de uma queda. <paramref name="openWindows"/>
    /// diz quantas janelas do Cliente estão abertas: sem nenhuma, a atualização é instalada sem perguntar.
    /// </summary>
    public static void Start(Connection conn, Window owner, Func<int> openWindows)
    {
        // Instalação portátil (sem o instalador, por isso sem como reinstalar a si mesma): não se atualiza.
        if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "unins000.exe"))) return;

        _conn = conn;

        // Voltou a ficar Online depois de Reconnecting: confere na hora, e não no próximo ciclo de 4 h.
        var last = LinkState.Online;
        conn.StatusChanged += s =>
        {
            // Start can be called again with a new connection while older handlers stay
            // subscribed; only the current connection triggers a check.
            if (s.State == LinkState.Online && last == LinkState.Reconnecting && ReferenceEquals(conn, _conn))
                owner.Dispatcher.InvokeAsync(() => CheckAsync(conn, owner, openWindows));

            last = s.State;
        };

        // The timer is created once per process, and later Start calls only swap _conn. This
        // constructor starts the timer right away, and it ticks every minute.
        if (_timer is null)
        {
            var lastCheck = DateTime.UtcNow;
            _timer = new DispatcherTimer(TimeSpan.FromMinutes(1), DispatcherPriority.Background, (_, _) =>
            {
                if (_conn is not { } c) return;

                // O agente já aceitou que a atualização espere: instala assim que não houver nenhuma janela aberta,
                // sem outro consentimento.
                var postponed = _postponed;
                if (postponed is not null && openWindows() == 0)
                {
                    _ = InstallAsync(c, owner, postponed, unattended: true);
                    return;
                }

                // The one-minute tick exists for the postponed install; a fresh server check
                // happens at most once every 4 h.
                if (DateTime.UtcNow - lastCheck <= Every) return;

                lastCheck = DateTime.UtcNow;
                _ = CheckAsync(c, owner, openWindows);
            }, owner.Dispatcher);
        }

        _ = CheckAsync(conn, owner, openWindows);
    }

    /// <summary>Na inicialização, informa o resultado de uma atualização iniciada na execução anterior.</summary>
    public static void ReportPrevious(Window owner)
    {
        Pending? previous;
        try
        {
            previous = File.Exists(Marker)
                ? JsonSerializer.Deserialize<Pending>(File.ReadAllText(Marker))
                : null;
            // The marker is deleted as soon as it is read, so a result is reported only once.
            File.Delete(Marker);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            ClientLog.Warn("Update", "Unreadable " + Marker, ex);
            return;
        }

        if (previous is null) return;

        // If the running version is not older than the target, the installer took effect.
        if (!ClientUpdate.IsNewer(previous.To, previous.Build, BuildInfo.Version))
        {
            ClientLog.Info("Update", "Updated from " + previous.From + " to " + BuildInfo.Version);
            Ui.Info(owner, "O Seamless Client foi atualizado para a versão " + BuildInfo.Version + ".");
            return;
        }

        // If the installer did not take effect, the same version is not offered again for the rest
        // of this run.
        lock (GaveUp) GaveUp.Add(Key(previous.To, previous.Build));

        ClientLog.Error("Update",
            $"The update to {previous.To} did not take effect (still {BuildInfo.Version}); installer log: {previous.Log}");
        Ui.Error(owner,
            $"A atualização para a versão {previous.To} não foi concluída; esta versão ({BuildInfo.Version}) continua funcionando.\n\nRegistro do instalador: {previous.Log}");
    }

    private static async Task CheckAsync(Connection conn, Window owner, Func<int> openWindows)
    {
        // Only one check or install runs at a time; a second caller returns at once instead of
        // waiting.
        if (Interlocked.Exchange(ref _running, 1) == 1) return;

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var offer = await conn.GetClientUpdateAsync(cts.Token);
            if (offer is null)
            {
                ClientLog.Info("Update", "The server offers no client update");
                return;
            }

            if (!ClientUpdate.IsNewer(offer.Version, offer.Build, BuildInfo.Version))
            {
                ClientLog.Info("Update", $"Up to date (server {offer.Version} build {offer.Build ?? "?"}, running {BuildInfo.Version})");
                return;
            }

            var offered = offer.Build is null ? offer.Version : offer.Version + " build " + offer.Build;
            ClientLog.Info("Update", $"Server offers client {offered} (running {BuildInfo.Version})");

            // Já adiada até não haver janela aberta: o timer instala quando chegar a hora, sem perguntar de novo.
            if (_postponed == offer) return;

            bool failed;
            lock (GaveUp) failed = GaveUp.Contains(Key(offer.Version, offer.Build));

            if (failed)
            {
                // Tentá-la de novo sozinha repetiria a mesma falha na próxima checagem.
                ClientLog.Info("Update", offered + " already failed in this run: not tried again by itself");
                return;
            }

            // Sem ninguém usando o cliente, atualiza sem perguntar.
            if (openWindows() == 0)
            {
                // InstallAsync takes the same flag, so it has to be cleared first or the install
                // would return without doing anything.
                Interlocked.Exchange(ref _running, 0);
                await InstallAsync(conn, owner, offer, unattended: true);
                return;
            }

            // Com janela aberta, pergunta; "Não" adia até que nenhuma janela esteja aberta.
            if (Ui.Ask(owner,
                    $"Há uma atualização do Seamless Client no servidor ({offered}; esta é {BuildInfo.Version}).\n\n" +
                    "Atualizar agora? Os aplicativos abertos serão fechados e o Seamless Client abre de novo sozinho.\n\n" +
                    "Se escolher \"Não\", a atualização é feita sozinha quando você fechar todos os aplicativos."))
            {
                // Same reason as above: the flag is cleared before InstallAsync claims it again.
                Interlocked.Exchange(ref _running, 0);
                await InstallAsync(conn, owner, offer, unattended: false);
            }
            else
            {
                _postponed = offer;
                ClientLog.Info("Update", "Postponed " + offered + " until no application window is open");
            }
        }
        catch (Exception ex)
        {
            ClientLog.Warn("Update", "Update check failed; the installed version keeps running", ex);
        }
        finally
        {
            // Clears the flag only if it is still set, because InstallAsync already resets it when
            // it ends.
            Interlocked.CompareExchange(ref _running, 0, 1);
        }
    }

    private static async Task InstallAsync(Connection conn, Window owner, ClientUpdateDto offer, bool unattended)
    {
        if (Interlocked.Exchange(ref _running, 1) == 1) return;

        _postponed = null;
        FileStream? locked = null;
        try
        {
            var dir = Directory.CreateTempSubdirectory("seamless-update-").FullName;
            var setup = Path.Combine(dir, "SeamlessClient-Setup-" + offer.Version + ".exe");

            using (var dl = new CancellationTokenSource(TimeSpan.FromMinutes(10)))
                await conn.DownloadClientSetupAsync(setup, MaxSize, dl.Token);

            // O arquivo fica aberto só para leitura enquanto é conferido, para não ser trocado entre a conferência e a execução.
            locked = new FileStream(setup, FileMode.Open, FileAccess.Read, FileShare.Read);

            var reason = Reject(locked, setup, offer);
            if (reason is not null)
            {
                locked.Dispose();
                locked = null;
                File.Delete(setup);
                lock (GaveUp) GaveUp.Add(Key(offer.Version, offer.Build));

                ClientLog.Error("Update", $"Update {offer.Version} refused: {reason}; nothing installed");
                if (!unattended)
                    Ui.Error(owner, "A atualização baixada foi recusada (" + reason + ") e não foi instalada. " +
                                    "Esta versão continua funcionando.");
                return;
            }

            // Sem assinatura verificável: só com um segundo consentimento explícito.
            if (TrustOf(setup) == UpdateTrust.Unverified)
            {
                var consented = Ui.Confirm(owner,
                    $"A atualização {offer.Version} do Seamless Client oferecida pelo servidor NÃO tem " +
                    "assinatura digital verificável.\n\nInstale somente se o administrador do servidor " +
                    "confirmou esta atualização. Instalar agora?",
                    true, true);
                if (!consented)
                {
                    lock (GaveUp) GaveUp.Add(Key(offer.Version, offer.Build));

                    ClientLog.Warn("Update", "Unsigned update " + offer.Version + " declined" +
                        (unattended ? " (would have been installed unattended)" : ""));

                    locked.Dispose();
                    locked = null;
                    File.Delete(setup);
                    return;
                }
            }

            // Silencioso, sem reinício, no mesmo diretório e escopo (por máquina ou por usuário) da instalação atual.
            var baseDir = AppContext.BaseDirectory.TrimEnd('\\');
            // For example, a client under Program Files is reinstalled with /ALLUSERS; anywhere
            // else it gets /CURRENTUSER.
            var perMachine = baseDir.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                StringComparison.OrdinalIgnoreCase);

            var log = Path.Combine(dir, "setup.log");
            var arguments = $"/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /RELAUNCH=1 /LOG=\"{log}\" /DIR=\"{baseDir}\"" +
                            (perMachine ? " /ALLUSERS" : " /CURRENTUSER");

            // The marker is written before launch so the run relaunched by the installer can
            // report the outcome. If the launch throws, the catch deletes it.
            File.WriteAllText(Marker, JsonSerializer.Serialize(
                new Pending(BuildInfo.Version, offer.Version, offer.Build, log, DateTime.UtcNow)));

            ClientLog.Info("Update", "Running " + setup + " " + arguments);
            if (unattended) ClientLog.Info("Update", "No application window open: updating without asking");

            Process.Start(new ProcessStartInfo(setup, arguments) { UseShellExecute = true });
            // The flag stays held while the installer closes this process, so no other check or
            // install starts in the meantime.
            await Task.Delay(TimeSpan.FromSeconds(30));
        }
        catch (Exception ex)
        {
            // Without the deletion, the next start would report an update that was never launched.
            try { File.Delete(Marker); } catch (IOException) { }

            lock (GaveUp) GaveUp.Add(Key(offer.Version, offer.Build));

            ClientLog.Warn("Update", "Update failed; the installed version keeps running", ex);
            if (!unattended)
                Ui.Error(owner, "Não foi possível atualizar o Seamless Client agora; esta versão continua funcionando. " + Ui.Friendly(ex));
        }
        finally
        {
            locked?.Dispose();
            Interlocked.Exchange(ref _running, 0);
        }
    }

    /// <summary>O que faz um instalador baixado ser descartado antes de executar, ou <c>null</c> se passa.</summary>
    internal static string? Reject(Stream file, string path, ClientUpdateDto offer)
    {
        // The size is checked again here because the stream may come from somewhere other than the
        // limited download. An empty file is refused too.
        if (file.Length > MaxSize || file.Length == 0) return "tamanho " + file.Length + " bytes";

        // The hash has to cover the whole file, whatever position the caller left the stream at.
        file.Position = 0;
        if (!Convert.ToHexString(SHA256.HashData(file)).Equals(offer.Sha256, StringComparison.OrdinalIgnoreCase))
            return "SHA-256 não confere";

        var info = FileVersionInfo.GetVersionInfo(path);
        var name = info.ProductName?.Trim();
        if (!string.Equals(name, "Seamless Client", StringComparison.Ordinal))
            return "não é o instalador do Seamless Client ('" + name + "')";

        // Build metadata and suffixes are dropped: "1.4.2+abc" or "1.4.2 beta" gives 1.4.2.
        if (!Version.TryParse(info.ProductVersion?.Trim().Split('+', ' ')[0], out var produced)
            || !Version.TryParse(offer.Version, out var advertised)
            || Pad(produced) != Pad(advertised))
        {
            return "versão do arquivo " + info.ProductVersion?.Trim() + " diferente da anunciada " + offer.Version;
        }

        // Assinatura de outro editor que não o aceito é recusada; sem editor algum para comparar, decide o consentimento.
        return TrustOf(path) == UpdateTrust.Refused
            ? $"assinatura digital ausente ou de outro emissor (instalador: {Authenticode.SignerForPinning(path) ?? "sem assinatura"}; aceitos: {PinnedSigner ?? Authenticode.ValidSigner(Environment.ProcessPath) ?? "nenhum"})"
            : null;
    }

    /// <summary>
    /// Confiança no instalador baixado. Com um editor fixado (compilação oficial), o instalador PRECISA ser dele; sem ele,
    /// vale o editor do cliente em execução; sem nenhum dos dois, `Unverified`.
    /// </summary>
    private static UpdateTrust TrustOf(string setup) => Trust(
        PinnedSigner,
        Authenticode.ValidSigner(Environment.ProcessPath),
        PinnedSigner is null ? Authenticode.ValidSigner(setup) : Authenticode.SignerForPinning(setup));

    /// <summary><paramref name="pinned"/> pode trazer mais de um editor aceito, separados por ponto e vírgula. Lista vazia é o
    /// mesmo que não trazer editor algum.</summary>
    internal static UpdateTrust Trust(string? pinned, string? mine, string? theirs)
    {
        // "A; B;" gives [A, B]. " ; " gives an empty list and falls back to the running client's
        // signer.
        string[]? accepted = pinned?.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) is { Length: > 0 } fixedSet
            ? fixedSet
            : mine is null ? null : [mine];

        if (accepted is null) return UpdateTrust.Unverified;
        // When an accepted set exists, an unsigned installer (theirs null) is Refused, never
        // Unverified.
        return theirs is not null && accepted.Contains(theirs, StringComparer.OrdinalIgnoreCase)
            ? UpdateTrust.Verified
            : UpdateTrust.Refused;
    }

    internal enum UpdateTrust { Verified, Unverified, Refused }

    /// <summary>
    /// For example, "1.4.0" with no build gives "1.4.0+", and with build "57" gives "1.4.0+57".
    /// </summary>
    private static string Key(string version, string? build) => version + "+" + build;
    private static Version Pad(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    private sealed record Pending(string From, string To, string? Build, string Log, DateTime Utc);
}
