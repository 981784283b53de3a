/*
 * Works out the indentation for a new line. The text before the caret gives its leading
 * whitespace, and one more level is added when that text, trimmed, is a block header.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace codelanguage;

public static class IndentationRules
{
    /// <summary>
    /// The pattern is anchored at both ends, so the whole trimmed line must be a header. For
    /// example, "mob/player" matches and "mob/player.name = 1" does not.
    /// </summary>
    private static readonly Regex BlockHeader = new Regex(@"^(?:(?:if|while|for|switch|spawn|catch)\s*\(.*\)|else(?:\s+if\s*\(.*\))?|try|do|case\s+.+|default:?|var(?:/\w+)*|/?(?:proc|verb)(?:/\w+)+\s*\(.*\)|/?(?:mob|obj|turf|area|datum|world|client)(?:/\w+)*(?:\s*:\s*/?\w+(?:/\w+)*)?(?:\s*\(.*\))?)$", RegexOptions.CultureInvariant);

    public static string NextLineIndent(string beforeCaret)
    {
        string indent = new string(beforeCaret.TakeWhile(c => c == '\t' || c == ' ').ToArray());
        // Adds a tab if the current indent holds any tab, otherwise four spaces. So "\tif(x)"
        // gives "\t\t", and an unindented header gives four spaces.
        if (BlockHeader.IsMatch(beforeCaret.Trim())) indent += indent.Contains('\t') ? "\t" : "    ";
        return indent;
    }
}
