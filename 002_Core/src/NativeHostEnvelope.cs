using System.Text.Json;

namespace Seamless.Core;

/// <summary>
/// One reply per request, echoing the request `id`. An errored op replies with `Error`. `Hello` carries
/// the reply to a client `op: "hello"`; `Messages` the protocol-versioned messages; `Notice` an
/// optional notice text.
/// </summary>
public sealed record NativeHostReply(
    int Id,
    bool Ok,
    string Error = null,
    NativeHostHello Hello = null,
    JsonElement[] Messages = null,
    string Notice = null
);

/// <summary>
/// An unsolicited event. `Messages` the protocol-versioned messages; `Notice` an optional notice text.
/// </summary>
public sealed record NativeHostEvent(
    [property: System.Text.Json.Serialization.JsonPropertyName("event")]
    string Event,
    JsonElement[] Messages = null,
    string Notice = null
);

/// <summary>
/// The answer to a client `op: "hello"`: the host's own build `Version`, the `Username`, and
/// the supported protocol `Features`.
/// </summary>
public sealed record NativeHostHello(string Version, string Username, string[] Features);

/// <summary>The op names and inbound-message shape recognition for the native host protocol.</summary>
public static class NativeHostOps
{
    /// <summary>
    /// IsKnown compares these with case-sensitive ordinal equality, so "Hello" or a null op is not
    /// known. A new op constant must also be added to IsKnown. Changing a value requires rebuilding
    /// callers, since const values are copied in at compile time.
    /// </summary>
    public const string Hello = "hello";
    public const string Message = "message";
    public const string Status = "status";

    /// <summary>Whether a client message's `op` is one the native host implements.</summary>
    public static bool IsKnown(string op) =>
        op == Hello || op == Message || op == Status;

    /// <summary>
    /// Whether the native host applies this inbound message itself: a `FileDialogOpened` /
    /// `FileChanged` result, a folder or print dialog request, a print job, a raw print job, a printer
    /// list / capabilities / properties request, or one of the COM port messages.
    /// </summary>
    public static bool Handled(Message m) =>
        m is FileDialogOpened or FileChanged
            or FolderDialogRequest or PrintDialogRequest or PrintJobReady or RawPrintJobReady
            or PrinterListRequest or PrinterCapsRequest or PrinterPropertiesRequest
            or ComOpen or ComWrite or ComConfig or ComSignal or ComPurge or ComClose;
}
