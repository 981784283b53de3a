/*
 * Turns raster image bytes into packed RGBA buffers at 4 bytes per pixel. TryDecode picks a
 * decoder from the leading bytes: a fixed eight-byte signature goes to PngPixelDecoder, a two-byte
 * marker goes to the BMP reader here with StbImageSharp as fallback, and JPEG or GIF headers go
 * straight to StbImageSharp. TryDecodeGifFrames separately returns every GIF animation frame. The
 * decoders in this class cap each side at 4096 pixels and report failures through false and an
 * error message.
 */
using System.Buffers.Binary;
using System.IO;

namespace codelanguage;

internal static class RuntimeRasterDecoder
{
    public static bool TryDecodeGifFrames(byte[] data, out int width, out int height, out List<byte[]> frames, out string error)
    {
        // Outputs start empty so early returns leave defined values.
        width = height = 0; frames = new(); error = "";
        if (data.Length < 6 || !data.AsSpan(0, 6).SequenceEqual("GIF87a"u8) && !data.AsSpan(0, 6).SequenceEqual("GIF89a"u8))
        { error = "Invalid GIF signature."; return false; }
        try
        {
            using var stream = new MemoryStream(data, false);
            long total = 0;
            foreach (StbImageSharp.AnimatedFrameResult frame in StbImageSharp.ImageResult.AnimatedGifFramesFromStream(
                stream, StbImageSharp.ColorComponents.RedGreenBlueAlpha))
            {
                // Each frame must be 1 to 4096 per side and carry exactly width × height × 4
                // bytes.
                if (frame.Width is < 1 or > 4096 || frame.Height is < 1 or > 4096 ||
                    frame.Data.Length != checked(frame.Width * frame.Height * 4))
                { error = "GIF frame dimensions are outside supported bounds."; return false; }
                // The first frame fixes the size that every later frame must match.
                if (frames.Count == 0) { width = frame.Width; height = frame.Height; }
                if (frame.Width != width || frame.Height != height)
                { error = "GIF decoder returned inconsistent frame dimensions."; return false; }
                total += frame.Data.Length;
                // Limits are checked before the frame is added: 256×256 frames use 262,144 bytes
                // each, so 256 of them reach exactly 64 MiB and the 257th exceeds it; whatever the
                // size, a 1,025th frame is refused.
                if (total > 64 * 1024 * 1024 || frames.Count >= 1024)
                { error = "GIF animation exceeds runtime frame or memory limits."; frames.Clear(); width = height = 0; return false; }
                // Stores a separate copy of each frame's pixel array.
                frames.Add(frame.Data.ToArray());
            }
            // A stream that yields no frames is a failure, not an empty success.
            if (frames.Count == 0) { error = "GIF contains no decoded frames."; return false; }
            return true;
        }
        catch (Exception ex) { frames.Clear(); width = height = 0; error = "GIF decoding failed: " + ex.Message; return false; }
    }

    public static bool TryDecode(byte[] data, out int width, out int height, out byte[] rgba, out string error)
    {
        if (data.Length >= 8 && data.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
            return PngPixelDecoder.TryDecode(data, out width, out height, out rgba, out error);
        if (data.Length >= 2 && data[0] == 0x42 && data[1] == 0x4D)
            return TryDecodeBmp(data, out width, out height, out rgba, out error) || TryDecodeWithStb(data, out width, out height, out rgba, out error);

        bool jpeg = data.Length >= 2 && data[0] == 0xFF && data[1] == 0xD8;
        bool gif = data.Length >= 6 && (data.AsSpan(0, 6).SequenceEqual("GIF87a"u8) || data.AsSpan(0, 6).SequenceEqual("GIF89a"u8));
        // Input without a recognised header is rejected before any decoder runs.
        if (!jpeg && !gif)
        { width = height = 0; rgba = Array.Empty<byte>(); error = "Unsupported raster format; expected PNG, BMP, JPEG, or GIF."; return false; }
        return TryDecodeWithStb(data, out width, out height, out rgba, out error);
    }

    private static bool TryDecodeWithStb(byte[] data, out int width, out int height, out byte[] rgba, out string error)
    {
        try
        {
            StbImageSharp.ImageResult image = StbImageSharp.ImageResult.FromMemory(
                data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            // Rejects results outside 1 to 4096 per side or whose buffer length disagrees with the
            // reported size.
            if (image.Width is < 1 or > 4096 || image.Height is < 1 or > 4096 ||
                image.Data.Length != checked(image.Width * image.Height * 4))
            {
                width = height = 0; rgba = Array.Empty<byte>();
                error = "Decoded raster dimensions are outside supported bounds.";
                return false;
            }
            width = image.Width; height = image.Height; rgba = image.Data; error = "";
            return true;
        }
        catch (Exception ex)
        {
            width = height = 0; rgba = Array.Empty<byte>(); error = "Raster decoding failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Reads uncompressed single-plane BMPs at 8, 24 or 32 bits per pixel and checks offsets
    /// against the buffer before reading pixel data.
    /// </summary>
    private static bool TryDecodeBmp(byte[] data, out int width, out int height, out byte[] rgba, out string error)
    {
        width = height = 0; rgba = Array.Empty<byte>(); error = "";
        // 54 bytes cover the 14-byte file header plus the 40-byte info header whose fields are
        // read below.
        if (data.Length < 54) { error = "BMP header is truncated."; return false; }
        uint pixelOffset = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(10, 4));
        uint dibSize = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(14, 4));
        // The DIB header must be at least 40 bytes and fit in the file; adding as 14UL keeps the
        // sum from wrapping.
        if (dibSize < 40 || 14UL + dibSize > (uint)data.Length) { error = "Unsupported or truncated BMP DIB header."; return false; }
        int signedWidth = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(18, 4));
        int signedHeight = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(22, 4));
        ushort planes = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(26, 2));
        ushort depth = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(28, 2));
        uint compression = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(30, 4));
        // A negative height means rows are stored top-down and a positive one bottom-up; zero is
        // refused.
        if (signedWidth is < 1 or > 4096 || signedHeight is < -4096 or > 4096 or 0 || signedHeight == int.MinValue)
        { error = "BMP dimensions are outside supported bounds."; return false; }
        if (planes != 1 || compression != 0 || depth is not (8 or 24 or 32))
        { error = $"Unsupported BMP layout: planes={planes}, depth={depth}, compression={compression}."; return false; }

        width = signedWidth; height = Math.Abs(signedHeight);
        int bytesPerPixel = depth / 8;
        int rowStride;
        // Rows are padded to a multiple of 4 bytes: 5 pixels at 24 bits need 15 bytes, and (15 +
        // 3) & ~3 gives 16.
        try { rowStride = checked(width * bytesPerPixel + 3) & ~3; }
        catch (OverflowException) { error = "BMP row size exceeds supported bounds."; return false; }
        // Widening to long keeps the truncation check from overflowing.
        if (pixelOffset + (long)rowStride * height > data.Length) { error = "BMP pixel data is truncated."; width = height = 0; return false; }

        // The palette follows the DIB header; for 8-bit files a stored count of 0 means 256
        // entries, and the table must end at or before the pixel data.
        int paletteOffset = checked((int)(14 + dibSize));
        int colorsUsed = depth == 8 ? (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(46, 4)) : 0;
        if (depth == 8 && colorsUsed == 0) colorsUsed = 256;
        if (colorsUsed > 256 || (depth == 8 && (paletteOffset + colorsUsed * 4L > pixelOffset || pixelOffset > data.Length)))
        { error = "BMP color table is invalid or truncated."; width = height = 0; return false; }

        rgba = new byte[checked(width * height * 4)];
        for (int row = 0; row < height; row++)
        {
            // Bottom-up files are read from the last stored row, so output row 0 is the top of the
            // image.
            int sourceRow = signedHeight > 0 ? height - 1 - row : row;
            int sourceOffset = checked((int)pixelOffset + sourceRow * rowStride);
            for (int x = 0; x < width; x++)
            {
                int t = (row * width + x) * 4;
                if (depth == 8)
                {
                    // Palette entries are 4 bytes stored blue, green, red, so channels are swapped
                    // into RGBA and alpha is set opaque.
                    int paletteIndex = paletteOffset + data[sourceOffset + x] * 4;
                    // An index whose entry would run into the pixel data fails the decode, e.g.
                    // index 200 when a 16-entry table sits right before the pixels.
                    if (paletteIndex + 4 > pixelOffset) { error = "BMP pixel references an invalid palette entry."; rgba = Array.Empty<byte>(); return false; }
                    rgba[t] = data[paletteIndex + 2]; rgba[t + 1] = data[paletteIndex + 1];
                    rgba[t + 2] = data[paletteIndex]; rgba[t + 3] = 255;
                }
                else
                {
                    // 24- and 32-bit pixels are also stored blue, green, red and are swapped the
                    // same way.
                    int s = sourceOffset + x * bytesPerPixel;
                    rgba[t] = data[s + 2]; rgba[t + 1] = data[s + 1]; rgba[t + 2] = data[s];
                    rgba[t + 3] = depth == 24 || compression == 0 ? (byte)255 : data[s + 3];
                }
            }
        }
        return true;
    }
}
