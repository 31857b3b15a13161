/*
 * Defines the JSON messages exchanged between the two ends, as one record hierarchy that is
 * serialized polymorphically under a short type tag. It also holds the header names and feature
 * tokens the client advertises, with a parser that checks a comma-separated feature header for one
 * token. Window lifecycle records close the file, keyed by an integer window Id.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Seamless.Core;

// The "t" property selects the subtype when a payload is read as Message, so each tag must be
// unique and must match on both ends. A record without an attribute here cannot be written or read
// through Message.
[JsonPolymorphic(TypeDiscriminatorPropertyName = "t")]
[JsonDerivedType(typeof(WindowOpened), "win")]
[JsonDerivedType(typeof(WindowChanged), "chg")]
[JsonDerivedType(typeof(WindowActivated), "act")]
[JsonDerivedType(typeof(WindowClosed), "del")]
[JsonDerivedType(typeof(CursorChanged), "cur")]
[JsonDerivedType(typeof(ClipboardText), "clip")]
[JsonDerivedType(typeof(CaretChanged), "caret")]
[JsonDerivedType(typeof(MoveSizeStart), "movesize")]
[JsonDerivedType(typeof(MoveRequest), "moveto")]
[JsonDerivedType(typeof(MouseInput), "mouse")]
[JsonDerivedType(typeof(KeyInput), "key")]
[JsonDerivedType(typeof(TextInput), "text")]
[JsonDerivedType(typeof(ResizeRequest), "resize")]
[JsonDerivedType(typeof(CloseRequest), "close")]
[JsonDerivedType(typeof(FocusRequest), "focus")]
[JsonDerivedType(typeof(RefreshRequest), "refresh")]
[JsonDerivedType(typeof(FileDialogOpened), "fdlg")]
[JsonDerivedType(typeof(FileDialogResult), "fres")]
[JsonDerivedType(typeof(FileChanged), "fchg")]
[JsonDerivedType(typeof(PrintDialogRequest), "pdlg")]
[JsonDerivedType(typeof(PrintDialogResult), "pdres")]
[JsonDerivedType(typeof(PrintJobReady), "pjob")]
[JsonDerivedType(typeof(RawPrintJobReady), "rjob")]
[JsonDerivedType(typeof(ComOpen), "com.open")]
[JsonDerivedType(typeof(ComOpenResult), "com.opened")]
[JsonDerivedType(typeof(ComWrite), "com.write")]
[JsonDerivedType(typeof(ComData), "com.data")]
[JsonDerivedType(typeof(ComConfig), "com.config")]
[JsonDerivedType(typeof(ComSignal), "com.signal")]
[JsonDerivedType(typeof(ComPurge), "com.purge")]
[JsonDerivedType(typeof(ComModem), "com.modem")]
[JsonDerivedType(typeof(ComClose), "com.close")]
[JsonDerivedType(typeof(ComClosed), "com.closed")]
[JsonDerivedType(typeof(PrinterListRequest), "plreq")]
[JsonDerivedType(typeof(PrinterListResult), "plres")]
[JsonDerivedType(typeof(ServerNotice), "notice")]
[JsonDerivedType(typeof(Ping), "ping")]
[JsonDerivedType(typeof(Pong), "pong")]
[JsonDerivedType(typeof(ServerHello), "hello")]
[JsonDerivedType(typeof(WindowsSynced), "synced")]
[JsonDerivedType(typeof(SessionEnded), "ended")]
[JsonDerivedType(typeof(DisplayHeld), "held")]
[JsonDerivedType(typeof(PermissionsChanged), "perms")]
[JsonDerivedType(typeof(PrinterPropertiesRequest), "ppreq")]
[JsonDerivedType(typeof(PrinterPropertiesResult), "ppres")]
[JsonDerivedType(typeof(FolderDialogRequest), "fodlg")]
[JsonDerivedType(typeof(FolderDialogResult), "fores")]
[JsonDerivedType(typeof(PrinterCapsRequest), "pcreq")]
[JsonDerivedType(typeof(PrinterCapsResult), "pcres")]
[JsonDerivedType(typeof(WorkerHello), "w.hello")]
[JsonDerivedType(typeof(WorkerAttach), "w.attach")]
[JsonDerivedType(typeof(WorkerDetach), "w.detach")]
[JsonDerivedType(typeof(WorkerLaunch), "w.launch")]
[JsonDerivedType(typeof(WorkerLaunchResult), "w.launched")]
[JsonDerivedType(typeof(WorkerCertInstall), "w.cert")]
[JsonDerivedType(typeof(WorkerCertInstallResult), "w.certed")]
[JsonDerivedType(typeof(WorkerFileDialogAnswer), "w.fdlg")]
[JsonDerivedType(typeof(WorkerLog), "w.log")]
[JsonDerivedType(typeof(WorkerShutdown), "w.stop")]
[JsonDerivedType(typeof(WorkerHold), "w.hold")]
public abstract partial record Message
{
    // A Seq of 0 is left out of the written JSON, so unsequenced messages carry no Seq field. A
    // payload without one reads back as 0.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public long Seq { get; init; }
}

/// Client capability names, sent in the <c>X-Seamless-Features</c> request header.
public static class ClientFeatures
{
    /// <summary>
    /// The four constants ending in Header name HTTP request headers. The lowercase tokens below
    /// are the values listed, comma-separated, in the HeaderName header.
    /// </summary>
    public const string HeaderName = "X-Seamless-Features";
    public const string InstanceHeader = "X-Seamless-Instance";
    public const string DeviceHeader = "X-Seamless-Device";
    public const string AutoResumeHeader = "X-Seamless-Auto";
    public const string Resume = "resume";
    public const string PrinterProperties = "printprops";
    public const string Zstd = "zstd";
    public const string Batch = "batch";
    public const string SerialPorts = "com";
    public const string Folders = "folders";
    public const string PrinterCaps = "printcaps";
    public const string Permissions = "perms";
    public const string Caret = "caret";
    public const string Scroll = "scroll";
    /// <summary>
    /// This is a header name set among the feature tokens, not a token itself, so it should not be
    /// passed to Has as a feature.
    /// </summary>
    public const string ServerHeaderName = "X-Seamless-Server";
    /// File-content compression, advertised as <c>zstd-files</c>.
    public const string FileZstd = "zstd-files";
    /// Zstd level for file-content compression.
    public const int FileZstdLevel = 3;

    /// <summary>
    /// Returns false for a null header. Otherwise it splits on commas, drops empty pieces, trims
    /// each piece and compares whole tokens without regard to case. For example, header " Zstd,
    /// batch,," with feature "zstd" gives ["Zstd","batch"], so the result is true. The same header
    /// with feature "zstd-files" gives false, because partial tokens never match.
    /// </summary>
    public static bool Has(string? header, string feature) =>
        header is not null && header.Split(',',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Contains(feature, StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// OwnFrame and ColorKey also take their declared defaults, false and -1, when the JSON omits them.
/// This lets shorter payloads still deserialize.
/// </summary>
public sealed record WindowOpened(
    int Id,
    string Title,
    bool IsPopup,
    int Parent,
    int ScreenX,
    int ScreenY,
    int Width,
    int Height,
    string Icon,
    bool OwnFrame = false,
    int ColorKey = -1,
    bool CanMaximize = true // when absent, assume the window can maximize
) : Message;

/// <summary>
/// Carries only the title and screen rectangle. Popup, parent, icon and frame settings are not
/// resent here.
/// </summary>
public sealed record WindowChanged(int Id, string Title, int ScreenX, int ScreenY, int Width, int Height) : Message;

/// <summary>
/// Activation and closing carry nothing but the window Id, plus the inherited Seq.
/// </summary>
public sealed record WindowActivated(int Id) : Message;

public sealed record WindowClosed(int Id) : Message;
