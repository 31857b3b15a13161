using System.Text.Json;

namespace Seamless.Core;

/// <summary>
/// The JSON of the protocol and of the server's HTTP API: web naming (camelCase, as the browser's
/// NativeHost messages are) and, for <see cref="Message"/>, the <c>t</c> table of Protocol.cs.
/// </summary>
public static class SeamlessJson
{
    /// <summary>
    /// Web defaults: camelCase names and case-insensitive reading. Unlike Message.JsonOptions,
    /// polymorphism on "t" is kept.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static string Serialize(Message m) => JsonSerializer.Serialize(m, Options);

    /// <summary>
    /// A JSON null literal yields null.
    /// </summary>
    public static Message? Deserialize(ReadOnlySpan<byte> utf8) => JsonSerializer.Deserialize<Message>(utf8, Options);
}
