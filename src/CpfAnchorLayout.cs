/*
 * Computes rectangle positions inside a parent: anchor percentages for one axis, shifts that align
 * a set of rectangles, and new bounds after the parent is resized. Reflow reads anchors from a
 * semicolon-separated key=value string via ParseProperties and ParseAnchor, then moves each edge
 * by the parent's size change scaled by that edge's anchor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace codelanguage;

public readonly record struct CpfSize(double Width, double Height);

public readonly record struct CpfRect(double X, double Y, double Width, double Height)
{
    public double Left => X;

    public double Top => Y;

    public double Right => X + Width;

    public double Bottom => Y + Height;
}

public static class CpfAnchorLayout
{
    /// <summary>
    /// NaN, infinite or negative inputs become 0. The first value is 0 when the start lies in the
    /// parent's first half, else 100; the second is 0 when the end is no further from the parent's
    /// start than from its end. Example: position 70, length 20, parent 100 gives end 90, trailing
    /// space 10, so (100, 100).
    /// </summary>
    public static (double X, double Y) AutoAnchorAxis(double position, double length, double parentLength)
    {
        var normalizedPosition = double.IsFinite(position) ? Math.Max(0, position) : 0;
        var normalizedLength = double.IsFinite(length) ? Math.Max(0, length) : 0;
        var normalizedParent = double.IsFinite(parentLength) ? Math.Max(0, parentLength) : 0;
        var end = normalizedPosition + normalizedLength;
        var trailingSpace = Math.Max(0, normalizedParent - end);
        var anchorX = normalizedPosition <= normalizedParent - normalizedPosition ? 0 : 100;
        var anchorY = end <= trailingSpace ? 0 : 100;
        return (anchorX, anchorY);
    }

    public static IReadOnlyList<CpfRect> Align(
        IReadOnlyList<CpfRect> controls,
        CpfSize parent,
        string alignment)
    {
        // Returning early matters because Min and Max throw on an empty sequence.
        if (controls.Count == 0)
        {
            return Array.Empty<CpfRect>();
        }

        var left = controls.Min(rect => rect.Left);
        var top = controls.Min(rect => rect.Top);
        var right = controls.Max(rect => rect.Right);
        var bottom = controls.Max(rect => rect.Bottom);

        // With one control, left and center move only that control; with several, left adds no
        // shift and center centers their bounding box. For example, parent width 200 and bounds
        // 10..70 give dx = (200 - 60) / 2 - 10 = 60. Right aligns the bounding box's right edge
        // with the parent for any count.
        var dx = alignment.ToLowerInvariant() switch
        {
            "left" => controls.Count == 1 ? -left : 0,
            "center" => controls.Count == 1
                ? (parent.Width - controls[0].Width) / 2 - controls[0].X
                : (parent.Width - (right - left)) / 2 - left,
            "right" => parent.Width - right,
            _ => 0
        };
        var dy = alignment.ToLowerInvariant() switch
        {
            "top" => controls.Count == 1 ? -top : 0,
            "middle" => controls.Count == 1
                ? (parent.Height - controls[0].Height) / 2 - controls[0].Y
                : (parent.Height - (bottom - top)) / 2 - top,
            "bottom" => parent.Height - bottom,
            _ => 0
        };

        // Sizes are kept; a position pushed below 0 is clamped to 0, changing that control's
        // offset from the others.
        return controls.Select(rect => rect with
        {
            X = Math.Max(0, rect.X + dx),
            Y = Math.Max(0, rect.Y + dy)
        }).ToArray();
    }

    public static CpfRect Reflow(
        CpfRect designBounds,
        CpfSize designParent,
        CpfSize currentParent,
        string serializedProperties)
    {
        var properties = ParseProperties(serializedProperties);
        var nw = ParseAnchor(properties.GetValueOrDefault("anchor1"));
        var se = ParseAnchor(properties.GetValueOrDefault("anchor2"));
        // With no anchors the rectangle keeps its design place and size; a single anchor serves
        // both corners, so the rectangle moves without resizing.
        if (nw == null && se == null)
        {
            nw = (0, 0);
            se = (0, 0);
        }
        else if (nw == null)
        {
            nw = se;
        }
        else if (se == null)
        {
            se = nw;
        }

        var deltaWidth = currentParent.Width - designParent.Width;
        var deltaHeight = currentParent.Height - designParent.Height;
        // Example: design X 10, width 50, parent width 200 grown to 300, nw.X 0 and se.X 100 give
        // left 10, right 160, width 150.
        var newLeft = designBounds.Left + deltaWidth * nw.Value.X / 100;
        var newTop = designBounds.Top + deltaHeight * nw.Value.Y / 100;
        var newRight = designBounds.Right + deltaWidth * se.Value.X / 100;
        var newBottom = designBounds.Bottom + deltaHeight * se.Value.Y / 100;
        // Infinite or NaN input falls back to the unchanged design bounds.
        if (!double.IsFinite(newLeft) || !double.IsFinite(newTop) || !double.IsFinite(newRight) || !double.IsFinite(newBottom))
        {
            return designBounds;
        }

        return new CpfRect(newLeft, newTop, Math.Max(0, newRight - newLeft), Math.Max(0, newBottom - newTop));
    }

    /// <summary>
    /// Each part is split at its first '=', so values may contain '='; keyless parts are skipped,
    /// keys and values trimmed, keys case-insensitive, and a repeated key keeps its last value.
    /// </summary>
    private static Dictionary<string, string> ParseProperties(string serialized)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(serialized))
        {
            return result;
        }

        foreach (var part in serialized.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var index = part.IndexOf('=');
            if (index > 0)
            {
                result[part[..index].Trim()] = part[(index + 1)..].Trim();
            }
        }

        return result;
    }

    /// <summary>
    /// Needs exactly two invariant-culture numbers within 0..100: "50,100" gives (50, 100), while
    /// "150,0" or "1,2,3" gives null.
    /// </summary>
    internal static (double X, double Y)? ParseAnchor(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Equals("none", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var parts = value.Split(',', StringSplitOptions.None);
        return parts.Length == 2
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
            && double.IsFinite(x)
            && double.IsFinite(y)
            && x is >= 0 and <= 100
            && y is >= 0 and <= 100
                ? (x, y)
                : null;
    }
}
