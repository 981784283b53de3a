/*
 * Cuts icon frames out of one decoded RGBA sheet whose states are stacked top to bottom. Each
 * state takes Height × DirCount rows, with one band per direction and one column per frame.
 * TryLoadAll gathers every matching state, direction and frame into RuntimeIconData, and falls
 * back to the whole image or the GIF's own frames when no state applies. TryLoad returns one
 * frame's pixels plus the list of state names. Both read the file as raw bytes for
 * RuntimeRasterDecoder and again through CraftIconFile for state metadata, and both use
 * DirectionIndex to turn a direction code into a band index.
 */
using System.IO;

namespace codelanguage;

internal static class RuntimeIconResourceLoader
{
    public static bool TryLoadAll(string path, string? stateName, int requestedDir, int requestedFrame, int? moving,
        out RuntimeIconData data, out int width, out int height)
    {
        data = new RuntimeIconData();
        width = height = 0;
        // A missing or unreadable file gives false instead of an exception, with the out values
        // left at the defaults set above.
        if (!File.Exists(path)) return false;
        byte[] bytes;
        try { bytes = File.ReadAllBytes(path); }
        catch { return false; }
        if (!RuntimeRasterDecoder.TryDecode(bytes, out int decodedWidth, out int decodedHeight, out byte[] pixels, out _))
            return false;
        var icon = new CraftIconFile(path);
        icon.Load();
        // Filters by name when one is given and, when moving has a value, keeps only states whose
        // Movement equals moving != 0, so 0 selects still states and any other value selects
        // moving ones.
        var states = icon.States.Where(s => (stateName == null || s.Name == stateName) &&
            (!moving.HasValue || s.Movement == (moving.Value != 0))).ToList();
        // A named request with no match fails, but an unnamed request that filters out every state
        // falls through to the whole-image fallback below.
        if (stateName != null && states.Count == 0) return false;
        if (states.Count == 0)
        {
            // A GIF becomes one unnamed state holding the animation frames from TryDecodeGifFrames
            // instead of the single frame TryDecode produced; requestedFrame is 1-based, 0 or less
            // keeps all frames, and a value past the last frame fails.
            if (bytes.Length >= 6 && (bytes.AsSpan(0, 6).SequenceEqual("GIF87a"u8) ||
                bytes.AsSpan(0, 6).SequenceEqual("GIF89a"u8)))
            {
                if (!RuntimeRasterDecoder.TryDecodeGifFrames(bytes, out int gifWidth, out int gifHeight,
                        out List<byte[]> gifFrames, out _)) return false;
                if (requestedFrame > gifFrames.Count) return false;
                List<byte[]> selectedFrames = requestedFrame <= 0 ? gifFrames : new List<byte[]> { gifFrames[requestedFrame - 1] };
                data.States.Add(new RuntimeIconState { Name = "", Width = gifWidth, Height = gifHeight,
                    DirectionCount = 1, FrameCount = selectedFrames.Count, Frames = selectedFrames });
                decodedWidth = gifWidth;
                decodedHeight = gifHeight;
            }
            else data.States.Add(new RuntimeIconState { Name = "", Width = decodedWidth, Height = decodedHeight,
                DirectionCount = 1, FrameCount = 1, Frames = new List<byte[]> { pixels } });
        }
        else
        {
            // y tracks the top of each state's band and advances for every state, selected or not,
            // so offsets stay right when states are skipped; a first state 32 high with 4
            // directions puts the second at y = 128.
            int y = 0;
            foreach (CraftIconFile.IconState state in icon.States)
            {
                if (states.Contains(state))
                {
                    // A direction code that does not map gives -1 and is filtered out, leaving an
                    // empty list.
                    List<int> directions = requestedDir == 0 ? Enumerable.Range(0, state.DirCount).ToList() :
                        new[] { DirectionIndex(requestedDir, state.DirCount) }.Where(i => i >= 0).ToList();
                    List<int> frames = requestedFrame <= 0 ? Enumerable.Range(0, state.FrameCount).ToList() :
                        new[] { requestedFrame - 1 }.Where(i => i >= 0 && i < state.FrameCount).ToList();
                    // A direction or frame that is out of range for any one selected state fails
                    // the whole load.
                    if (directions.Count == 0 || frames.Count == 0) return false;
                    var frameList = new List<byte[]>();
                    // Frames are stored direction by direction, so entry i holds direction i /
                    // frames.Count and frame i % frames.Count.
                    foreach (int d in directions)
                        foreach (int f in frames)
                        {
                            // Frame f sits f widths to the right and direction d sits d heights
                            // below the state's top; with 32×32 cells, frame 2 of direction 1 in a
                            // state at y = 128 starts at (64, 160).
                            int x = f * state.Width, sy = y + d * state.Height;
                            if (x + state.Width > decodedWidth || sy + state.Height > decodedHeight) return false;
                            // The cell is copied row by row at 4 bytes per pixel because its rows
                            // are not contiguous in the sheet.
                            var frame = new byte[checked(state.Width * state.Height * 4)];
                            for (int row = 0; row < state.Height; row++)
                                Buffer.BlockCopy(pixels, ((sy + row) * decodedWidth + x) * 4, frame, row * state.Width * 4, state.Width * 4);
                            frameList.Add(frame);
                        }
                    data.States.Add(new RuntimeIconState { Name = state.Name, Width = state.Width, Height = state.Height,
                        Movement = state.Movement, DirectionCount = directions.Count, FrameCount = frames.Count, Frames = frameList });
                }
                y += state.Height * state.DirCount;
            }
        }
        // The reported size is the first state's, even when later states differ.
        if (data.States.Count == 0) return false;
        width = data.States[0].Width;
        height = data.States[0].Height;
        return true;
    }

    public static bool TryLoad(string path, string? stateName, int requestedDir, int requestedFrame,
        out int width, out int height, out byte[] pixels, out List<string> stateNames)
    {
        width = height = 0;
        pixels = Array.Empty<byte>();
        stateNames = new List<string>();
        if (!File.Exists(path)) return false;
        byte[] bytes;
        try { bytes = File.ReadAllBytes(path); }
        catch { return false; }
        if (!RuntimeRasterDecoder.TryDecode(bytes, out int decodedWidth, out int decodedHeight,
                out byte[] decodedPixels, out _)) return false;
        var icon = new CraftIconFile(path);
        icon.Load();
        // The name list is filled from every state before any check, so callers get it even when
        // the load then fails.
        stateNames = icon.States.Select(item => item.Name).Distinct(StringComparer.Ordinal).ToList();
        // Without a name, the state with an empty name is preferred, and otherwise the first
        // state.
        CraftIconFile.IconState? state = stateName != null
            ? icon.States.FirstOrDefault(item => item.Name == stateName)
            : icon.States.FirstOrDefault(item => item.Name.Length == 0) ?? icon.States.FirstOrDefault();
        if (state == null)
        {
            // When state is null, a named request on a sheet that has states fails, while a sheet
            // with no states returns the full decoded image.
            if (icon.States.Count > 0 && stateName != null) return false;
            width = decodedWidth;
            height = decodedHeight;
            pixels = decodedPixels;
            return true;
        }

        int direction = DirectionIndex(requestedDir, state.DirCount);
        // requestedFrame is 1-based; 0 or below picks the first frame.
        int frame = requestedFrame <= 0 ? 0 : requestedFrame - 1;
        if (direction < 0 || frame < 0 || direction >= state.DirCount || frame >= state.FrameCount) return false;

        // Sums the bands of every state above the selected one to find its top row.
        int yOffset = 0;
        foreach (CraftIconFile.IconState item in icon.States)
        {
            if (item == state) break;
            yOffset += item.Height * item.DirCount;
        }
        width = state.Width;
        height = state.Height;
        int x = frame * width, y = yOffset + direction * height;
        if (x < 0 || y < 0 || x + width > decodedWidth || y + height > decodedHeight) return false;
        pixels = new byte[checked(width * height * 4)];
        for (int row = 0; row < height; row++)
            Buffer.BlockCopy(decodedPixels, ((y + row) * decodedWidth + x) * 4, pixels, row * width * 4, width * 4);
        return true;
    }

    public static int GetSelectedDirectionIndex(int direction, int directionCount) =>
        DirectionIndex(direction, directionCount);

    /// <summary>
    /// Returns the code's position in a fixed table, 0 for single-direction states or code 0, and
    /// -1 when the code is absent or its position is not below the direction count; with 4
    /// directions code 4 gives 2, while with 2 directions it gives -1.
    /// </summary>
    private static int DirectionIndex(int direction, int directionCount)
    {
        if (directionCount <= 1) return 0;
        if (direction == 0) return 0;
        int[] map = directionCount >= 8
            ? new[] { 2, 1, 4, 8, 6, 10, 5, 9 }
            : new[] { 2, 1, 4, 8 };
        int count = directionCount >= 8 ? 8 : directionCount >= 4 ? 4 : directionCount;
        int index = Array.IndexOf(map, direction);
        return index >= 0 && index < count ? index : -1;
    }
}
