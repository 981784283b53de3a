/*
 * Computes the standard reflected CRC-32 checksum of a byte array, using a 256-entry lookup table
 * built once when the class is first used.
 */
namespace codelanguage;

static class Crc32
{
    static readonly uint[] Table = CreateTable();

    public static uint Compute(byte[] bytes)
    {
        var result = uint.MaxValue;
        foreach (byte value in bytes)
        {
            result = Table[(result ^ value) & 0xff] ^ (result >> 8);
        }
        // The final XOR inverts every bit, so an empty array yields zero.
        return result ^ uint.MaxValue;
    }

    static uint[] CreateTable()
    {
        var values = new uint[256];
        for (uint index = 0; index < values.Length; index++)
        {
            var value = index;
            for (var bit = 0; bit < 8; bit++)
            {
                value = (value & 1) != 0 ? 0xedb88320u ^ (value >> 1) : value >> 1;
            }
            values[index] = value;
        }
        return values;
    }
}
