/*
 * Implements the runtime's icon-editing builtins: merging the states of one multi-state icon into
 * another, and editing single images pixel by pixel. Every pixel operation first checks for an
 * /icon or /image value. When the value carries IconData, the operation hands the call to
 * MutateIconFrames with itself as the callback. Otherwise it works on the raw IconPixels buffer of
 * 4 bytes per pixel, sized by the width/height from IconSize. Coordinates are 1-based and go
 * through PixelOffset, except in ScaleIcon, which indexes buffers row-major directly. InsertIcon
 * calls ScaleIcon to fit frames whose size differs from the target state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace codelanguage
{
public static partial class BuiltinProcs
{
    /// <summary>
    /// Merges every state of the source icon into the destination's runtime icon data and creates
    /// any state that is missing. It then rebuilds the destination's "states" var. With a non-icon
    /// destination or fewer than two arguments, it returns the first argument (or null) without
    /// changes.
    /// </summary>
    private static CraftValue InsertIcon(List<CraftValue> args)
    {
        if (args.Count < 2 || !TypeRegistry.IsSubtypeOf(args[0].Type, "/icon"))
            return args.Count > 0 ? args[0] : CraftValue.Null();

        var destination = args[0];
        var source = args[1];
        // A source that is not an icon goes through ExecuteIcon first, so any value that
        // ExecuteIcon accepts can be inserted.
        if (!TypeRegistry.IsSubtypeOf(source.Type, "/icon"))
            source = ExecuteIcon([source]);
        var sourceData = EnsureRuntimeIconData(source);
        var destinationData = EnsureRuntimeIconData(destination);
        // Optional arguments treat an explicit null as absent. An explicit state name replaces
        // every source state's name, so all source states go into that one name. Direction 0 and
        // frame 0 mean "all". A null movement copies each source state's own flag.
        var stateName = args.Count > 2 && args[2].Type != "null" ? args[2].ToString() : null;
        var direction = args.Count > 3 && args[3].Type != "null" ? (int)args[3].ToNumber() : 0;
        var frameArgument = args.Count > 4 && args[4].Type != "null" ? (int)args[4].ToNumber() : 0;
        var movement = args.Count > 5 && args[5].Type != "null" ? args[5].IsTruthy() : (bool?)null;
        foreach (var sourceState in sourceData.States)
        {
            var name = stateName ?? sourceState.Name;
            // States match on name and movement flag together, so a movement state and a
            // non-movement state with the same name stay separate.
            var state = destinationData.States.FirstOrDefault(s => s.Name == name && s.Movement == (movement ?? sourceState.Movement));
            if (state == null)
            {
                // A new state takes the source frame size. Given a direction argument, it gets 8
                // directions for a diagonal and 4 otherwise, and a positive frame argument sets
                // its frame count. Frames are filled with zeroed buffers up front, so every
                // direction-by-frame slot exists before any indexing.
                state = new RuntimeIconState { Name = name, Width = sourceState.Width, Height = sourceState.Height,
                    DirectionCount = direction == 0 ? sourceState.DirectionCount : RequiredDirections(direction),
                    FrameCount = frameArgument > 0 ? frameArgument : sourceState.FrameCount,
                    Movement = movement ?? sourceState.Movement,
                    Frames = new List<byte[]>() };
                while (state.Frames.Count < state.DirectionCount * state.FrameCount)
                    state.Frames.Add(new byte[checked(state.Width * state.Height * 4)]);
                destinationData.States.Add(state);
            }
            // With a direction argument, only the matching source direction is read. A negative
            // index means the source lacks that direction, and the whole source state is skipped.
            var sourceDirections = direction != 0 ? new List<int> { RuntimeIconResourceLoader.GetSelectedDirectionIndex(direction, sourceState.DirectionCount) } : Enumerable.Range(0, sourceState.DirectionCount).ToList();
            if (sourceDirections.Any(d => d < 0))
                continue;

            // A non-zero frame argument reads only the source's first frame. Otherwise each source
            // frame is copied to the same frame index.
            var sourceFrames = frameArgument != 0 ? new List<int> { 0 } : Enumerable.Range(0, sourceState.FrameCount).ToList();
            // Frames are stored direction-major (index d * FrameCount + f), so raising FrameCount
            // has to move each direction's block. Example: 2 directions with 2 frames and frame 4
            // requested. Old entries 0,1 stay at 0,1 and old entries 2,3 move to 4,5; slots
            // 2,3,6,7 get new blank buffers.
            if (frameArgument > state.FrameCount)
            {
                // Growth of more than 16 frames beyond the current count is refused for this
                // source state.
                if (frameArgument > state.FrameCount + 16)
                    continue;
                var oldFrameCount = state.FrameCount;
                var relocated = new List<byte[]>();
                for (var d = 0; d < state.DirectionCount; d++)
                for (var f = 0; f < frameArgument; f++)
                    relocated.Add(f < oldFrameCount && d * oldFrameCount + f < state.Frames.Count ? state.Frames[d * oldFrameCount + f] : new byte[checked(state.Width * state.Height * 4)]);
                state.Frames.Clear();
                foreach (var relocatedFrame in relocated)
                    state.Frames.Add(relocatedFrame);
                state.FrameCount = frameArgument;
                while (state.Frames.Count < state.DirectionCount * state.FrameCount)
                    state.Frames.Add(new byte[checked(state.Width * state.Height * 4)]);
            }
            foreach (var sourceDirection in sourceDirections)
            foreach (var sourceFrame in sourceFrames)
            {
                // When all directions are copied, the index is reused as is. For one requested
                // direction, the index is looked up again against the destination's own direction
                // count, which may differ from the source's.
                var destinationDirection = direction == 0 ? sourceDirection : RuntimeIconResourceLoader.GetSelectedDirectionIndex(direction, state.DirectionCount);
                if (destinationDirection < 0 || destinationDirection >= state.DirectionCount || sourceFrame >= sourceState.FrameCount) continue;
                var frame = sourceState.Frame(sourceDirection, sourceFrame);
                if (frame == null) continue;
                // A frame of a different size is scaled through a temporary /icon value that holds
                // only a copy of this frame and its width/height vars. The resized buffer is then
                // read back from it.
                if (sourceState.Width != state.Width || sourceState.Height != state.Height)
                {
                    var scaledSource = new CraftValue("/icon") { IconPixels = frame.ToArray() };
                    scaledSource.SetVar("width", CraftValue.FromNumber(sourceState.Width));
                    scaledSource.SetVar("height", CraftValue.FromNumber(sourceState.Height));
                    ScaleIcon([scaledSource, CraftValue.FromNumber(state.Width), CraftValue.FromNumber(state.Height)]);
                    frame = scaledSource.IconPixels;
                }
                // Example: frame argument 3 writes each chosen direction's first source frame into
                // slot 2. Without a frame argument, source frame 1 goes to slot 1 and is dropped
                // if an existing destination state has fewer frames.
                var frameIndex = frameArgument > 0 ? frameArgument - 1 : sourceFrame;
                if (frameIndex < state.FrameCount)
                    state.Frames[destinationDirection * state.FrameCount + frameIndex] = frame.ToArray();
            }
        }
        // The list holds the name of every state on the destination, including states this call
        // did not touch.
        var names = CraftValue.FromList(null);
        names.ListItems.AddRange(destinationData.States.Select(s => CraftValue.FromString(s.Name)));
        destination.SetVar("states", names);
        return destination;
    }

    /// <summary>
    /// Direction values are bit flags: 1 and 2 move along y and 4 and 8 along x, as ShiftIcon reads
    /// them. Masked values 5, 6, 9 and 10 join one flag from each axis, which is a diagonal, so
    /// they need 8 directions; all others fit in 4.
    /// </summary>
    private static int RequiredDirections(int direction) => (direction & 15) is 5 or 6 or 9 or 10 ? 8 : 4;

    /// <summary>
    /// Fills the rectangle between two 1-based corners with one colour; the arguments are icon,
    /// colour, x1, y1, x2, y2. Only x1,y1 paints a single pixel, and no corners paints pixel (1,1).
    /// Corners may come in any order, and the loops clip to 1..width and 1..height, so a box fully
    /// outside draws nothing.
    /// </summary>
    private static CraftValue DrawIconBox(List<CraftValue> args)
    {
        if (args.Count == 0) return CraftValue.Null();
        var icon = args[0];
        if (icon.Type is not "/icon" and not "/image") return icon;
        if (icon.IconData != null)
            return MutateIconFrames(args, DrawIconBox);
        var (w, h) = IconSize(icon);
        var x1 = (int)(args.Count > 2 ? args[2].ToNumber() : 1);
        var y1 = (int)(args.Count > 3 ? args[3].ToNumber() : 1);
        var x2 = (int)(args.Count > 4 ? args[4].ToNumber() : x1);
        var y2 = (int)(args.Count > 5 ? args[5].ToNumber() : y1);
        var (r, g, b, a) = IconColor(args.Count > 1 ? args[1] : null);
        var pixels = IconPixels(icon, true);
        for (var y = Math.Max(1, Math.Min(y1, y2)); y <= Math.Min(h, Math.Max(y1, y2)); y++)
        for (var x = Math.Max(1, Math.Min(x1, x2)); x <= Math.Min(w, Math.Max(x1, x2)); x++)
        {
            var offset = PixelOffset(w, h, x, y);
            pixels[offset] = r; pixels[offset + 1] = g; pixels[offset + 2] = b; pixels[offset + 3] = a;
        }
        return icon;
    }

    /// <summary>
    /// Crops to the rectangle between (x1,y1) and (x2,y2), defaulting to the whole icon, then
    /// replaces the buffer and the width/height vars. The output is |x2-x1|+1 by |y2-y1|+1, clamped
    /// to 1..MaximumRuntimeIconDimension. Corners may lie outside the icon; those areas stay zero,
    /// which is transparent.
    /// </summary>
    private static CraftValue CropIcon(List<CraftValue> args)
    {
        if (args.Count == 0) return CraftValue.Null();
        var icon = args[0];
        if (icon.Type is not "/icon" and not "/image") return icon;
        if (icon.IconData != null)
            return MutateIconFrames(args, CropIcon);
        var (w, h) = IconSize(icon);
        var x1 = (int)(args.Count > 1 ? args[1].ToNumber() : 1);
        var y1 = (int)(args.Count > 2 ? args[2].ToNumber() : 1);
        var x2 = (int)(args.Count > 3 ? args[3].ToNumber() : w);
        var y2 = (int)(args.Count > 4 ? args[4].ToNumber() : h);
        var cw = Math.Clamp(Math.Abs(x2 - x1) + 1, 1, MaximumRuntimeIconDimension);
        var ch = Math.Clamp(Math.Abs(y2 - y1) + 1, 1, MaximumRuntimeIconDimension);
        // With no buffer the source is empty, so the result is all transparent at the cropped
        // size.
        var source = icon.IconPixels == null ? Array.Empty<byte>() : IconPixels(icon, false).ToArray();
        var pixels = new byte[checked(cw * ch * 4)];
        for (var y = 1; y <= ch; y++)
        for (var x = 1; x <= cw; x++)
        {
            // When the second corner is smaller, the source is walked backwards, so reversed
            // corners mirror the crop. Example: x1 = 5 and x2 = 3 give width 3, and output x 1,2,3
            // read source x 5,4,3.
            var sx = x1 + (x2 >= x1 ? x - 1 : 1 - x);
            var sy = y1 + (y2 >= y1 ? y - 1 : 1 - y);
            if (sx >= 1 && sx <= w && sy >= 1 && sy <= h && source.Length != 0)
                Buffer.BlockCopy(source, PixelOffset(w, h, sx, sy), pixels, PixelOffset(cw, ch, x, y), 4);
        }
        icon.SetVar("width", CraftValue.FromNumber(cw));
        icon.SetVar("height", CraftValue.FromNumber(ch));
        icon.IconPixels = pixels;
        return icon;
    }

    /// <summary>
    /// Resizes with bilinear filtering. A missing height reuses the new width, not the old height,
    /// and both are clamped to 1..MaximumRuntimeIconDimension. Both buffers are indexed as (y *
    /// width + x) * 4 rather than through PixelOffset.
    /// </summary>
    private static CraftValue ScaleIcon(List<CraftValue> args)
    {
        if (args.Count == 0) return CraftValue.Null();
        var icon = args[0];
        if (icon.Type is not "/icon" and not "/image") return icon;
        if (icon.IconData != null)
            return MutateIconFrames(args, ScaleIcon);
        var (sw, sh) = IconSize(icon);
        var dw = Math.Clamp((int)(args.Count > 1 ? args[1].ToNumber() : sw), 1, MaximumRuntimeIconDimension);
        var dh = Math.Clamp((int)(args.Count > 2 ? args[2].ToNumber() : dw), 1, MaximumRuntimeIconDimension);
        var source = icon.IconPixels == null ? Array.Empty<byte>() : IconPixels(icon, false).ToArray();
        var target = new byte[checked(dw * dh * 4)];
        // dx runs 1..dw while dy runs 0..dh-1. Because dx - 0.5 equals (dx - 1) + 0.5, both axes
        // map the centre of the target pixel into the source, then subtract 0.5 to land on source
        // pixel centres. Example: sw = 4 and dw = 2 give srcX 0.5 for dx = 1, which blends source
        // columns 0 and 1 equally. An empty source leaves the target all zero.
        if (source.Length != 0) for (var dy = 0; dy < dh; dy++) for (var dx = 1; dx <= dw; dx++)
        {
            var srcX = Math.Clamp(((dx - 0.5) * sw / dw) - 0.5, 0, sw - 1);
            var srcY = Math.Clamp(((dy + 0.5) * sh / dh) - 0.5, 0, sh - 1);
            var x0 = (int)Math.Floor(srcX);
            var y0 = (int)Math.Floor(srcY);
            var x1 = Math.Min(x0 + 1, sw - 1);
            var y1 = Math.Min(y0 + 1, sh - 1);
            var localX = srcX - x0; var localY = srcY - y0;
            // These are the four neighbours and their weights. At the right or bottom edge, x1/y1
            // clamp onto x0/y0, so the weights still add up to 1.
            var samples = new[] { (y0 * sw + x0) * 4, (y0 * sw + x1) * 4, (y1 * sw + x0) * 4, (y1 * sw + x1) * 4 };
            var weights = new[] { (1 - localX) * (1 - localY), localX * (1 - localY), (1 - localX) * localY, localX * localY };
            double alpha = 0, red = 0, green = 0, blue = 0;
            for (var i = 0; i < 4; i++)
            {
                // Colour is weighted by each sample's alpha and divided by the total alpha
                // afterwards, so transparent neighbours do not darken edges. Example: halfway
                // between opaque red and fully transparent blue gives alpha 127.5, stored as 128,
                // and red 127.5 * 255 / 127.5 = 255 with blue 0.
                var sampleAlpha = source[samples[i] + 3]; alpha += sampleAlpha * weights[i];
                red += source[samples[i]] * sampleAlpha / 255.0 * weights[i];
                green += source[samples[i] + 1] * sampleAlpha / 255.0 * weights[i];
                blue += source[samples[i] + 2] * sampleAlpha / 255.0 * weights[i];
            }
            var offset = (dy * dw + dx - 1) * 4;
            // A pixel with zero total alpha gets zero colour, which also avoids dividing by zero.
            target[offset] = alpha == 0 ? (byte)0 : (byte)Math.Clamp(Math.Round(red * 255.0 / alpha), 0, 255);
            target[offset + 1] = alpha == 0 ? (byte)0 : (byte)Math.Clamp(Math.Round(green * 255.0 / alpha), 0, 255);
            target[offset + 2] = alpha == 0 ? (byte)0 : (byte)Math.Clamp(Math.Round(blue * 255.0 / alpha), 0, 255);
            target[offset + 3] = (byte)Math.Clamp(Math.Round(alpha), 0, 255);
        }
        icon.SetVar("width", CraftValue.FromNumber(dw));
        icon.SetVar("height", CraftValue.FromNumber(dh));
        icon.IconPixels = target;
        return icon;
    }

    /// <summary>
    /// Mirrors the icon in place according to direction bits, default 8. Bits 4 or 8 flip along x
    /// and bits 1 or 2 flip along y, so 12 flips only x and 3 flips only y. The diagonal values 5,
    /// 6, 9 and 10 instead reflect a square icon across a diagonal and leave a non-square icon
    /// unchanged.
    /// </summary>
    private static CraftValue FlipIcon(List<CraftValue> args)
    {
        if (args.Count == 0) return CraftValue.Null();
        var icon = args[0];
        if (icon.Type is not "/icon" and not "/image") return icon;
        if (icon.IconData != null)
            return MutateIconFrames(args, FlipIcon);
        var (w, h) = IconSize(icon);
        // Results are written straight into the icon's own buffer, so reads must come from this
        // copy; otherwise they would pick up pixels that have already moved.
        var source = icon.IconPixels == null ? Array.Empty<byte>() : IconPixels(icon, false).ToArray();
        if (source.Length == 0) return icon;
        var direction = (int)(args.Count > 1 ? args[1].ToNumber() : 8);
        var flipX = (direction & 12) != 0;
        var flipY = (direction & 3) != 0;
        if ((direction & 15) is 5 or 6 or 9 or 10)
        {
            if (w != h) return icon;
            // Values 5 and 10 swap x and y, a reflection across x = y. Values 6 and 9 reflect
            // across x + y = w + 1; in a 4x4 icon, pixel (1,1) takes source (4,4).
            var anticlockwise = (direction & 15) is 5 or 10;
            for (var y = 1; y <= h; y++)
            for (var x = 1; x <= w; x++)
            {
                var sx = anticlockwise ? y : w - y + 1;
                var sy = anticlockwise ? x : h - x + 1;
                Buffer.BlockCopy(source, PixelOffset(w, h, sx, sy), icon.IconPixels!, PixelOffset(w, h, x, y), 4);
            }
            return icon;
        }
        for (var y = 1; y <= h; y++)
        for (var x = 1; x <= w; x++)
        {
            var sx = flipX ? w - x + 1 : x;
            var sy = flipY ? h - y + 1 : y;
            Buffer.BlockCopy(source, PixelOffset(w, h, sx, sy), icon.IconPixels!, PixelOffset(w, h, x, y), 4);
        }
        return icon;
    }

    /// <summary>
    /// Moves every pixel by amount (default 1) using direction bits: 4 adds to x and 8 subtracts, 1
    /// adds to y and 2 subtracts. Bit 4 wins over 8 and bit 1 over 2. Without wrap, pixels pushed
    /// past an edge are lost, and vacated pixels stay transparent because the new buffer starts
    /// zeroed. Without a direction argument the icon is unchanged.
    /// </summary>
    private static CraftValue ShiftIcon(List<CraftValue> args)
    {
        if (args.Count == 0) return CraftValue.Null();
        var icon = args[0];
        if (icon.Type is not "/icon" and not "/image") return icon;
        if (icon.IconData != null)
            return MutateIconFrames(args, ShiftIcon);
        var (w, h) = IconSize(icon);
        var source = icon.IconPixels == null ? Array.Empty<byte>() : IconPixels(icon, false).ToArray();
        if (source.Length == 0 || args.Count < 2) return icon;
        var direction = (int)args[1].ToNumber();
        var amount = args.Count > 2 ? (int)args[2].ToNumber() : 1;
        var wrap = args.Count > 3 && args[3].IsTruthy();
        var dx = (direction & 4) != 0 ? amount : (direction & 8) != 0 ? -amount : 0;
        var dy = (direction & 1) != 0 ? amount : (direction & 2) != 0 ? -amount : 0;
        var pixels = new byte[source.Length];
        for (var y = 1; y <= h; y++) for (var x = 1; x <= w; x++)
        {
            var target = x + dx;
            var targetY = y + dy;
            if (wrap)
            {
                // The double modulo keeps the 1-based coordinate in range for negative values as
                // well. With w = 4, target 0 becomes ((-1 % 4) + 4) % 4 + 1 = 4, and target 5
                // becomes 1.
                target = ((target - 1) % w + w) % w + 1;
                targetY = ((targetY - 1) % h + h) % h + 1;
            }
            if (target >= 1 && target <= w && targetY >= 1 && targetY <= h)
                Buffer.BlockCopy(source, PixelOffset(w, h, x, y), pixels, PixelOffset(w, h, target, targetY), 4);
        }
        icon.IconPixels = pixels;
        return icon;
    }

    /// <summary>
    /// Multiplies red, green and blue by separate factors and leaves alpha alone. Green and blue
    /// default to the red factor, and red defaults to 1. Results are rounded and clamped, so
    /// channel 200 with factor 1.5 gives 300 and is stored as 255.
    /// </summary>
    private static CraftValue SetIconIntensity(List<CraftValue> args)
    {
        if (args.Count == 0) return CraftValue.Null();
        var icon = args[0];
        if (icon.Type is not "/icon" and not "/image") return icon;
        if (icon.IconData != null)
            return MutateIconFrames(args, SetIconIntensity);
        if (icon.IconPixels == null) return icon;
        var red = args.Count > 1 ? args[1].ToNumber() : 1.0;
        var green = args.Count > 2 ? args[2].ToNumber() : red;
        var blue = args.Count > 3 ? args[3].ToNumber() : red;
        var pixels = IconPixels(icon, false);
        for (var i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = (byte)Math.Clamp(Math.Round(pixels[i] * red), 0, 255);
            pixels[i + 1] = (byte)Math.Clamp(Math.Round(pixels[i + 1] * green), 0, 255);
            pixels[i + 2] = (byte)Math.Clamp(Math.Round(pixels[i + 2] * blue), 0, 255);
        }
        return icon;
    }

    /// <summary>
    /// Replaces each pixel whose RGB equals the first colour with the second colour; it needs three
    /// arguments. Alpha counts in the match only when the first colour is a /color value or a
    /// nine-character string starting with '#'. Alpha is overwritten only under the same test on
    /// the second colour; otherwise each pixel keeps its alpha.
    /// </summary>
    private static CraftValue SwapIconColor(List<CraftValue> args)
    {
        if (args.Count == 0) return CraftValue.Null();
        var icon = args[0];
        if (icon.Type is not "/icon" and not "/image") return icon;
        if (icon.IconData != null)
            return MutateIconFrames(args, SwapIconColor);
        if (args.Count < 3 || icon.IconPixels == null) return icon;
        var (red, green, blue, alpha) = IconColor(args[1]);
        var (newRed, newGreen, newBlue, newAlpha) = IconColor(args[2]);
        var matchA = args[1].ToString().StartsWith('#') && args[1].ToString().Length == 9 || args[1].Type == "/color";
        var setA = args[2].ToString().StartsWith('#') && args[2].ToString().Length == 9 || args[2].Type == "/color";
        var pixels = IconPixels(icon, false);
        for (var i = 0; i < pixels.Length; i += 4)
            if (pixels[i] == red && pixels[i + 1] == green && pixels[i + 2] == blue && (!matchA || pixels[i + 3] == alpha))
            {
                pixels[i] = newRed; pixels[i + 1] = newGreen; pixels[i + 2] = newBlue;
                if (setA) pixels[i + 3] = newAlpha;
            }
        return icon;
    }

    /// <summary>
    /// Rotates a square icon in place by an angle in degrees, around the centre (w + 1) / 2 in
    /// 1-based coordinates, taking the nearest pixel. Each target pixel finds its source by
    /// rotating its own offset, which leaves no holes. A target whose source falls outside the icon
    /// is cleared, and non-square icons are left as they are.
    /// </summary>
    private static CraftValue TurnIcon(List<CraftValue> args)
    {
        if (args.Count == 0) return CraftValue.Null();
        var icon = args[0];
        if (icon.Type is not "/icon" and not "/image" || args.Count < 2) return icon;
        if (icon.IconData != null)
            return MutateIconFrames(args, TurnIcon);
        var (w, h) = IconSize(icon);
        if (w != h || icon.IconPixels == null) return icon;
        var radians = args[1].ToNumber() * Math.PI / 180.0;
        var cos = Math.Cos(radians); var sin = Math.Sin(radians);
        // A copy is needed because the loop overwrites the icon's own buffer.
        var source = IconPixels(icon, false).ToArray();
        for (var y = 1; y <= h; y++) for (var x = 1; x <= w; x++)
        {
            var relativeX = x - (w + 1) / 2.0;
            var relativeY = y - (h + 1) / 2.0;
            // Example: a 4x4 icon at 90 degrees has centre 2.5. Target (1,1) has offset
            // (-1.5,-1.5), which gives source (4,1).
            var sx = (int)Math.Round(cos * relativeX - sin * relativeY + (w + 1) / 2.0);
            var sy = (int)Math.Round(sin * relativeX + cos * relativeY + (h + 1) / 2.0);
            var offset = PixelOffset(w, h, x, y);
            if (sx < 1 || sx > w || sy < 1 || sy > h)
                Array.Clear(icon.IconPixels, offset, 4);
            else
                Buffer.BlockCopy(source, PixelOffset(w, h, sx, sy), icon.IconPixels, offset, 4);
        }
        return icon;
    }

    /// <summary>
    /// Applies a colour matrix given either as numbers or as colour rows; it needs at least three
    /// values after the icon.
    /// </summary>
    private static CraftValue MapColorsIcon(List<CraftValue> args)
    {
        if (args.Count == 0) return CraftValue.Null();
        var icon = args[0];
        if (icon.Type is not "/icon" and not "/image" || args.Count < 4) return icon;
        if (icon.IconData != null)
            return MutateIconFrames(args, MapColorsIcon);
        if (icon.IconPixels == null) return icon;
        var values = args.Skip(1).ToList();
        var pixels = IconPixels(icon, false);
        // Numeric mode: 20 or more values form a 4x4 matrix plus a constant row, which maps alpha
        // too. Otherwise at least 12 values form a 3x3 matrix plus constants, and alpha is kept.
        // Fewer than 12 values leave the icon unchanged.
        if (values[0].Type == "num")
        {
            var size = values.Count >= 20 ? 4 : 3;
            var bias = size * size;
            if (values.Count < bias + size) return icon;
            for (var i = 0; i < pixels.Length; i += 4)
            {
                // The originals are copied before anything is written, so every output component
                // reads unmodified input.
                var source = new double[] { pixels[i], pixels[i + 1], pixels[i + 2], pixels[i + 3] };
                var result = new byte[4];
                for (var component = 0; component < size; component++)
                {
                    // Output component = 255 * constant[component] + the sum of input[channel] *
                    // values[channel * size + component]. Each group of size values holds one
                    // input channel's share of every output. Identity rows with zero constants
                    // leave pixels unchanged, and a constant of 0.5 adds 127.5, stored as 128.
                    var value = values[bias + component].ToNumber() * 255.0;
                    for (var channel = 0; channel < size; channel++)
                        value += source[channel] * values[channel * size + component].ToNumber();
                    result[component] = (byte)Math.Clamp(Math.Round(value), 0, 255);
                }
                if (size == 3) result[3] = pixels[i + 3];
                Buffer.BlockCopy(result, 0, pixels, i, 4);
            }
            return icon;
        }

        // Colour mode: the first three values are the red, green and blue rows. With five or more
        // values, the fourth is an alpha row and the fifth an origin; otherwise an optional fourth
        // value is the origin, default opaque black. Each output = origin component + the sum of
        // input channel * the row's matching component / 255, so rows #ff0000, #00ff00 and #0000ff
        // give identity.
        var alphaMode = values.Count >= 5;
        var mappedCount = alphaMode ? 5 : 3;
        if (values.Count < mappedCount) return icon;
        var red = IconColor(values[0]); var green = IconColor(values[1]); var blue = IconColor(values[2]);
        var origin = alphaMode ? IconColor(values[4]) : values.Count >= 4 ? IconColor(values[3]) : ((byte)0, (byte)0, (byte)0, (byte)255);
        var alphaRow = alphaMode ? IconColor(values[3]) : ((byte)0, (byte)0, (byte)0, (byte)0);
        for (var i = 0; i < pixels.Length; i += 4)
        {
            // Original channels are kept here because the loop writes each result back into the
            // buffer right away.
            var source = new[] { pixels[i], pixels[i + 1], pixels[i + 2], pixels[i + 3] };
            for (var component = 0; component < 3; component++)
            {
                double result = component == 0 ? origin.Item1 : component == 1 ? origin.Item2 : origin.Item3;
                for (var channel = 0; channel < 4; channel++)
                {
                    var color = channel == 0 ? red : channel == 1 ? green : channel == 2 ? blue : alphaRow;
                    var target = component == 0 ? color.Item1 : component == 1 ? color.Item2 : color.Item3;
                    result += source[channel] * target / 255.0;
                }
                pixels[i + component] = (byte)Math.Clamp(Math.Round(result), 0, 255);
            }
            if (alphaMode)
            {
                double alpha = origin.Item4;
                for (var channel = 0; channel < 4; channel++) alpha += source[channel] * ((channel == 0 ? red : channel == 1 ? green : channel == 2 ? blue : alphaRow).Item4 / 255.0);
                pixels[i + 3] = (byte)Math.Clamp(Math.Round(alpha), 0, 255);
            }
        }
        return icon;
    }

    /// <summary>
    /// Combines the icon with an overlay icon or a single colour, writing into the icon's buffer;
    /// the mode argument picks the operation. Offsets give the base position where overlay pixel
    /// (1,1) lands, default (1,1), and apply only to icon overlays; a colour covers every pixel.
    /// </summary>
    private static CraftValue BlendIcon(List<CraftValue> args)
    {
        if (args.Count == 0) return CraftValue.Null();
        var icon = args[0];
        if (icon.Type is not "/icon" and not "/image" || args.Count < 2) return icon;
        if (icon.IconData != null)
            return MutateIconFrames(args, BlendIcon);
        var (w, h) = IconSize(icon);
        var pixels = IconPixels(icon, true);
        // All reads of the base come from this snapshot.
        var basePixels = pixels.ToArray();
        var blendValue = args[1];
        var colorMode = blendValue.Type == "/color" || (blendValue.Type == "text" && blendValue.ToString().StartsWith('#'));
        var color = colorMode ? IconColor(blendValue) : ((byte)0, (byte)0, (byte)0, (byte)0);
        var mode = (int)(args.Count > 2 ? args[2].ToNumber() : 0);
        var offsetX = colorMode ? 1 : (int)(args.Count > 3 ? args[3].ToNumber() : 1);
        var offsetY = colorMode ? 1 : (int)(args.Count > 4 ? args[4].ToNumber() : 1);
        // The overlay size comes from its width/height vars, default 32. Sizes outside
        // 1..MaximumRuntimeIconDimension leave the icon unchanged.
        var overlayWidth = colorMode ? w : (int)(blendValue.GetVar("width")?.ToNumber() ?? 32);
        var overlayHeight = colorMode ? h : (int)(blendValue.GetVar("height")?.ToNumber() ?? 32);
        if (overlayWidth < 1 || overlayHeight < 1 || overlayWidth > MaximumRuntimeIconDimension || overlayHeight > MaximumRuntimeIconDimension) return icon;
        var overlayPixels = colorMode ? Array.Empty<byte>() : blendValue.IconPixels;
        for (var y = 1; y <= h; y++) for (var x = 1; x <= w; x++)
        {
            var pixel = PixelOffset(w, h, x, y);
            var overlayX = x - offsetX + 1;
            var overlayY = y - offsetY + 1;
            // An overlay pixel is read only inside its bounds and only when the buffer length
            // matches the declared size. Otherwise it counts as transparent black.
            var overlayPixel = !colorMode && overlayX >= 1 && overlayX <= overlayWidth && overlayY >= 1 && overlayY <= overlayHeight && overlayPixels != null && overlayPixels.Length == overlayWidth * overlayHeight * 4
                ? PixelOffset(overlayWidth, overlayHeight, overlayX, overlayY) : -1;
            var overlayRed = colorMode ? color.Item1 : overlayPixel >= 0 ? overlayPixels![overlayPixel] : (byte)0;
            var overlayGreen = colorMode ? color.Item2 : overlayPixel >= 0 ? overlayPixels![overlayPixel + 1] : (byte)0;
            var overlayBlue = colorMode ? color.Item3 : overlayPixel >= 0 ? overlayPixels![overlayPixel + 2] : (byte)0;
            var overlayAlpha = colorMode ? color.Item4 : overlayPixel >= 0 ? overlayPixels![overlayPixel + 3] : (byte)0;
            var baseRed = basePixels[pixel];
            var baseGreen = basePixels[pixel + 1];
            var baseBlue = basePixels[pixel + 2];
            var baseAlpha = basePixels[pixel + 3];
            var overlayHasAlpha = overlayAlpha != 0;
            var baseHasAlpha = baseAlpha != 0;
            // Modes 3 and 6 do straight-alpha "over" compositing; mode 3 puts the overlay on top
            // and mode 6 puts the base on top. Example: red at alpha 128 over opaque blue gives
            // alpha 255 and colour (128,0,127).
            if (mode is 3 or 6)
            {
                var overlayOnTop = mode == 3;
                var topR = overlayOnTop ? overlayRed : baseRed;
                var topG = overlayOnTop ? overlayGreen : baseGreen;
                var topB = overlayOnTop ? overlayBlue : baseBlue;
                var topA = overlayOnTop ? overlayAlpha : baseAlpha;
                var bottomR = overlayOnTop ? baseRed : overlayRed;
                var bottomG = overlayOnTop ? baseGreen : overlayGreen;
                var bottomB = overlayOnTop ? baseBlue : overlayBlue;
                var bottomA = overlayOnTop ? baseAlpha : overlayAlpha;
                var topFraction = topA / 255.0;
                var bottomFraction = bottomA / 255.0;
                var outAlpha = topFraction + bottomFraction * (1 - topFraction);
                if (outAlpha == 0)
                    Array.Clear(pixels, pixel, 4);
                else
                {
                    pixels[pixel] = (byte)Math.Clamp(Math.Round((topR * topFraction + bottomR * bottomFraction * (1 - topFraction)) / outAlpha, MidpointRounding.AwayFromZero), 0, 255);
                    pixels[pixel + 1] = (byte)Math.Clamp(Math.Round((topG * topFraction + bottomG * bottomFraction * (1 - topFraction)) / outAlpha, MidpointRounding.AwayFromZero), 0, 255);
                    pixels[pixel + 2] = (byte)Math.Clamp(Math.Round((topB * topFraction + bottomB * bottomFraction * (1 - topFraction)) / outAlpha, MidpointRounding.AwayFromZero), 0, 255);
                    pixels[pixel + 3] = (byte)Math.Clamp(Math.Round(outAlpha * 255.0, MidpointRounding.AwayFromZero), 0, 255);
                }
                continue;
            }
            else if (mode == 5)
            {
                // Mode 5: where the base is transparent, the overlay pixel is copied as is. Where
                // both have alpha, colour and alpha add and cap at 255. A transparent overlay
                // leaves the base pixel as it was.
                if (!baseHasAlpha)
                {
                    pixels[pixel] = overlayRed;
                    pixels[pixel + 1] = overlayGreen;
                    pixels[pixel + 2] = overlayBlue;
                    pixels[pixel + 3] = overlayAlpha;
                }
                else if (overlayHasAlpha)
                {
                    for (var channel = 0; channel < 3; channel++)
                        pixels[pixel + channel] = (byte)Math.Min(255, basePixels[pixel + channel] + (channel == 0 ? overlayRed : channel == 1 ? overlayGreen : overlayBlue));
                    pixels[pixel + 3] = (byte)Math.Min(255, baseAlpha + overlayAlpha);
                }
                continue;
            }
            // All other modes need both pixels non-transparent; otherwise the pixel is cleared,
            // which includes base pixels outside the overlay. Alpha then becomes the smaller of
            // the two.
            if (!baseHasAlpha || !overlayHasAlpha)
            {
                Array.Clear(pixels, pixel, 4);
            }
            else
            {
                var overlayValues = new[] { overlayRed, overlayGreen, overlayBlue };
                for (var channel = 0; channel < 3; channel++)
                {
                    int resultChannel;
                    int channelValue = basePixels[pixel + channel];
                    int overlayValue = overlayValues[channel];
                    // Mode 1 subtracts with a floor of 0, and mode 2 multiplies with rounding: 200
                    // and 128 give (25600 + 127) / 255 = 100. Mode 4 ANDs the bits, and any other
                    // mode, including the default 0, adds with a cap of 255.
                    resultChannel = mode switch
                    {
                        1 => Math.Max(0, channelValue - overlayValue),
                        2 => (channelValue * overlayValue + 127) / 255,
                        4 => channelValue & overlayValue,
                        _ => Math.Min(255, channelValue + overlayValue)
                    };
                    pixels[pixel + channel] = (byte)resultChannel;
                }
                pixels[pixel + 3] = Math.Min(baseAlpha, overlayAlpha);
            }
        }
        return icon;
    }
}
}
