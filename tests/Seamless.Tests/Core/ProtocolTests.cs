/*
 * Round-trips protocol messages two ways. SeamlessJson writes a "t" discriminator, web-style
 * property names and no unset Seq, and it refuses an unknown "t". Message.Send and Message.Read
 * carry messages over a real loopback WebSocket and refuse an unknown "Type". Gate is checked at
 * its size limit.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Seamless.Core;

namespace Seamless.Tests.Core;

/// C1, C2: the protocol messages through SeamlessJson (the `t` table) and over a WebSocket (the `Type` converter).
public class ProtocolTests
{
    /// <summary>
    /// Each case pairs a message from one family with the "t" value it must serialize under.
    /// </summary>
    public static TheoryData<Message, string> Families => new()
    {
        { new WindowOpened(7, "Bloco de notas", false, 0, 10, 20, 800, 600, "icon", OwnFrame: true), "win" },
        { new MouseInput(7, "down", "l", 12, 34, 0) { Seq = 5 }, "mouse" },
        { new PrintJobReady("PDF", [1, 2, 3], "/stage/job.emf", "doc", 1, 4960, 7016, 600, 600, 0, 0, 4960, 7016), "pjob" },
        { new ComWrite(3, [0x41, 0x0D]), "com.write" },
        { new ServerHello(12, true, "e1", 10, "isolated", Build: "20260101.0001"), "hello" },
        { new WorkerCertInstallResult(9, new CertInstallResponse(true, null, "CN=x", "CN=ca", "AB", new DateTime(2030, 1, 1), true, false, ["w"])), "w.certed" },
    };

    [Theory]
    [MemberData(nameof(Families))]
    public void Each_family_goes_to_json_with_its_t_and_comes_back(Message m, string t)
    {
        var json = SeamlessJson.Serialize(m);
        using var doc = JsonDocument.Parse(json);
        Assert.Equal(t, doc.RootElement.GetProperty("t").GetString());

        var back = SeamlessJson.Deserialize(Encoding.UTF8.GetBytes(json));

        Assert.IsType(m.GetType(), back);
        // Serializing again yields identical JSON, so every field survives the round trip, and Seq
        // (5 for the mouse case) is kept.
        Assert.Equal(json, SeamlessJson.Serialize(back!));
        Assert.Equal(m.Seq, back!.Seq);
    }

    [Fact]
    public void Json_uses_web_names_leaves_out_an_unset_seq_and_refuses_an_unknown_t()
    {
        var json = SeamlessJson.Serialize(new KeyInput(true, 0x41));

        // The key code serializes as "vk", and an unset Seq is omitted entirely.
        Assert.Contains("\"vk\":65", json);
        Assert.DoesNotContain("seq", json, StringComparison.OrdinalIgnoreCase);
        Assert.ThrowsAny<JsonException>(() => SeamlessJson.Deserialize("{\"t\":\"nope\",\"id\":1}"u8));
    }

    [Fact]
    public async Task A_message_sent_on_one_websocket_is_read_on_the_other()
    {
        // A real TCP connection gives the client and server WebSockets two ends of one byte
        // stream.
        var (a, b) = await SocketPairAsync();
        using var client = WebSocket.CreateFromStream(a, new WebSocketCreationOptions { IsServer = false });
        using var server = WebSocket.CreateFromStream(b, new WebSocketCreationOptions { IsServer = true });

        await new WorkerLog("Warning", "Print", "sem papel").Send(client);
        await new FileDialogResult(4, @"C:\a.txt", null).Send(client);

        // Messages arrive in the order sent and compare equal to the originals.
        Assert.Equal(new WorkerLog("Warning", "Print", "sem papel"), await Message.Read(server));
        Assert.Equal(new FileDialogResult(4, @"C:\a.txt", null), await Message.Read(server));
    }

    [Fact]
    public async Task A_websocket_message_of_an_unknown_type_is_refused()
    {
        var (a, b) = await SocketPairAsync();
        using var client = WebSocket.CreateFromStream(a, new WebSocketCreationOptions { IsServer = false });
        using var server = WebSocket.CreateFromStream(b, new WebSocketCreationOptions { IsServer = true });

        // A raw text frame whose "Type" is not a known message makes Read throw JsonException.
        await client.SendAsync("{\"Type\":\"Ping\"}"u8.ToArray(), WebSocketMessageType.Text, true, default);

        await Assert.ThrowsAsync<JsonException>(async () => await Message.Read(server));
    }

    [Fact]
    public void The_gate_refuses_a_payload_over_the_budget()
    {
        // An empty payload comes back as the same empty array, while one byte over MaxBytes is
        // refused.
        Assert.Same(Array.Empty<byte>(), Gate.In(Array.Empty<byte>()));
        Assert.Throws<InvalidDataException>(() => Gate.Out(new byte[Gate.MaxBytes + 1]));
    }

    static async Task<(Stream, Stream)> SocketPairAsync()
    {
        // Port 0 lets the OS pick a free port. The connect is started before accepting so neither
        // call waits on the other, and stopping the listener leaves both connected streams open.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var connecting = new TcpClient();
        var connect = connecting.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var accepted = await listener.AcceptTcpClientAsync();
        await connect;
        listener.Stop();
        return (connecting.GetStream(), accepted.GetStream());
    }
}
