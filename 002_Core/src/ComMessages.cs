/*
 * Immutable message records for serial COM port sessions, each carrying an integer Id that links
 * open, write, configure, purge and close requests to their replies and incoming data.
 */
namespace Seamless.Core;

// COM port messages
public sealed record ComOpen(int Id, string Port) : Message;
/// <summary>
/// Modem defaults to 0 when the sender omits it.
/// </summary>
public sealed record ComOpenResult(int Id, bool Ok, string Error, int Modem = 0) : Message;
/// <summary>
/// Record equality compares the Data array by reference, not by content.
/// </summary>
public sealed record ComWrite(int Id, byte[] Data) : Message;
public sealed record ComData(int Id, byte[] Data) : Message;
public sealed record ComConfig(int Id, byte[] Dcb) : Message;
public sealed record ComSignal(int Id, int Function) : Message;
public sealed record ComPurge(int Id, int Flags) : Message;
public sealed record ComModem(int Id, int Status) : Message;
public sealed record ComClose(int Id) : Message;
public sealed record ComClosed(int Id, string Reason) : Message;

// Server notices
public sealed record ServerNotice(string Text) : Message;
