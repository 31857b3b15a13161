/*
 * Defines the control messages, all derived from Message, that carry round-trip timing, session
 * state and session-end notices, while SessionEnded groups the string values its Kind can take
 * with ready-made text for some of them.
 */
namespace Seamless.Core;

// CONTROL — round-trip timing and session control.
public sealed record Ping(long Id, long SentAt) : Message;
/// <summary>
/// Pong carries the same Id and SentAt fields as Ping, plus an InputAck value.
/// </summary>
public sealed record Pong(long Id, long SentAt, long InputAck) : Message;
public sealed record ServerHello(long InputAck, bool SessionKept, string Epoch, int KeepMinutes,
    string Mode,
    string LostReason = null,
    string Build = null)                                                                         // null = unknown server (older build)
    : Message;

public sealed record WindowsSynced : Message;
public sealed record DisplayHeld(bool Held) : Message;
public sealed record PermissionsChanged : Message;

// Server → client, sent before it closes a session; Kind says why.
public sealed record SessionEnded(string Kind, string Reason) : Message
{
    public const string SignOut = "signout";
    public const string Replaced = "replaced";
    /// <summary>
    /// Only Replaced and OtherTab have a paired text constant; SignOut and TabLimit have none.
    /// </summary>
    public const string ReplacedText = "Sua sessão foi aberta em outro aparelho. Os aplicativos continuam abertos no servidor; reconecte aqui para voltar a eles.";
    public const string OtherTab = "othertab";
    public const string OtherTabText = "Em uso em outra aba ou janela deste aparelho. Volte a esta para continuar de onde parou.";
    public const string TabLimit = "tablimit";
}
