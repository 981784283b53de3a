using System;

namespace codelanguage
{
    /// <summary>
    /// A single lexed token from DM source code.
    /// Contains the token type, source text value, line/column position,
    /// source file, and an indentation flag.
    /// </summary>

public class Token
    {
        public TokenType Type { get; set; }
        public string Value { get; set; }
        public int Line { get; set; }
        public int EndLine { get; set; }
        public int Column { get; set; }
        public bool IsIndentation { get; set; }
        public string File { get; set; } = string.Empty;

        public Token(TokenType type, string value, int line, int column, string file = "")
        {
            Type = type;
            Value = value;
            Line = line;
            EndLine = line;
            Column = column;
            File = file;
        }
    }

}
