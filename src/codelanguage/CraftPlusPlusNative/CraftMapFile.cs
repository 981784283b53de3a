/*
 * Reads and writes a tile map text format made of definition lines, which map a quoted key to a
 * value, and blocks headed "(x,y,z) = {" whose rows are runs of fixed-width keys. Load parses a
 * file into Tiles, a sparse dictionary from 1-based coordinates to tile values, and also fills
 * TileDefinitions and the Max bounds. Save builds fresh keys from the distinct values in Tiles and
 * writes one block per z level. Both methods catch every exception, return false on failure and
 * set LastModified only on success. KeyLengthFor and GenerateKey share a 52-character alphabet, so
 * every key is a fixed-width base-52 number.
 */
namespace codelanguage;

public class CraftMapFile : CraftFile
{
    /// <summary>
    /// The 52 characters act as base-52 digits for generated keys, and the alphabet's length sets
    /// how many values one key width can hold.
    /// </summary>
    private const string KeyAlphabet = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";

    public int MaxX { get; set; }
    public int MaxY { get; set; }
    public int MaxZ { get; set; }
    /// <summary>
    /// On save, a cell that is absent or holds a blank or "0" value is written with the filler key.
    /// Parsing removes any cell whose key is unknown or maps to "0".
    /// </summary>
    public Dictionary<(int x, int y, int z), string> Tiles { get; set; } = [];
    public Dictionary<string, string> TileDefinitions { get; set; } = [];

    public CraftMapFile(string path) : base(path) { }

    public override bool Load()
    {
        try
        {
            // An empty file skips the text read and parses as an empty map, which clears all tiles
            // and definitions.
            var content = File.ReadAllBytes(Path).Length == 0 ? string.Empty : File.ReadAllText(Path);
            ParseDmm(content);
            LastModified = File.GetLastWriteTime(Path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public override bool Save()
    {
        try
        {
            var builder = new System.Text.StringBuilder();
            // The order in which values first appear in Tiles decides each value's index, and so
            // its key.
            var tileValues = Tiles.Values
                .Where(v => !string.IsNullOrWhiteSpace(v) && v != "0")
                .Distinct(StringComparer.Ordinal)
                .ToList();
            var keysByValue = new Dictionary<string, string>(StringComparer.Ordinal);
            // The longest existing key is read before the definitions are cleared, so the key
            // width never shrinks. A map that used two-character keys keeps them even when 52 or
            // fewer values remain.
            var previousLength = TileDefinitions.Keys
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .OrderByDescending(key => key.Length)
                .FirstOrDefault()?.Length ?? 0;
            TileDefinitions.Clear();

            // One extra slot is reserved for a "/turf/space" definition when no tile holds that
            // value. With no tiles at all, the minimum of one slot still covers the filler key
            // generated below. Example: 52 distinct values without space need 53 slots, so
            // KeyLengthFor returns 2.
            var needsSpaceDefinition = tileValues.Count > 0 &&
                !tileValues.Any(t => string.Equals(t, "/turf/space", StringComparison.OrdinalIgnoreCase));
            var requiredDistinctValues = Math.Max(1, tileValues.Count + (needsSpaceDefinition ? 1 : 0));
            var keyLength = previousLength > 0
                ? Math.Max(previousLength, KeyLengthFor(requiredDistinctValues))
                : KeyLengthFor(requiredDistinctValues);
            if (keyLength < 1)
            {
                keyLength = 1;
            }

            for (var i = 0; i < tileValues.Count; i++)
            {
                // Index i becomes the i-th base-52 number at the chosen width, so all keys have
                // the same length and the rows written below split evenly when read back.
                var key = GenerateKey(i, keyLength);
                keysByValue[tileValues[i]] = key;
                TileDefinitions[key] = tileValues[i];
            }

            // A space value that already exists, matched ignoring case, also serves as the filler
            // for empty cells. Otherwise the next unused index, tileValues.Count, becomes the
            // filler key and is defined as "/turf/space".
            var spaceValue = tileValues.FirstOrDefault(t => string.Equals(t, "/turf/space", StringComparison.OrdinalIgnoreCase));
            string emptyKey;
            if (spaceValue is not null)
            {
                emptyKey = keysByValue[spaceValue];
            }
            else
            {
                emptyKey = GenerateKey(Math.Max(0, tileValues.Count), keyLength);
                keysByValue["0"] = emptyKey;
                keysByValue[string.Empty] = emptyKey;
                TileDefinitions[emptyKey] = "/turf/space";
            }
            // "0" and the empty string both resolve to the filler key, so the row loop always
            // finds a key for a missing cell.
            keysByValue["0"] = emptyKey;
            keysByValue[string.Empty] = emptyKey;

            // Definitions are sorted ordinally, which puts uppercase keys before lowercase ones
            // instead of following index order.
            foreach (var def in TileDefinitions.OrderBy(def => def.Key, StringComparer.Ordinal))
            {
                builder.AppendLine($"\"{def.Key}\" = ({def.Value})");
            }

            if (TileDefinitions.Count > 0)
            {
                builder.AppendLine();
            }

            // Each z level from 1 to MaxZ becomes its own block at origin (1,1,z). A bound of zero
            // still yields one level, one row and one column, so an empty map writes a single
            // filler cell.
            for (var z = 1; z <= Math.Max(1, MaxZ); z++)
            {
                builder.AppendLine($"(1,1,{z}) = {{\"");

                // Rows are written from the highest y down to 1 because the parser gives a block's
                // first row the top y.
                for (var y = Math.Max(1, MaxY); y >= 1; y--)
                {
                    var rowBuilder = new System.Text.StringBuilder();
                    for (var x = 1; x <= Math.Max(1, MaxX); x++)
                    {
                        var tileKey = (x, y, z);
                        var tileValue = Tiles.TryGetValue(tileKey, out var tile) && !string.IsNullOrWhiteSpace(tile)
                            ? tile
                            : "0";
                        // Values missing from keysByValue, such as whitespace-only strings
                        // filtered out above, also fall back to the filler key.
                        rowBuilder.Append(keysByValue.TryGetValue(tileValue, out var token) ? token : emptyKey);
                    }

                    builder.AppendLine(rowBuilder.ToString());
                }

                builder.AppendLine("\"}");
            }

            // The output is UTF-8 with a byte order mark.
            File.WriteAllText(Path, builder.ToString(), new System.Text.UTF8Encoding(true));
            LastModified = File.GetLastWriteTime(Path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the smallest width whose 52^width combinations cover the count. A count of zero or
    /// less needs width 1. Example: 52 gives 1, 53 gives 2 (capacity 2704), and 2705 gives 3.
    /// </summary>
    public static int KeyLengthFor(int distinctTileCount)
    {
        var count = Math.Max(0, distinctTileCount);
        if (count == 0)
        {
            return 1;
        }

        long scale = KeyAlphabet.Length;
        var length = 1;
        while (count > scale)
        {
            length++;
            scale *= KeyAlphabet.Length;
        }

        return length;
    }

    /// <summary>
    /// Writes index as a base-52 number with the least significant digit last, padded on the left
    /// with the first alphabet character. Example: GenerateKey(53, 2) takes 53 % 52 = 1 for the
    /// last character and 53 / 52 = 1 for the first, giving "bb". Widths outside 1 to 6 throw, as
    /// do indexes at or beyond the width's capacity.
    /// </summary>
    public static string GenerateKey(int index, int keyLength)
    {
        if (index < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        if (keyLength < 1 || keyLength > 6)
        {
            throw new ArgumentOutOfRangeException(nameof(keyLength));
        }
        var scale = (long)Math.Pow(KeyAlphabet.Length, keyLength);
        if (index >= scale)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        var radix = KeyAlphabet.Length;
        Span<char> key = stackalloc char[keyLength];
        var value = index;
        for (var i = keyLength - 1; i >= 0; i--)
        {
            var digit = value % radix;
            if (digit < 0)
            {
                digit += radix;
            }
            key[i] = KeyAlphabet[digit];
            value /= radix;
        }

        return new string(key);
    }

    /// <summary>
    /// Makes two passes over the same lines. The first collects definitions and single-cell "x,y,z
    /// = value" lines. The second reads map blocks, which need every definition already known to
    /// fix the key width, and overwrites single-cell entries at the same coordinates. A
    /// non-positive block origin or an unterminated block throws up to Load, which then returns
    /// false.
    /// </summary>
    private void ParseDmm(string content)
    {
        Tiles.Clear();
        TileDefinitions.Clear();
        MaxX = 0;
        MaxY = 0;
        MaxZ = 0;

        // CRLF pairs and lone CR characters are both turned into LF before splitting.
        var lines = content.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (string.IsNullOrEmpty(line) || line.StartsWith("//", StringComparison.Ordinal))
            {
                continue;
            }

            // A coordinate line with a coordinate below 1 throws in TryLoadCoordinateTile, and it
            // is skipped here rather than being tried as a definition.
            try
            {
                if (TryLoadCoordinateTile(line))
                {
                    continue;
                }
            }
            catch
            {
                // Ignore malformed lines to keep loading robust.
                continue;
            }

            // Block headers fail both checks, since their key starts with "(" and their
            // coordinates don't parse as bare integers. Row lines have no "=" and also fail.
            TryLoadDefinition(line);
        }

        var i = 0;
        while (i < lines.Length)
        {
            var line = lines[i].Trim();
            if (string.IsNullOrEmpty(line) || line.StartsWith("//", StringComparison.Ordinal))
            {
                i++;
                continue;
            }

            if (!line.StartsWith("(", StringComparison.Ordinal))
            {
                i++;
                continue;
            }

            // Only headers of the form "(x,y,z) = {" with unsigned integers start a block. Other
            // lines starting with "(" are passed over.
            var match = System.Text.RegularExpressions.Regex.Match(line, @"^\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*\)\s*=\s*\{");
            if (!match.Success)
            {
                i++;
                continue;
            }

            var originX = ParsePositive(match.Groups[1].Value);
            var originY = ParsePositive(match.Groups[2].Value);
            var originZ = ParsePositive(match.Groups[3].Value);
            var braceIndex = line.IndexOf('{');
            var blockRows = new List<string>();
            var nextIndex = i;

            var firstQuote = line.IndexOf('"', braceIndex + 1);
            var inlineEnd = firstQuote >= 0 ? line.IndexOf("\"}", firstQuote) : -1;

            // The inline form, such as {"abc"}, gives one row. The substring runs from the opening
            // quote through the quote before "}", and AddBlockRowText removes that pair of quotes.
            if (firstQuote >= 0 && inlineEnd >= firstQuote)
            {
                var blockText = line.Substring(firstQuote, inlineEnd + 1 - firstQuote);
                AddBlockRowText(blockText, blockRows, stripOuterQuote: false);
                nextIndex = i + 1;
            }
            else if (firstQuote < 0 && line.IndexOf('}', braceIndex + 1) >= 0)
            {
                nextIndex = i + 1;
            }
            else
            {
                // Rows are read from later lines until one contains "\"}" or is a bare "}". Text
                // before "\"}" on that line is kept as a last row unless it is only a quote, and
                // blank lines are skipped.
                nextIndex = i + 1;
                var terminated = false;
                while (nextIndex < lines.Length)
                {
                    var rowText = lines[nextIndex].Trim();
                    if (string.IsNullOrEmpty(rowText))
                    {
                        nextIndex++;
                        continue;
                    }

                    var end = rowText.IndexOf("\"}");
                    if (end >= 0)
                    {
                        var segment = rowText.Substring(0, end).Trim();
                        if (segment != "\"" && !string.IsNullOrEmpty(segment))
                        {
                            AddBlockRowText(segment, blockRows, stripOuterQuote: false);
                        }
                        terminated = true;
                        nextIndex++;
                        break;
                    }

                    if (rowText == "\"}" || rowText == "}")
                    {
                        terminated = true;
                        nextIndex++;
                        break;
                    }

                    if (!string.IsNullOrEmpty(rowText))
                    {
                        AddBlockRowText(rowText, blockRows, stripOuterQuote: false);
                    }

                    nextIndex++;
                }

                if (!terminated)
                {
                    throw new System.FormatException("Unterminated DMM map block.");
                }
            }

            // Every token in every row is cut at this width, which is the longest definition key,
            // or 1 if there are no definitions.
            var keyWidth = Math.Max(1, TileDefinitions.Keys.Where(key => !string.IsNullOrWhiteSpace(key)).Select(key => key.Length).DefaultIfEmpty(1).Max());
            ParseMapBlock(originX, originY, originZ, keyWidth, blockRows);
            i = nextIndex;
        }
    }

    /// <summary>
    /// Splits the line at the first "=". One pair of quotes is stripped from the key, then one pair
    /// of parentheses and one pair of quotes from the value. Blank keys, blank values and keys
    /// starting with "(" are rejected, and a repeated key overwrites the earlier one. Example: "a"
    /// = (/turf/space) stores a → /turf/space.
    /// </summary>
    private bool TryLoadDefinition(string line)
    {
        var split = line.IndexOf('=');
        if (split <= 0)
        {
            return false;
        }

        var key = StripQuotes(line[..split].Trim());
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        if (key.StartsWith("(", StringComparison.Ordinal))
        {
            return false;
        }

        var value = line[(split + 1)..].Trim();
        if (value.StartsWith("(") && value.EndsWith(")") && value.Length >= 2)
        {
            value = value[1..^1].Trim();
        }

        if (value.StartsWith("\"") && value.EndsWith("\"") && value.Length >= 2)
        {
            value = value[1..^1];
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        TileDefinitions[key] = value;
        return true;
    }

    /// <summary>
    /// Accepts "x,y,z = value" with bare integers; a parenthesized header such as "(1,1,1)" fails
    /// the integer parse and returns false. The value loses all leading and trailing quote
    /// characters, then one pair of parentheses and one pair of quotes. Coordinates below 1 throw
    /// instead of returning false.
    /// </summary>
    private bool TryLoadCoordinateTile(string line)
    {
        var split = line.IndexOf('=');
        if (split <= 0)
        {
            return false;
        }

        var xyz = line[..split].Trim().Split(',');
        if (xyz.Length != 3)
        {
            return false;
        }

        if (!int.TryParse(xyz[0].Trim(), out var x) ||
            !int.TryParse(xyz[1].Trim(), out var y) ||
            !int.TryParse(xyz[2].Trim(), out var z))
        {
            return false;
        }

        if (x < 1 || y < 1 || z < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(x), "DMM coordinates must be positive.");
        }

        var tile = line[(split + 1)..].Trim().Trim('"');
        if (tile.StartsWith("(") && tile.EndsWith(")") && tile.Length >= 2)
        {
            tile = tile[1..^1].Trim();
        }

        if (tile.StartsWith("\"") && tile.EndsWith("\"") && tile.Length >= 2)
        {
            tile = tile[1..^1];
        }

        Tiles[(x, y, z)] = tile;
        UpdateBounds(x, y, z);
        return true;
    }

    private static int ParsePositive(string value)
    {
        if (!int.TryParse(value, out var parsed) || parsed < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "DMM coordinate must be positive.");
        }

        return parsed;
    }

    /// <summary>
    /// Whatever stripOuterQuote is set to, one enclosing pair of quotes is removed, and rows that
    /// end up empty are dropped.
    /// </summary>
    private static void AddBlockRowText(string text, List<string> rows, bool stripOuterQuote = false)
    {
        var candidate = text;
        if (stripOuterQuote && candidate.Length >= 2 && candidate.StartsWith("\"") && candidate.EndsWith("\""))
        {
            candidate = candidate[1..^1];
        }

        if (!stripOuterQuote && candidate.Length >= 2 && candidate.StartsWith("\"") && candidate.EndsWith("\""))
        {
            candidate = candidate[1..^1];
        }

        if (!string.IsNullOrEmpty(candidate))
        {
            rows.Add(candidate);
        }
    }

    /// <summary>
    /// The first row gets the highest y: with origin y 1 and three rows, the rows map to y 3, 2 and
    /// 1. Each row is cut into keyWidth tokens from left to right starting at originX. A row whose
    /// length isn't a multiple of keyWidth throws.
    /// </summary>
    private void ParseMapBlock(int originX, int originY, int originZ, int keyWidth, List<string> blockRows)
    {
        if (originX < 1 || originY < 1 || originZ < 1 || keyWidth < 1)
        {
            throw new ArgumentOutOfRangeException();
        }

        for (var rowIndex = 0; rowIndex < blockRows.Count; rowIndex++)
        {
            var row = blockRows[rowIndex];
            var rowsInBlock = blockRows.Count;
            var y = originY + (rowsInBlock - 1 - rowIndex);
            var tileOffset = 0;
            var x = originX;

            if (row.Length % keyWidth != 0)
            {
                throw new System.FormatException("DMM map row width is not aligned with its tile key width.");
            }

            for (var cell = 0; cell + keyWidth <= row.Length; cell += keyWidth)
            {
                var token = row.Substring(cell, keyWidth);
                // Unknown tokens, and tokens defined as blank or "0", clear the cell instead of
                // storing a value.
                var tile = TileDefinitions.TryGetValue(token, out var found) ? found : "0";
                if (!string.IsNullOrWhiteSpace(tile) && tile != "0")
                {
                    Tiles[(x, y, originZ)] = tile;
                }
                else
                {
                    Tiles.Remove((x, y, originZ));
                }

                // Bounds grow even for cleared cells, so Save writes the full block size back out.
                UpdateBounds(x, y, originZ);
                tileOffset++;
                x = originX + tileOffset;
            }
        }
    }

    /// <summary>
    /// The bounds only ever grow here; ParseDmm resets them to 0 before each load.
    /// </summary>
    private void UpdateBounds(int x, int y, int z)
    {
        MaxX = Math.Max(MaxX, x);
        MaxY = Math.Max(MaxY, y);
        MaxZ = Math.Max(MaxZ, z);
    }

    private static string StripQuotes(string value)
    {
        if (value.Length >= 2 && value.StartsWith("\"") && value.EndsWith("\""))
        {
            return value[1..^1];
        }

        return value;
    }
}
