using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using ZstdSharp;

namespace Seamless.Core;

/// Frame codec.
///
/// Header (18 bytes little-endian) — always:
///   type u8=1 | id int32 | x u16 | y u16 | w u16 | h u16 | fullW u16 | fullH u16 | codecFlags u8
/// codecFlags & 0x7F: 0 = DEFLATE, 1 = Zstandard, 2 = scroll.
/// codecFlags & 0x80: More — another frame of this snapshot follows; keep the
/// partial bitmap. The last frame has no More bit.
///
/// Scroll frame (22 bytes total, no compressed payload): header above with
/// codec=2, then dx int16, dy int16 — the picture content's vertical displacement
/// within the visible window. The recipient shifts its stored bitmap by dy and
/// redraws; the rect (X,Y,W,H) is the part of the window that was covered, to
/// invalidate as a dirty region.
public static class FrameCodec
{
    public const byte FrameType = 1;
    public const int HeaderSize = 18;
    public const byte CodecDeflate = 0, CodecZstd = 1, CodecScroll = 2;
    public const byte MoreFlag = 0x80;

    const int ZstdLevel = 1;

    // Largest frame we're willing to decode or forward: bounds W*H.
    // 4K at 32bpp is 33 MiB, so 256 Mpx leaves headroom and still caps allocation.
    const long MaxPixels = 268_435_456;

    // Full-size messages are bounded separately so a hostile full-desktop header
    // cannot force a giant zero-filled bitmap when no codec is in use, and 8K is
    // comfortably above the practical capture sizes.
    const long MaxFullPixels = 67_108_864;

    /// Thread-local zstd compressor. **Must stay thread-local, not shared** — one
    /// Compressor per thread, never one shared across threads: the native cctx
    /// is not safe to use from two threads at once. Rebuilt only when the
    /// level changes.
    [ThreadStatic]
    static Compressor? t_compressor;
    [ThreadStatic]
    static int t_level;

    // Same per-thread pattern as the compressor above: ZstdSharp's native
    // dctx holds internal state, so sharing would race exactly like the cctx.
    [ThreadStatic]
    static ZstdSharp.Decompressor? t_decompressor;

    /// Encodes into a fresh buffer. Hot-path callers (the sender) should use
    /// <see cref="EncodeInto"/> with one pooled MemoryStream per thread: this
    /// overload allocates capacity proportional to the payload, which at the
    /// 1 Mpx area budget is a multi-MB array per snapshot for nothing to reuse it.
    public static byte[] Encode(in FrameHeader h, ReadOnlySpan<byte> bgra, bool zstd = false)
    {
        // Initial capacity is one eighth of the raw size, at least 274 bytes. A 1920x1080 BGRA
        // buffer (8,294,400 bytes) starts at 1,036,818 and grows if compression does worse.
        using var ms = new MemoryStream(Math.Max(HeaderSize + 256, bgra.Length / 8 + HeaderSize));
        return Encode(h, bgra, ms, zstd);
    }

    /// Names the codec from the header's codec flags byte: "zstd" for
    /// Zstandard frames, "deflate" for everything else (including frames too
    /// short to carry the flags byte).
    public static string CodecName(byte[] buf) =>
        buf.Length > HeaderSize - 1 && (buf[17] & ~MoreFlag) == CodecZstd ? "zstd" : "deflate";

    /// Encodes into <paramref name="ms"/> like <see cref="EncodeInto"/> and
    /// returns a copy of the frame.
    public static byte[] Encode(in FrameHeader h, ReadOnlySpan<byte> bgra, MemoryStream ms, bool zstd = false, int level = ZstdLevel)
        => EncodeInto(h, bgra, ms, zstd, level).ToArray();

    /// Encodes into <paramref name="ms"/>, reusing its buffer (SetLength(0) first)
    /// — no per-call allocation once the buffer has grown to one snapshot. The
    /// pixel compressor runs in DEFLATE (<paramref name="zstd"/> false) or
    /// Zstandard.
    /// <para>
    /// The returned segment's bytes are only valid until the NEXT call on the
    /// same MemoryStream: read the frame (e.g. SendAsync) before encoding again.
    /// </para>
    public static ArraySegment<byte> EncodeInto(in FrameHeader h, ReadOnlySpan<byte> bgra, MemoryStream ms, bool zstd = false, int level = ZstdLevel)
    {
        // Truncate but keep the capacity, so a shorter frame never carries stale bytes from the
        // previous one within its length.
        ms.SetLength(0);

        // Scroll frames ignore bgra and the zstd argument entirely.
        if (h.Scroll)
        {
            // No pixel compression: the frame is fixed-size header + (dx, dy), so
            // every downstream length check and "optional payload" fallback still works.
            ms.Write(EncodeScroll(h));
            // GetBuffer throws for a MemoryStream built over a caller's array without
            // publiclyVisible. Streams from the default or capacity constructors work.
            return new ArraySegment<byte>(ms.GetBuffer(), 0, (int)ms.Length);
        }

        // Stack-allocated — not ArrayPool-rented + Return: a rent that is never
        // returned (something threw, a caller forgets the Return) silently
        // degrades the pool into permanent heap allocations.
        Span<byte> header = stackalloc byte[HeaderSize];
        // The casts below keep only the low 16 bits. X, Y, W, H, FullW and FullH must lie in
        // 0..65535 or the receiver reads different values.
        header[0] = FrameType;
        BinaryPrimitives.WriteInt32LittleEndian(header[1..], h.Id);
        BinaryPrimitives.WriteUInt16LittleEndian(header[5..], (ushort)h.X);
        BinaryPrimitives.WriteUInt16LittleEndian(header[7..], (ushort)h.Y);
        BinaryPrimitives.WriteUInt16LittleEndian(header[9..], (ushort)h.W);
        BinaryPrimitives.WriteUInt16LittleEndian(header[11..], (ushort)h.H);
        BinaryPrimitives.WriteUInt16LittleEndian(header[13..], (ushort)h.FullW);
        BinaryPrimitives.WriteUInt16LittleEndian(header[15..], (ushort)h.FullH);
        header[17] = (byte)((zstd ? 1 : 0) | (h.More ? MoreFlag : 0)); // bit 0 = zstd, bit 7 = more
        ms.Write(header);

        // zstd: one compressor session per thread (see `t_compressor`), rebuilt
        // only when the level changes; Wrap writes into the rented buffer, and
        // the MemoryStream never needs its own locking because the buffer is
        // private to this call.
        if (zstd)
        {
            // A requested level of 0 or 22 becomes 1 or 9. t_level stores the clamped value, so
            // the rebuild test compares against what the compressor really uses.
            level = Math.Clamp(level, 1, 9);
            if (t_compressor is null || t_level != level)
            {
                // Free the old native context before replacing it. Only this thread can be holding
                // it.
                t_compressor?.Dispose();
                t_compressor = new Compressor(level);
                t_level = level;
            }
            var compressor = t_compressor;

            // GetCompressBound is the worst-case output size, so Wrap cannot run out of room even
            // on incompressible pixels. The pool may hand back a larger array.
            var rented = ArrayPool<byte>.Shared.Rent(Compressor.GetCompressBound(bgra.Length));
            try
            {
                // Only the first n bytes of the rented array are compressed output.
                var n = compressor.Wrap(bgra, rented);
                ms.Write(rented, 0, n);
            }
            finally { ArrayPool<byte>.Shared.Return(rented); }
        }
        else
        {
            // leaveOpen: the DeflateStream is disposed here (Dispose writes the
            // stream's trailing block so the receiver can read to completion);
            // the MemoryStream's end-of-written-data is its final length, so
            // leaving it open is all it needs for ToArray / GetBuffer.
            using var ds = new DeflateStream(ms, CompressionLevel.Fastest, leaveOpen: true);
            // Compressed bytes land right after the 18-byte header because the stream position is
            // at its end.
            ds.Write(bgra);
        }

        // GetBuffer (the backing array itself) + the real length: no ToArray copy —
        // callers either write it right away or copy it via `frame.ToArray()`.
        // Segment bytes are only valid until the next Encode on this MemoryStream.
        return new ArraySegment<byte>(ms.GetBuffer(), 0, (int)ms.Length);
    }

    static byte[] EncodeScroll(in FrameHeader h)
    {
        var frame = new byte[HeaderSize + 4]; // header (codec=2) + dx/dy (2 int16 LE)
        frame[0] = FrameType;
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(1), h.Id);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(5), (ushort)h.X);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(7), (ushort)h.Y);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(9), (ushort)h.W);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(11), (ushort)h.H);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(13), (ushort)h.FullW);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(15), (ushort)h.FullH);
        frame[17] = (byte)(CodecScroll | (h.More ? MoreFlag : 0));
        // dx and dy are truncated to int16, so displacements outside -32768..32767 wrap.
        BinaryPrimitives.WriteInt16LittleEndian(frame.AsSpan(HeaderSize), (short)h.Dx);
        BinaryPrimitives.WriteInt16LittleEndian(frame.AsSpan(HeaderSize + 2), (short)h.Dy);
        return frame;
    }

    /// <summary>
    /// On false, pixels is empty. A scroll frame succeeds with empty pixels because there is
    /// nothing to decompress.
    /// </summary>
    public static bool TryDecode(byte[] buf, int length, out FrameHeader h, out byte[] pixels)
    {
        if (!ReadHeader(buf, length, out h))
        { pixels = Array.Empty<byte>(); return false; }
        if (h.Scroll) { pixels = Array.Empty<byte>(); return true; }

        // Exactly W*H*4 bytes: a 1920x1080 rect needs 8,294,400. ReadHeader's caps keep this
        // product inside int range.
        var output = new byte[h.W * h.H * 4];
        if (!Decompress(buf, length, output)) { pixels = Array.Empty<byte>(); return false; }
        pixels = output; return true;
    }

    /// Like <see cref="TryDecode"/> but the bitmap comes from the shared array
    /// pool: the caller MUST return it with ArrayPool.Shared.Return(pixels).
    /// The agent's receive path hands the pixels to a renderer that consumes
    /// them synchronously, so renting saves an area-sized allocation per
    /// frame — at the 64 MiB budget that is one alloc + zero + GC every frame.
    public static bool TryDecodeRented(byte[] buf, int length, out FrameHeader h, out byte[] pixels)
    {
        if (!ReadHeader(buf, length, out h))
        { pixels = Array.Empty<byte>(); return false; }
        // Scroll frames still get a pooled array, so the caller's mandatory Return always has a
        // pool array to give back.
        if (h.Scroll) { pixels = ArrayPool<byte>.Shared.Rent(1); return true; }

        // Rent may return more than W*H*4 bytes. Only that prefix is the bitmap, so callers size
        // reads from the header, not pixels.Length.
        pixels = ArrayPool<byte>.Shared.Rent(h.W * h.H * 4);
        if (Decompress(buf, length, pixels.AsSpan(0, h.W * h.H * 4))) return true;
        // On failure the array is already returned and pixels is empty, so callers must not Return
        // it again.
        ArrayPool<byte>.Shared.Return(pixels); pixels = Array.Empty<byte>(); return false;
    }

    /// `pixels` is exactly W*H*4 bytes. Returns false on anything that doesn't
    /// decompress to that size — treated by callers as a lost frame, never an error.
    static bool Decompress(byte[] buf, int length, Span<byte> pixels)
    {
        // ReadHeader guarantees length > 18, so the compressed span holds at least one byte.
        var comp = buf.AsSpan(HeaderSize, length - HeaderSize);
        try
        {
            // The More bit is masked off so every frame of a multi-frame snapshot selects its
            // codec correctly.
            if ((buf[17] & ~MoreFlag) == CodecZstd)
                return (t_decompressor ??= new ZstdSharp.Decompressor()).Unwrap(comp, pixels) == pixels.Length;

            // ds.Read would silently stop short if the stream ended before
            // `pixels.Length` bytes (corrupt/truncated data), leaving part of
            // the bitmap unwritten. ReadExactly throws on that truncation,
            // which the catch turns into "frame lost".
            using var ds = new DeflateStream(new MemoryStream(buf, HeaderSize, length - HeaderSize), CompressionMode.Decompress);
            ds.ReadExactly(pixels);
            return true;
        }
        catch (Exception ex) when (ex is ZstdException or InvalidDataException or EndOfStreamException or ArgumentException) { return false; }
    }

    // Shared validation for TryDecode and TryDecodeRented — same rules, different
    // buffer policy. `h` is filled on true.
    static bool ReadHeader(byte[] buf, int length, out FrameHeader h)
    {
        h = default;
        bool scroll;
        // Needs at least 19 bytes, frame type 1, and codec 0, 1 or 2 once the More bit is masked.
        // Any other codec is rejected.
        if (!(length > HeaderSize && buf[0] == FrameType && (buf[17] & ~MoreFlag) is CodecDeflate or CodecZstd or CodecScroll
              && ((scroll = (buf[17] & ~MoreFlag) == CodecScroll) || length > HeaderSize))) return false;
        // Scroll frames carry dx/dy, so they need all 22 bytes.
        if (scroll && length < HeaderSize + 4) return false;

        var b = buf.AsSpan(0, length);
        h = new FrameHeader(
            BinaryPrimitives.ReadInt32LittleEndian(b[1..]),   // id
            BinaryPrimitives.ReadUInt16LittleEndian(b[5..]),  // x
            BinaryPrimitives.ReadUInt16LittleEndian(b[7..]),  // y
            BinaryPrimitives.ReadUInt16LittleEndian(b[9..]),  // w
            BinaryPrimitives.ReadUInt16LittleEndian(b[11..]), // h
            BinaryPrimitives.ReadUInt16LittleEndian(b[13..]), // fullW
            BinaryPrimitives.ReadUInt16LittleEndian(b[15..]), // fullH
            (buf[17] & MoreFlag) != 0,                         // more
            scroll,                                          // scroll
            scroll ? BinaryPrimitives.ReadInt16LittleEndian(b[HeaderSize..]) : 0, // dx
            scroll ? BinaryPrimitives.ReadInt16LittleEndian(b[(HeaderSize + 2)..]) : 0); // dy
        // The rect must be non-empty and lie inside the full size, and scroll frames are checked
        // the same way. Since W ≤ FullW and H ≤ FullH, the 67,108,864-pixel full cap (8192x8192)
        // also bounds the rect. The largest bitmap is therefore 268,435,456 bytes.
        return h.W > 0 && h.H > 0 && h.X + h.W <= h.FullW && h.Y + h.H <= h.FullH
            && (long)h.W * h.H <= MaxPixels && (long)h.FullW * h.FullH <= MaxFullPixels;
    }
}
