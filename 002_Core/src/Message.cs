using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Seamless.Core;

public partial record Message
{
    public Message() { }

    public string Type => GetType().Name;

    // Keyed on Type here: Message's `t` table (Protocol.cs) is set aside for these options alone.
    private static readonly JsonSerializerOptions Op = new()
    {
        Converters = { new MessageConverter() },
        TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver
        {
            Modifiers = { ti => { if (ti.Type == typeof(Message)) ti.PolymorphismOptions = null; } }
        }
    };

    public async Task Send(WebSocket Socket, CancellationToken Ct = default)
    {
        string json = JsonSerializer.Serialize(this, typeof(Message), Op);
        byte[] bytes = Gate.Out(Encoding.UTF8.GetBytes(json));
        await Socket.SendAsync(bytes, WebSocketMessageType.Text, true, Ct);
    }

    public static async ValueTask<Message?> Read(WebSocket Socket, CancellationToken Ct = default)
    {
        using var stream = new MemoryStream();
        var buffer = new byte[64_000];

        while (Socket.State == WebSocketState.Open)
        {
            var result = await Socket.ReceiveAsync(buffer, Ct);

            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            stream.Write(buffer, 0, result.Count);

            if (result.EndOfMessage)
            {
                break;
            }
        }

        byte[] bytes = Gate.In(stream.ToArray());
        return JsonSerializer.Deserialize<Message>(bytes, Op);
    }

    private class MessageConverter: JsonConverter<Message>
    {
        public override Message Read(ref Utf8JsonReader Reader, Type TypeToConvert, JsonSerializerOptions Op)
        {
            if (JsonDocument.TryParseValue(ref Reader, out var doc))
            {
                if (doc.RootElement.TryGetProperty("Type", out var type) &&
                    type.GetString() is { } name)
                {
                    string raw = doc.RootElement.GetRawText();

                    return name switch
                    {
                        nameof(WorkerLog) => JsonSerializer.Deserialize<WorkerLog>(raw, Op)!,
                        nameof(WorkerShutdown) => JsonSerializer.Deserialize<WorkerShutdown>(raw, Op)!,
                        nameof(WorkerHold) => JsonSerializer.Deserialize<WorkerHold>(raw, Op)!,
                        nameof(MouseInput) => JsonSerializer.Deserialize<MouseInput>(raw, Op)!,
                        nameof(KeyInput) => JsonSerializer.Deserialize<KeyInput>(raw, Op)!,
                        nameof(TextInput) => JsonSerializer.Deserialize<TextInput>(raw, Op)!,
                        nameof(ResizeRequest) => JsonSerializer.Deserialize<ResizeRequest>(raw, Op)!,
                        nameof(CloseRequest) => JsonSerializer.Deserialize<CloseRequest>(raw, Op)!,
                        nameof(FocusRequest) => JsonSerializer.Deserialize<FocusRequest>(raw, Op)!,
                        nameof(RefreshRequest) => JsonSerializer.Deserialize<RefreshRequest>(raw, Op)!,
                        nameof(FileDialogResult) => JsonSerializer.Deserialize<FileDialogResult>(raw, Op)!,
                        _ => throw new JsonException($"Unknown type: {name}")
                    };
                }
            }

            throw new JsonException("No type property or no matching type found");
        }

        public override void Write(Utf8JsonWriter Writer, Message Value, JsonSerializerOptions Options)
            => JsonSerializer.Serialize(Writer, (object)Value, Value.GetType(), Op);
    }
}
