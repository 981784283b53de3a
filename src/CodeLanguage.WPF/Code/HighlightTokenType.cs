namespace codelanguage
{
    /// <summary>
    /// Kind of a highlighted span produced by <see cref="SyntaxHighlighter"/>.
    /// </summary>
    public enum HighlightTokenType
    {
        Comment,
        String,
        Number,
        Identifier,
        Keyword,
        Type,
        BuiltinProc,
        Preprocessor,
        Operator,
        Punctuation,
        Variable
    }
}
