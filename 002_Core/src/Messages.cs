namespace Seamless.Core;

// ═══════════════════════════════════════════════════════════
// Messages — records for IPC message types flowing between
// Container, Server, Service, and Client
// ═══════════════════════════════════════════════════════════

/// <summary>
/// Client -> service: user picked a local folder for a REDIRV snapshot.
/// </summary>
public sealed record FolderDialogResult(int ReqId, string LocalPath) : Message;
/// <summary>
/// Guest -> Client: request printer capabilities (client queries
/// CreateDICA). Sent on the DLL's private pipe by the BrowserHost
/// PrinterCapsRequest handler.
/// </summary>
public sealed record PrinterCapsRequest(int ReqId, string Printer, int[] Caps) : Message;
/// <summary>
/// Client -> Guest: printer capabilities reply (DevMode + response
/// arrays). Sent back on the same pipe the request arrived on.
/// </summary>
public sealed record PrinterCapsResult(int ReqId, byte[] DevMode, int[] Counts, byte[][] Data) : Message;
/// <summary>
/// Client -> Container (NamedPipe query, not a chat message):
/// pick a printer job. The client hands over the user's dialog state.
/// Action: 1=OK, 2=Cancel, 3=Stop, 4=Start, 5=Reset. Flags: Win32
/// dialog flags on OK (page-range/collate selection etc.).
/// DevMode is the possibly user-changed DEVMODE (null when absent).
/// HasRange discriminates All-pages vs an explicit range.
/// </summary>
public sealed record PrintDialogResult(
    int ReqId, int Action, int Flags, int Copies,
    bool HasRange, int FromPage, int ToPage,
    string Printer, byte[] DevMode) : Message;
/// <summary>
/// Runtime metadata about an app. Used as the SSE payload for
/// apps/meta and as a building block elsewhere. Defined here so
/// it flows through the ring+SSE pipeline unchanged.
/// Distinct from AppDef: AppInfo is "runtime view", AppDef is
/// "config schema". There is one AppDef per configured app, many
/// AppInfo records over its lifetime (one per runtime event).
/// </summary>
public sealed record AppInfo(
    string Id,                 // "sqlsrv-<guid>"
    string Name                // display name
);
/// <summary>
/// Per-app configuration. One instance per configured app in
/// seamless.ini. This is the config schema: it answers "what to run"
/// and "how to find it at runtime". Runtime state lives in AppInfo.
///
/// AdoptByName flips adoption semantics from title-based to
/// name-based for apps whose main window changes title over time
/// (e.g. TD.Quantower). When true, the container adopts the single
/// existing process whose process name matches
/// Path.GetFileNameWithoutExtension(Path), ignoring titles.
/// </summary>
public sealed record AppDef(
    string Id,                 // "sqlsrv"
    string Name,               // "SQL Server" (display)
    string Path,               // full path to the exe
    string? Args = null,       // CLI args line
    string? WorkingDir = null, // defaults to exe dir
    bool Enabled = true,
    bool AdoptByName = false
);
/// <summary>
/// Response from /api/me. Tells the browsing session who the
/// impersonation credential actually is, so the UI can show or hide
/// admin controls. Non-sensitive: Username is what any connected
/// client can already see via the Username CEF query.
/// </summary>
public sealed record MeResponse(
    string Username,
    bool IsAdmin
);
/// <summary>
/// Body of /api/launch: the application to open and its optional arguments.
/// </summary>
public sealed record LaunchRequest(string App, string? Args);
/// <summary>
/// Answer of /api/launch: Error says why when Ok is false; Pid is the process started.
/// </summary>
public sealed record LaunchResponse(bool Ok, string? Error, int Pid);
/// <summary>
/// Answer of /api/files/stage: where the server staged the uploaded file.
/// </summary>
public sealed record StageResponse(string Path);
/// <summary>
/// Body of /api/certificates/a1: an A1 certificate (.pfx) to install on the server.
/// </summary>
public sealed record CertInstallRequest(string FileName, string PfxBase64, string? Password, bool Exportable);
/// <summary>
/// Answer of /api/certificates/a1 (and the worker's result): Error when Ok is false, else what was
/// installed, with the warnings about it.
/// </summary>
public sealed record CertInstallResponse(
    bool Ok,
    string? Error,
    string? Subject,
    string? Issuer,
    string? Thumbprint,
    DateTime? NotAfter,
    bool HasPrivateKey,
    bool Exportable,
    string[] Warnings);
