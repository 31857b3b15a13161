using System.IO;

namespace Seamless.Core;

/// <summary>
/// The gate every payload of <see cref="Message.Send"/> and <see cref="Message.Read"/> passes: the bytes go
/// through as they are, within the same 64 MiB message budget that <see cref="FramedChannel"/> keeps.
/// </summary>
public static class Gate
{
    /// <summary>
    /// 64 * 1024 * 1024 = 67,108,864 bytes. A payload of exactly this length still passes.
    /// </summary>
    public const int MaxBytes = 64 * 1024 * 1024;

    public static byte[] Out(byte[] payload) => Within(payload);

    public static byte[] In(byte[] payload) => Within(payload);

    /// <summary>
    /// Returns the same array. Only the length is checked, and anything over MaxBytes throws
    /// InvalidDataException.
    /// </summary>
    static byte[] Within(byte[] payload) => payload.Length <= MaxBytes
        ? payload
        : throw new InvalidDataException($"Message of {payload.Length} bytes is over the {MaxBytes}-byte budget");
}
