/*
 * Declares immutable message records, all deriving from Message; the launch and
 * certificate-install request and result records each carry an int ReqId.
 */
using System.Text.Json.Serialization;

namespace Seamless.Core;

public sealed record WorkerHello(
    string Token, int SessionId, int ProcessId, string Version, string? Desktop = null) : Message;

/// <summary>
/// Every parameter has a default, so an empty WorkerAttach() means all three flags false with
/// ZstdLevel 1.
/// </summary>
public sealed record WorkerAttach(
    bool AnnounceSynced = false, bool Zstd = false, bool Batch = false, int ZstdLevel = 1) : Message;
public sealed record WorkerDetach : Message;

public sealed record WorkerLaunch(
    int ReqId, string Exe, string Args, string WorkingDir, bool AdoptByName) : Message;

public sealed record WorkerLaunchResult(int ReqId, int Pid, string? Error) : Message;

/// <summary>
/// Password is nullable, while the Pfx bytes are required.
/// </summary>
public sealed record WorkerCertInstall(int ReqId, byte[] Pfx, string? Password, bool Exportable) : Message;

public sealed record WorkerCertInstallResult(int ReqId, CertInstallResponse Result) : Message;
public sealed record WorkerFileDialogAnswer(int DialogId, string? StagedPath) : Message;
