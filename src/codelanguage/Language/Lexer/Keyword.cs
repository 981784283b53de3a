/*
 * Maps reserved words to lexer token types and exposes the full word list. GetKeyword classifies a
 * scanned word and returns Identifier for unknown words and for directive words. GetAllKeywords
 * hands every key, directive words included, to callers such as the keyword reference generator.
 */
namespace codelanguage;

public static class Keywords
{
    /// <summary>
    /// The dictionary uses the default comparer, so matching is case-sensitive: "if" maps to If,
    /// but "If" and "IF" are identifiers. The initializer calls Add, so a duplicate key would throw
    /// during type initialization and make the whole class unusable.
    /// </summary>
    private static readonly Dictionary<string, TokenType> _keywords = new()
    {
        { "proc", TokenType.Proc },
        { "verb", TokenType.Verb },
        { "turf", TokenType.Turf },
        { "mob", TokenType.Mob },
        { "obj", TokenType.Obj },
        { "datum", TokenType.Datum },
        { "area", TokenType.Area },
        { "world", TokenType.World },
        { "matrix", TokenType.Matrix },
        { "color", TokenType.Color },
        { "savefile", TokenType.Savefile },
        { "topic", TokenType.Topic },
        { "include", TokenType.Include },
        { "var", TokenType.Var },
        { "if", TokenType.If },
        { "else", TokenType.Else },
        { "for", TokenType.For },
        { "while", TokenType.While },
        { "return", TokenType.Return },
        { "new", TokenType.New },
        { "this", TokenType.This },
        { "public", TokenType.Public },
        { "private", TokenType.Private },
        { "protected", TokenType.Protected },
        { "static", TokenType.Static },
        { "const", TokenType.Const },
        { "void", TokenType.Void },
        { "true", TokenType.True },
        { "false", TokenType.False },
        { "null", TokenType.Null },
        { "num", TokenType.Num },
        { "text", TokenType.Text },
        { "list", TokenType.List },
        { "icon", TokenType.Icon },
        { "sound", TokenType.Sound },
        { "image", TokenType.Image },
        { "client", TokenType.Client },
        { "regex", TokenType.Regex },
        { "in", TokenType.In },
        { "del", TokenType.Del },
        { "break", TokenType.Break },
        { "continue", TokenType.Continue },
        { "spawn", TokenType.Spawn },
        { "switch", TokenType.Switch },
        { "do", TokenType.Do },
        { "goto", TokenType.Goto },
        { "label", TokenType.Label },
        { "to", TokenType.To },
        { "as", TokenType.As },
        { "set", TokenType.Set },
        { "case", TokenType.Case },
        { "default", TokenType.Default },
        { "global", TokenType.Global },
        { "local", TokenType.Local },
        { "tmp", TokenType.Tmp },
        { "try", TokenType.Try },
        { "catch", TokenType.Catch },
        { "throw", TokenType.Throw },
        { "override", TokenType.Override },
        { "define", TokenType.PreprocessorDefine },
        { "undef", TokenType.PreprocessorUndef },
        { "ifdef", TokenType.PreprocessorIfdef },
        { "ifndef", TokenType.PreprocessorIfndef },
        { "endif", TokenType.PreprocessorEndif },
        { "elif", TokenType.PreprocessorElif },
        { "error", TokenType.PreprocessorError },
        { "pragma", TokenType.PreprocessorPragma }
    };

    /// <summary>
    /// The range test relies on TokenType declaration order. PreprocessorDefine through
    /// PreprocessorPragma must stay contiguous and contain only directive kinds, because any member
    /// declared between them would also become Identifier. For example, "ifdef" is found but falls
    /// in the range, so it returns Identifier, while "proc" returns Proc.
    /// </summary>
    public static TokenType GetKeyword(string text)
    {
        // Directive words are keywords only after '#', which the preprocessor consumes; bare they are names.
        return _keywords.TryGetValue(text, out TokenType type) && type is not (>= TokenType.PreprocessorDefine and <= TokenType.PreprocessorPragma) ? type : TokenType.Identifier;
    }
    
    /// <summary>
    /// This returns the dictionary's own key collection, not a copy. It includes the eight
    /// directive words, which GetKeyword never reports as keywords. Dictionary does not guarantee
    /// an enumeration order, so callers that need a stable order sort the keys, as the reference
    /// generator does.
    /// </summary>
    public static IEnumerable<string> GetAllKeywords()
    {
        return _keywords.Keys;
    }
}
