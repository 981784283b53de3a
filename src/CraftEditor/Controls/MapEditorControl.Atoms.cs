namespace codelanguage
{
    // The map editor's tile and atom strings: what a paint stroke composes and how inline var values are read and
    // written. They touch no WPF, so the headless build (and its tests) has them too.
    public partial class MapEditorControl
    {
        /// <summary>
        /// Build a full atom definition string from a bare type path (or already-composed
        /// "/type{var=val}" string) plus the current direction dropdown value. When the
        /// selection came from TilePalette/EntityPalette it's already a bare path with no
        /// inline vars, so this just wraps it in braces. When it came from TypeBrowser it's
        /// already "/type{var=val,...}" — we layer the direction override on top, preserving
        /// every var the user already picked.
        /// </summary>
        public static string BuildPaintAtomDefinition(string selectedTypePathOrAtomDef, int selectedDir)
        {
            if (string.IsNullOrWhiteSpace(selectedTypePathOrAtomDef))
            {
                return selectedTypePathOrAtomDef;
            }

            var parsed = ParseAtomDef(selectedTypePathOrAtomDef);
            if (string.IsNullOrWhiteSpace(parsed.typePath) || !parsed.typePath.StartsWith('/'))
            {
                return selectedTypePathOrAtomDef;
            }

            var vars = new Dictionary<string, string>(parsed.vars, StringComparer.OrdinalIgnoreCase);
            if (selectedDir != 2)
            {
                vars["dir"] = selectedDir.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                vars.Remove("dir");
            }

            if (vars.Count == 0)
            {
                return parsed.typePath;
            }

            string inline = string.Join(";", vars.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .Select(kv => kv.Key + "=" + FormatInlineVarValue(kv.Value)));
            return parsed.typePath + "{" + inline + "}";
        }

        private static string FormatInlineVarValue(string value)
        {
            if (double.TryParse(value, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture, out _))
            {
                return value;
            }

            if (string.Equals(value, "null", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, "false", StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }

            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\t", "\\t") + "\"";
        }

        // =====================================================================
        //  Tile / atom string helpers.
        //  A map tile's content is a comma-separated list of atom definitions,
        //  each of the form "/type" or "/type{var=value}", in DMM canonical
        //  z-order (area, turf, obj, mob — last = topmost). These helpers make
        //  that string easier for the editor to read and edit.
        // =====================================================================

        /// <summary>
        /// Parse a full tile value ("0", empty, or a comma-separated atom list)
        /// into its atoms as (typePath, vars) tuples, sorted in DMM
        /// composition order. Empty input yields an empty list.
        /// </summary>
        public static List<(string typePath, Dictionary<string, string> vars)> ParseTileAtoms(string? tileId)
        {
            if (tileId == "0" || string.IsNullOrEmpty(tileId))
            {
                return new List<(string, Dictionary<string, string>)>();
            }

            return SplitAtoms(tileId)
                .Select(ParseAtomDef)
                .Where(a => !string.IsNullOrWhiteSpace(a.typePath) && a.typePath != "0")
                .OrderBy(a => GetAtomCategory(a.typePath))
                .ToList();
        }

        /// <summary>
        /// Split a comma-separated atom string at top-level commas only.
        /// Commas inside an atom's {...} variable block — or inside quoted strings —
        /// are preserved as part of that atom.
        ///
        /// Tracks whether we're inside a double-quoted string, a single-quoted string, or a
        /// nested brace group so a quoted comma doesn't incorrectly split the atom.
        /// Backslash-escaped quotes are respected.
        /// </summary>
        public static List<string> SplitAtoms(string? tileId)
        {
            var atoms = new List<string>();
            if (string.IsNullOrEmpty(tileId))
            {
                return atoms;
            }

            int depth = 0;
            bool inDoubleQuote = false;
            bool inSingleQuote = false;
            bool escaped = false;
            var current = new System.Text.StringBuilder();

            for (int i = 0; i < tileId.Length; i++)
            {
                char c = tileId[i];

                if (escaped)
                {
                    escaped = false;
                    current.Append(c);
                    continue;
                }

                if (c == '\\' && (inDoubleQuote || inSingleQuote))
                {
                    escaped = true;
                    current.Append(c);
                    continue;
                }

                if (c == '"' && !inSingleQuote)
                {
                    inDoubleQuote = !inDoubleQuote;
                    current.Append(c);
                    continue;
                }

                if (c == '\'' && !inDoubleQuote)
                {
                    inSingleQuote = !inSingleQuote;
                    current.Append(c);
                    continue;
                }

                if (inDoubleQuote || inSingleQuote)
                {
                    current.Append(c);
                    continue;
                }

                if (c == '{')
                {
                    depth++;
                    current.Append(c);
                    continue;
                }

                if (c == '}')
                {
                    if (depth > 0) depth--;
                    current.Append(c);
                    continue;
                }

                if (c == ',' && depth <= 0)
                {
                    string atom = current.ToString().Trim();
                    if (atom.Length > 0)
                    {
                        atoms.Add(atom);
                    }

                    current.Clear();
                    continue;
                }

                current.Append(c);
            }

            string last = current.ToString().Trim();
            if (last.Length > 0)
            {
                atoms.Add(last);
            }

            return atoms;
        }

        /// <summary>
        /// Parse an "/type{var=val;var=val}" atom definition string into its type
        /// path and var overrides. A bare "/type" string with no {} block yields an
        /// empty var map.
        /// </summary>
        public static (string typePath, Dictionary<string, string> vars) ParseAtomDef(string? atomDef)
        {
            var vars = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(atomDef))
            {
                return (string.Empty, vars);
            }

            int brace = atomDef.IndexOf('{');
            string type = brace >= 0 ? atomDef.Substring(0, brace).Trim() : atomDef.Trim();

            if (brace >= 0)
            {
                int endBrace = FindMatchingBrace(atomDef, brace);
                if (endBrace > brace)
                {
                    string body = atomDef.Substring(brace + 1, endBrace - brace - 1);
                    foreach (string stmt in SplitInlineStatements(body))
                    {
                        int eq = stmt.IndexOf('=');
                        if (eq > 0)
                        {
                            string key = stmt.Substring(0, eq).Trim();
                            string val = UnescapeInlineVarValue(stmt.Substring(eq + 1).Trim());
                            if (!string.IsNullOrEmpty(key))
                            {
                                vars[key] = val;
                            }
                        }
                    }
                }
            }

            return (type, vars);
        }

        /// <summary>
        /// Find the index of the brace matching the one at openBraceIndex,
        /// ignoring braces that occur inside double- or single-quoted strings.
        /// </summary>
        private static int FindMatchingBrace(string value, int openBraceIndex)
        {
            bool inDouble, inSingle, escaped;
            inDouble = inSingle = escaped = false;
            int depth = 0;

            for (int i = openBraceIndex; i < value.Length; i++)
            {
                char c = value[i];

                if (escaped)
                {
                    escaped = false;
                    continue;
                }

                if (c == '\\' && (inDouble || inSingle))
                {
                    escaped = true;
                    continue;
                }

                if (c == '"' && !inSingle)
                {
                    inDouble = !inDouble;
                    continue;
                }

                if (c == '\'' && !inDouble)
                {
                    inSingle = !inSingle;
                    continue;
                }

                if (inDouble || inSingle)
                {
                    continue;
                }

                if (c == '{')
                {
                    depth++;
                }
                else if (c == '}')
                {
                    depth--;
                    if (depth == 0)
                    {
                        return i;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Split an inline-var body at top-level ';' separators, ignoring
        /// semicolons that occur inside quoted strings.
        /// </summary>
        private static IEnumerable<string> SplitInlineStatements(string body)
        {
            bool inDoubleQuote, inSingleQuote, escaped;
            inDoubleQuote = inSingleQuote = escaped = false;
            var current = new System.Text.StringBuilder();

            for (int i = 0; i < body.Length; i++)
            {
                var c = body[i];

                if (escaped)
                {
                    escaped = false;
                    current.Append(c);
                    continue;
                }

                if (c == '\\' && (inDoubleQuote || inSingleQuote))
                {
                    escaped = true;
                    current.Append(c);
                    continue;
                }

                if (c == '"' && !inSingleQuote)
                {
                    inDoubleQuote = !inDoubleQuote;
                    current.Append(c);
                    continue;
                }

                if (c == '\'' && !inDoubleQuote)
                {
                    inSingleQuote = !inSingleQuote;
                    current.Append(c);
                    continue;
                }

                if (c == ';' && !inDoubleQuote && !inSingleQuote)
                {
                    var stmt = current.ToString().Trim();
                    if (stmt.Length > 0)
                    {
                        yield return stmt;
                    }

                    current.Clear();
                    continue;
                }

                current.Append(c);
            }

            var last = current.ToString().Trim();
            if (last.Length > 0)
            {
                yield return last;
            }
        }

        /// <summary>Strip the surrounding quotes and unescape a decoded inline var value.</summary>
        private static string UnescapeInlineVarValue(string value)
        {
            var dq = '"';
            var sq = '\'';
            var bs = '\\';

            if (value.Length >= 2)
            {
                if ((value[0] == dq && value[^1] == dq) || (value[0] == sq && value[^1] == sq))
                {
                    value = value.Substring(1, value.Length - 2);
                }
            }

            var sb = new System.Text.StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c != bs || i + 1 >= value.Length) { sb.Append(c); continue; }
                char next = value[++i];
                if (next == 'n') sb.Append('\n');
                else if (next == 't') sb.Append('\t');
                else if (next == bs || next == dq || next == sq) sb.Append(next);
                else sb.Append(bs).Append(next);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Numeric category used for atom composition ordering: 0 = area, 1 = turf,
        /// 2 = obj, 3 = mob, 4 = anything else (sorted last, in input order).
        /// </summary>
        public static int GetAtomCategory(string typePath)
        {
            if (typePath.StartsWith("/area", StringComparison.OrdinalIgnoreCase)) return 0;
            if (typePath.StartsWith("/turf", StringComparison.OrdinalIgnoreCase)) return 1;
            if (typePath.StartsWith("/obj", StringComparison.OrdinalIgnoreCase)) return 2;
            if (typePath.StartsWith("/mob", StringComparison.OrdinalIgnoreCase)) return 3;
            return 4;
        }

        /// <summary>
        /// Add an atom to a tile using DMM composition rules. Turfs and areas
        /// REPLACE an existing entry of the same category — a cell holds at most
        /// one turf and one area, like real BYOND maps. Everything else (objs,
        /// mobs, and "other") stacks as long as the same full definition isn't
        /// already present. The result is sorted into canonical category order
        /// using a stable sort so same-category atoms keep their insertion order.
        /// </summary>
        public static string ComposeTileWithAtom(string existingTileId, string newAtomDef)
        {
            var atoms = existingTileId == "0" || string.IsNullOrEmpty(existingTileId)
                ? new List<string>()
                : SplitAtoms(existingTileId);

            string newType = ParseAtomDef(newAtomDef).typePath;
            if (string.IsNullOrEmpty(newType))
            {
                return existingTileId;
            }

            int newCategory = GetAtomCategory(newType);

            if (newCategory <= 1)
            {
                // Turf or Area replaces any existing entry of the same category.
                atoms.RemoveAll(a => GetAtomCategory(ParseAtomDef(a).typePath) == newCategory);
                atoms.Add(newAtomDef);
            }
            else
            {
                // Obj, Mob, and "other" stack — skip exact-duplicate definitions.
                if (!atoms.Contains(newAtomDef))
                {
                    atoms.Add(newAtomDef);
                }
            }

            // Stable sort by composition order so same-category atoms keep their
            // insertion order (OrderBy is stable in .NET).
            atoms = atoms.OrderBy(a => GetAtomCategory(ParseAtomDef(a).typePath)).ToList();

            return atoms.Count > 0 ? string.Join(",", atoms) : "0";
        }
    }
}
