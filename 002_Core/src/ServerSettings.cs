/*
 * Immutable server settings record with ten required values, followed by ten optional ones that
 * default to null when a caller omits them.
 */
namespace Seamless.Core;

/// <summary>
/// The nullable optional parameters have to come after all required ones in this positional
/// constructor, so new optional settings belong at the end.
/// </summary>
public sealed record ServerSettingsDto(
    int    Port,
    int    LogRetentionDays,
    int    SessionIdleMinutes,
    int    StageRetentionDays,
    int    MetricsMinutes,
    bool   SerialPorts,
    int    FileCompressionLevel,
    int    FrameCompressionLevel,
    int    MaxFailedLogins,
    int    LockoutMinutes,
    bool?  WebAccess               = null,
    int?   WebSessionMinutes       = null,
    int?   WebHttpsPort            = null,
    int?   WebHttpPort             = null,
    int?   ConnectionTimeoutSeconds = null,
    int?   ReconnectGraceSeconds   = null,
    int?   LaunchTimeoutSeconds    = null,
    int?   OrphanCheckSeconds      = null,
    bool?  BehindProxy             = null,
    string? ProxyAddresses         = null);
