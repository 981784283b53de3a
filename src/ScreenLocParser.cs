/*
 * Parses a screen location string into an anchor, a tile offset and an extra value for each axis,
 * plus an optional display name. TryParse handles the display prefix and the comma split, and
 * TryComponent parses one axis.
 */
using System.Globalization;

namespace codelanguage;

public static class ScreenLocParser
{
    public static bool TryParse(string value, out ScreenLocPosition position)
    {
        position = default;
        if (string.IsNullOrWhiteSpace(value))
            return false;
        var text = value.Trim();
        string? displayId = null;
        var displayEnd = text.IndexOf(':');
        // The text before the first colon counts as a display name only when it holds no '+' or
        // ',' and is not itself a valid component. In "1:16,1:16" the "1" parses as a component,
        // so the colon belongs to the x value.
        if (displayEnd > 0 && !text[..displayEnd].Contains('+') && !text[..displayEnd].Contains(',') && !TryComponent(text[..displayEnd], out _))
        { displayId = text[..displayEnd]; text = text[(displayEnd + 1)..]; }
        var parts = text.Split(',', StringSplitOptions.TrimEntries);
        // A single component such as "CENTER" is used for both axes.
        if (parts.Length == 1) parts = [parts[0], parts[0]];
        if (parts.Length < 2 || !TryComponent(parts[0], out var x) || !TryComponent(parts[1], out var y)) return false;
        position = new ScreenLocPosition(x.AlignmentId, y.AlignmentId, x.Offset, y.Offset, x.DisplayPercent, y.DisplayPercent, displayId);
        return true;
    }

    private static bool TryComponent(string text, out (string AlignmentId, double Offset, double DisplayPercent) component)
    {
        component = default; text = text.Trim().ToUpperInvariant(); double display = 0;
        var colon = text.IndexOf(':');
        if (colon >= 0 && !double.TryParse(text[(colon + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out display)) return false;
        if (colon >= 0) text = text[..colon];
        // The offset sign is searched from index 1, so a leading '-' stays part of a numeric
        // anchor.
        double offset = 0; var alignment = text; var change = text.Length > 0 ? text.IndexOfAny(['+', '-'], 1) : -1; var suffix = change > 0 ? text[change..] : "";
        var percent = suffix.EndsWith("%", StringComparison.Ordinal); if (percent) suffix = suffix[..^1];
        // For example, "CENTER+50%" gives the anchor CENTER_PERCENT with offset 50.
        if (change > 0 && double.TryParse(suffix, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)) { alignment = text[..change]; offset = parsed; }
        if (percent) alignment += "_PERCENT";
        // Numeric anchors are 1-based: "3+1" becomes NUMERIC with offset 1 + 3 - 1 = 3.
        if (double.TryParse(alignment, NumberStyles.Float, CultureInfo.InvariantCulture, out var tile)) { alignment = "NUMERIC"; offset += tile - 1; }
        var bare = alignment.EndsWith("_PERCENT", StringComparison.Ordinal) ? alignment[..^8] : alignment;
        // Any anchor outside the fixed list is rejected unless it starts with SCREEN_.
        if (bare is not ("NUMERIC" or "CENTER" or "LEFT" or "RIGHT" or "TOP" or "BOTTOM" or "MIDDLE" or "NORTH" or "SOUTH" or "EAST" or "WEST" or "NORTHEAST" or "NORTHWEST" or "SOUTHEAST" or "SOUTHWEST") && !bare.StartsWith("SCREEN_")) return false;
        component = (alignment, offset, display); return true;
    }
}
