using System;
using System.Collections.Generic;
using System.Linq;
#if WINDOWS
using System.Windows;
#endif
using Microsoft.Data.Sqlite;

namespace codelanguage
{
    /// <summary>
    /// Provides DM-compatible built-in procedures.
    /// </summary>
    public static partial class BuiltinProcs
    {
        // ---- Sound ----
        private static CraftValue ExecuteStop(List<CraftValue> args)
        {
            if (args.Count == 0 || !TypeRegistry.IsSubtypeOf(args[0].Type, "/sound")) return CraftValue.Null();
            return TrySoundMethod(args[0], "Stop", args.Skip(1).ToList(), out CraftValue result) ? result : args[0];
        }

        private static CraftValue ExecutePlay(List<CraftValue> args)
        {
            if (args.Count == 0 || !TypeRegistry.IsSubtypeOf(args[0].Type, "/sound")) return CraftValue.Null();
            return TrySoundMethod(args[0], "Play", args.Skip(1).ToList(), out CraftValue result) ? result : args[0];
        }

        // client.SoundQuery(): one /sound per cue the sound service is playing.
        private static CraftValue ExecuteSoundQuery(List<CraftValue> args)
        {
            CraftValue list = CraftValue.FromList();
            foreach (SoundCue cue in SoundService?.Active ?? Array.Empty<SoundCue>())
            {
                CraftValue sound = TypeRegistry.Instantiate("/sound");
                sound.SetVar("file", CraftValue.FromString(cue.File));
                sound.SetVar("repeat", CraftValue.FromBool(cue.Repeat));
                sound.SetVar("channel", CraftValue.FromNumber(cue.Channel));
                sound.SetVar("volume", CraftValue.FromNumber(cue.Volume * 100.0));
                sound.SetVar("offset", CraftValue.FromNumber((DateTime.UtcNow - cue.StartedUtc).TotalSeconds));
                sound.SetVar("status", CraftValue.FromNumber(1));
                list.ListItems.Add(sound);
            }
            return list;
        }

        // ---- Colors ----
        private static CraftValue ExecuteSwapColor(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.Null();
            if (args[0].Type != "/icon" && args[0].Type != "/image") return args[0];
            return SwapIconColor(args);
        }

        // ---- Numeric ----
        private static CraftValue ExecuteTrunc(List<CraftValue> args) =>
            args.Count > 0 ? CraftValue.FromNumber(Math.Truncate(args[0].ToNumber())) : CraftValue.FromNumber(0);

        // ---- Reflection ----
        private static CraftValue ExecuteTypesof(List<CraftValue> args)
        {
            string[] parents = args.Count > 0
                ? args.Select(arg => arg.ToString()).Where(path => !string.IsNullOrWhiteSpace(path)).ToArray()
                : new[] { "/datum" };
            CraftValue list = CraftValue.FromList();
            var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string type in TypeRegistry.GetAllTypes()
                         .Where(type => parents.Any(parent =>
                             string.Equals(type, parent, StringComparison.OrdinalIgnoreCase) ||
                             IsDescendantOf(type, parent)))
                         .OrderBy(type => type, StringComparer.OrdinalIgnoreCase))
            {
                if (added.Add(type)) list.ListItems.Add(CraftValue.FromString(type));
            }
            return list;
        }

        // ---- Text search ----
        private static CraftValue FindLastText(List<CraftValue> args, StringComparison comparison)
        {
            if (args.Count < 2) return CraftValue.FromNumber(0);
            string haystack = args[0].ToString();
            string needle = args[1].ToString();
            if (needle.Length == 0 || needle.Length > haystack.Length) return CraftValue.FromNumber(0);
            int requestedStart = args.Count > 2 ? (int)args[2].ToNumber() : 0;
            int requestedEnd = args.Count > 3 ? (int)args[3].ToNumber() : 1;
            int start = requestedStart == 0
                ? haystack.Length
                : requestedStart < 0
                    ? haystack.Length + requestedStart + 1
                    : requestedStart;
            int end = requestedEnd < 0
                ? haystack.Length + requestedEnd + 1
                : requestedEnd;
            start = Math.Clamp(start, 1, haystack.Length);
            end = Math.Clamp(end, 1, haystack.Length);
            for (int position = Math.Min(start, haystack.Length - needle.Length + 1); position >= end; --position)
            {
                if (string.Compare(haystack, position - 1, needle, 0, needle.Length, comparison) == 0)
                    return CraftValue.FromNumber(position);
            }
            return CraftValue.FromNumber(0);
        }

        // ---- Type helpers ----
        private static bool IsDescendantOf(string typePath, string parent)
        {
            string? current = TypeRegistry.Get(typePath)?.ParentPath;
            while (!string.IsNullOrEmpty(current))
            {
                if (string.Equals(current, parent, StringComparison.OrdinalIgnoreCase)) return true;
                current = TypeRegistry.Get(current)?.ParentPath;
            }
            return false;
        }

        // ---- Movement events ----
        private static CraftValue ExecuteUncross(List<CraftValue> args) => ExecuteEventHook("Uncross", args, CraftValue.FromBool(true));
        private static CraftValue ExecuteUncrossed(List<CraftValue> args) => ExecuteEventHook("Uncrossed", args, CraftValue.FromBool(true));

        // ---- Savefile ----
        private static CraftValue ExecuteUnlock(List<CraftValue> args) => SavefileOperation(args, "Unlock");

        // ---- List value prune/trim helpers ----

        private static IEnumerable<CraftValue> ValueItems(CraftValue value) =>
            value.Type != "list" ? Array.Empty<CraftValue>() :
            value.ListAssociative.Count > 0 ? value.ListAssociative.Values : value.ListItems;

        private static CraftValue ExecuteValuesCutOver(List<CraftValue> args)
        {
            if (args.Count < 2 || args[0].Type != "list") return CraftValue.FromNumber(0);
            bool inclusive = args.Count > 2 && args[2].IsTruthy();
            double max = args[1].ToNumber();
            if (args[0].ListAssociative.Count > 0)
            {
                var removeKeys = args[0].ListAssociative
                    .Where(p => p.Value.Type != "num" || double.IsNaN(p.Value.ToNumber()) || (inclusive ? p.Value.ToNumber() >= max : p.Value.ToNumber() > max))
                    .Select(p => p.Key).ToList();
                foreach (var key in removeKeys)
                {
                    args[0].ListAssociative.Remove(key);
                    args[0].ListItems.RemoveAll(i => i.ToString() == key);
                }
                return CraftValue.FromNumber(removeKeys.Count);
            }

            int removed = 0;
            for (int i = args[0].ListItems.Count - 1; i >= 0; i--)
            {
                var item = args[0].ListItems[i];
                if (item.Type == "num" && !double.IsNaN(item.ToNumber()) && (inclusive ? item.ToNumber() >= max : item.ToNumber() > max))
                {
                    args[0].ListItems.RemoveAt(i);
                    removed++;
                }
            }
            return CraftValue.FromNumber(removed);
        }

        private static CraftValue ExecuteValuesCutUnder(List<CraftValue> args)
        {
            if (args.Count < 2 || args[0].Type != "list") return CraftValue.FromNumber(0);
            bool inclusive = args.Count > 2 && args[2].IsTruthy();
            double min = args[1].ToNumber();
            if (args[0].ListAssociative.Count > 0)
            {
                var removeKeys = args[0].ListAssociative
                    .Where(p => p.Value.Type != "num" || double.IsNaN(p.Value.ToNumber()) || (inclusive ? p.Value.ToNumber() <= min : p.Value.ToNumber() < min))
                    .Select(p => p.Key).ToList();
                foreach (var key in removeKeys)
                {
                    args[0].ListAssociative.Remove(key);
                    args[0].ListItems.RemoveAll(i => i.ToString() == key);
                }
                return CraftValue.FromNumber(removeKeys.Count);
            }

            int removed = 0;
            for (int i = args[0].ListItems.Count - 1; i >= 0; i--)
            {
                var item = args[0].ListItems[i];
                if (item.Type == "num" && !double.IsNaN(item.ToNumber()) && (inclusive ? item.ToNumber() <= min : item.ToNumber() < min))
                {
                    args[0].ListItems.RemoveAt(i);
                    removed++;
                }
            }
            return CraftValue.FromNumber(removed);
        }

        private static CraftValue ExecuteValuesDot(List<CraftValue> args)
        {
            if (args.Count < 2) return CraftValue.FromNumber(0);
            if (args[0].Type == "list" && args[1].Type == "list" && args[0].ListAssociative.Count > 0 && args[1].ListAssociative.Count > 0)
            {
                double associativeTotal = 0;
                foreach (var p in args[0].ListAssociative)
                {
                    if (args[1].ListAssociative.TryGetValue(p.Key, out var other))
                        associativeTotal += p.Value.ToNumber() * other.ToNumber();
                }
                return CraftValue.FromNumber(associativeTotal);
            }
            var a = ValueItems(args[0]).ToList();
            var b = ValueItems(args[1]).ToList();
            double total = 0;
            for (int i = 0; i < Math.Min(a.Count, b.Count); i++)
                total += a[i].ToNumber() * b[i].ToNumber();
            return CraftValue.FromNumber(total);
        }

        private static CraftValue ExecuteValuesProduct(List<CraftValue> args)
        {
            if (args.Count == 0 || args[0].Type != "list") return CraftValue.FromNumber(1);
            var values = (args[0].ListAssociative.Count > 0 ? (IEnumerable<CraftValue>)args[0].ListAssociative.Values : args[0].ListItems)
                .Where(v => v.Type == "num");
            if (!values.Any()) return CraftValue.FromNumber(1);
            double result = 1;
            foreach (var value in values) result *= value.ToNumber();
            return CraftValue.FromNumber(result);
        }

        private static CraftValue ExecuteValuesSum(List<CraftValue> args)
        {
            if (args.Count == 0 || args[0].Type != "list") return CraftValue.FromNumber(0);
            var values = (args[0].ListAssociative.Count > 0 ? (IEnumerable<CraftValue>)args[0].ListAssociative.Values : args[0].ListItems).Where(v => v.Type == "num");
            return CraftValue.FromNumber(values.Sum(item => item.ToNumber()));
        }

        // ---- /vector ----

        private static CraftValue ExecuteVector(List<CraftValue> args)
        {
            if (args.Count == 1 && TypeRegistry.IsSubtypeOf(args[0].Type, "/vector"))
            {
                var value = args[0];
                int length = (int)(value.GetVar("len")?.ToNumber() ?? 3);
                args = new List<CraftValue>
                {
                    value.GetVar("x") ?? CraftValue.FromNumber(0),
                    value.GetVar("y") ?? CraftValue.FromNumber(0)
                };
                if (length >= 3)
                    args.Add(value.GetVar("z") ?? CraftValue.FromNumber(0));
            }
            else if (args.Count == 1 && args[0].Type == "/pixloc")
            {
                args = new List<CraftValue>
                {
                    args[0].GetVar("x") ?? CraftValue.FromNumber(0),
                    args[0].GetVar("y") ?? CraftValue.FromNumber(0),
                    args[0].GetVar("z") ?? CraftValue.FromNumber(0)
                };
            }
            else if (args.Count == 1 && args[0].Type == "list")
            {
                args = args[0].ListItems.Take(3).ToList();
            }
            else if (args.Count == 1 && args[0].Type == "text")
            {
                args = args[0].ToString()
                    .Split(new[] { ',', 'x', 'X' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(component => double.TryParse(component.Trim(),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double parsed)
                        ? CraftValue.FromNumber(parsed)
                        : CraftValue.FromNumber(0))
                    .ToList();
            }

            var v = new CraftValue("/vector");
            v.SetVar("x", CraftValue.FromNumber(args.Count > 0 ? args[0].ToNumber() : 0));
            v.SetVar("y", CraftValue.FromNumber(args.Count > 1 ? args[1].ToNumber() : 0));
            v.SetVar("z", CraftValue.FromNumber(args.Count > 2 ? args[2].ToNumber() : 0));
            v.SetVar("len", CraftValue.FromNumber(args.Count >= 3 ? 3 : 2));
            v.SetVar("size", CraftValue.FromNumber(Math.Sqrt(
                v.GetVar("x").ToNumber() * v.GetVar("x").ToNumber() +
                v.GetVar("y").ToNumber() * v.GetVar("y").ToNumber() +
                v.GetVar("z").ToNumber() * v.GetVar("z").ToNumber())));
            return v;
        }

        private static CraftValue ExecuteWidth(List<CraftValue> args) =>
            args.Count > 0 ? CraftValue.FromNumber(args[0].GetVar("width")?.ToNumber() ?? 32) : CraftValue.FromNumber(0);

        private static CraftValue ExecuteWinclone(List<CraftValue> args)
        {
            if (args.Count < 2) return CraftValue.FromBool(false);
            // winclone(player, source, new_name): with three arguments the first is the player
            var offset = args.Count >= 3 ? 1 : 0;
            return CraftValue.FromBool(DmSkinSystem.Current.Winclone(args[offset].ToString(), args[offset + 1].ToString()));
        }

        private static CraftValue ExecuteWrite(List<CraftValue> args) => SavefileOperation(args, "Write");
        private static CraftValue ExecuteRead(List<CraftValue> args) => SavefileOperation(args, "Read");

        private static CraftValue SavefileOperation(List<CraftValue> args, string operation)
        {
            if (args.Count == 0 || !TypeRegistry.IsSubtypeOf(args[0].Type, "/savefile")) return CraftValue.Null();
            var extraArgs = args.Skip(1).ToList();
            return TrySavefileMethod(args[0], operation, extraArgs, out CraftValue result) ? result : CraftValue.Null();
        }

        // ========================================================================
        // Browser / Output / Winset support
        // ========================================================================

#if WINDOWS
        /// <summary>
        /// Find an existing WPF window whose Name matches the given Winset window ID.
        /// Returns null if no matching window is found.
        /// </summary>
        private static Window? _FindWindow(string windowId)
        {
            // Check our own registry first (fast path)
            if (_browserWindows.TryGetValue(windowId, out Window? registered))
                return registered;

            // Scan WPF existing windows
            try
            {
                var app = Application.Current;
                if (app != null)
                {
                    if (app.Dispatcher != null && !app.Dispatcher.CheckAccess())
                        return app.Dispatcher.Invoke(() => _FindWindow(windowId));
                    foreach (Window wnd in app.Windows)
                    {
                        if (wnd.Name.Equals(windowId, StringComparison.OrdinalIgnoreCase))
                            return wnd;
                    }
                }
            }
            catch { /* ignore UI thread issues */ }

            return null;
        }

        /// <summary>
        /// Get or create a WPF window for the given Winset window ID.
        /// Thread-safe: marshals to the UI thread when needed.
        /// </summary>
        private static Window? _GetOrCreateWindow(string windowId)
        {
            // 1) Check registry
            if (_browserWindows.TryGetValue(windowId, out Window? existing))
            {
                if (existing != null) return existing;
                _browserWindows.Remove(windowId);
            }

            // 2) Scan WPF windows
            var found = _FindWindow(windowId);
            if (found != null)
            {
                _browserWindows[windowId] = found;
                return found;
            }

            // 3) Create new window on UI thread
            try
            {
                var app = Application.Current;
                if (app != null)
                {
                    Window? newWnd = null;
                    bool created = false;
                    if (app.Dispatcher != null && !app.Dispatcher.CheckAccess())
                    {
                        app.Dispatcher.Invoke(() =>
                        {
                            newWnd = _CreateWindow(windowId);
                            created = true;
                        });
                    }
                    else
                    {
                        newWnd = _CreateWindow(windowId);
                        created = true;
                    }
                    if (created) return newWnd;
                }
            }
            catch { /* ignore */ }

            return null;
        }

        /// <summary>
        /// Create a new WPF window with sensible defaults for browser windows.
        /// Must be called from the UI thread.
        /// </summary>
        private static Window? _CreateWindow(string windowId)
        {
            try
            {
                var wnd = new Window
                {
                    Name = windowId,
                    Title = windowId,
                    Width = 400,
                    Height = 300,
                    Visibility = Visibility.Hidden
                };
                wnd.Show();
                _browserWindows[windowId] = wnd;
                return wnd;
            }
            catch { return null; }
        }

        /// <summary>
        /// Apply a dictionary of Winset property changes to a WPF window,
        /// marshalling to the window's UI thread when needed.
        /// </summary>
        private static void _ApplyWindowProperties(Window window, Dictionary<string, string> props)
        {
            if (window.Dispatcher != null && !window.Dispatcher.CheckAccess())
            {
                window.Dispatcher.Invoke(() => _ApplyWindowProperties(window, props));
                return;
            }

            foreach (var kvp in props)
            {
                string key = kvp.Key.ToLower();
                switch (key)
                {
                    case "title":
                        window.Title = kvp.Value;
                        break;
                    case "size":
                        var parts = kvp.Value.Split(',');
                        if (parts.Length == 2 &&
                            int.TryParse(parts[0], out int w) &&
                            int.TryParse(parts[1], out int h))
                        {
                            window.Width = w;
                            window.Height = h;
                        }
                        break;
                    case "isvisible":
                        if (bool.TryParse(kvp.Value, out bool show))
                            window.Visibility = show ? Visibility.Visible : Visibility.Hidden;
                        break;
                    case "opacity":
                        if (double.TryParse(kvp.Value, out double opac))
                            window.Opacity = Math.Clamp(opac, 0, 1);
                        break;
                    // Other properties have no direct WPF equivalent and are ignored.
                }
            }
        }
#endif

        private static (int Width, int Height) IconSize(CraftValue icon)
        {
            int width = (int)(icon.GetVar("width")?.ToNumber() ?? 32);
            int height = (int)(icon.GetVar("height")?.ToNumber() ?? 32);
            if (width is < 1 or > MaximumRuntimeIconDimension
                || height is < 1 or > MaximumRuntimeIconDimension)
            {
                throw new RuntimeError($"Invalid runtime icon dimensions {width}x{height}.");
            }
            return (width, height);
        }

        private static byte[] IconPixels(CraftValue icon, bool create = false)
        {
            var (width, height) = IconSize(icon);
            int expectedLength = checked(width * height * 4);
            if (icon.IconPixels == null)
            {
                if (!create) return Array.Empty<byte>();
                icon.IconPixels = new byte[expectedLength];
            }
            else if (icon.IconPixels.Length != expectedLength)
            {
                var resized = new byte[expectedLength];
                Array.Copy(icon.IconPixels, resized, Math.Min(icon.IconPixels.Length, resized.Length));
                icon.IconPixels = resized;
            }
            return icon.IconPixels;
        }

        private static int PixelOffset(int width, int height, int x, int y)
        {
            int sourceRow = height - y;
            return ((sourceRow * width) + (x - 1)) * 4;
        }

        private static (byte R, byte G, byte B, byte A) IconColor(CraftValue? value)
        {
            if (value == null || value.Type == "null") return (0, 0, 0, 0);
            if (value.Type == "/color")
            {
                return (
                    (byte)Math.Clamp(value.GetVar("r")?.ToNumber() ?? 0, 0, 255),
                    (byte)Math.Clamp(value.GetVar("g")?.ToNumber() ?? 0, 0, 255),
                    (byte)Math.Clamp(value.GetVar("b")?.ToNumber() ?? 0, 0, 255),
                    (byte)Math.Clamp(value.GetVar("a")?.ToNumber() ?? 255, 0, 255)
                );
            }

            string text = value.ToString();
            if (text.StartsWith('#') && (text.Length == 7 || text.Length == 9) &&
                byte.TryParse(text.AsSpan(1, 2), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out byte r) &&
                byte.TryParse(text.AsSpan(3, 2), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out byte g) &&
                byte.TryParse(text.AsSpan(5, 2), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out byte b))
            {
                byte a = text.Length == 9 && byte.TryParse(text.AsSpan(7, 2),
                    System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out byte parsedAlpha)
                    ? parsedAlpha : (byte)255;
                return (r, g, b, a);
            }
            return (0, 0, 0, 0);
        }

        private static CraftValue GetIconPixel(CraftValue icon, int x, int y,
            string? stateName = null, int direction = 0, int frame = 0, int? moving = null)
        {
            RuntimeIconState? state = null;
            byte[] pixels;
            if (icon.IconData != null)
            {
                state = icon.IconData.States.FirstOrDefault(s =>
                    (stateName == null || s.Name == stateName)
                    && (!moving.HasValue || s.Movement == (moving.Value != 0)));
                if (state == null) return CraftValue.Null();
                pixels = state.Frame(
                    direction == 0 ? 0 : RuntimeIconResourceLoader.GetSelectedDirectionIndex(direction, state.DirectionCount),
                    frame <= 0 ? 0 : frame - 1);
            }
            else
            {
                pixels = icon.IconPixels;
            }
            int width = state?.Width ?? IconSize(icon).Width;
            int height = state?.Height ?? IconSize(icon).Height;
            if (x < 1 || x > width || y < 1 || y > height || pixels == null || pixels.Length < width * height * 4)
                return CraftValue.Null();
            int offset = PixelOffset(width, height, x, y);
            byte a = pixels[offset + 3];
            if (a == 0) return CraftValue.Null();
            string hex = a == 255
                ? $"#{pixels[offset]:X2}{pixels[offset + 1]:X2}{pixels[offset + 2]:X2}"
                : $"#{pixels[offset]:X2}{pixels[offset + 1]:X2}{pixels[offset + 2]:X2}{a:X2}";
            return CraftValue.FromString(hex);
        }

        private static CraftValue MutateIconFrames(List<CraftValue> args,
            Func<List<CraftValue>, CraftValue> mutation)
        {
            var icon = args[0];
            if (icon.IconData == null) return mutation(args);
            foreach (RuntimeIconState state in icon.IconData.States)
            {
                int width = state.Width;
                int height = state.Height;
                int maximumWidth = width;
                int maximumHeight = height;
                for (int frameIndex = 0; frameIndex < state.Frames.Count; frameIndex++)
                {
                    var frameIcon = new CraftValue(icon.Type)
                    {
                        IconPixels = state.Frames[frameIndex].ToArray()
                    };
                    frameIcon.SetVar("width", CraftValue.FromNumber(width));
                    frameIcon.SetVar("height", CraftValue.FromNumber(height));
                    var frameArgs = args.ToList();
                    frameArgs[0] = frameIcon;
                    mutation(frameArgs);
                    state.Frames[frameIndex] = frameIcon.IconPixels ?? Array.Empty<byte>();
                    maximumWidth = (int)(frameIcon.GetVar("width")?.ToNumber() ?? maximumWidth);
                    maximumHeight = (int)(frameIcon.GetVar("height")?.ToNumber() ?? maximumHeight);
                }
                state.Width = maximumWidth;
                state.Height = maximumHeight;
            }
            var firstState = icon.IconData.States.FirstOrDefault();
            if (firstState != null)
            {
                icon.SetVar("width", CraftValue.FromNumber(firstState.Width));
                icon.SetVar("height", CraftValue.FromNumber(firstState.Height));
            }
            return icon;
        }

        /// <summary>
        /// Promote a pixel-only icon to include the variant frame-state model. The first frame is unchanged.
        /// </summary>
        private static RuntimeIconData EnsureRuntimeIconData(CraftValue icon)
        {
            if (icon.IconData != null) return icon.IconData;
            var (width, height) = IconSize(icon);
            byte[]? copiedPixels = icon.IconPixels?.ToArray();
            byte[] pixels = copiedPixels ?? new byte[checked(width * height * 4)];
            var state = new RuntimeIconState
            {
                Name = icon.GetVar("icon_state")?.ToString() ?? "",
                Width = width,
                Height = height,
                DirectionCount = 1,
                FrameCount = 1,
                Frames = new List<byte[]> { pixels }
            };
            icon.IconData = new RuntimeIconData { States = new List<RuntimeIconState> { state } };
            return icon.IconData;
        }
    }
}
