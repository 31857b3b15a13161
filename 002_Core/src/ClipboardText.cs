namespace Seamless.Core;

/// <summary>
/// Clipboard text relayed to the peer.
/// </summary>
public sealed record ClipboardText(string Text) : Message;
