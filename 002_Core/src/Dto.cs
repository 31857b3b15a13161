/*
 * Declares immutable records that hold session state counts, group definitions, audit entries and
 * audit check results, compared by value.
 */
using System;

namespace Seamless.Core;

public sealed record LogicalSummary(int Active, int Reconnecting, int Disconnected, int TabClosed, int Orphan, int EndedSinceStart);
/// <summary>
/// Members is zero when a caller omits it.
/// </summary>
public sealed record GroupDto(string Name, string Description, string[] AllowedApps, int Members = 0);
public sealed record AuditEntryDto(DateTime Utc, string Actor, string Action, string Target, string Details, string? Ip = null);

public sealed record AuditVerifyDto(int Checked, int Legacy, string? BrokenAt);
