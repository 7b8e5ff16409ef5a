using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace SoltaLor.ViewModels;

/// <summary>
///     Computes <see cref="uint" /> hash value for given data using CRC-32 algorithm.<br />
///     This version uses slicing-by-16 computation method.
/// </summary>
/// <remarks>
///     For target systems that do not support hardware acceleration for CRC-32.
/// </remarks>
public sealed class Crc32 : HashAlgorithm
{
    /// <summary>
    /// Stored reflected, so each table step shifts right and the low bit is the one tested.
    /// </summary>
    private const uint Polynomial = 0xEDB88320; // reversed 0x04C11DB7 polynomial
    private const uint Seed = 0xFFFFFFFF;

    private static readonly uint[] Table; // 16 x 256 lookup table (16 KB)

    static Crc32()
    {
        // Slice k lives at offset k*256, which is what the 0x100..0xF00 offsets in CalculateHash
        // index.
        Table = new uint[16 * 256];
        Init(Table);
    }

    private uint _currentCrc = Seed;

    public override void Initialize()
    {
        _currentCrc = Seed;
    }

    protected override void HashCore(byte[] array, int ibStart, int cbSize)
    {
        _currentCrc = CalculateHash(_currentCrc, array, ibStart, cbSize);
    }

    protected override byte[] HashFinal()
    {
        byte[] hash = new byte[4];
        // The running value is kept pre-inverted; the final XOR yields the standard CRC-32,
        // written big-endian into the 4-byte hash.
        BinaryPrimitives.WriteUInt32BigEndian(hash, ~_currentCrc);
        return hash;
    }

    public override int HashSize => 32;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void Init(uint[] table)
    {
        // Calculate 256 entries in the first table
        var table0 = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint entry = i;
            for (int j = 0; j < 8; j++)
                entry = (entry & 1) == 1 ? Polynomial ^ (entry >> 1) : entry >> 1;

            table0[i] = entry;
        }

        // Then use it to calculate the rest
        for (int i = 0; i < 256; i++)
        {
            table[i] = table0[i];
            // Each slice extends the previous slice by one more zero byte: entry k = (entry k-1 >>
            // 8) ^ table[low byte of entry k-1].
            for (int k = 256; k < 16 * 256; k += 256)
                table[k + i] = (table[k - 256 + i] >> 8) ^ table0[table[k - 256 + i] & 0xFF];
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint CalculateHash(uint crc, byte[] buffer, int start, int size)
    {
        // Callers pass the running register (Seed at start, or the previous return value); the final
        // XOR is applied only once, by HashFinal or Compute.
        uint kCrc = crc;

        int currentPos = start;
        uint[] tab = Table;
        int endPos = start + size;

        // Process 16 bytes at a time using slicing
        while (size > 16 && currentPos <= endPos - 16)
        {
            // Reads 4 bytes as a native-endian uint; the byte order of the lookups assumes a
            // little-endian host.
            uint One = Unsafe.As<byte, uint>(ref buffer[currentPos]) ^ kCrc;                // DWORD 0
            uint Two = Unsafe.As<byte, uint>(ref buffer[currentPos + 4]);                   // DWORD 1
            uint Three = Unsafe.As<byte, uint>(ref buffer[currentPos + 8]);                 // DWORD 2
            uint Four = Unsafe.As<byte, uint>(ref buffer[currentPos + 12]);                 // DWORD 3

            // The last byte of the block (Four's top byte) gets the slice with the fewest trailing
            // bytes appended; the first byte gets slice 15.
            kCrc = tab[((int)(Four >> 24) & 0xFF)]
                   ^ tab[((int)(Four >> 16) & 0xFF) + 0x100]
                   ^ tab[((int)(Four >> 8) & 0xFF) + 0x200]
                   ^ tab[(int)(Four & 0xFF) + 0x300]
                   ^ tab[((int)(Three >> 24) & 0xFF) + 0x400]
                   ^ tab[((int)(Three >> 16) & 0xFF) + 0x500]
                   ^ tab[((int)(Three >> 8) & 0xFF) + 0x600]
                   ^ tab[(int)(Three & 0xFF) + 0x700]
                   ^ tab[((int)(Two >> 24) & 0xFF) + 0x800]
                   ^ tab[((int)(Two >> 16) & 0xFF) + 0x900]
                   ^ tab[((int)(Two >> 8) & 0xFF) + 0xA00]
                   ^ tab[(int)(Two & 0xFF) + 0xB00]
                   ^ tab[((int)(One >> 24) & 0xFF) + 0xC00]
                   ^ tab[((int)(One >> 16) & 0xFF) + 0xD00]
                   ^ tab[((int)(One >> 8) & 0xFF) + 0xE00]
                   ^ tab[(int)(One & 0xFF) + 0xF00];

            currentPos += 16;
        }

        // Remaining bytes (single byte algorithm)
        while (currentPos < endPos)
        {
            // Also handles blocks of exactly 16 bytes or fewer, since the sliced loop needs size >
            // 16.
            kCrc = (kCrc >> 8) ^ tab[(byte)kCrc ^ buffer[currentPos]];
            currentPos++;
        }

        // Returned as the running register, so it can be fed back in as crc.
        return kCrc;
    }

    /// <summary>
    ///     Computes CRC-32 hash of a data in <paramref name="buffer" />.
    /// </summary>
    public static uint Compute(byte[] buffer)
    {
        // Empty input returns 0 because Seed ^ Seed cancels out.
        return CalculateHash(Seed, buffer, 0, buffer.Length) ^ Seed;
    }
}
