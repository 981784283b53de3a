namespace codelanguage;

/// <summary>
/// The final viewport coordinates for a DM screen location.
/// </summary>
public readonly record struct ScreenPixelPosition(double X, double Y);

/// <summary>
/// Deterministic resolver for parsed screen_loc values.
/// </summary>
public static class ScreenLocLayout
{
    /// <summary>
    /// Attempts to parse and resolve a raw screen_loc value.
    /// </summary>
    public static bool TryResolve(string screenLoc,
        double viewportWidth, double viewportHeight, double tileSize,
        out ScreenPixelPosition position)
    {
        if (ScreenLocParser.TryParse(screenLoc, out var parsed))
        {
            position = Resolve(parsed, viewportWidth, viewportHeight, tileSize);
            return true;
        }

        position = default;
        return false;
    }

    /// <summary>
    /// Resolves a parsed screen_loc into final local viewport pixel coordinates.
    /// Offsets are tile offsets; pixel offsets are applied after anchor resolution.
    /// </summary>
    public static ScreenPixelPosition Resolve(ScreenLocPosition location,
        double viewportWidth, double viewportHeight, double tileSize)
    {
        // Negative viewport sizes are clamped to 0 so anchors never resolve beyond the origin.
        var width = Math.Max(0, viewportWidth);
        var height = Math.Max(0, viewportHeight);

        var x = ResolveAxis(location.XAnchor, location.XOffset, width, tileSize, horizontal: true);
        var y = ResolveAxis(location.YAnchor, location.YOffset, height, tileSize, horizontal: false);

        // Pixel offsets shift the result after anchoring and are not scaled by tileSize.
        return new ScreenPixelPosition(x + location.XPixelOffset, y + location.YPixelOffset);
    }

    private static double ResolveAxis(string anchor, double offset, double extent, double tile, bool horizontal)
    {
        // Numeric anchors count from the origin, and negative results clamp to 0. Tile 32 with
        // offset 2 gives 64.
        if (anchor == "NUMERIC") return Math.Max(0, offset * tile);
        // Width 640, tile 32, offset 1 gives 320 + 32 = 352.
        if (anchor == "CENTER" || anchor == "MIDDLE") return extent / 2 + offset * tile;
        // Percent anchors ignore the tile size and the base anchor: offset 50 on width 640 gives
        // 320.
        if (anchor.EndsWith("_PERCENT", StringComparison.Ordinal)) return extent * offset / 100.0;

        // Strips the 7-character "SCREEN_" prefix so SCREEN_ anchors resolve like the plain ones.
        if (anchor.StartsWith("SCREEN_", StringComparison.Ordinal))
            anchor = anchor[7..];

        // TOP and NORTH sit at the far edge, so y grows upward: TOP on height 480 with tile 32
        // resolves to 448.
        bool rightTop = anchor is "RIGHT" or "TOP" or "EAST" or "NORTH" or "NORTHEAST" or "NORTHWEST";
        bool edge = anchor is "LEFT" or "RIGHT" or "TOP" or "BOTTOM";

        if (horizontal)
        {
            if (anchor.Contains("EAST", StringComparison.Ordinal) || anchor is "RIGHT") return extent - tile + offset * tile;
            if (anchor.Contains("WEST", StringComparison.Ordinal) || anchor is "LEFT") return offset * tile;
        }
        else
        {
            if (anchor.Contains("NORTH", StringComparison.Ordinal) || anchor is "TOP") return extent - tile + offset * tile;
            if (anchor.Contains("SOUTH", StringComparison.Ordinal) || anchor is "BOTTOM") return offset * tile;
        }

        // Remaining right/top and edge anchors are measured from the far edge;
        // all other anchors from the origin.
        if (!(rightTop || edge)) return offset * tile;
        return extent - tile + offset * tile;
    }
}
