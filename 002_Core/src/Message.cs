/*
 * Sends and receives typed messages over a WebSocket as JSON text. Send serializes the runtime
 * record, passes the UTF-8 bytes through Gate.Out and sends them as one text frame. Read gathers
 * frames until the end of a message, passes the bytes through Gate.In and deserializes them.
 * MessageConverter picks the concrete record from the "Type" property that each serialized record
 * carries. Both directions share JsonOptions.
 */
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

    /// <summary>
    /// This is the runtime class name, so a KeyInput serializes with "Type":"KeyInput", which the
    /// converter's switch matches when reading.
    /// </summary>
    public string Type => GetType().Name;

    // Keyed on Type here: Message's `t` table (Protocol.cs) is set aside for these options alone.
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new MessageConverter() },
        TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver
        {
            Modifiers = { ti => { if (ti.Type == typeof(Message)) ti.PolymorphismOptions = null; } }
        }
    };

    public async Task Send(WebSocket socket, CancellationToken ct = default)
    {
        // Passing typeof(Message) routes through MessageConverter.Write, which re-serializes with
        // the runtime type so the derived record's properties are written.
        string json = JsonSerializer.Serialize(this, typeof(Message), JsonOptions);
        byte[] bytes = Gate.Out(Encoding.UTF8.GetBytes(json));
        await socket.SendAsync(bytes, WebSocketMessageType.Text, true, ct);
    }

    public static async ValueTask<Message?> Read(WebSocket socket, CancellationToken ct = default)
    {
        using var stream = new MemoryStream();
        // A message larger than 64,000 bytes arrives over several receives, and each piece is
        // appended to the stream.
        var buffer = new byte[64_000];

        // The loop ends on the frame marked EndOfMessage, or when the socket leaves the Open
        // state.
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, ct);

            // A close frame returns null and discards any partial data already buffered.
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
        return JsonSerializer.Deserialize<Message>(bytes, JsonOptions);
    }

    private class MessageConverter: JsonConverter<Message>
    {
        /// <summary>
        /// Parses the whole value into a JsonDocument and reads "Type". It then deserializes the
        /// raw text as that concrete record. A missing Type or an unlisted name throws
        /// JsonException.
        /// </summary>
        public override Message Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (JsonDocument.TryParseValue(ref reader, out var doc))
            {
                if (doc.RootElement.TryGetProperty("Type", out var type) &&
                    type.GetString() is { } name)
                {
                    string raw = doc.RootElement.GetRawText();

                    return name switch
                    {
                        nameof(WorkerLog) => JsonSerializer.Deserialize<WorkerLog>(raw, options)!,
                        nameof(WorkerShutdown) => JsonSerializer.Deserialize<WorkerShutdown>(raw, options)!,
                        nameof(WorkerHold) => JsonSerializer.Deserialize<WorkerHold>(raw, options)!,
                        nameof(MouseInput) => JsonSerializer.Deserialize<MouseInput>(raw, options)!,
                        nameof(KeyInput) => JsonSerializer.Deserialize<KeyInput>(raw, options)!,
                        nameof(TextInput) => JsonSerializer.Deserialize<TextInput>(raw, options)!,
                        nameof(ResizeRequest) => JsonSerializer.Deserialize<ResizeRequest>(raw, options)!,
                        nameof(CloseRequest) => JsonSerializer.Deserialize<CloseRequest>(raw, options)!,
                        nameof(FocusRequest) => JsonSerializer.Deserialize<FocusRequest>(raw, options)!,
                        nameof(RefreshRequest) => JsonSerializer.Deserialize<RefreshRequest>(raw, options)!,
                        nameof(FileDialogResult) => JsonSerializer.Deserialize<FileDialogResult>(raw, options)!,
                        _ => throw new JsonException($"Unknown type: {name}")
                    };
                }
            }

            throw new JsonException("No type property or no matching type found");
        }

        public override void Write(Utf8JsonWriter writer, Message value, JsonSerializerOptions options)
            => JsonSerializer.Serialize(writer, (object)value, value.GetType(), JsonOptions);
    }
}
