using System.Buffers;
using System.Buffers.Binary;

namespace Seamless.Core;

/// One connection's framed stream: each message is tag `u8` (1 = JSON
/// utf-8, 2 = binary) + payload length `i32` + payload. JSON travels as utf-8
/// bytes, never `Encoding.Unicode`/UTF-16, so every message is ~half the bytes.
public sealed class FramedChannel : IAsyncDisposable
{
    /// <summary>
    /// Owned: DisposeAsync disposes it.
    /// </summary>
    readonly Stream _stream;
    const byte KindJson = 1, KindBinary = 2;
    /// <summary>
    /// 67,108,864 bytes. ReceiveAsync never accepts more, even when the caller passes a larger
    /// limit.
    /// </summary>
    const int MaxPayload = 1024 * 1024 * 64; // 64 MiB frame budget

    // ≤ this, the length prefix and payload go out as one Write off a single rented
    // buffer: keepalives, input, control messages. Larger payloads (the snapshot)
    // keep the two-write path — copying a multi-MB payload costs more than one
    // extra small write.
    const int SmallPayload = 16 * 1024;

    /// <summary>
    /// Count 1 allows one writer at a time, so the header and payload of two concurrent sends never
    /// interleave on the wire.
    /// </summary>
    readonly SemaphoreSlim _sendLock;
    // One 5-byte header buffer per direction: Send is serialized by `_sendLock`
    // (one writer at a time), ReceiveAsync is called by one reader at a time.
    readonly byte[] _header, _rxHeader;

    public FramedChannel(Stream stream)
    {
        _stream = stream;
        _sendLock = new SemaphoreSlim(1, 1);
        _header = new byte[5];
        _rxHeader = new byte[5];
    }

    public Task SendAsync(Message m, CancellationToken ct = default) => WriteAsync(KindJson, System.Text.Encoding.UTF8.GetBytes(SeamlessJson.Serialize(m)), ct);
    public Task SendBinaryAsync(byte[] frame, CancellationToken ct = default) => WriteAsync(KindBinary, frame, ct);
    public Task SendBinaryAsync(ReadOnlyMemory<byte> frame, CancellationToken ct = default) => WriteAsync(KindBinary, frame, ct);

    async Task WriteAsync(byte kind, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        // Acquired before the try, so a cancelled wait never releases a slot it did not take.
        await _sendLock.WaitAsync(ct);
        try
        {
            // A payload of exactly 16,384 bytes still takes the single-write path.
            if (payload.Length <= SmallPayload)
            {
                // Small payloads: header + payload in one Write. These frames (keepalive,
                // pings, input, control messages) ride the same serialized
                // connection as the snapshot, so one write per frame keeps them cheap.
                var framed = ArrayPool<byte>.Shared.Rent(payload.Length + 5);
                try
                {
                    framed[0] = kind;
                    // The length counts the payload only, not the 5-byte header.
                    BinaryPrimitives.WriteInt32LittleEndian(framed.AsSpan(1), payload.Length);
                    payload.Span.CopyTo(framed.AsSpan(5));
                    // The rented array can be longer than needed, so only header plus payload is
                    // written.
                    await _stream.WriteAsync(framed.AsMemory(0, payload.Length + 5), ct);
                }
                finally { ArrayPool<byte>.Shared.Return(framed); }
            }
            else
            {
                // _header is reused across calls and is safe only while the lock is held.
                _header[0] = kind;
                BinaryPrimitives.WriteInt32LittleEndian(_header.AsSpan(1), payload.Length);
                await _stream.WriteAsync(_header, ct);
                await _stream.WriteAsync(payload, ct);
            }
            // Streams other than named pipes (e.g. a buffered network stream) get a
            // flush after every message so the frame goes out right away; named
            // pipes skip it.
            if (_stream is not System.IO.Pipes.NamedPipeServerStream and not System.IO.Pipes.NamedPipeClientStream)
                await _stream.FlushAsync(ct);
        }
        finally { _sendLock.Release(); }
    }

    /// Default (both null) = truncated stream (peer gone) — caller stops reading.
    public Task<(Message? Msg, byte[]? Binary)> ReceiveAsync(CancellationToken ct = default) =>
        ReceiveAsync(MaxPayload, ct);

    /// `maxPayload` bounds one inbound frame (never above the 64 MiB budget):
    /// the length prefix is peer-controlled, so the caller decides how much an
    /// untrusted peer can make us allocate.
    public async Task<(Message? Msg, byte[]? Binary)> ReceiveAsync(int maxPayload, CancellationToken ct = default)
    {
        var header = _rxHeader;
        // Stream end anywhere inside the header reads as peer gone, not as an error.
        if (!await ReadExactlyOrEndAsync(header, ct)) return default;
        var len = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(1));
        // A negative or oversized prefix throws instead of returning default, so callers see
        // corrupt input differently from a closed stream. Zero is accepted.
        if (len is < 0 || len > Math.Min(maxPayload, MaxPayload)) throw new InvalidDataException("Frame too large");
        var kind = header[0];
        // Length is checked before kind, so an unknown kind with a huge length reports as too
        // large.
        if (kind == KindBinary)
        {
            // Binary frames are handed over as read: no extra copy of a
            // multi-MiB payload.
            var payload = new byte[len];
            // A payload cut short by stream end is dropped and reported as peer gone.
            return await ReadExactlyOrEndAsync(payload, ct) ? (null, payload) : default;
        }
        if (kind != KindJson) throw new InvalidDataException($"Unknown frame kind {kind}");
        // Pooled raw-bytes read, no UTF-16 decode, no per-frame payload allocation: the JSON frame
        // (input moves, scroll previews at 60+/s each) deserialises straight from
        // the rented utf-8 bytes.
        var rented = ArrayPool<byte>.Shared.Rent(len);
        try
        {
            // Only the first len bytes belong to this frame, because the pool may hand back a
            // longer array.
            if (!await ReadExactlyOrEndAsync(rented.AsMemory(0, len), ct)) return default;
            // Deserialize must be done with the bytes before the finally returns the array to the
            // pool. A null result becomes an error.
            return (SeamlessJson.Deserialize(rented.AsSpan(0, len)) ?? throw new InvalidDataException("Empty message"), null);
        }
        finally { ArrayPool<byte>.Shared.Return(rented); }
    }

    async Task<bool> ReadExactlyOrEndAsync(Memory<byte> buffer, CancellationToken ct)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            // ReadAsync may return fewer bytes than asked, so loop until the buffer is full or a
            // read returns zero.
            var n = await _stream.ReadAsync(buffer[read..], ct);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        await _stream.DisposeAsync();
        _sendLock.Dispose();
    }
}
