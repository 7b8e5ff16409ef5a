/*
 * Client side of a small binary status exchange over a stream. The peer sends a 32-byte greeting
 * whose last 16 bytes must equal a proof derived from its nonce; the client answers with its own
 * proof, sends one framed request, and reads an 8-byte framed reply that says whether the peer is
 * ready. CreateProof and Transform both seed their state from the nonce, the two halves of
 * TransportKey and a direction value, and use Mix to scramble it. Transform XORs the payload with
 * a keystream when the greeting asks for encryption and returns a 32-bit checksum of the plain
 * bytes, which each frame carries in its header. ReadStatusAsync fixes the order of the whole
 * exchange.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace SoltaLor.Services;

internal static class NetBridgeStatusProtocol
{
    /// <summary>
    /// Read as two little-endian 64-bit halves by CreateProof and Transform, so every proof and
    /// checksum computed here depends on these bytes.
    /// </summary>
    private static readonly byte[] TransportKey =
    [
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
    ];

    /// <summary>
    /// Returns the peer's nonce and encryption flag. A first read of zero bytes means the peer
    /// closed before sending anything and raises NetBridgeConnectionRejectedException. Otherwise
    /// ReadExactlyAsync fills the rest of the 32 bytes, which is a no-op when the first read
    /// already got all 32, and a close partway through raises EndOfStreamException.
    /// </summary>
    internal static async Task<(ulong Nonce, bool Encrypted)> ReadGreetingAsync(
        Stream stream,
        CancellationToken cancellationToken)
    {
        byte[] hello = new byte[32];
        int initial = await stream.ReadAsync(hello, cancellationToken).ConfigureAwait(false);
        if (initial == 0)
            throw new NetBridgeConnectionRejectedException();
        await stream.ReadExactlyAsync(hello.AsMemory(initial), cancellationToken).ConfigureAwait(false);
        // Greeting layout: bytes 0-3 hold the tag NBRT, byte 4 must be 5, byte 5 is the encryption
        // flag (0 or 1), bytes 6-7 are zero, bytes 8-15 hold the nonce in little-endian order, and
        // bytes 16-31 hold the server proof.
        if (hello[0] != (byte)'N' || hello[1] != (byte)'B' || hello[2] != (byte)'R' ||
            hello[3] != (byte)'T' || hello[4] != 5 || hello[5] > 1 ||
            hello[6] != 0 || hello[7] != 0)
            throw new InvalidDataException("Unsupported NetBridge status protocol.");

        bool encrypted = hello[5] == 1;
        ulong nonce = BinaryPrimitives.ReadUInt64LittleEndian(hello.AsSpan(8));
        // FixedTimeEquals takes the same time wherever the bytes differ. Direction 0 marks the
        // server's proof, and the client answers with direction 1.
        if (!CryptographicOperations.FixedTimeEquals(hello.AsSpan(16), CreateProof(nonce, encrypted, 0)))
            throw new InvalidDataException("Invalid NetBridge server proof.");
        return (nonce, encrypted);
    }

    internal static async Task<bool> ReadStatusAsync(
        Stream stream,
        CancellationToken cancellationToken)
    {
        var (nonce, encrypted) = await ReadGreetingAsync(stream, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(CreateProof(nonce, encrypted, 1), cancellationToken).ConfigureAwait(false);

        // The request frame is 12 little-endian bytes: payload length 4, then the checksum, then a
        // payload of value 14.
        byte[] frame = new byte[12];
        BinaryPrimitives.WriteUInt32LittleEndian(frame, 4);
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(8), 14);
        // Transform sees only bytes 8-11, so the header stays plain. It encodes the payload in
        // place when encryption is on and returns the checksum of the plain value, which then
        // fills bytes 4-7.
        uint requestChecksum = Transform(frame.AsSpan(8), encrypted, nonce, 0, 1, false);
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(4), requestChecksum);
        await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);

        byte[] header = new byte[8];
        await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
        // Reply header: the payload length, which must be 8, then the checksum of the plain
        // payload.
        if (BinaryPrimitives.ReadUInt32LittleEndian(header) != 8)
            throw new InvalidDataException("Invalid NetBridge status frame size.");

        byte[] response = new byte[8];
        await stream.ReadExactlyAsync(response, cancellationToken).ConfigureAwait(false);
        // Decodes the reply in place with direction 0 and compares the result with the header
        // checksum. A reply computed with another nonce, direction or sequence fails the check.
        uint actualChecksum = Transform(response, encrypted, nonce, 0, 0, true);
        if (actualChecksum != BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4)))
            throw new InvalidDataException("Invalid NetBridge status checksum.");

        uint version = BinaryPrimitives.ReadUInt32LittleEndian(response);
        uint ready = BinaryPrimitives.ReadUInt32LittleEndian(response.AsSpan(4));
        // Only version 15 with a ready value of 0 or 1 is accepted, and only 1 yields true.
        if (version != 15 || ready > 1)
            throw new InvalidDataException("Invalid NetBridge status response.");
        return ready == 1;
    }

    /// <summary>
    /// Derives one state from the nonce, flag and direction. Mixed directly, it gives bytes 0-7;
    /// rotated and combined with both key halves before mixing, it gives bytes 8-15.
    /// </summary>
    internal static byte[] CreateProof(ulong nonce, bool encrypted, ulong direction)
    {
        ulong k0 = BinaryPrimitives.ReadUInt64LittleEndian(TransportKey);
        ulong k1 = BinaryPrimitives.ReadUInt64LittleEndian(TransportKey.AsSpan(8));
        ulong state = nonce ^ k0 ^ BitOperations.RotateLeft(k1, 29) ^
            (direction * 15485907386658061715UL) ^
            BitOperations.RotateLeft(encrypted ? 1UL : 0UL, 11) ^
            BitOperations.RotateLeft(5UL, 37);
        byte[] proof = new byte[16];
        BinaryPrimitives.WriteUInt64LittleEndian(proof, Mix(state ^ 0x4E42525448454C4CUL));
        BinaryPrimitives.WriteUInt64LittleEndian(proof.AsSpan(8), Mix(
            BitOperations.RotateLeft(state, 23) ^
            BitOperations.RotateLeft(k0, 7) ^
            BitOperations.RotateRight(k1, 13) ^
            0x4B455950524F4F46UL));
        return proof;
    }

    /// <summary>
    /// Walks the data in 8-byte blocks, and the last block may be shorter. With encrypted set, each
    /// block gets its own keystream word from Mix of the seed and the block index; without it the
    /// key is zero and the data is unchanged. decode decides whether a byte is XORed before or
    /// after it is added to plainWord, so the checksum always covers the plain bytes. The length is
    /// part of the seed.
    /// </summary>
    internal static uint Transform(
        Span<byte> data,
        bool encrypted,
        ulong nonce,
        ulong sequence,
        ulong direction,
        bool decode)
    {
        ulong k0 = BinaryPrimitives.ReadUInt64LittleEndian(TransportKey);
        ulong k1 = BinaryPrimitives.ReadUInt64LittleEndian(TransportKey.AsSpan(8));
        ulong input = nonce ^ k0 ^ BitOperations.RotateLeft(k1, 29) ^
            (sequence * 0x9E3779B97F4A7C15UL) ^
            (direction * 15485907386658061715UL) ^
            BitOperations.RotateLeft((ulong)data.Length, 37);
        ulong state = input;
        for (int i = 0; i < data.Length; i += 8)
        {
            ulong block = (ulong)(i / 8);
            ulong key = encrypted ? Mix(input ^ BitOperations.RotateLeft(k1, 17) ^
                (block * 0xA0761D6478BD642FUL)) : 0;
            ulong plainWord = 0;
            // Math.Min stops at the end of a short final block: with 10 bytes, the second block
            // handles bytes 8 and 9 and ignores the remaining key bytes.
            for (int byteIndex = 0; byteIndex < Math.Min(8, data.Length - i); byteIndex++)
            {
                byte k = (byte)(key >> (8 * byteIndex));
                if (decode) data[i + byteIndex] ^= k;
                plainWord |= (ulong)data[i + byteIndex] << (8 * byteIndex);
                if (!decode) data[i + byteIndex] ^= k;
            }
            state ^= plainWord + block * 0x9E3779B97F4A7C15UL;
            state = BitOperations.RotateLeft(state, 23) * 0x9DDFEA08EB382D69UL;
        }
        state = Mix(state ^ BitOperations.RotateLeft(input, 11));
        // Folds the 64-bit state to 32 bits by XORing its high half into its low half.
        return (uint)(state ^ (state >> 32));
    }

    /// <summary>
    /// Scrambles a value with alternating xor-shifts and multiplications so that each input bit
    /// affects many output bits.
    /// </summary>
    private static ulong Mix(ulong value)
    {
        value ^= value >> 30;
        value *= 0xBF58476D1CE4E5B9UL;
        value ^= value >> 27;
        value *= 0x94D049BB133111EBUL;
        return value ^ (value >> 31);
    }
}

/// <summary>
/// Thrown when the peer closes before sending any greeting byte; because it derives from
/// EndOfStreamException, handlers for end-of-stream errors catch it too.
/// </summary>
internal sealed class NetBridgeConnectionRejectedException : EndOfStreamException
{
    public NetBridgeConnectionRejectedException()
        : base("The NetBridge status port closed the connection before its greeting.")
    {
    }
}
