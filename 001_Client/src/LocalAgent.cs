using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Seamless.Client;

/// <summary>Loopback WebSocket server for pages of the config's own origins.
/// The spoken protocol is NativeHost's JSON messages.
/// 127.0.0.1 is already a secure context, so the page needs no certificates at all.</summary>
internal static class LocalAgent
{
    private const int MaxHeader = 8 * 1024;
    private const int MaxConnections = 16;
    private const int MaxIncoming = 8 * 1024 * 1024;
    private static readonly JsonSerializerOptions JsonWeb = new(JsonSerializerDefaults.Web);
    private static int s_connections;

    public static async Task<int> RunAsync(int port, Dispatcher ui)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        try { listener.Start(); }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
        {
            ClientLog.Info("Local", $"Port {port} already in use: another local agent is running");
            // Returns 0 when the port is taken, so only one local agent runs per port.
            return 0;
        }
        ClientLog.Info("Local", $"Local agent listening on 127.0.0.1:{port}");
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            // The slot is taken before the check, so a connection over the limit gives it straight
            // back and the counter only counts served connections.
            if (Interlocked.Increment(ref s_connections) > MaxConnections)
            {
                // Cap the connections: a page can open as many as it wants.
                Interlocked.Decrement(ref s_connections);
                client.Dispose();
                continue;
            }
            _ = Task.Run(async () =>
            {
                try { await ServeAsync(client, port, ui); }
                catch (Exception ex) when (ex is IOException or SocketException
                    or WebSocketException or InvalidDataException)
                {
                    ClientLog.Info("Local", "Connection ended: " + ex.Message);
                }
                finally
                {
                    // Every accepted connection gives back its slot here, whether it ended
                    // normally, failed, or threw something not caught above.
                    Interlocked.Decrement(ref s_connections);
                    client.Dispose();
                }
            });
        }
    }

    private static async Task ServeAsync(TcpClient client, int port, Dispatcher ui)
    {
        using var stream = client.GetStream();
        // This timeout is passed only to the header read, so a client has 10 seconds to send its
        // request; the WebSocket itself runs without it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var head = await ReadHeaderAsync(stream, timeout.Token);
        if (head == null) return;
        var (path, headers) = head.Value;

        if (path == "/status")
        {
            var body = Encoding.UTF8.GetBytes("{\"agent\":\"seamless\",\"version\":\"" + NativeHost.Version + "\"}");
            await WriteAsync(stream, "HTTP/1.1 200 OK\r\nContent-Type: application/json\r\n" +
                $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n", body);
            return;
        }
        // The allowed set is rebuilt for every connection, from the config, the trusted list and
        // the installation files, so changes apply without a restart.
        var reason = CheckUpgrade(path, headers, port, AllowedOrigins(ClientConfig.Load(),
            // Also allowed: the origins trusted through WebServerTrust and those recorded at installation.
            WebServerTrust.Allowed().Concat(InstalledOrigins(AppContext.BaseDirectory))), out var origin);
        if (reason != null)
        {
            ClientLog.Warn("Local", $"Refused a connection to {path}: {reason}");
            await WriteAsync(stream, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n", []);
            return;
        }
        // The handshake answer is the Base64 SHA-1 of the page's key joined with the fixed
        // WebSocket GUID; browsers reject the upgrade if it differs.
        var reply = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(
            headers["sec-websocket-key"] + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await WriteAsync(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
            $"Sec-WebSocket-Accept: {reply}\r\n\r\n", []);

        using var ws = WebSocket.CreateFromStream(stream,
            new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.FromSeconds(20) });
        // A WebSocket allows only one send in flight at a time, so all replies pass through this
        // gate one after another.
        var sendGate = new SemaphoreSlim(1, 1);
        using var host = new NativeHost(() => ReceiveAsync(ws), async json =>
        {
            await sendGate.WaitAsync();
            try { await ws.SendAsync(new ArraySegment<byte>(json), WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { sendGate.Release(); }
        }, ui, origin);
        ClientLog.Info("Local", $"Page of {origin} connected");
        await host.RunAsync();
        // If the page already closed, the state is no longer Open and no second close is sent.
        if (ws.State == WebSocketState.Open)
            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
    }

    /// <summary>Is the upgrade written by the page of one of the allowed HTTPS origins?
    /// Null means yes; otherwise it is the refusal reason.
    /// The origin is returned in the normalised form (scheme and host).</summary>
    public static string? CheckUpgrade(string path, IReadOnlyDictionary<string, string> headers,
        int port, IReadOnlySet<string> allowed, out string origin)
    {
        origin = "";
        if (path != "/seamless") return "unknown path";
        if (!headers.TryGetValue("upgrade", out var up) || !up.Equals("websocket", StringComparison.OrdinalIgnoreCase))
            return "not a WebSocket";
        // The WebSocket key is Base64 of 16 bytes, 24 characters long; the 16 to 64 range only
        // rejects absent or absurd values.
        if (!headers.TryGetValue("sec-websocket-key", out var key) || key.Length is < 16 or > 64)
            return "no WebSocket key";
        // A browser always sends the address of the server and the page's origin.
        // Against DNS rebinding: the Host must be this PC's loopback address.
        if (!headers.TryGetValue("host", out var host)
            || !(host.Equals($"127.0.0.1:{port}", StringComparison.OrdinalIgnoreCase)
                 || host.Equals($"localhost:{port}", StringComparison.OrdinalIgnoreCase)))
            return "Host is not this PC's loopback (DNS rebinding?)";
        if (!headers.TryGetValue("origin", out var page) || OriginOf(page) is not { } o
            || !page.TrimEnd('/').Equals(o, StringComparison.OrdinalIgnoreCase))
            return "no page origin";
        if (!allowed.Contains(o)) return "page origin is not a server of client.json: " + page;
        origin = o;
        return null;
    }

    /// <summary>The config's servers and the extra allowed addresses over HTTPS, normalised as origins.</summary>
    public static IReadOnlySet<string> AllowedOrigins(ClientConfig cfg, IEnumerable<string>? userAllowed = null)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The configured server over HTTPS, with its port and also without it.
        if (Uri.TryCreate(cfg.Server, UriKind.Absolute, out var server) && server.Scheme == Uri.UriSchemeHttps)
        {
            set.Add(server.GetLeftPart(UriPartial.Authority));
            set.Add(new UriBuilder(Uri.UriSchemeHttps, server.Host).Uri.GetLeftPart(UriPartial.Authority));
        }
        // The config's origins and the extra allowed addresses: origins like https://example.com.
        foreach (var o in (cfg.WebOrigins ?? []).Concat(userAllowed ?? []))
            if (OriginOf(o) is { } http && http.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                set.Add(http);
        return set;
    }

    /// The origins recorded at installation: the lines of web-origin.txt and the servers
    /// of the installed client.json.
    internal static List<string> InstalledOrigins(string dir)
    {
        var found = new List<string>();
        try
        {
            var txt = Path.Combine(dir, "web-origin.txt");
            if (File.Exists(txt))
                found.AddRange(File.ReadAllLines(txt).Select(l => l.Trim()).Where(l => l.Length > 0));
            var cfgFile = Path.Combine(dir, "client.json");
            if (File.Exists(cfgFile))
            {
                // Web defaults give camelCase, case-insensitive property names, as in client.json.
                var cfg = JsonSerializer.Deserialize<ClientConfig>(File.ReadAllText(cfgFile), JsonWeb);
                if (cfg != null) found.AddRange(AllowedOrigins(cfg));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            ClientLog.Warn("Local", "Could not read the installed origins", ex);
        }
        return found;
    }

    /// <summary>Normalises an origin written in config or file: scheme and host, with no path
    /// and no user info; anything ambiguous simply returns no origin.</summary>
    private static string? OriginOf(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var u)
            && u.UserInfo.Length == 0
            && u.AbsolutePath == "/"
            && u.Query.Length == 0
            && u.Fragment.Length == 0
                ? u.GetLeftPart(UriPartial.Authority) : null;
    }

    /// <summary>Reads the HTTP request header; path plus headers with case-insensitive names.</summary>
    private static async Task<(string Path, Dictionary<string, string> Headers)?> ReadHeaderAsync(
        Stream stream, CancellationToken ct)
    {
        var buffer = new byte[MaxHeader];
        var length = 0;
        // A header that does not end within 8 KiB returns null, and the connection is closed with
        // no answer.
        while (length < MaxHeader)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(length), ct);
            if (n == 0) return null;
            length += n;
            int end = new ReadOnlySpan<byte>(buffer, 0, length).IndexOf("\r\n\r\n"u8);
            if (end < 0) continue;
            var lines = Encoding.ASCII.GetString(buffer, 0, end).Split("\r\n");
            var request = lines[0].Split(' ');
            // Only a GET request line with method, path and version is accepted; anything else
            // closes the connection with no answer.
            if (request.Length < 3 || request[0] != "GET") return null;
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in lines.Skip(1))
            {
                var colon = line.IndexOf(':');
                // Lines without a name before the colon are skipped; a repeated header keeps its
                // last value.
                if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
            return (request[1], headers);
        }
        return null;
    }

    /// <summary>One WebSocket message; null when the page closed the connection.</summary>
    private static async Task<byte[]?> ReceiveAsync(WebSocket ws)
    {
        using var ms = new MemoryStream();
        var buffer = new byte[16 * 1024];
        WebSocketReceiveResult received;
        do
        {
            received = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
            if (received.MessageType == WebSocketMessageType.Close) return null;
            // The limit is checked before each chunk is appended, so a message never grows beyond
            // 8 MiB; the exception ends the connection and is logged by RunAsync.
            if (ms.Length + received.Count > MaxIncoming) throw new InvalidDataException("Message too large");
            ms.Write(buffer, 0, received.Count);
        } while (!received.EndOfMessage);
        return ms.ToArray();
    }

    private static async Task WriteAsync(Stream stream, string head, byte[] body)
    {
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        if (body.Length > 0) await stream.WriteAsync(body);
        await stream.FlushAsync();
    }
}
