namespace Seamless.Client;

/// The client's connection status: how much the server has sent us and how much we have
/// sent it, the encoding of the <c>Frame</c> messages, the latency and the server in use.
public sealed record ConnectionMetrics(
    long BytesIn, long BytesOut, long FrameWire, long FrameRaw,
    string FrameCodec, int LatencyMs, string Server, string ServerIp,
    string Mode, bool FileZstd);
