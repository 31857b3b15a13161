/*
 * Immutable message records for print dialogs, printer listing and staged print jobs, each derived
 * from Message.
 */
namespace Seamless.Core;

// ---------------------------------------------------------------
//  Print dialog + printer discovery
// ---------------------------------------------------------------

public sealed record PrintDialogRequest(
    int ReqId,
    int Parent,
    int Flags,
    int Copies,
    int MinPage,
    int MaxPage,
    string Printer,
    byte[] DevMode
)
    : Message;

public sealed record PrintJobReady(
    string Printer,
    byte[] DevMode,
    string StagedPath,
    string Title,
    int Copies,
    int RefWidth,
    int RefHeight,
    int RefDpiX,
    int RefDpiY,
    int RefOffsetX,
    int RefOffsetY,
    int RefPhysW,
    int RefPhysH
)
    : Message;

/// <summary>
/// Only ReqId is required; PaperFor, Orientation and PaperSize default to null and zero.
/// </summary>
public sealed record PrinterListRequest(
    int ReqId,
    string? PaperFor = null,
    int Orientation = 0,
    int PaperSize = 0
)
    : Message;

/// <summary>
/// Drivers, Ports and Paper default to null, so a result may carry only printer names and Default.
/// </summary>
public sealed record PrinterListResult(
    int ReqId,
    string[] Printers,
    string? Default,
    string[]? Drivers = null,
    string[]? Ports = null,
    int[]? Paper = null
)
    : Message;

/// <summary>
/// Unlike PrintJobReady, it carries no DevMode, Copies or Ref* geometry.
/// </summary>
public sealed record RawPrintJobReady(
    string Printer,
    string StagedPath,
    string Title,
    long Size
)
    : Message;
