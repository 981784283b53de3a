/*
 * Decodes a PNG byte array into a flat RGBA buffer and reports problems through failureReason
 * rather than a partial image. TryDecode walks the chunks once, keeping the header fields, the
 * palette, the transparency table and the concatenated image data. It then checks the layout,
 * inflates the zlib data into filtered scanlines, undoes each row's filter, and expands every
 * pixel to four bytes. Paeth supplies the predictor for filter type 4.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace codelanguage;

/// <summary>
/// PNG decoder producing RGBA pixels. Supports non-interlaced 8-bit
/// TrueColor, RGBA, grayscale, grayscale-alpha, and palette PNGs.
/// </summary>
internal static class PngPixelDecoder
{
    /// <summary>
    /// Compared with the first eight bytes of the input; a mismatch ends decoding before any chunk
    /// is read.
    /// </summary>
    private static readonly byte[] Signature =
        [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>
    /// On success, width and height are each in 1..4096 and rgba holds width*height*4 bytes in row
    /// order. On failure, rgba may be empty while width and height may already hold the header
    /// values.
    /// </summary>
    public static bool TryDecode(
        byte[] png,
        out int width,
        out int height,
        out byte[] rgba,
        out string failureReason)
    {
        width = height = 0;
        rgba = [];
        failureReason = "";

        if (png.Length < 8 || !png.AsSpan(0, 8).SequenceEqual(Signature))
        {
            failureReason = "Invalid PNG signature.";
            return false;
        }

        byte depth = 0, colorType = 0, interlace = 0;
        byte[]? palette = null, transparency = null;
        using var compressed = new MemoryStream();

        // Each chunk needs at least 12 bytes: length, type and the trailing four-byte CRC, which
        // is skipped and not checked. Fewer than 12 leftover bytes are ignored.
        for (int offset = 8; offset + 12 <= png.Length;)
        {
            uint length = BinaryPrimitives.ReadUInt32BigEndian(
                png.AsSpan(offset, 4));
            // Rejecting lengths above int.MaxValue keeps the later (int)length casts non-negative.
            if (length > int.MaxValue)
            {
                failureReason = "PNG chunk exceeds supported size.";
                return false;
            }
            offset += 4;
            // The long arithmetic stops the sum from overflowing; the extra 8 covers the type and
            // CRC fields.
            if (offset + 8L + length > png.Length)
            {
                failureReason = "Truncated PNG chunk.";
                return false;
            }

            string type = Encoding.ASCII.GetString(png, offset, 4);
            offset += 4;
            var data = png.AsSpan(offset, (int)length);
            switch (type)
            {
                case "IHDR":
                    if (length != 13)
                    {
                        failureReason = "Invalid PNG header length.";
                        return false;
                    }
                    uint widthU = BinaryPrimitives.ReadUInt32BigEndian(
                        data[..4]);
                    uint heightU = BinaryPrimitives.ReadUInt32BigEndian(
                        data.Slice(4, 4));
                    // The 4096 limit keeps later products within int: 4096*4096*4 is 67,108,864.
                    if (widthU is 0 or > 4096 ||
                        heightU is 0 or > 4096)
                    {
                        failureReason = "PNG dimensions are outside 1..4096.";
                        return false;
                    }
                    width = (int)widthU;
                    height = (int)heightU;
                    depth = data[8];
                    colorType = data[9];
                    // Header bytes 10 and 11 are not read; only depth, color type and interlace
                    // affect decoding.
                    interlace = data[12];
                    break;
                case "PLTE":
                    // A repeated PLTE or tRNS chunk replaces the earlier one, just as a repeated
                    // IHDR overwrites the header fields.
                    palette = data.ToArray();
                    break;
                case "tRNS":
                    transparency = data.ToArray();
                    break;
                case "IDAT":
                    // IDAT payloads are appended in file order, so split image data forms one zlib
                    // stream.
                    compressed.Write(data);
                    break;
                case "IEND":
                    // Setting offset to the end, plus the increment below, pushes it past the loop
                    // bound. Unknown chunk types fall through and are skipped.
                    offset = png.Length;
                    break;
            }
            offset += (int)length + 4;
        }

        // With a depth of 8, every sample is exactly one byte, which the filter and expansion code
        // rely on.
        if (width == 0 || height == 0 || depth != 8 ||
            interlace != 0)
        {
            failureReason =
                $"Unsupported PNG layout: {width}x{height}, " +
                $"depth {depth}, interlace {interlace}.";
            return false;
        }
        // Bytes per pixel in the decoded rows; a palette image stores one index byte per pixel.
        int sourceChannels = colorType switch
        {
            0 => 1,
            2 => 3,
            3 => 1,
            4 => 2,
            6 => 4,
            _ => 0
        };
        // An empty PLTE passes this test, but every pixel then fails the palette range check
        // below.
        if (sourceChannels == 0 || colorType == 3 &&
            (palette == null || palette.Length % 3 != 0))
        {
            failureReason =
                $"Unsupported PNG color type {colorType}.";
            return false;
        }

        // stride is the row size without the filter byte; raw adds one filter byte per row. For
        // example, an RGB image 10 pixels wide gives stride 30 and raw rows of 31 bytes.
        int stride = checked(width * sourceChannels);
        var raw = new byte[checked((stride + 1) * height)];
        try
        {
            // The writes left the position at the end, so it must be rewound. leaveOpen lets the
            // outer using dispose the MemoryStream.
            compressed.Position = 0;
            using var inflate = new ZLibStream(
                compressed,
                CompressionMode.Decompress,
                leaveOpen: true);
            int read = 0;
            while (read < raw.Length)
            {
                int count = inflate.Read(raw, read, raw.Length - read);
                if (count == 0)
                {
                    failureReason =
                        "PNG image data ended before all scanlines " +
                        "were decoded.";
                    return false;
                }
                read += count;
            }
            // The inflated data must end exactly at the last scanline; any further byte is
            // rejected.
            if (inflate.ReadByte() != -1)
            {
                failureReason =
                    "PNG image data contains excess scanline bytes.";
                return false;
            }
        }
        catch (Exception error)
        {
            failureReason =
                "PNG image data decompression failed: " + error.Message;
            return false;
        }

        // Unfiltered rows are stored back to back without filter bytes, so the row above starts
        // stride bytes earlier.
        var decodedRows = new byte[checked(stride * height)];
        for (int y = 0; y < height; y++)
        {
            int input = y * (stride + 1);
            int output = y * stride;
            // The post-increment skips the filter byte, so raw[input + x] is the row's x-th data
            // byte.
            byte filter = raw[input++];
            for (int x = 0; x < stride; x++)
            {
                // The left neighbour is the same channel of the previous pixel, sourceChannels
                // bytes back. It is zero for the first pixel, and the row above is zero on the
                // first row.
                int filterLeft = x < sourceChannels
                    ? 0
                    : decodedRows[output + x - sourceChannels];
                int filterUp = y == 0
                    ? 0
                    : decodedRows[output + x - stride];
                int upLeft = y == 0 || x < sourceChannels
                    ? 0
                    : decodedRows[
                        output + x - stride - sourceChannels];
                // Filter 3 uses the floor of the average. An unknown filter yields -1, which
                // cannot clash with a real predictor because those lie in 0..255.
                int predictor = filter switch
                {
                    0 => 0,
                    1 => filterLeft,
                    2 => filterUp,
                    3 => (filterLeft + filterUp) / 2,
                    4 => Paeth(filterLeft, filterUp, upLeft),
                    _ => -1
                };
                if (predictor < 0)
                {
                    failureReason =
                        $"Invalid PNG scanline filter {filter}.";
                    return false;
                }
                // The byte cast wraps modulo 256: raw 200 plus predictor 100 gives 300, stored as
                // 44.
                decodedRows[output + x] =
                    (byte)(raw[input + x] + predictor);
            }
        }

        rgba = new byte[checked(width * height * 4)];
        // Rows are contiguous in decodedRows, so source simply advances by sourceChannels with no
        // per-row adjustment.
        for (int index = 0, source = 0;
             index < width * height;
             index++, source += sourceChannels)
        {
            int destination = index * 4;
            switch (colorType)
            {
                case 0:
                    rgba[destination] =
                        rgba[destination + 1] =
                        rgba[destination + 2] =
                        decodedRows[source];
                    rgba[destination + 3] = 255;
                    break;
                case 2:
                    rgba[destination] =
                        decodedRows[source];
                    rgba[destination + 1] =
                        decodedRows[source + 1];
                    rgba[destination + 2] =
                        decodedRows[source + 2];
                    rgba[destination + 3] = 255;
                    break;
                case 3:
                    int paletteIndex = decodedRows[source] * 3;
                    // Example: a two-entry palette has 6 bytes; index 2 gives paletteIndex 6, and
                    // 8 >= 6 fails.
                    if (paletteIndex + 2 >= palette!.Length)
                    {
                        failureReason =
                            "PNG palette index is out of range.";
                        return false;
                    }
                    rgba[destination] = palette[paletteIndex];
                    rgba[destination + 1] =
                        palette[paletteIndex + 1];
                    rgba[destination + 2] =
                        palette[paletteIndex + 2];
                    // Only indices covered by tRNS take alpha from it; the rest are opaque. tRNS
                    // is applied only to palette images.
                    rgba[destination + 3] =
                        transparency != null &&
                        decodedRows[source] < transparency.Length
                            ? transparency[decodedRows[source]]
                            : (byte)255;
                    break;
                case 4:
                    rgba[destination] =
                        rgba[destination + 1] =
                        rgba[destination + 2] =
                        decodedRows[source];
                    rgba[destination + 3] =
                        decodedRows[source + 1];
                    break;
                case 6:
                    // RGBA samples already match the output layout, so all four bytes are copied
                    // unchanged.
                    Buffer.BlockCopy(
                        decodedRows,
                        source,
                        rgba,
                        destination,
                        4);
                    break;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns whichever of left a, up b and upper-left c is closest to a + b - c, with ties going
    /// to a, then b. Example: a=10, b=20, c=15 gives p=15, pa=5, pb=5, pc=0, so the result is 15.
    /// </summary>
    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c;
        int pa = Math.Abs(p - a);
        int pb = Math.Abs(p - b);
        int pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }
}
