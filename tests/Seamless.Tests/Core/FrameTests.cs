/*
 * Checks FrameCodec and FramedChannel. Frame pictures are encoded with either compression and
 * decoded back, through both the plain and the pooled-buffer decoder. Scroll frames carry only a
 * shift. Corrupted headers, oversized dimensions and short buffers are rejected. A JSON message
 * and a binary message cross one stream in order, and truncated or malformed stream headers either
 * end the stream or throw.
 */
using System.Buffers;
using System.Buffers.Binary;
using Seamless.Core;

namespace Seamless.Tests.Core;

/// C3, C4: frame pictures through FrameCodec, and the framed stream of JSON and binary messages.
public class FrameTests
{
    /// <summary>
    /// Four bytes per pixel; (i * 7 % 251) gives varied, non-constant data, for example i = 40
    /// gives 280 % 251 = 29, so a codec round trip proves real decoding.
    /// </summary>
    static byte[] Pixels(int w, int h)
    {
        var px = new byte[w * h * 4];
        for (var i = 0; i < px.Length; i++) px[i] = (byte)(i * 7 % 251);
        return px;
    }

    [Theory]
    [InlineData(false, "deflate")]
    [InlineData(true, "zstd")]
    public void A_picture_comes_back_from_either_codec(bool zstd, string codec)
    {
        var px = Pixels(5, 3);
        // The zstd flag alone picks the codec, and CodecName reads that choice back from the
        // encoded bytes.
        var frame = FrameCodec.Encode(new FrameHeader(9, 2, 1, 5, 3, 10, 8, More: true), px, zstd);

        Assert.Equal(codec, FrameCodec.CodecName(frame));
        Assert.True(FrameCodec.TryDecode(frame, frame.Length, out var h, out var back));
        Assert.Equal(new FrameHeader(9, 2, 1, 5, 3, 10, 8, More: true), h);
        Assert.Equal(px, back);

        // A rented buffer can be longer than the picture, so only the first px.Length bytes are
        // compared, and the buffer goes back to the shared pool afterwards.
        Assert.True(FrameCodec.TryDecodeRented(frame, frame.Length, out _, out var rented));
        Assert.Equal(px, rented.AsSpan(0, px.Length).ToArray());
        ArrayPool<byte>.Shared.Return(rented);
    }

    [Fact]
    public void A_scroll_frame_carries_its_shift_and_no_pixels()
    {
        using var ms = new MemoryStream();
        var frame = FrameCodec.EncodeInto(new FrameHeader(3, 0, 10, 100, 50, 100, 200, Scroll: true, Dx: 0, Dy: -16), [], ms).ToArray();

        // A scroll frame is the header plus 4 bytes and has no pixel payload; its decoded pixels
        // are empty.
        Assert.Equal(FrameCodec.HeaderSize + 4, frame.Length);
        Assert.True(FrameCodec.TryDecode(frame, frame.Length, out var h, out var px));
        Assert.True(h.Scroll);
        Assert.Equal((0, -16), (h.Dx, h.Dy));
        Assert.Empty(px);
    }

    [Fact]
    public void Bad_headers_and_broken_payloads_are_refused()
    {
        // The reference frame is a 4×4 region at the origin of a 4×4 picture, so each single-byte
        // change below breaks exactly one rule.
        var good = FrameCodec.Encode(new FrameHeader(1, 0, 0, 4, 4, 4, 4), Pixels(4, 4));

        byte[] With(int at, byte value) { var b = (byte[])good.Clone(); b[at] = value; return b; }
        byte[] WithU16(int at, ushort value) { var b = (byte[])good.Clone(); BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(at), value); return b; }

        foreach (var bad in new[]
        {
            With(0, 2),            // not a frame
            With(17, 5),           // unknown codec
            WithU16(9, 0),         // no width
            WithU16(5, 1),         // x + w past the full width
            Huge(),                // full picture over the cap
        })
            Assert.False(FrameCodec.TryDecode(bad, bad.Length, out _, out _));

        // The length argument bounds how much of the buffer is read, so the same good bytes fail
        // when given only the header or 3 bytes fewer.
        Assert.False(FrameCodec.TryDecode(good, FrameCodec.HeaderSize, out _, out _));   // header alone
        Assert.False(FrameCodec.TryDecode(good, good.Length - 3, out _, out _));         // truncated payload

        // Both full dimensions become 0xFFFF, so 65535 × 65535 × 4 ≈ 17.2 billion bytes, which is
        // over the decoder's cap.
        byte[] Huge() { var b = WithU16(13, 0xFFFF); BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(15), 0xFFFF); return b; }
    }

    [Fact]
    public async Task A_json_and_a_binary_message_cross_the_framed_stream_in_order()
    {
        var ms = new MemoryStream();
        var tx = new FramedChannel(ms);
        await tx.SendAsync(new TextInput("ação"));
        // A 20,000-byte payload has to be split over several writes and read back whole.
        await tx.SendBinaryAsync(new byte[20_000]);   // past the one-write size

        ms.Position = 0;
        var rx = new FramedChannel(ms);
        Assert.Equal(new TextInput("ação"), (await rx.ReceiveAsync()).Msg);
        Assert.Equal(20_000, (await rx.ReceiveAsync()).Binary!.Length);
        // Once the stream is empty, ReceiveAsync returns the default value instead of throwing.
        Assert.Equal(default, await rx.ReceiveAsync());   // the end of the stream
    }

    [Fact]
    public async Task A_truncated_frame_ends_the_stream_and_a_bad_header_throws()
    {
        // A stream header is one kind byte followed by a little-endian Int32 length, 5 bytes in
        // all.
        static byte[] Header(byte kind, int len) { var b = new byte[5]; b[0] = kind; BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(1), len); return b; }

        // The header promises 10 bytes but only 3 follow, which is read as end of stream rather
        // than as an error.
        var truncated = new FramedChannel(new MemoryStream([.. Header(1, 10), 1, 2, 3]));
        Assert.Equal(default, await truncated.ReceiveAsync());

        // A declared length of 2,000 over the 1,000-byte limit passed to ReceiveAsync throws, as
        // do a negative length and the unknown kind 9.
        await Assert.ThrowsAsync<InvalidDataException>(() => new FramedChannel(new MemoryStream(Header(2, 2_000))).ReceiveAsync(1_000));
        await Assert.ThrowsAsync<InvalidDataException>(() => new FramedChannel(new MemoryStream(Header(1, -1))).ReceiveAsync());
        await Assert.ThrowsAsync<InvalidDataException>(() => new FramedChannel(new MemoryStream([.. Header(9, 1), 0])).ReceiveAsync());
    }
}
