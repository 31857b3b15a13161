using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Channels;
using Seamless.Core;

namespace Seamless.Client;

public sealed class Connection : IDisposable
{
    static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Four ping intervals: silence longer than this in both directions aborts the socket and the
    /// link is recovered.
    /// </summary>
    static readonly TimeSpan DeadAfter = TimeSpan.FromSeconds(8);
    static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// A reconnected socket that delivers neither a hello nor any other first message within this
    /// wait is torn down and counts as a failed attempt.
    /// </summary>
    static readonly TimeSpan HelloTimeout = TimeSpan.FromSeconds(150);
    /// <summary>
    /// Input queued more than this long before a link started is dropped on that link instead of
    /// sent. The age is measured against the link's start, not against the moment of sending.
    /// </summary>
    static readonly TimeSpan StaleInputAfter = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Cap on the replay backlog: past it the oldest entry is removed, so a replay after a long
    /// outage may start above the lowest sequence the server has not confirmed.
    /// </summary>
    const int MaxUnacked = 50_000;
    /// <summary>
    /// Applies only to key, text and mouse input. Other messages are always queued.
    /// </summary>
    const int MaxQueued = 10_000;

    sealed class Outgoing
    {
        /// <summary>The encoded message; replaced in place while the entry is not yet taken.</summary>
        public byte[] Bytes;
        /// <summary>
        /// Zero for pings and coalesced moves. Those entries are never put in the backlog and never
        /// replayed.
        /// </summary>
        public readonly long Seq;
        /// <summary>When first handed to the connection, so input older than the wait of the reconnection is
        /// discarded instead of clicking where the user was seconds-to-minutes ago.</summary>
        public readonly long CreatedAt = Stopwatch.GetTimestamp();
        /// <summary>
        /// Set by the send loop under the outbox lock. After that, SendAsync starts a new entry
        /// instead of overwriting Bytes.
        /// </summary>
        public bool Taken;
        /// <summary>
        /// Window id of a coalesced move. It stays -1 on every other entry.
        /// </summary>
        public int MoveWindow = -1;
        public bool Input;

        public Outgoing(byte[] bytes, long seq)
        {
            Bytes = bytes;
            Seq = seq;
        }
    }

    /// <summary>One WebSocket and everything tied to it; replaced on every reconnection. The send queue and the
    /// unconfirmed backlog outlive it, so input typed while offline waits in the queue and is sent when it opens.</summary>
    sealed class Link
    {
        public readonly ClientWebSocket Ws;
        public readonly CancellationTokenSource Cts;
        /// <summary>
        /// Compared with Outgoing.CreatedAt and Pong.SentAt to tell apart what belongs to an
        /// earlier socket.
        /// </summary>
        public readonly long StartedAt;
        /// <summary>
        /// Completes with the hello, or with null when the first message is something else, which
        /// means the server cannot resume. Continuations are asynchronous so the receive loop that
        /// completes it does not run the send loop's replay inline.
        /// </summary>
        public readonly TaskCompletionSource<ServerHello> Ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task Sending = Task.CompletedTask, Receiving = Task.CompletedTask, Pinging = Task.CompletedTask;
        /// <summary>Stopwatch ticks.</summary>
        public long LastPongAt;
        public long LastPingSentAt;
        /// <summary>In any direction over this link: a stalled outgoing queue says nothing about latency.</summary>
        public long LastDataAt;
        public int? LatencyMs;
        public string LostReason;
        /// <summary>True after a drop: the new connection carries the same instance, so the server continues the
        /// session and Resumed is raised once it is ready. Unset for the first connection of the instance.</summary>
        public bool Resuming;

        public Link(ClientWebSocket ws, CancellationToken parent)
        {
            Ws = ws;
            // Linked to the connection-wide token, so Dispose stops the loops of whichever link is
            // current.
            Cts = CancellationTokenSource.CreateLinkedTokenSource(parent);
            StartedAt = Stopwatch.GetTimestamp();
        }
    }

    /// <summary>Remembers the capability headers returned with every Seamless API response, so a transfer can use the
    /// compressed path only against a server that advertises it (an older server has neither the headers nor the codec
    /// and the transfer falls back to raw bytes).</summary>
    sealed class ServerFeaturesHandler(Connection owner) : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            var resp = await base.SendAsync(request, cancellationToken);
            if (resp.Headers.TryGetValues(ClientFeatures.ServerHeaderName, out var values))
                owner._serverFileZstd = values.Any(v => ClientFeatures.Has(v, ClientFeatures.FileZstd));
            return resp;
        }
    }

    /// <summary>A request body written by a callback instead of declared in advance: the zstd body is compressed while it
    /// streams, so its length is not known before it has been read.</summary>
    sealed class PushStreamContent(Func<Stream, Task> write) : HttpContent
    {
        protected override Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext context) => write(stream);
        /// <summary>
        /// Reporting no length makes HttpClient stream the body without a Content-Length.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = -1; return false; }
    }

    /// <summary>Counts the zstd bytes a file upload sends, so the transfer can report how much it really saved.</summary>
    sealed class CountingWriteStream(Stream inner) : Stream
    {
        public long Count;
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => Count; set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) { inner.Write(buffer, offset, count); Count += count; }
        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) { await inner.WriteAsync(buffer, cancellationToken); Count += buffer.Length; }
    }

    /// <summary>Counts the bytes that really come off the socket: the others are decompressed, so the size of the file kept
    /// on disk says nothing about what travelled.</summary>
    sealed class CountingStream(Stream inner) : Stream
    {
        public long Count;
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => Count; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) { var n = inner.Read(buffer, offset, count); Count += n; return n; }
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) { var n = await inner.ReadAsync(buffer, cancellationToken); Count += n; return n; }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>Stopwatch ticks of the last latency summary written to the log.</summary>
    long _rttLoggedAt = Stopwatch.GetTimestamp();
    readonly List<int> _rtts = [];

    readonly ClientConfig _cfg;
    readonly HttpClient _http;
    readonly string _authHeader;
    /// <summary>Header sent on the WebSocket: which application session it resumes.</summary>
    readonly string _instance = Guid.NewGuid().ToString("N");
    readonly CancellationTokenSource _cts = new();
    readonly Channel<Outgoing> _outbox = Channel.CreateUnbounded<Outgoing>();
    readonly Lock _outboxGate = new();
    /// <summary>
    /// The newest move entry that can still be overwritten. Any other queued message clears it, so
    /// a later move never overtakes a key or click queued after an earlier one.
    /// </summary>
    Outgoing _tailMove;
    /// <summary>
    /// The first numbered message gets 1. Zero is reserved for unnumbered entries.
    /// </summary>
    long _nextSeq;
    /// <summary>
    /// Kept in ascending sequence order. Entries are appended in dequeue order, and sequences are
    /// assigned in enqueue order under the same lock. AckLocked depends on that order.
    /// </summary>
    readonly LinkedList<(long Seq, byte[] Bytes)> _unacked = new();
    Link _link;
    volatile LinkStatus _status = new(LinkState.Offline, null, 0, 0, null, null);
    /// <summary>
    /// Null until the first hello. A later hello with a different epoch means the server lost its
    /// state, and the backlog is discarded.
    /// </summary>
    string _epoch;
    TaskCompletionSource _retryNow;
    volatile string _lastPresented;
    readonly string _screenHeader;
    volatile SessionEnded _ended;
    long _droppedInput;
    long _bytesIn;
    long _bytesOut;
    long _frameWire;
    long _frameRaw;
    volatile string _frameCodec = "";

    public event Action<Message> MessageReceived;
    public event Action<FrameHeader, byte[]> FrameReceived;
    public bool ScrollFrames { get; set; }
    public bool AutoResume { get; set; }
    /// <summary>Build the server is running, from its hello; null against one too old to say.</summary>
    public string ServerBuild { get; private set; }
    /// <summary>(bytes compressed on the wire, decode ticks) per drawn frame rectangle.</summary>
    public event Action<int, long> FrameStats;
    public event Action<string> Disconnected, ProtocolError, LinkLost;
    public event Action<ServerHello> Resumed;
    public event Action<LinkStatus> StatusChanged;
    /// <summary>The server ended the session on its own, for an answer the application cannot change.</summary>
    public event Action<SessionEnded> SessionEnded;

    public LinkStatus Status => _status;
    public ServerHello Hello { get; private set; }
    public bool IsOnline => _status.State == LinkState.Online;

    public Connection(ClientConfig cfg, string authorization = null)
    {
        _cfg = cfg;
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, _) => Pinned(cert)
        };
        _http = new HttpClient(new ServerFeaturesHandler(this) { InnerHandler = handler })
        {
            BaseAddress = new Uri(cfg.Server),
            Timeout = Timeout.InfiniteTimeSpan
        };
        // An explicit authorization value takes precedence over the configured username and
        // password.
        _authHeader = authorization
            ?? "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{cfg.Username}:{cfg.Password}"));
        _http.DefaultRequestHeaders.Authorization = AuthenticationHeaderValue.Parse(_authHeader);
        // Work area, not total area: on a multi-monitor host the total area would size the window
        // across all monitors. The server caps the width at one monitor anyway.
        if (ScreenInfo.WorkArea() is { } area)
        {
            _screenHeader = area;
            _http.DefaultRequestHeaders.Add("X-Seamless-Screen", _screenHeader);
        }
    }

    public static string HashOf(X509Certificate cert) => CertificatePinning.HashOf(cert);

    bool Pinned(X509Certificate cert)
    {
        if (cert == null)
            return false;
        var seen = CertificatePinning.Matches(cert, _cfg.Thumbprint, out var presented);
        if (!seen)
        {
            // Remembered so Translate can later turn the resulting TLS exception into a
            // CertificateMismatchException.
            _lastPresented = presented;
            ClientLog.Warn("Tls", $"Certificate pin mismatch: the server presented {presented} (subject {cert.Subject}); expected {_cfg.Thumbprint}");
        }
        return seen;
    }

    public static Task<(string Hash, string Subject)> ProbeCertificateAsync(string server)
        => CertificatePinning.ProbeAsync(server);

    /// <summary>Maps transport failures to what the UI can say: bad credentials get their own type.</summary>
    static Exception Translate(Exception ex, Connection c)
    {
        if (ex is HttpRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized })
            return new AuthenticationFailedException("Usuário ou senha inválidos.", lockedOut: false);
        if (ex is HttpRequestException { StatusCode: System.Net.HttpStatusCode.TooManyRequests })
            return new AuthenticationFailedException("Muitas tentativas. Aguarde alguns minutos.", lockedOut: true);
        // Relies on a mismatch recorded earlier by Pinned and on the exception text mentioning
        // SSL.
        if (c._lastPresented is { } seen && ex.ToString().Contains("SSL", StringComparison.OrdinalIgnoreCase))
            return new CertificateMismatchException(seen);
        return ex;
    }

    public async Task<List<AppInfo>> GetAppsAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var apps = await _http.GetFromJsonAsync<List<AppInfo>>("/api/apps", SeamlessJson.Options, cts.Token) ?? [];
            ClientLog.Info("Api", $"Signed in as '{_cfg.Username}'; {apps.Count} application(s) available");
            return apps;
        }
        catch (Exception ex) { throw Translate(ex, this); }
    }

    public async Task<DeviceWhoAmI> GetDeviceIdentityAsync()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "/api/web/device")
            {
                Headers = { { ClientFeatures.DeviceHeader, Device.Value } }
            };
            using var res = await _http.SendAsync(req, cts.Token);
            res.EnsureSuccessStatusCode();
            return await res.Content.ReadFromJsonAsync<DeviceWhoAmI>(SeamlessJson.Options, cts.Token)
                   ?? throw new InvalidDataException("Resposta vazia");
        }
        catch (Exception ex) { throw Translate(ex, this); }
    }

    public async Task<ClientUpdateDto> GetClientUpdateAsync(CancellationToken ct)
    {
        using var resp = await _http.GetAsync(ClientUpdate.InfoPath, ct);
        return resp.IsSuccessStatusCode
            ? await resp.Content.ReadFromJsonAsync<ClientUpdateDto>(SeamlessJson.Options, ct)
            : null;
    }

    public async Task DownloadClientSetupAsync(string path, long maxBytes, CancellationToken ct)
    {
        using var resp = await _http.GetAsync(ClientUpdate.SetupPath, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        // An early rejection from the declared length, before any byte is written to disk.
        if (resp.Content.Headers.ContentLength is { } n && n > maxBytes)
            throw new InvalidDataException($"O instalador oferecido tem {n} bytes (máximo {maxBytes}).");
        // The length header may be missing or wrong: the running total is the check.
        await using var src = await resp.Content.ReadAsStreamAsync(ct);
        await using var dst = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        var buf = new byte[81920];
        long total = 0;
        int r;

        while ((r = await src.ReadAsync(buf, ct)) > 0)
        {
            // Checked before the chunk is written, so the file never holds more than maxBytes.
            if ((total += r) > maxBytes)
                throw new InvalidDataException($"O instalador oferecido passa de {maxBytes} bytes.");
            await dst.WriteAsync(buf.AsMemory(0, r), ct);
        }
    }

    public async Task<SessionDto> GetSessionStatusAsync()
    {
        // Short timeout: this runs on the UI thread while the app picker waits for the answer. The
        // session grid is cosmetic, so a late reply must not make the window unresponsive.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        return await _http.GetFromJsonAsync<SessionDto>("/api/session/status", SeamlessJson.Options, cts.Token);
    }

    public async Task<LaunchResponse> LaunchAsync(string app)
    {
        // The launch can take a long time to be answered: the answer cannot be expected within seconds.
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        using var resp = await _http.PostAsJsonAsync("/api/launch", new LaunchRequest(app, null), SeamlessJson.Options, cts.Token);
        var r = await resp.Content.ReadFromJsonAsync<LaunchResponse>(SeamlessJson.Options, cts.Token)
                ?? new LaunchResponse(false, "Resposta vazia", 0);
        ClientLog.Info("Api", $"Launch '{app}': " + (r.Ok ? $"ok, pid {r.Pid}" : $"failed: {r.Error}"));
        return r;
    }

    public async Task<CertInstallResponse> InstallCertificateAsync(string fileName, byte[] pfx,
        string password, bool exportable)
    {
        // The request carries the PFX itself (base64 inside the record), so its size is the file's
        // plus a third: a slow link needs a generous timeout.
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        using var resp = await _http.PostAsJsonAsync("/api/certificates/a1",
            new CertInstallRequest(fileName, Convert.ToBase64String(pfx), password, exportable),
            SeamlessJson.Options, cts.Token);
        // A server of the previous generation does not know this route. Say that rather than
        // reporting an empty response.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            return new CertInstallResponse(false, "O servidor é de uma versão que não instala certificados",
                null, null, null, null, false, false, []);
        return await resp.Content.ReadFromJsonAsync<CertInstallResponse>(SeamlessJson.Options, cts.Token)
            ?? new CertInstallResponse(false, $"Resposta vazia (HTTP {(int)resp.StatusCode})", null, null, null,
                null, false, false, []);
    }

    public void Dispose()
    {
        // A second Dispose is a no-op.
        if (_cts.IsCancellationRequested)
            return;
        _cts.Cancel();
        SetStatus(new LinkStatus(LinkState.Closed, null, 0, 0, null, null));
        _link?.Ws.Dispose();
        _http.Dispose();
    }

    // ---- HTTP bulk (independent of the socket) ------------------------------

    public async Task<string> UploadAsync(string localPath)
    {
        var sw = Stopwatch.StartNew();
        // FileShare.ReadWrite like Download: a source still being written while it is
        // offered to the server is common.
        await using var fs = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var name = Uri.EscapeDataString(Path.GetFileName(localPath));
        // What crosses the link is the local file itself: the server stages a copy instead of asking the
        // network folder for it.
        var url = $"/api/files/stage?name={name}&local={Uri.EscapeDataString(localPath)}";
        // zstd only against a server that advertises zstd-files in its capabilities. An older server takes the file
        // raw, as before.
        var zstd = _serverFileZstd;
        long sentCompressed = 0;
        HttpContent content;
        if (zstd)
        {
            content = new PushStreamContent(async target =>
            {
                // Counted as it is written, and only after what it wrote has been flushed: whatever the buffer kept back
                // when the link goes did not travel either.
                await using var counted = new CountingWriteStream(target);
                await using (var z = new ZstdSharp.CompressionStream(counted, level: ClientFeatures.FileZstdLevel)) await fs.CopyToAsync(z);
                sentCompressed = counted.Count;
            });
            content.Headers.ContentEncoding.Add("zstd");
        }
        else
            content = new StreamContent(fs);
        using (content)
        {
            using var resp = await _http.PutAsync(url, content);
            resp.EnsureSuccessStatusCode();
            // The raw path counts the file length, since nothing is compressed.
            Interlocked.Add(ref _bytesOut, zstd ? sentCompressed : fs.Length);
            ClientLog.Info("Files", $"Uploaded {localPath} ({fs.Length} bytes{(zstd ? ", zstd" : "")}) in {sw.ElapsedMilliseconds} ms");
            var staged = await resp.Content.ReadFromJsonAsync<StageResponse>(SeamlessJson.Options);
            return staged.Path;
        }
    }

    public async Task DownloadAsync(string stagedPath, string localPath)
    {
        var sw = Stopwatch.StartNew();
        using var req = new HttpRequestMessage(HttpMethod.Get, "/api/files/read?path=" + Uri.EscapeDataString(stagedPath));
        // zstd when the server offers it.
        req.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("zstd"));
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        var zstd = resp.Content.Headers.ContentEncoding.Contains("zstd", StringComparer.OrdinalIgnoreCase);
        var dir = Path.GetDirectoryName(localPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // Written under another name and renamed only when it is complete: a result that arrives
        // truncated must never be taken for the whole file.
        var tmp = localPath + ".seamless-tmp";
        long wire, written;
        try
        {
            await using (var raw = await resp.Content.ReadAsStreamAsync())
            await using (var counted = new CountingStream(raw))
            await using (Stream source = zstd ? new ZstdSharp.DecompressionStream(counted) : counted)
            await using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await source.CopyToAsync(dst);
                // Flushes through to the disk before the length is taken and the rename happens.
                dst.Flush(true);
                // The size of what was written, as soon as it is flushed: comparing with the file's length afterwards would
                // compare with a stat() done after the backup tools could touch it.
                written = dst.Length;
                wire = counted.Count;
            }
            // Only the bytes off the socket say how much the compression saved; the size of the file on disk is the same either way.
            Interlocked.Add(ref _bytesIn, wire);
            // Move-with-overwrite is atomic on NTFS: the previous copy is never half-replaced.
            File.Move(tmp, localPath, overwrite: true);
        }
        catch
        {
            // Cleanup failures are swallowed so the original exception is the one rethrown.
            try { File.Delete(tmp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }

        // Verified before the caller receives the path: a mismatch deletes nothing on the server,
        // so the same file can still be fetched again.
        var onDisk = new FileInfo(localPath).Length;
        if (onDisk != written)
            throw new IOException($"{localPath} has {onDisk} bytes on disk instead of the {written} received.");
        ClientLog.Info("Files", $"Saved {localPath} ({onDisk} bytes, {wire} on the wire{(zstd ? ", zstd" : "")}) in {sw.ElapsedMilliseconds} ms");
    }

    // ---- WebSocket link ---------------------------------------------------

    /// <summary>Opens the first connection. Input already queued is sent when it is acknowledged.</summary>
    public async Task ConnectAsync()
    {
        SetStatus(new LinkStatus(LinkState.Connecting, null, 0, 0, null, null));
        // Clearing the flag lets WatchLinkAsync recover this new session after a drop.
        _ended = null;   // a manual connection starts a new session: a later drop is recovered again
        var link = await OpenLinkAsync(_cts.Token);
        StartLink(link);
        TaskForget.Forget(WatchLinkAsync(link), ex => ClientLog.Error("Net", "Link watcher failed", ex));
    }

    /// <summary>Opens one WebSocket. The application session is not this socket: it lives on the server and
    /// is reclaimed by the instance header, so the same session is continued on the link opened here.</summary>
    async Task<Link> OpenLinkAsync(CancellationToken ct)
    {
        var ws = new ClientWebSocket();
        ws.Options.RemoteCertificateValidationCallback = (_, cert, _, _) => Pinned(cert);
        ws.Options.SetRequestHeader("Authorization", _authHeader);
        if (_screenHeader != null)
            ws.Options.SetRequestHeader("X-Seamless-Screen", _screenHeader);
        ws.Options.SetRequestHeader(ClientFeatures.HeaderName,
            "resume,printprops,zstd,batch,com,folders,printcaps,perms,caret" + (ScrollFrames ? ",scroll" : ""));
        ws.Options.SetRequestHeader(ClientFeatures.InstanceHeader, _instance);
        // The server keys the bookmark by this rather than by the connecting address: behind a
        // shared source address (NAT, a VPN exit node) the address is worthless as an identity.
        ws.Options.SetRequestHeader(ClientFeatures.DeviceHeader, Device.Value);
        // One marker for one connection only: a later reconnection of the same socket exists because
        // the first one failed, and the server's retry window may still be open.
        if (AutoResume)
        {
            ws.Options.SetRequestHeader(ClientFeatures.AutoResumeHeader, "1");
            // Reset after the first use, so only one upgrade request carries the marker.
            AutoResume = false;
        }
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        // Without this, ws.HttpStatusCode would not be filled in after a failed upgrade, and the
        // 401 and 429 checks below could not fire.
        ws.Options.CollectHttpResponseDetails = true;

        var uri = new UriBuilder(_cfg.Server) { Scheme = "wss", Path = "/ws" }.Uri;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(ConnectTimeout);
        try
        {
            await ws.ConnectAsync(uri, timeout.Token);
        }
        catch (Exception ex)
        {
            // Read before Dispose.
            var status = ws.HttpStatusCode;
            ws.Dispose();
            // The server's HTTP answer to the upgrade tells bad credentials and throttling apart from other failures.
            if (status == System.Net.HttpStatusCode.Unauthorized)
                throw new AuthenticationFailedException("Usuário ou senha inválidos.", lockedOut: false);
            if (status == System.Net.HttpStatusCode.TooManyRequests)
                throw new AuthenticationFailedException("Muitas tentativas. Aguarde alguns minutos.", lockedOut: true);
            // A cancellation the caller did not ask for can only come from the connect deadline,
            // so it is reported as a timeout.
            if (ex is OperationCanceledException && !ct.IsCancellationRequested)
                throw new TimeoutException($"O servidor não respondeu em {ConnectTimeout.TotalSeconds:0} s.");
            throw Translate(ex, this);
        }
        ClientLog.Info("Net", $"WebSocket connected to {uri.Host}:{uri.Port}");
        // Resolved once, in the background, for the metrics.
        if (_serverIp == null)
            _ = ResolveServerAsync();
        // The link's token is tied to the connection's lifetime, not to the connect deadline,
        // which is disposed on return.
        return new Link(ws, _cts.Token);
    }

    void StartLink(Link link)
    {
        // Set before the loops start, because Metrics, Dispose and ReconnectAsync read the current
        // link through this field.
        _link = link;
        link.Receiving = Task.Run(() => ReceiveLoop(link));
        link.Sending = Task.Run(() => SendLoop(link));
    }

    /// <summary>Detects a dead link, recovers it, and keeps ping/pong running for as long as the socket
    /// is the current one.</summary>
    async Task WatchLinkAsync(Link link)
    {
        // If the receive loop ends first, Ready has been cancelled and no ping loop starts. A null
        // result (the first message was not a hello) also skips pinging.
        await Task.WhenAny(link.Ready.Task, link.Receiving);
        if (link.Ready.Task.IsCompletedSuccessfully && link.Ready.Task.Result is not null)
            link.Pinging = Task.Run(() => PingLoop(link));
        await link.Receiving;

        if (_cts.IsCancellationRequested)
            return;
        // The server ended the session on purpose: recovering it would reopen the application
        // after the person was told it can not run. Data not yet acknowledged is dropped so a
        // later manual reconnection does not replay a long-gone command.
        if (_ended is { } ended)
        {
            lock (_outboxGate)
                _unacked.Clear();
            SetStatus(new LinkStatus(LinkState.Ended, null, 0, 0, null, ended.Reason));
            SessionEnded?.Invoke(ended);
            return;
        }
        await ReconnectAsync(link.LostReason ?? "Conexão encerrada");
    }

    /// <summary>Reconnects with backoff until the reconnection windows are exhausted.</summary>
    async Task ReconnectAsync(string reason)
    {
        // The old link's loops are stopped before a new one is opened.
        var stop = _link;
        if (stop is not null)
        {
            stop.Cts.Cancel();
            // Receiving is not awaited here: the watcher that called this has already awaited it.
            try { await Task.WhenAll(stop.Sending, stop.Pinging); }
            catch { }
            stop.Ws.Dispose();
        }

        ClientLog.Warn("Net", $"Connection lost ({reason}); {Pending()} numbered message(s) waiting for confirmation; reconnecting");
        LinkLost?.Invoke(reason);
        var since = DateTime.UtcNow;
        var limit = ClientEnvironment.ReconnectGiveUp;
        var last = reason;
        var lockedOut = false;
        for (var attempt = 1; !_cts.IsCancellationRequested; attempt++)
        {
            SetStatus(new LinkStatus(LinkState.Reconnecting, null, 0, attempt, null, last, since));
            Link link = null;
            try
            {
                link = await OpenLinkAsync(_cts.Token);
                // Set before StartLink, so MarkReady in the receive loop sees it and raises
                // Resumed.
                link.Resuming = true;
                StartLink(link);
                await Task.WhenAny(link.Ready.Task, link.Receiving, Task.Delay(HelloTimeout, _cts.Token));
                // A null result also counts as reconnected. The send loop then discards the
                // backlog instead of replaying it.
                if (link.Ready.Task.IsCompletedSuccessfully)
                {
                    ClientLog.Info("Net", $"Reconnected after {(DateTime.UtcNow - since).TotalSeconds:F1} s (attempt {attempt})");
                    TaskForget.Forget(WatchLinkAsync(link), ex => ClientLog.Error("Net", "Link watcher failed", ex));
                    return;
                }
                // Nothing from the server within the wait counts as a failed attempt, even while the
                // connection stays open.
                last = link.LostReason ?? "o servidor não restaurou a sessão a tempo";
                // Abort unblocks the pending receive. Both loops are awaited before the socket is
                // disposed.
                link.Cts.Cancel();
                link.Ws.Abort();
                try { await Task.WhenAll(link.Sending, link.Receiving); } catch { }
                link.Ws.Dispose();
            }
            catch (AuthenticationFailedException ex) when (!ex.LockedOut)
            {
                Fail($"o servidor recusou o usuário ou a senha ({ex.Message})");
                return;
            }
            catch (CertificateMismatchException)
            {
                Fail("o certificado do servidor mudou; confirme com o administrador antes de confiar nele");
                return;
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                last = ex is AuthenticationFailedException ? ex.Message : Short(ex);
                lockedOut = ex is AuthenticationFailedException;
                ClientLog.Info("Net", $"Reconnection attempt {attempt} failed: {ex.Message}");
            }

            // No limit means retrying until disposed. The limit is checked only after a failed
            // attempt: with a 10 min cap, the first failure past 10 min gives up.
            if (limit is { } cap && DateTime.UtcNow - since > cap)
            {
                Fail($"não foi possível reconectar em {FormatSpan(cap)} ({last})");
                return;
            }
            // A throttled login waits half a minute: retrying sooner would only spend the attempts
            // the server counts.
            var wait = lockedOut ? TimeSpan.FromSeconds(30) : TimeSpan.FromSeconds(0.8 + Random.Shared.NextDouble() * 0.4);
            lockedOut = false;
            SetStatus(new LinkStatus(LinkState.Reconnecting, null, 0, attempt, DateTime.UtcNow + wait, last, since));
            // Retry right away: an explicit request (the window coming back, another network
            // appearing) arrives with a task that is completed instead of waited on for seconds.
            var coming = _retryNow = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            try { await Task.WhenAny(Task.Delay(wait, _cts.Token), coming.Task); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>Test hook: simulates a network cut on the client side by aborting the socket directly.</summary>
    internal void DropLinkForTest() => _link?.Ws.Abort();

    /// <summary>Tries the reconnection now, without waiting for the current backoff to expire.</summary>
    public void RetryNow() => _retryNow?.TrySetResult();

    /// <summary>Stops recovery and leaves the failed state on screen.</summary>
    void Fail(string why)
    {
        ClientLog.Warn("Net", "Reconnection given up: " + why);
        lock (_outboxGate)
            _unacked.Clear();
        SetStatus(new LinkStatus(LinkState.Failed, null, 0, 0, null, why));
        Disconnected?.Invoke(why);
    }

    static string Short(Exception ex) => Ui.Friendly(ex);

    static string FormatSpan(TimeSpan t) => t.TotalMinutes >= 1 ? $"{t.TotalMinutes:0} min" : $"{t.TotalSeconds:0} s";

    /// <summary>Numbered messages written to the socket but not yet confirmed by the server.</summary>
    int Pending()
    {
        lock (_outboxGate)
            return _unacked.Count;
    }

    void SetStatus(LinkStatus s)
    {
        _status = s;
        try { StatusChanged?.Invoke(s); }
        catch (Exception ex) { ClientLog.Error("Net", "Status handler failed", ex); }
    }

    void MarkReady(Link link, ServerHello hello)
    {
        // Only the first message of a link decides readiness. A later hello still updates Hello
        // but does not raise Resumed again.
        if (!link.Ready.TrySetResult(hello))
            return;
        if (hello?.Build is { } build)
            ServerBuild = build;
        SetStatus(new LinkStatus(LinkState.Online, link.LatencyMs, 0, 0, null, null));
        if (link.Resuming)
            Resumed?.Invoke(hello);
    }

    public Task SendAsync(Message m)
    {
        lock (_outboxGate)
        {
            // Only the newest move per window matters, so queueing more than one behind a dead
            // link is waste: hold the newest and overwrite it while still unsent.
            if (m is MouseInput { Action: "move" } mi)
            {
                // Moves are encoded without a sequence number: unnumbered, never kept for replay.
                var moveBytes = Encoding.UTF8.GetBytes(SeamlessJson.Serialize(m));
                // Overwritten only while the send loop has not taken the entry and the window
                // matches. A move for another window starts a new entry.
                if (_tailMove is { Taken: false } tail && tail.MoveWindow == mi.Id)
                    tail.Bytes = moveBytes;
                else
                {
                    _tailMove = new(moveBytes, 0) { MoveWindow = mi.Id };
                    _outbox.Writer.TryWrite(_tailMove);
                }
                return Task.CompletedTask;
            }

            // Keyboard presses and touches define what happens on the desktop and cannot be
            // reconstructed afterwards: they wait, bounded, for the link to return.
            var input = m is KeyInput or TextInput or MouseInput;
            // The count covers everything waiting, including pings and moves, but only input is
            // refused.
            if (input && _outbox.Reader.Count >= MaxQueued)
            {
                // Post-increment: the warning is logged on the 1st, 1001st, 2001st drop, and so
                // on.
                if (_droppedInput++ % 1000 == 0)
                    ClientLog.Warn("Net", $"Outgoing queue full ({MaxQueued}): {_droppedInput} input message(s) dropped");
                return Task.CompletedTask;
            }

            // Numbered at encoding time: the order in which this entry was composed is exactly
            // the order the server applies the input, whatever queue it waits in before that.
            var seq = m is Ping ? 0 : Interlocked.Increment(ref _nextSeq);
            if (seq > 0)
                m = m with { Seq = seq };
            // Any numbered message ends coalescing, so the next move gets a new entry queued after
            // this one.
            _tailMove = null;
            _outbox.Writer.TryWrite(new(Encoding.UTF8.GetBytes(SeamlessJson.Serialize(m)), seq) { Input = input });
        }
        return Task.CompletedTask;
    }

    async Task SendLoop(Link link)
    {
        var ws = link.Ws;
        var ct = link.Cts.Token;
        try
        {
            // What the previous connection may have lost is sent again, right after the server confirms
            // the session, and before anything queued while disconnected: the close is indistinguishable
            // from a lost packet, so every numbered message the server had not confirmed is sent again.
            var hello = await link.Ready.Task.WaitAsync(ct);
            List<(long Seq, byte[] Bytes)> replay;
            lock (_outboxGate)
            {
                // Discarded when the server cannot resume (the first message was not a hello) or
                // its epoch changed. The very first hello has no epoch to compare, so its ack is
                // applied.
                if (hello is null || _epoch is not null && hello.Epoch != _epoch)
                {
                    if (_unacked.Count > 0)
                        ClientLog.Warn("Net", $"{_unacked.Count} unconfirmed message(s) dropped: {(hello is null ? "the server cannot resume" : "the server was restarted")}");
                    _unacked.Clear();
                }
                else
                    AckLocked(hello.InputAck);
                if (hello is not null)
                    _epoch = hello.Epoch;
                // A snapshot taken under the lock. The sends happen outside it, because they await
                // the socket.
                replay = [.. _unacked];
            }
            if (replay.Count > 0)
                ClientLog.Info("Net", $"Sending again {replay.Count} message(s) the broken connection may have lost (#{replay[0].Seq}..#{replay[^1].Seq}); the server confirmed up to #{hello.InputAck}");
            foreach (var (_, bytes) in replay)
            {
                await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, ct);
                Interlocked.Add(ref _bytesOut, bytes.Length);
            }

            var stale = 0;
            await foreach (var o in _outbox.Reader.ReadAllAsync(ct))
            {
                // Input waited past the clock: what the user meant has been superseded (they moved
                // on), and sending it now would fire it somewhere unexpected.
                if (o.Input && o.CreatedAt < link.StartedAt &&
                    Stopwatch.GetElapsedTime(o.CreatedAt, link.StartedAt) > StaleInputAfter)
                {
                    stale++;
                    continue;
                }
                if (stale > 0)
                {
                    ClientLog.Warn("Net", $"{stale} input message(s) older than {StaleInputAfter.TotalSeconds:0} s dropped after reconnecting");
                    stale = 0;
                }

                // Taken and remembered under the same lock that AckLocked uses: whichever side wins,
                // the message either lands in _unacked or its ack found and cleared it first.
                byte[] bytes;
                lock (_outboxGate)
                {
                    o.Taken = true;
                    bytes = o.Bytes;
                    // Only after the hello: before it there is no epoch to attach this entry to,
                    // and its confirmation would be discarded unread with that epoch.
                    if (o.Seq > 0 && hello is not null)
                    {
                        _unacked.AddLast((o.Seq, bytes));
                        if (_unacked.Count > MaxUnacked)
                            _unacked.RemoveFirst();
                    }
                }
                // Pings and coalesced moves queued before this link started are skipped. They are
                // marked Taken first, so a newer move still starts a new entry.
                if (o.Seq == 0 && o.CreatedAt < link.StartedAt)
                    continue;
                await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, ct);
                Interlocked.Add(ref _bytesOut, bytes.Length);
            }
        }
        catch (Exception ex) { ClientLog.Debug("Net", "Send loop ended: " + ex.Message); }
    }

    /// <summary>Drops acknowledged entries from the replay backlog. Caller holds <c>_outboxGate</c>.</summary>
    void AckLocked(long ack)
    {
        // Assumes ascending order: stops at the first entry above the ack.
        while (_unacked.First is { } f && f.Value.Seq <= ack)
            _unacked.RemoveFirst();
    }

    async Task PingLoop(Link link)
    {
        var ct = link.Cts.Token;
        long id = 0;
        // The silence timer starts from the moment pinging begins, not from the socket's opening.
        link.LastPongAt = Stopwatch.GetTimestamp();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var now = Stopwatch.GetTimestamp();
                // Any received data counts as proof of life, so a busy frame stream keeps the link
                // alive even when pongs are late.
                var silent = Stopwatch.GetElapsedTime(Math.Max(link.LastPongAt, Volatile.Read(in link.LastDataAt)), now);
                if (silent > DeadAfter)
                {
                    link.LostReason = $"o servidor não responde há {silent.TotalSeconds:0} s";
                    ClientLog.Warn("Net", $"No answer from the server for {silent.TotalSeconds:F1} s: the connection is treated as lost");
                    link.Ws.Abort();
                    return;
                }

                // Visible stall before the link is declared lost.
                if (link.LastPingSentAt > link.LastPongAt &&
                    Stopwatch.GetElapsedTime(link.LastPingSentAt, now) > TimeSpan.FromSeconds(2.5))
                {
                    SetStatus(new LinkStatus(LinkState.Online, link.LatencyMs,
                        (int)Stopwatch.GetElapsedTime(link.LastPingSentAt, now).TotalMilliseconds, 0, null, null));
                }

                link.LastPingSentAt = Stopwatch.GetTimestamp();
                // The ping goes through the outbox unnumbered, so it waits behind anything already
                // queued.
                await SendAsync(new Ping(++id, link.LastPingSentAt));
                await Task.Delay(PingInterval, ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    void OnPong(Link link, Pong p)
    {
        var now = Stopwatch.GetTimestamp();
        // The ack is applied even from a pong of an earlier socket, since confirmations stay valid
        // across reconnections.
        lock (_outboxGate)
            AckLocked(p.InputAck);
        // An echo of the previous connection's ping: its latency belongs to a socket that no longer exists.
        if (p.SentAt < link.StartedAt)
            return;
        link.LastPongAt = now;
        var rtt = (int)Math.Round(Stopwatch.GetElapsedTime(p.SentAt, now).TotalMilliseconds);
        link.LatencyMs = rtt;
        SetStatus(new LinkStatus(LinkState.Online, rtt, 0, 0, null, null));

        // Locked because, during a reconnection, two receive loops can briefly both deliver pongs.
        lock (_rtts)
        {
            _rtts.Add(rtt);
            // One line per minute of a healthy connection: lag spikes in the log can be compared
            // with this baseline.
            if (Stopwatch.GetElapsedTime(_rttLoggedAt, now) > TimeSpan.FromMinutes(1))
            {
                _rtts.Sort();
                ClientLog.Info("Net",
                    $"Latency over the last minute: {_rtts.Count} pings, median {_rtts[_rtts.Count / 2]} ms, max {_rtts[^1]} ms; {Pending()} message(s) awaiting confirmation");
                _rtts.Clear();
                _rttLoggedAt = now;
            }
        }
    }

    async Task ReceiveLoop(Link link)
    {
        var ws = link.Ws;
        var buffer = new byte[64 * 1024];
        using var ms = new MemoryStream();
        var lost = "Conexão encerrada";
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                // Reuses the buffer for each message: only the length is reset.
                ms.SetLength(0);
                ValueWebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(buffer.AsMemory(), link.Cts.Token);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        lost = ws.CloseStatusDescription is { Length: > 0 } why ? "o servidor encerrou a conexão: " + why : lost;
                        return;
                    }
                    ms.Write(buffer, 0, r.Count);
                    // Written per fragment, so a long frame keeps the ping loop from declaring
                    // silence.
                    Volatile.Write(ref link.LastDataAt, Stopwatch.GetTimestamp());
                    Interlocked.Add(ref _bytesIn, r.Count);
                } while (!r.EndOfMessage);

                if (r.MessageType == WebSocketMessageType.Text)
                {
                    // The span views the stream's internal buffer without a copy and is bounded by
                    // its length.
                    var span = ms.GetBuffer().AsSpan(0, (int)ms.Length);
                    Message msg = null;
                    try { msg = SeamlessJson.Deserialize(span); }
                    catch (Exception ex)
                    {
                        var text = Encoding.UTF8.GetString(span);
                        var head = text.Substring(0, Math.Min(300, text.Length));
                        ClientLog.Error("Net", "Undecodable message from the server: " + head, ex);
                        ProtocolError?.Invoke(ex.Message + " :: " + head);
                    }
                    if (msg is not null)
                    {
                        switch (msg)
                        {
                            // A pong does not mark the link ready: readiness waits for a hello or
                            // other content.
                            case Pong pg: OnPong(link, pg); continue;
                            case SessionEnded ended:
                                // Remembered so the watcher does not start recovering a session the
                                // server ended on purpose.
                                _ended = ended;
                                ClientLog.Info("Net", $"The server ended the session on purpose ({ended.Kind}): {ended.Reason}");
                                continue;
                            case ServerHello h:
                                Hello = h;
                                ClientLog.Info("Net", $"Server hello: mode {h.Mode}, applications kept {h.SessionKept}, input confirmed up to #{h.InputAck}, kept {h.KeepMinutes} min without a client");
                                MarkReady(link, h);
                                continue;
                            default:
                                // Any other first message marks the link ready with no hello,
                                // which takes the no-resume path in the send loop.
                                MarkReady(link, null);
                                ClientLog.Debug("Net", $"Received {msg.GetType().Name}");
                                MessageReceived?.Invoke(msg);
                                break;
                        }
                    }
                    continue;
                }

                // Binary = frame. Any decodable frame confirms the link.
                var frameStart = Stopwatch.GetTimestamp();
                if (FrameCodec.TryDecodeRented(ms.GetBuffer(), (int)ms.Length, out FrameHeader header,
                        out byte[] pixels))
                {
                    // The compressed body size, which is what the wire actually carried (headers and wrapper included).
                    Interlocked.Add(ref _frameWire, ms.Length);
                    // Four bytes per pixel: a 1920×1080 rectangle counts 8,294,400 raw bytes.
                    Interlocked.Add(ref _frameRaw, (long)header.W * header.H * 4);
                    _frameCodec = FrameCodec.CodecName(ms.GetBuffer());
                    MarkReady(link, null);
                    FrameStats?.Invoke((int)ms.Length, Stopwatch.GetTimestamp() - frameStart);
                    FrameReceived?.Invoke(header, pixels);
                }
                else
                    ClientLog.Debug("Net", $"Undecodable frame dropped ({ms.Length} bytes)");
            }
        }
        catch (OperationCanceledException) { lost = !_cts.IsCancellationRequested ? link.LostReason ?? "Conexão interrompida" : "Desconectado"; }
        catch (Exception ex) { lost = link.LostReason ?? Short(ex); if (!_cts.IsCancellationRequested && link.LostReason is null) ClientLog.Warn("Net", "Connection lost", ex); }
        finally
        {
            // Leaving the loop for any reason while no outcome was decided is a lost connection:
            // the recovery runs, because the ping loop only declares silence lost eight seconds in.
            link.LostReason ??= lost;
            // Unblocks the watcher and the send loop that wait on Ready. It has no effect when
            // Ready already completed.
            link.Ready.TrySetCanceled();
            ClientLog.Info("Net", $"Disconnected: {link.LostReason}");
            if (_cts.IsCancellationRequested)
                Disconnected?.Invoke(lost);
        }
    }

    /// <summary>Traffic counters and link details of this connection.</summary>
    public ConnectionMetrics Metrics()
    {
        var link = _link;
        var uri = new Uri(_cfg.Server);
        return new ConnectionMetrics(
            Interlocked.Read(ref _bytesIn),
            Interlocked.Read(ref _bytesOut),
            Interlocked.Read(ref _frameWire),
            Interlocked.Read(ref _frameRaw),
            _frameCodec,
            IsOnline ? link?.LatencyMs ?? -1 : -1,
            $"{uri.Host}:{uri.Port}",
            _serverIp,
            Hello?.Mode,
            _serverFileZstd);
    }

    /// <summary>The server's address as resolved by name in this process: the first address the lookup returns.
    /// Null while nothing was resolved.</summary>
    string _serverIp;
    volatile bool _serverFileZstd;

    /// <summary>One identity per machine: this random number stays in the local application data, and a connection that
    /// cannot write it falls back to one per run.</summary>
    static readonly Lazy<string> Device = new(() =>
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Seamless", "device-id");
        try
        {
            var id = File.Exists(file) ? File.ReadAllText(file).Trim() : "";
            // Only 32 hex characters (a Guid in "N" format) are accepted. Anything else is
            // replaced with a new id.
            if (id.Length == 32 && id.All(char.IsAsciiHexDigit))
                return id;
            id = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            AtomicFile.WriteAllText(file, id);
            return id;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Unwritable storage gives a new id per process, so the server sees a different device
            // after each restart.
            return Guid.NewGuid().ToString("N");
        }
    });

    async Task ResolveServerAsync()
    {
        try
        {
            var host = new Uri(_cfg.Server).Host;
            // An IP literal needs no lookup.
            if (System.Net.IPAddress.TryParse(host, out _))
                return;
            var addrs = await System.Net.Dns.GetHostAddressesAsync(host);
            if (addrs.Length > 0)
                _serverIp = addrs[0].ToString();
        }
        catch (Exception ex) when (ex is System.Net.Sockets.SocketException or UriFormatException or ArgumentException) { }
    }
}
