namespace Seamless.Core;

// PRINTING — a request/answer pair for printer properties, matched by ReqId.
public sealed record PrinterPropertiesRequest(
    int ReqId,
    int Parent,
    string Printer,
    byte[] DevMode,
    bool PrinterLevel = false) : Message;

/// <summary>
/// ReqId is the only field that ties this answer to its PrinterPropertiesRequest.
/// </summary>
public sealed record PrinterPropertiesResult(
    int ReqId,
    bool Ok,
    byte[] DevMode) : Message;
