using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
#if WINDOWS
using System.Windows.Media.Imaging;
using System.Windows;
#endif
using System.Globalization;
using System.IO.Compression;
using System.Collections.Generic;
using Microsoft.Win32;

namespace codelanguage
{
    // ---------------------------------------------
    // CraftIconFile  –  reads + writes DMI (PNG)
    // ---------------------------------------------
    public class CraftIconFile : CraftFile
    {
        public string LastError { get; set; }

        public static event Action<string> FileChanged;

        [Conditional("DEBUG")]
        private static void DebugLog(string message)
        {
            Console.Error.WriteLine(message);
        }

        public List<IconState> States { get; set; } = new();
        public int Version { get; set; } = 400;
        public int IconWidth { get; set; } = 32;
        public int IconHeight { get; set; } = 32;

        private byte[] _sourcePng;   // raw bytes of the loaded file
        private bool _modified;  // set true when state data changes

        // CRC32 table
        private static uint[] _crcTable;

        public CraftIconFile(string path) : base(path) { }

        public override bool Load()
        {
            try
            {
                if (!File.Exists(Path))
                {
                    LastError = "File does not exist.";
                    DebugLog($"[Load] {LastError}");
                    return false;
                }

                _sourcePng = File.ReadAllBytes(Path);
                DebugLog($"[Load] Read {_sourcePng.Length} bytes from {Path}");

                if (_sourcePng.Length == 0)
                {
                    LastError = "File is empty.";
                    return false;
                }

                if (!HasPngSignature(_sourcePng))
                {
                    LastError = "File is not a valid PNG.";
                    return false;
                }

                States.Clear();

                string description = ReadDescriptionChunk(_sourcePng);
                DebugLog($"[Load] Description found: {(string.IsNullOrEmpty(description) ? "NONE" : description.Length + " chars")}");
                if (!string.IsNullOrEmpty(description))
                    ParseDescription(description);
                else // a plain PNG is one state "" of the whole image (IHDR width and height), as the world's icon() reads it
                    AddState("", ReadBigEndianInt32(_sourcePng, 16), ReadBigEndianInt32(_sourcePng, 20));

                AttachStateChangeHooks();
                NormalizeStateDimensions();
                ExtractFrames();

                DebugLog($"[Load] States: {States.Count}");
                foreach (var s in States)
                    DebugLog($"  [{s.Name}] dims={s.Width}x{s.Height} frames={s.FrameCount} dirs={s.DirCount} frameCount={s.Frames.Count}");

                LastModified = File.GetLastWriteTime(Path);
                _modified = false;
                LastError = null;
                return true;
            }
            catch (Exception ex)
            {
                LastError = "Error loading file: " + ex.Message;
                DebugLog($"[Load] ERROR: {LastError}");
                return false;
            }
        }

        public override bool Save()
        {
            try
            {
                DebugLog($"[Save] Called. _modified={_modified} States={States.Count} IconWH={IconWidth}x{IconHeight}");
                foreach (var s in States)
                    DebugLog($"  [{s.Name}] dims={s.Width}x{s.Height} frames={s.FrameCount} dirs={s.DirCount} frameCount={s.Frames.Count}");

                AttachStateChangeHooks();
                if (_modified && States.Count > 0)
                {
                    byte[] rebuilt = RebuildPng();
                    if (rebuilt == null)
                    {
                        if (LastError == null)
                            LastError = "Failed to rebuild DMI image.";
                        DebugLog($"[Save] RebuildPng returned null: {LastError}");
                        return false;
                    }
                    DebugLog($"[Save] RebuildPng OK ({rebuilt.Length} bytes). Writing to {Path}");
                    WriteAllBytesAtomically(Path, rebuilt);
                    _sourcePng = rebuilt;

                    LastModified = File.GetLastWriteTime(Path);
                    _modified = false;
                    FileChanged?.Invoke(Path);
                    return true;
                }

                // No modifications – just copy source bytes back (or do nothing)
                if (_sourcePng != null)
                {
                    WriteAllBytesAtomically(Path, _sourcePng);
                    LastModified = File.GetLastWriteTime(Path);
                    FileChanged?.Invoke(Path);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                if (LastError == null)
                    LastError = "Error saving file: " + ex.Message;
                return false;
            }
        }

        public bool IsModified => _modified;

        public void MarkModified()
        {
            _modified = true;
        }

        /// <summary>
        /// Reconstructs the full PNG file from the modified States + Frames data
        /// and writes a freshly built icon description chunk into it.
        /// </summary>
        private byte[] RebuildPng()
        {
            try
            {
                if (States.Count == 0) return null;

                // Width: widest state (in frames) × global icon width
                int stripW = IconWidth * States.Max(s => s.FrameCount);

                // Height: all directions of all states stacked × global icon height
                int stripH = IconHeight * States.Sum(s => s.DirCount);

                DebugLog($"[RebuildPng] stripW={stripW} stripH={stripH}");

#if WINDOWS
                var bmp = new System.Drawing.Bitmap(stripW, stripH);
                using var gfx = System.Drawing.Graphics.FromImage(bmp);
                gfx.Clear(System.Drawing.Color.Transparent);

                int rowY = 0;

                foreach (var state in States)
                {
                    DebugLog($"[RebuildPng] State '{state.Name}': {state.Frames.Count} slots, fc={state.FrameCount}, dc={state.DirCount}");
                    for (int dir = 0; dir < state.DirCount; dir++)
                    {
                        for (int f = 0; f < state.FrameCount; f++)
                        {
                            var data = state.GetFrame(dir, f);
                            if (data != null && data.Length > 8)
                            {
                                try
                                {
                                    using var ms = new System.IO.MemoryStream(data);
                                    using var frameBmp = new System.Drawing.Bitmap(ms);
                                    int sx = f * IconWidth;
                                    int sy = rowY + dir * IconHeight;
                                    gfx.DrawImage(frameBmp, sx, sy, IconWidth, IconHeight);
                                }
                                catch (Exception fex)
                                {
                                    DebugLog($"    ERROR drawing frame {f}: {fex.Message}");
                                }
                            }
                        }
                    }

                    rowY += IconHeight * state.DirCount;
                }

                using var stream = new System.IO.MemoryStream();
                bmp.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                var pngBytes = stream.ToArray();
#else
                // Headless: paste each frame's decoded pixels into one RGBA strip and encode it.
                var strip = new byte[checked(stripW * stripH * 4)];
                int rowY = 0;
                foreach (var state in States)
                {
                    for (int dir = 0; dir < state.DirCount; dir++)
                        for (int f = 0; f < state.FrameCount; f++)
                        {
                            var data = state.GetFrame(dir, f);
                            if (data == null || data.Length <= 8 || !RuntimeRasterDecoder.TryDecode(data, out int fw, out int fh, out byte[] px, out _))
                                continue;
                            int sx = f * IconWidth, sy = rowY + dir * IconHeight;
                            for (int row = 0; row < Math.Min(fh, IconHeight); row++)
                                Buffer.BlockCopy(px, row * fw * 4, strip, ((sy + row) * stripW + sx) * 4, Math.Min(fw, IconWidth) * 4);
                        }
                    rowY += IconHeight * state.DirCount;
                }
                var pngBytes = EncodeRgbaPng(stripW, stripH, strip);
#endif
                DebugLog($"[RebuildPng] PNG saved: {pngBytes.Length} bytes");

                // Rebuild description text
                var desc = BuildDescription();
                DebugLog($"[RebuildPng] Description: {desc.Length} chars");

                return InjectDescription(pngBytes, desc);
            }
            catch (Exception ex)
            {
                DebugLog($"[RebuildPng] EXCEPTION: {ex.Message}");
                DebugLog(ex.StackTrace);
                return null;
            }
        }

        private string BuildDescription()
        {
            var sb = new StringBuilder();
            sb.AppendLine(FormattableString.Invariant($"version = {Version / 100.0:F1}"));
            sb.AppendLine($"width = {IconWidth}");
            sb.AppendLine($"height = {IconHeight}");

            foreach (var state in States)
            {
                sb.AppendLine($"state = \"{state.Name}\"");
                if (state.DirCount > 1)
                    sb.AppendLine($"\tdirs = {state.DirCount}");
                if (state.FrameCount > 1)
                    sb.AppendLine($"\tframes = {state.FrameCount}");
                if (state.Delay > 1)
                    sb.AppendLine($"\tdelay = {state.Delay}");
                if (state.Movement)
                    sb.AppendLine("\tmovement = 1");
            }
            return sb.ToString();
        }

        private byte[] InjectDescription(byte[] png, string description)
        {
            try
            {
                var descBytes = Encoding.UTF8.GetBytes(description);

                // Create a tEXt chunk for "Description"
                var chunk = CreateTextChunk("Description", descBytes);
                if (chunk == null) return png;

                using var ms = new System.IO.MemoryStream();

                // PNG signature
                ms.Write(png, 0, 8);

                int pos = 8;
                bool wrote = false;

                while (pos + 12 <= png.Length)
                {
                    int chunkDataLen =
                        (png[pos] << 24) | (png[pos + 1] << 16) |
                        (png[pos + 2] << 8) | png[pos + 3];

                    string type = Encoding.ASCII.GetString(png, pos + 4, 4);

                    if (type == "IHDR" && !wrote)
                    {
                        // Insert description immediately AFTER the IHDR chunk.
                        ms.Write(png, pos, 12 + chunkDataLen);
                        DebugLog($"[InjectDescription] Inserting tEXt chunk after IHDR at pos={pos}");
                        ms.Write(chunk, 0, chunk.Length);
                        wrote = true;
                    }
                    else
                    {
                        // Copy every other chunk unchanged
                        ms.Write(png, pos, 12 + chunkDataLen);
                    }

                    pos += 12 + chunkDataLen;
                }

                return ms.ToArray();
            }
            catch
            {
                return png;
            }
        }

        private void WriteAllBytesAtomically(string path, byte[] bytes)
        {
            var directory = System.IO.Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(directory))
                directory = ".";

            string tempPath = System.IO.Path.Combine(
                directory,
                $".{System.IO.Path.GetFileName(path)}.{Guid.NewGuid():n}.tmp");

            try
            {
                DebugLog($"[WriteAllBytesAtomically] Writing {bytes.Length} bytes to temp: {tempPath}");
                File.WriteAllBytes(tempPath, bytes);

                DebugLog($"[WriteAllBytesAtomically] Moving temp → final: {path}");
                File.Move(tempPath, path, overwrite: true);

                DebugLog($"[WriteAllBytesAtomically] DONE → {path}");
            }
            catch
            {
                try
                {
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                }
                catch
                {
                }

                throw;
            }
        }

        private byte[] CreateTextChunk(string keyword, byte[] text)
        {
            try
            {
                // keyword + null + text
                var sb = new StringBuilder();
                sb.Append(keyword);
                sb.Append('\0');
                var kw = Encoding.ASCII.GetBytes(sb.ToString());

                var data = new byte[kw.Length + text.Length];
                kw.CopyTo(data, 0);
                text.CopyTo(data, kw.Length);

                var lengthBytes = new byte[] {
                    (byte)((data.Length >> 24) & 0xFF),
                    (byte)((data.Length >> 16) & 0xFF),
                    (byte)((data.Length >> 8)  & 0xFF),
                    (byte)( data.Length        & 0xFF)
                };

                // type + data
                var typeBytes = Encoding.ASCII.GetBytes("tEXt");
                var crcInput = new byte[typeBytes.Length + data.Length];
                typeBytes.CopyTo(crcInput, 0);
                data.CopyTo(crcInput, typeBytes.Length);

                // CRC32
                uint crc = Crc32(typeBytes, data);
                var crcBytes = new byte[] {
                    (byte)((crc >> 24) & 0xFF),
                    (byte)((crc >> 16) & 0xFF),
                    (byte)((crc >> 8)  & 0xFF),
                    (byte)( crc        & 0xFF)
                };

                var chunk = new byte[lengthBytes.Length + typeBytes.Length + data.Length + crcBytes.Length];
                lengthBytes.CopyTo(chunk, 0);
                typeBytes.CopyTo(chunk, 4);
                data.CopyTo(chunk, 8);
                crcBytes.CopyTo(chunk, 8 + data.Length);

                return chunk;
            }
            catch(Exception ex) 
            {
                if (LastError == null)
                    LastError = "Failed to encode DMI chunk: " + ex.Message;
                return null;
            }
        }

        private static uint Crc32(byte[] chunkType, byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in chunkType) crc = Crc32Update(crc, b);
            foreach (byte b in data)      crc = Crc32Update(crc, b);
            return crc ^ 0xFFFFFFFF;
        }

        private static uint Crc32Update(uint crc, byte b)
        {
            uint[] table = GenerateCrc32Table();
            return (crc >> 8) ^ table[(int)((crc ^ b) & 0xFF)];
        }

        private static uint[] GenerateCrc32Table()
        {
            if (_crcTable != null) return _crcTable;
            _crcTable = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                _crcTable[n] = c;
            }
            return _crcTable;
        }

        // ----------------------------------------------------------
        // Public editor API
        // ----------------------------------------------------------

        public IconState AddState(string name, int width, int height)
        {
            if (width < 1 || height < 1)
                throw new ArgumentOutOfRangeException(null, "Icon dimensions must be at least 1 x 1.");

            if (States.Count == 0 || IconWidth < 1 || IconHeight < 1)
            {
                IconWidth = width;
                IconHeight = height;
            }
            else if (width != IconWidth || height != IconHeight)
            {
                throw new ArgumentException("Icon state dimensions must match the DMI file's global sprite dimensions.");
            }

            var state = new IconState
            {
                Name = name,
                Width = IconWidth,
                Height = IconHeight,
                DirCount = 1,
                FrameCount = 1
            };
            RebuildFrames(state);
            state.FrameChanged = MarkModified;
            States.Add(state);
            _modified = true;
            return state;
        }

        public IconState AddState(string name)
        {
            return AddState(name, Math.Max(1, IconWidth), Math.Max(1, IconHeight));
        }

        public IconState AddState(IconState source, string name = null)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));

            var state = AddState(
                string.IsNullOrWhiteSpace(name) ? source.Name + "_copy" : name.Trim(),
                source.Width,
                source.Height);

            state.DirCount = Math.Max(1, source.DirCount);
            state.FrameCount = Math.Max(1, source.FrameCount);
            state.Delay = Math.Max(1, source.Delay);
            state.Movement = source.Movement;

            for (int dir = 0; dir < state.DirCount; dir++)
            {
                for (int frame = 0; frame < state.FrameCount; frame++)
                {
                    var data = source.GetFrame(dir, frame);
                    state.SetFrame(dir, frame, data?.Length > 0 ? data.ToArray() : Array.Empty<byte>());
                }
            }

            return state;
        }

        private void NormalizeStateDimensions()
        {
            if (IconWidth < 1) IconWidth = 32;
            if (IconHeight < 1) IconHeight = 32;

            foreach (var state in States)
            {
                state.Width = IconWidth;
                state.Height = IconHeight;
                if (state.DirCount < 1) state.DirCount = 1;
                if (state.FrameCount < 1) state.FrameCount = 1;
                if (state.Frames.Count < state.DirCount * state.FrameCount)
                    RebuildFrames(state);
            }
        }

        public IconState GetState(string name) =>
            States.FirstOrDefault(s => s.Name == name);

        // ----------------------------------------------------------
        // Extract per-frame bitmaps from the loaded PNG
        // ----------------------------------------------------------
        private void ExtractFrames()
        {
            if (_sourcePng == null || States.Count == 0) return;

#if !WINDOWS
            // Headless: crop each frame out of the decoded sheet and keep it as its own PNG, as the WPF path does.
            if (!RuntimeRasterDecoder.TryDecode(_sourcePng, out int sheetWidth, out int sheetHeight, out byte[] sheet, out _)) return;
            int sheetY = 0;
            foreach (var state in States)
            {
                state.Frames.Clear();
                for (int dir = 0; dir < state.DirCount; dir++)
                    for (int frame = 0; frame < state.FrameCount; frame++)
                    {
                        int x = frame * state.Width, y = sheetY + dir * state.Height;
                        if (x + state.Width > sheetWidth || y + state.Height > sheetHeight)
                        {
                            state.Frames.Add(Array.Empty<byte>());
                            continue;
                        }
                        var rgba = new byte[checked(state.Width * state.Height * 4)];
                        for (int row = 0; row < state.Height; row++)
                            Buffer.BlockCopy(sheet, ((y + row) * sheetWidth + x) * 4, rgba, row * state.Width * 4, state.Width * 4);
                        state.Frames.Add(EncodeRgbaPng(state.Width, state.Height, rgba));
                    }
                sheetY += state.Height * state.DirCount;
            }
#else
            BitmapSource source = null;
            try
            {
                using var ms = new MemoryStream(_sourcePng);
                source = BitmapFrame.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
            catch { return; }

            int currentY = 0;

            foreach (var state in States)
            {
                state.Frames.Clear();

                 // Stored frame index = dir * FrameCount + frame (dir-major).
                 for (int dir = 0; dir < state.DirCount; dir++)
                 {
                    for (int frame = 0; frame < state.FrameCount; frame++)
                    {
                        byte[] frameData = null;
                        try
                        {
                            int x = frame * state.Width;
                             int y = currentY + dir * state.Height;

                             if (x + state.Width <= source.PixelWidth && y + state.Height <= source.PixelHeight)
                            {
                                var cropped = new CroppedBitmap(source,
                                    new Int32Rect(x, y, state.Width, state.Height));
                                var enc = new PngBitmapEncoder();
                                enc.Frames.Add(BitmapFrame.Create(cropped));
                                using var ms = new MemoryStream();
                                enc.Save(ms);
                                frameData = ms.ToArray();
                            }
                        }
                        catch { frameData = null; }

                        state.Frames.Add(frameData ?? Array.Empty<byte>());
                    }
                 }

                currentY += state.Height * state.DirCount;
            }
#endif
        }

#if !WINDOWS
        /// <summary>Encodes top-down 8-bit RGBA pixels as a PNG (zlib IDAT, no filtering).</summary>
        private static byte[] EncodeRgbaPng(int width, int height, byte[] rgba)
        {
            using var idat = new MemoryStream();
            using (var zlib = new ZLibStream(idat, CompressionLevel.Optimal, leaveOpen: true))
                for (int row = 0; row < height; row++)
                {
                    zlib.WriteByte(0);
                    zlib.Write(rgba, row * width * 4, width * 4);
                }
            var header = new byte[13];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
            header[8] = 8;  // bit depth
            header[9] = 6;  // RGBA
            using var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            foreach (var (type, data) in new[] { ("IHDR", header), ("IDAT", idat.ToArray()), ("IEND", Array.Empty<byte>()) })
            {
                byte[] typeBytes = Encoding.ASCII.GetBytes(type), number = new byte[4];
                System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
                png.Write(number);
                png.Write(typeBytes);
                png.Write(data);
                System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(number, Crc32(typeBytes, data));
                png.Write(number);
            }
            return png.ToArray();
        }
#endif

        // ----------------------------------------------------------
        // PNG signature check
        // ----------------------------------------------------------
        private static bool HasPngSignature(byte[] bytes)
        {
            return bytes.Length >= 8
                && bytes.AsSpan(0, 8).SequenceEqual(
                    new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        }

        // ----------------------------------------------------------
        // Read the icon description out of the PNG description chunk
        // ----------------------------------------------------------
        private static string ReadDescriptionChunk(byte[] png)
        {
            int pos = 8; // skip PNG signature
            while (pos + 12 <= png.Length)
            {
                int chunkLen = ReadBigEndianInt32(png, pos);
                pos += 4;

                if (chunkLen < 0 || pos + 8 + chunkLen > png.Length)
                    return null;

                string type = Encoding.ASCII.GetString(png, pos, 4);
                pos += 4;

                var data = png.AsSpan(pos, chunkLen).ToArray();
                pos += chunkLen + 4; // advance past chunk data (skip 4-byte CRC)

                if (type == "tEXt")
                {
                    int sep = Array.IndexOf(data, (byte)0);
                    if (sep >= 0)
                    {
                        var keyword = Encoding.ASCII.GetString(data, 0, sep);
                        if (keyword == "Description")
                            return Encoding.UTF8.GetString(data, sep + 1, data.Length - sep - 1);
                    }
                }
                else if (type == "zTXt")
                {
                    int sep = Array.IndexOf(data, (byte)0);
                    if (sep >= 0 && sep + 2 <= data.Length)
                    {
                        var keyword = Encoding.ASCII.GetString(data, 0, sep);
                        if (keyword == "Description" && data[sep + 1] == 0)
                        {
                            try
                            {
                                using var ms = new MemoryStream(data, sep + 2, data.Length - sep - 2);
                                using var zs = new System.IO.Compression.ZLibStream(ms, System.IO.Compression.CompressionMode.Decompress);
                                using var output = new MemoryStream();
                                zs.CopyTo(output);
                                return Encoding.UTF8.GetString(output.ToArray());
                            }
                            catch
                            {
                                try
                                {
                                    return Encoding.UTF8.GetString(data, sep + 1, data.Length - sep - 1);
                                }
                                catch
                                {
                                    return null;
                                }
                            }
                        }
                    }
                }
                else if (type == "iTXt")
                {
                    int sep = Array.IndexOf(data, (byte)0);
                    if (sep >= 0)
                    {
                        var keyword = Encoding.ASCII.GetString(data, 0, sep);
                        if (keyword == "Description")
                        {
                            int idx = sep + 1;
                            if (idx + 2 > data.Length) return null;
                            bool compressed = data[idx + 0] == 1;
                            idx += 2;

                            int nextNull = Array.IndexOf(data, (byte)0, idx);
                            if (nextNull >= 0)
                            {
                                idx = nextNull + 1;
                                int endNull = Array.IndexOf(data, (byte)0, idx);
                                if (endNull >= 0)
                                {
                                    idx = endNull + 1;
                                    if (!compressed)
                                        return Encoding.UTF8.GetString(data, idx, data.Length - idx);

                                    try
                                    {
                                        using var ms = new MemoryStream(data, idx, data.Length - idx);
                                        using var zs = new System.IO.Compression.ZLibStream(ms, System.IO.Compression.CompressionMode.Decompress);
                                        using var output = new MemoryStream();
                                        zs.CopyTo(output);
                                        return Encoding.UTF8.GetString(output.ToArray());
                                    }
                                    catch
                                    {
                                        return null;
                                    }
                                }
                            }
                        }
                    }
                }

                if (type == "IEND") break;
            }
            return null;
        }

        // ----------------------------------------------------------
        // Parse the BYOND-style description text
        // ----------------------------------------------------------
        private void ParseDescription(string description)
        {
            int globalWidth = 32, globalHeight = 32;
            IconState current = null;

            foreach (var rawLine in description.Split('\n'))
            {
                var line = rawLine.Trim();
                if (string.IsNullOrEmpty(line)) continue;

                if (line.StartsWith("version", StringComparison.OrdinalIgnoreCase))
                {
                    if (TryReadDouble(line, out var v))
                        Version = Math.Max(1, (int)Math.Round(v * 100));
                }
                else if (line.StartsWith("width", StringComparison.OrdinalIgnoreCase) ||
                         line.StartsWith("size-width", StringComparison.OrdinalIgnoreCase))
                {
                    if (TryReadDouble(line, out var v))
                        globalWidth = Math.Max(1, (int)v);
                    IconWidth = globalWidth;
                }
                else if (line.StartsWith("height", StringComparison.OrdinalIgnoreCase) ||
                         line.StartsWith("size-height", StringComparison.OrdinalIgnoreCase))
                {
                    if (TryReadDouble(line, out var v))
                        globalHeight = Math.Max(1, (int)v);
                    IconHeight = globalHeight;
                }
                else if (line.StartsWith("state", StringComparison.OrdinalIgnoreCase))
                {
                    var name = ReadStateName(line) ?? string.Empty;
                    current = AddState(name, globalWidth, globalHeight);
                }
                else if (current != null && line.StartsWith("dirs", StringComparison.OrdinalIgnoreCase))
                {
                    int newDirCount = TryReadDouble(line, out var v) ? Math.Max(1, (int)v) : 1;
                    current.DirCount = newDirCount;
                    RebuildFrames(current);
                }
                else if (current != null && line.StartsWith("frames", StringComparison.OrdinalIgnoreCase))
                {
                    int newFrameCount = TryReadDouble(line, out var v) ? Math.Max(1, (int)v) : 1;
                    current.FrameCount = newFrameCount;
                    RebuildFrames(current);
                }
                else if (current != null && line.StartsWith("delay", StringComparison.OrdinalIgnoreCase))
                {
                    current.Delay = TryReadDouble(line, out var v) ? Math.Max(1, (int)v) : 1;
                }
                else if (current != null && line.StartsWith("movement", StringComparison.OrdinalIgnoreCase))
                {
                    current.Movement = TryReadDouble(line, out var v) && v != 0;
                }
            }

             NormalizeStateDimensions();
        }

        private static string ReadStateName(string line)
        {
            int eq = line.IndexOf('=');
            if (eq < 0)
                return string.IsNullOrEmpty(line) ? null : line;

            string name = ReadQuotedValue(line);
            if (name == null)
                name = line[(eq + 1)..].Trim().Trim('"').Trim();
            return name;
        }

        /// <summary>
        /// Resets the Frames list to dirs × frames empty entries.
        /// </summary>
        public static void RebuildFrames(IconState state)
        {
            int totalSlots = state.DirCount * state.FrameCount;
            state.Frames = new List<byte[]>(Enumerable.Repeat(Array.Empty<byte>(), totalSlots));
        }

        private static bool TryReadDouble(string line, out double value)
        {
            value = 0;
            int eq = line.IndexOf('=');
            if (eq >= 0)
            {
                var part = line[(eq + 1)..].Trim().Trim('"');
                return double.TryParse(part, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out value);
            }
            return false;
        }

        private static string ReadQuotedValue(string line)
        {
            int start = line.IndexOf('"');
            if (start < 0) return null;
            int end = line.IndexOf('"', start + 1);
            if (end <= start) return null;
            return line[(start + 1)..end];
        }

        private static int ReadBigEndianInt32(byte[] bytes, int offset)
        {
            return (bytes[offset] << 24) | (bytes[offset + 1] << 16)
                 | (bytes[offset + 2] << 8) | bytes[offset + 3];
        }

        private void AttachStateChangeHooks()
        {
            foreach (var state in States)
                state.FrameChanged = MarkModified;
        }

        public class IconState
        {
            public string Name { get; set; } = "";
            public int Width { get; set; } = 32;
            public int Height { get; set; } = 32;
            internal Action FrameChanged;
            private int _frameCount = 1;
            private int _dirCount = 1;
            public int FrameCount
            {
                get => _frameCount;
                set => SetFrameCount(value);
            }
            public int DirCount
            {
                get => _dirCount;
                set => SetDirCount(value);
            }
            public int Delay { get; set; } = 1;
            public bool Movement { get; set; }
            public List<byte[]> Frames { get; set; } = new();

            private void SetFrameCount(int requested)
            {
                int next = Math.Max(1, requested);
                if (_frameCount == next) return;

                int oldFrameCount = _frameCount;
                int dirCount     = Math.Max(1, _dirCount);
                int total        = dirCount * next;
                var newFrames    = new List<byte[]>(total);
                for (int i = 0; i < total; i++) newFrames.Add(Array.Empty<byte>());

                // Stored index = dir * FrameCount + frame  (dir-major)
                for (int dir = 0; dir < dirCount; dir++)
                {
                    int maxFrames = Math.Min(oldFrameCount, next);
                    for (int frame = 0; frame < maxFrames; frame++)
                    {
                        int oldIdx = dir * oldFrameCount + frame;
                        int newIdx = dir * next          + frame;
                        if (oldIdx >= 0 && oldIdx < Frames.Count)
                            newFrames[newIdx] = Frames[oldIdx];
                    }
                }

                Frames = newFrames;
                _frameCount = next;
                FrameChanged?.Invoke();
            }

            private void SetDirCount(int requested)
            {
                int next = Math.Max(1, requested);
                if (_dirCount == next) return;

                int oldDirCount = _dirCount;
                int frameCount  = Math.Max(1, _frameCount);
                int total       = next * frameCount;
                var newFrames   = new List<byte[]>(total);
                for (int i = 0; i < total; i++) newFrames.Add(Array.Empty<byte>());

                // Stored index = dir * FrameCount + frame  (dir-major)
                int maxDirs = Math.Min(oldDirCount, next);
                for (int dir = 0; dir < maxDirs && dir < oldDirCount; dir++)
                {
                    for (int frame = 0; frame < frameCount; frame++)
                    {
                        int oldIdx = dir * frameCount + frame;
                        int newIdx = dir * frameCount + frame;
                        if (oldIdx >= 0 && oldIdx < Frames.Count)
                            newFrames[newIdx] = Frames[oldIdx];
                    }
                }

                Frames  = newFrames;
                _dirCount = next;
                FrameChanged?.Invoke();
            }

            public byte[] GetFrame(int dir, int frame)
            {
                int idx = dir * FrameCount + frame;
                return (idx >= 0 && idx < Frames.Count) ? Frames[idx] : null;
            }

            public void SetFrame(int dir, int frame, byte[] data)
            {
                int idx = dir * FrameCount + frame;
                while (Frames.Count <= idx)
                    Frames.Add(Array.Empty<byte>());

                Frames[idx] = data;
                FrameChanged?.Invoke();
            }

            public int TotalFrames => DirCount * FrameCount;
        }
    }
}
