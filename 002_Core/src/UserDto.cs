namespace Seamless.Core;

/// <summary>An account as sent to admins (no password material).</summary>
public sealed record UserDto(
    string Username,
    bool IsAdmin,
    bool Enabled,
    string[]? AllowedApps,
    DateTime CreatedUtc,
    DateTime? LastLoginUtc,
    string RunAs = RunAsModes.Isolated,
    string? WindowsAccount = null,
    bool ExistingAccount = false,
    string? Group = null,
    bool AppsFromGroup = false,
    EffectivePermissions? Effective = null);

/// <summary>A new or replacement account.</summary>
public sealed record UserUpsert(
    string Username,
    string? Password,
    bool IsAdmin,
    bool Enabled,
    string[]? AllowedApps,
    string? RunAs = null,
    string? WindowsAccount = null,
    string? WindowsPassword = null,
    string? Group = null,
    bool AppsFromGroup = false);

/// <summary>The three run-as regimes: logical workspaces, isolated profiles, and direct agent-owned processes.</summary>
public static class RunAsModes
{
    /// <summary>
    /// Logical is the final fallback of Effective. Effective("  ", null) gives "logical", and
    /// Effective(null, "agent") gives "agent". A non-blank request passes through unchecked.
    /// UserDto.RunAs defaults to Isolated instead.
    /// </summary>
    public const string Logical = "logical";
    public const string Isolated = "isolated";
    public const string Agent = "agent";

    /// <summary>Effective mode: the request, else current, else logical.</summary>
    public static string Effective(string? requested, string? current) =>
        string.IsNullOrWhiteSpace(requested) ? current ?? Logical : requested;
}

/// <summary>One logical workspace from list-sessions.</summary>
public sealed record LogicalSessionInfo(
    string Username,
    string Desktop,
    int ProcessCount,
    long MemoryBytes,
    DateTime OpenedUtc,
    int Clients,
    string State = "",
    DateTime? LastClientUtc = null,
    int HandleCount = 0,
    int ThreadCount = 0,
    TimeSpan CpuTime = default,
    string Origin = "");
