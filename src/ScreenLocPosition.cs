namespace codelanguage;

/// <summary>
/// A decoded screen_loc value.
/// </summary>
public readonly record struct ScreenLocPosition(
    string XAnchor, string YAnchor,
    double XOffset, double YOffset,
    double XPixelOffset, double YPixelOffset,
    string? MapId = null);
